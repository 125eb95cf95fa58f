/*
 * Tests the summary API client against a local HTTP server that answers a fixed list of replies in
 * order and records each request body. It covers the quota check and summary generation: the form
 * fields sent, how replies are read, and which localized error each configuration, status or reply
 * problem raises. GlobalState and LanguageService are static, so each test saves the config, the
 * stored device serial and the language on construction and restores them in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using ZenvoVo.UI.Models;
using ZenvoVo.UI.Services;

namespace ZenvoVo.UI.Tests
{
    public class SummaryApiServiceTests : IDisposable
    {
        /// <summary>
        /// Gives direct access to the stored serial, used to save, restore and clear it.
        /// </summary>
        private static readonly FieldInfo SnField = typeof(GlobalState).GetField("_deviceSn", BindingFlags.NonPublic | BindingFlags.Static);
        private readonly SummaryApiConfig _oldConfig = GlobalState.SummaryConfig;
        private readonly object _oldSn = SnField.GetValue(null);

        /// <summary>
        /// Error texts are compared in zh-CN, set before every test.
        /// </summary>
        public SummaryApiServiceTests() => LanguageService.SetLanguage("zh-CN");

        public void Dispose()
        {
            GlobalState.SummaryConfig = _oldConfig;
            SnField.SetValue(null, _oldSn);
            LanguageService.SetLanguage("zh-CN");
        }

        /// <summary>本机 HttpListener：按顺序回答给定的 (状态码, 正文)，记录请求正文；Dispose 时停止</summary>
        private sealed class Server : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public readonly List<string> Bodies = new List<string>();
            public readonly string Url;

            public Server(params (int status, string body)[] replies)
            {
                // Binding to port 0 lets the OS choose a free port; the TCP listener is stopped so
                // HttpListener can take that port.
                var tcp = new TcpListener(IPAddress.Loopback, 0);
                tcp.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/";
                tcp.Stop();
                _listener.Prefixes.Add(Url);
                _listener.Start();
                Task.Run(() =>
                {
                    try
                    {
                        // One request is served per reply, in order; once the list is used up
                        // nothing answers further requests.
                        foreach (var r in replies)
                        {
                            var ctx = _listener.GetContext();
                            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                                lock (Bodies) Bodies.Add(reader.ReadToEnd());
                            byte[] bytes = Encoding.UTF8.GetBytes(r.body);
                            ctx.Response.StatusCode = r.status;
                            ctx.Response.ContentLength64 = bytes.Length;
                            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            ctx.Response.Close();
                        }
                    }
                    catch (Exception) { } // listener closed
                });
            }

            /// <summary>
            /// Decodes the i-th body as form data, splitting each pair at its first '=' only, so an
            /// encoded value such as a&amp;b=c comes back whole.
            /// </summary>
            public Dictionary<string, string> Form(int i) => Bodies[i].Split('&').Select(kv => kv.Split(new[] { '=' }, 2))
                .ToDictionary(a => WebUtility.UrlDecode(a[0]), a => WebUtility.UrlDecode(a[1]));

            public void Dispose() => _listener.Close();
        }

        /// <summary>
        /// The server answers every path under its prefix, so summary and quota calls share one
        /// reply queue.
        /// </summary>
        private static SummaryApiConfig Config(Server s) =>
            new SummaryApiConfig { Engine = "deepseek", SummaryUrl = s.Url + "summary", QuotaUrl = s.Url + "quota" };

        private static async Task AssertFails(string key, Func<Task> call)
        {
            var ex = await Assert.ThrowsAsync<SummaryApiException>(call);
            Assert.NotEqual(key, ex.Message); // 文本来自语言表，而非键名
            Assert.Equal(LanguageService.GetString(key), ex.Message);
        }

        [Fact]
        public async Task CheckQuota_PostsSnAndEngine_ReadsNumsAsNumberOrString_Else99()
        {
            using (var s = new Server((200, "{\"nums\":5}"), (200, "{\"nums\":\"7\"}"), (200, "{\"msg\":\"ok\"}")))
            {
                GlobalState.SummaryConfig = Config(s);
                GlobalState.DeviceSn = "sn-1";

                Assert.Equal(5, await SummaryApiService.CheckQuotaAsync());
                Assert.Equal(7, await SummaryApiService.CheckQuotaAsync());
                // nums is accepted as a number or a numeric string; a reply without it gives 99.
                Assert.Equal(99, await SummaryApiService.CheckQuotaAsync());
                // The serial is sent upper-cased in the sn field, with the engine name as type.
                Assert.Equal("SN-1", s.Form(0)["sn"]);
                Assert.Equal("deepseek", s.Form(0)["type"]);
            }
        }

        [Fact]
        public async Task CheckQuota_WithoutQuotaUrl_MessageDependsOnKnownSn()
        {
            GlobalState.SummaryConfig = null;
            SnField.SetValue(null, null);
            // With neither config nor serial the error is Err_NoConfig; no server is needed
            // because nothing is sent.
            await AssertFails("Err_NoConfig", SummaryApiService.CheckQuotaAsync);

            // 已读到 SN 说明配置拉取失败：提示网络/客服
            GlobalState.SummaryConfig = new SummaryApiConfig { Engine = "deepseek", SummaryUrl = "http://x/", QuotaUrl = "" };
            GlobalState.DeviceSn = "X123";
            await AssertFails("Err_NetworkOrAuthFailed", SummaryApiService.CheckQuotaAsync);
        }

        [Fact]
        public async Task CheckQuota_ServerErrorOrBadReply_RaisesLocalizedError()
        {
            using (var s = new Server((500, "boom"), (200, "not json")))
            {
                GlobalState.SummaryConfig = Config(s);
                // A 500 status maps to Err_QuotaConnect, while a 200 whose body is not JSON maps
                // to Err_ServiceConnect.
                await AssertFails("Err_QuotaConnect", SummaryApiService.CheckQuotaAsync);
                await AssertFails("Err_ServiceConnect", SummaryApiService.CheckQuotaAsync);
            }
        }

        [Fact]
        public async Task GenerateSummary_PostsForm_LanguageRule_ReturnsData()
        {
            using (var s = new Server((200, "{\"data\":\"纪要正文\",\"msg\":\"ok\"}"), (200, "{\"data\":\"B\"}")))
            {
                GlobalState.SummaryConfig = Config(s);
                GlobalState.DeviceSn = "dev 1";

                Assert.Equal("纪要正文", await SummaryApiService.GenerateSummaryAsync("你好 a&b=c", "fr-FR"));
                var f = s.Form(0);
                Assert.Equal("DEV 1", f["sn"]);
                Assert.Equal("deepseek", f["type"]);
                // For fr the text gains an [Output Language: ...] line with the full code, while
                // output_language keeps only the part before '-'. Without a template argument,
                // summary_template_common is sent.
                Assert.Equal("[Output Language: fr-FR]\n你好 a&b=c", f["text"]);
                Assert.Equal("summary_template_common", f["default_template"]);
                Assert.Equal("fr", f["output_language"]);

                // zh/en/ja/ko: no prefix on the text
                Assert.Equal("B", await SummaryApiService.GenerateSummaryAsync("t", "ja-JP", "tpl_todo"));
                f = s.Form(1);
                Assert.Equal("t", f["text"]);
                Assert.Equal("ja", f["output_language"]);
                Assert.Equal("tpl_todo", f["default_template"]);
            }
        }

        [Fact]
        public async Task GenerateSummary_InvalidConfigMsgOnlyOrServerError_Raises()
        {
            using (var s = new Server((200, "{\"msg\":\"quota exceeded\"}"), (500, "boom")))
            {
                GlobalState.SummaryConfig = new SummaryApiConfig { Engine = "", SummaryUrl = s.Url, QuotaUrl = s.Url };
                // An empty Engine fails before any request, so the first reply is left for the
                // next call.
                await AssertFails("Err_ConfigLost", () => SummaryApiService.GenerateSummaryAsync("t", "zh-CN"));

                GlobalState.SummaryConfig = Config(s);
                // A 200 reply with msg but no data counts as invalid format; the following 500
                // then maps to Err_NoNetworkAI.
                await AssertFails("Err_FormatInvalid", () => SummaryApiService.GenerateSummaryAsync("t", "zh-CN"));
                await AssertFails("Err_NoNetworkAI", () => SummaryApiService.GenerateSummaryAsync("t", "zh-CN"));
                Assert.Equal(2, s.Bodies.Count); // invalid config sent nothing
            }
        }
    }
}
