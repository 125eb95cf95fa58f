/*
 * Sends requests to the summary backend using the endpoints and engine in
 * GlobalState.SummaryConfig and the device serial in GlobalState.DeviceSn, both read again on
 * every call. CheckQuotaAsync posts the serial and engine to QuotaUrl and returns the remaining
 * count. GenerateSummaryAsync posts the transcript, template and language code to SummaryUrl and
 * returns the generated text. Both methods share one static HttpClient and report failures as
 * SummaryApiException with a message from LanguageService, so callers need only catch that one
 * type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ZenvoVo.UI.Models;

namespace ZenvoVo.UI.Services
{
    /// <summary>
    /// 负责向后台读取剩余额度、并根据语音转录结果请求各类总结模板的服务
    /// </summary>
    public static class SummaryApiService
    {
        /// <summary>
        /// One client serves both methods for the life of the process, so its 180-second timeout
        /// also limits quota checks.
        /// </summary>
        private static readonly HttpClient _httpClient;

        static SummaryApiService()
        {
            _httpClient = new HttpClient();
            // 考虑到大于 5000 字以上的输入总结可能需要很长时间 (超过 60-90秒)，
            // 我们将超时设置得较大以防止超时报错。
            _httpClient.Timeout = TimeSpan.FromSeconds(180);
        }

        /// <summary>
        /// 抓取 summary api 剩余额度
        /// </summary>
        public static async Task<int> CheckQuotaAsync()
        {
            // A missing config or quota endpoint fails before any request is made. The message is
            // Err_NoConfig when no serial is known. When a serial exists it is
            // Err_NetworkOrAuthFailed, with a built-in fallback text if that key yields null.
            if (GlobalState.SummaryConfig == null || string.IsNullOrEmpty(GlobalState.SummaryConfig.QuotaUrl))
            {
                Trace.WriteLine("[CheckQuota] 错误: GlobalState.SummaryConfig 为空或 QuotaUrl 为空。");
                string cfgErrorMsg = LanguageService.GetString("Err_NoConfig");
                if (!string.IsNullOrEmpty(GlobalState.DeviceSn))
                {
                    cfgErrorMsg = LanguageService.GetString("Err_NetworkOrAuthFailed") ?? "请检查网络或联系客服。";
                }
                throw new SummaryApiException(cfgErrorMsg);
            }

            string currentSn = GlobalState.DeviceSn;
            // An empty or placeholder serial is only logged, and the request still goes out with
            // that value.
            if (string.IsNullOrEmpty(currentSn) || currentSn == "UNKNOWN_SN")
            {
                Trace.WriteLine($"[CheckQuota] 警告: 未取到实际设备 SN，使用默认值。当前 SN={currentSn}");
            }

            try
            {
                var requestContent = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("sn", currentSn),
                    new KeyValuePair<string, string>("type", GlobalState.SummaryConfig.Engine)
                });

                Trace.WriteLine($"[CheckQuota] 请求 URL: {GlobalState.SummaryConfig.QuotaUrl}");
                Trace.WriteLine($"[CheckQuota] 请求参数: sn={currentSn}, type={GlobalState.SummaryConfig.Engine}");

                var response = await _httpClient.PostAsync(GlobalState.SummaryConfig.QuotaUrl, requestContent);

                Trace.WriteLine($"[CheckQuota] 服务器返回状态码: {(int)response.StatusCode}");
                response.EnsureSuccessStatusCode();

                string strResult = await response.Content.ReadAsStringAsync();
                Trace.WriteLine($"[CheckQuota] 服务器响应内容: {strResult}");

                var serializer = new JavaScriptSerializer();
                var jsonObj = serializer.Deserialize<Dictionary<string, object>>(strResult);
                // nums is parsed from its string form, so a JSON number and a numeric string such
                // as "12" are both accepted. A missing or non-numeric field falls through to the
                // default below.
                if (jsonObj.ContainsKey("nums") && int.TryParse(jsonObj["nums"].ToString(), out int nums))
                {
                    return nums;
                }
                
                Trace.WriteLine("[CheckQuota] 未能从服务器响应解析出 nums 字段。");
                // A response without a usable nums field returns 99 instead of failing.
                return 99;
            }
            catch (HttpRequestException reqEx)
            {
                // EnsureSuccessStatusCode also raises HttpRequestException, so HTTP error statuses
                // and connection failures both map to Err_QuotaConnect.
                Trace.WriteLine($"[CheckQuota] 网络错误 HttpRequestException: {reqEx.Message}");
                if (reqEx.InnerException != null)
                {
                    Trace.WriteLine($"[CheckQuota] 内部异常: {reqEx.InnerException.Message}");
                }
                throw new SummaryApiException(LanguageService.GetString("Err_QuotaConnect"));
            }
            catch (Exception ex)
            {
                // Everything else lands here, including a timeout, unparsable JSON, or a null
                // deserialization result hitting ContainsKey; all of it is reported as
                // Err_ServiceConnect.
                Trace.WriteLine($"[CheckQuota] 发生异常: {ex.Message}");
                throw new SummaryApiException(LanguageService.GetString("Err_ServiceConnect"));
            }
        }

        /// <summary>
        /// 请求服务器对传入的对话原始文本(例如拼接的 Aggregated)按模板生成总结
        /// </summary>
        public static async Task<string> GenerateSummaryAsync(string aggregatedText, string outputLanguage, string template = "summary_template_common")
        {
            // Unlike the quota check, this method requires all three config values, checked
            // through IsValid.
            if (GlobalState.SummaryConfig == null || !GlobalState.SummaryConfig.IsValid)
            {
                throw new SummaryApiException(LanguageService.GetString("Err_ConfigLost"));
            }

            string currentSn = GlobalState.DeviceSn;
            
            // remove region suffix from outputLanguage if exists (e.g., "ja-JP" -> "ja", "zh-CN" -> "zh")
            string targetLangCode = outputLanguage;
            if (!string.IsNullOrEmpty(targetLangCode))
            {
                int dashIdx = targetLangCode.IndexOf('-');
                // The code is split only at a dash after the first character. A value with no
                // dash, or one starting with a dash, is sent unchanged.
                if (dashIdx > 0)
                {
                    targetLangCode = targetLangCode.Substring(0, dashIdx);
                }
            }

            string summaryUrl = GlobalState.SummaryConfig.SummaryUrl;

            try
            {
                string prefixedAggregatedText = aggregatedText;
                // Languages outside the four prefixes checked here get an instruction prepended to
                // the transcript, using the full code. For example, "fr-FR" sends text starting
                // with "[Output Language: fr-FR]", while output_language is "fr".
                if (!string.IsNullOrEmpty(outputLanguage) && 
                    !outputLanguage.StartsWith("zh") && 
                    !outputLanguage.StartsWith("en") && 
                    !outputLanguage.StartsWith("ja") && 
                    !outputLanguage.StartsWith("ko"))
                {
                    prefixedAggregatedText = $"[Output Language: {outputLanguage}]\n{aggregatedText}";
                }

                // The form body is built by hand with each value run through WebUtility.UrlEncode,
                // then sent with an explicit form content type.
                string postData = $"sn={WebUtility.UrlEncode(currentSn)}&type={WebUtility.UrlEncode(GlobalState.SummaryConfig.Engine)}&text={WebUtility.UrlEncode(prefixedAggregatedText)}&default_template={WebUtility.UrlEncode(template)}&output_language={WebUtility.UrlEncode(targetLangCode)}";
                var requestContent = new StringContent(postData, Encoding.UTF8, "application/x-www-form-urlencoded");

                Trace.WriteLine("=====================================");
                Trace.WriteLine($"[GenerateSummary] 请求 URL: {summaryUrl}");
                Trace.WriteLine($"   {postData.Substring(0, Math.Min(postData.Length, 150))}... <截断>");
                Trace.WriteLine("=====================================");

                var response = await _httpClient.PostAsync(summaryUrl, requestContent);
                
                Trace.WriteLine($"[GenerateSummary] 服务器返回状态码: {(int)response.StatusCode} {response.ReasonPhrase}");
                response.EnsureSuccessStatusCode();

                string strResult = await response.Content.ReadAsStringAsync();
                
                var serializer = new JavaScriptSerializer();
                var jsonObj = serializer.Deserialize<Dictionary<string, object>>(strResult);

                // A body with a data field returns that field's string form. A body with only msg,
                // or with neither key, is treated as malformed.
                if (jsonObj != null)
                {
                    if (jsonObj.ContainsKey("data"))
                    {
                        return jsonObj["data"].ToString();
                    }
                    else if (jsonObj.ContainsKey("msg"))
                    {
                        throw new SummaryApiException(LanguageService.GetString("Err_FormatInvalid"));
                    }
                }

                throw new SummaryApiException(LanguageService.GetString("Err_FormatInvalid"));
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its timeout as TaskCanceledException, so a summary that
                // outlasts the client timeout ends up here as Err_Timeout.
                throw new SummaryApiException(LanguageService.GetString("Err_Timeout"));
            }
            catch (HttpRequestException ex)
            {
                Trace.WriteLine($"[GenerateSummary] 网络错误 HttpRequestException: {ex.Message}");
                if (ex.InnerException != null)
                {
                    Trace.WriteLine($"[GenerateSummary] 内部异常 HttpRequestException.InnerException: {ex.InnerException.Message}");
                }
                throw new SummaryApiException(LanguageService.GetString("Err_NoNetworkAI"));
            }
            catch (Exception ex)
            {
                // This catch also receives the SummaryApiException thrown inside the try for a
                // malformed response and rewraps it with the same message, so callers still see
                // the Err_FormatInvalid text.
                Trace.WriteLine($"[GenerateSummary] 发生异常 System.Exception: {ex.Message}");
                Trace.WriteLine($"[GenerateSummary] 堆栈跟踪: {ex.StackTrace}");
                throw new SummaryApiException(ex.Message);
            }
        }
    }
}
