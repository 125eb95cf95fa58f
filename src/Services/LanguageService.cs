/*
 * Looks up UI text by key in the current language, loading each language's JSON string table from
 * embedded resources on first use and caching it. SetLanguage only records the code and raises
 * LanguageChanged; listeners then re-read their text through GetString, which falls back to the
 * key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace ZenvoVo.UI.Services
{
    /// <summary>
    /// 界面多语言服务：字符串表为嵌入资源 Languages/&lt;code&gt;.json
    /// </summary>
    public static class LanguageService
    {
        /// <summary>
        /// Keys are compared case-sensitively, so "en-us" and "en-US" are cached separately even
        /// though the resource lookup ignores case.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> _tables = new Dictionary<string, Dictionary<string, string>>();

        public static string CurrentLanguage { get; private set; } = "zh-CN";

        public static event Action LanguageChanged;

        /// <summary>
        /// 切换界面语言（zh-CN / zh-TW / en-US），未知代码照存，其文本回退为键名
        /// </summary>
        public static void SetLanguage(string code)
        {
            CurrentLanguage = code;
            Trace.WriteLine("[LanguageService] 切换语言: " + code);
            // Raised even when the code is unchanged or unknown.
            LanguageChanged?.Invoke();
        }

        /// <summary>
        /// 取当前语言的文本，没有该条目时返回键名本身
        /// </summary>
        public static string GetString(string key)
        {
            string value;
            return GetTable(CurrentLanguage).TryGetValue(key, out value) ? value : key;
        }

        // 按语言懒加载并缓存字符串表
        private static Dictionary<string, string> GetTable(string code)
        {
            lock (_tables)
            {
                Dictionary<string, string> table;
                // Missing or unreadable languages are cached as an empty table, so the load is not
                // retried and every key comes back unchanged.
                if (_tables.TryGetValue(code, out table)) return table;

                table = new Dictionary<string, string>();
                try
                {
                    var asm = Assembly.GetExecutingAssembly();
                    // Matches by resource-name suffix ignoring case and takes the first hit, so
                    // the namespace prefix of the resource does not matter.
                    string name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".Languages." + code + ".json", StringComparison.OrdinalIgnoreCase));
                    if (name != null)
                    {
                        using (var reader = new StreamReader(asm.GetManifestResourceStream(name)))
                        {
                            // The JSON must be one flat object mapping strings to strings.
                            table = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
                        }
                    }
                    else
                    {
                        Trace.WriteLine("[LanguageService] 未找到语言资源: " + code);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[LanguageService] 加载语言资源失败: " + ex.Message);
                }
                _tables[code] = table;
                return table;
            }
        }
    }
}
