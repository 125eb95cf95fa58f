/*
 * Checks the static language service. Switching the active table changes looked-up texts and
 * raises LanguageChanged, and the embedded zh-CN, zh-TW and en-US tables must share the same keys
 * and the same {n} placeholders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Xunit;
using ZenvoVo.UI.Services;

namespace ZenvoVo.UI.Tests
{
    public class LanguageServiceTests
    {
        [Fact]
        public void SwitchingLanguageChangesTextsAndRaisesEvent()
        {
            int raised = 0;
            Action handler = () => raised++;
            LanguageService.LanguageChanged += handler;
            try
            {
                LanguageService.SetLanguage("zh-CN");
                string chinese = LanguageService.GetString("Sum_ExportSuccess");
                LanguageService.SetLanguage("en-US");
                string english = LanguageService.GetString("Sum_ExportSuccess");

                Assert.Equal("en-US", LanguageService.CurrentLanguage);
                Assert.NotEqual(chinese, english);
                Assert.NotEqual("Sum_ExportSuccess", english);
                // One event per SetLanguage call.
                Assert.Equal(2, raised);
                Assert.Equal("No_Such_Key", LanguageService.GetString("No_Such_Key"));
            }
            finally
            {
                // The service is static and shared with other tests, so the handler is removed and
                // zh-CN restored even when an assert fails.
                LanguageService.LanguageChanged -= handler;
                LanguageService.SetLanguage("zh-CN");
            }
        }

        [Fact]
        public void AllTablesHaveSameKeysAndPlaceholders()
        {
            var asm = typeof(LanguageService).Assembly;
            var tables = new[] { "zh-CN", "zh-TW", "en-US" }.ToDictionary(code => code, code =>
            {
                // Single fails if a table is missing or if two resources match the
                // .Languages.<code>.json suffix.
                string name = asm.GetManifestResourceNames().Single(n => n.EndsWith(".Languages." + code + ".json"));
                using (var reader = new StreamReader(asm.GetManifestResourceStream(name)))
                    return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
            });
            // 格式串的 {n} 占位符在各语言中必须一致，否则 string.Format 抛异常或丢参数
            Func<string, string> holes = text => string.Join(",", Regex.Matches(text, @"\{\d+\}").Cast<Match>().Select(m => m.Value).OrderBy(v => v).Distinct());
            var reference = tables["zh-CN"];
            Assert.NotEmpty(reference);
            foreach (var table in tables)
            {
                // Key sets are compared as ordinally sorted sequences, so order in the file does
                // not matter but a missing or extra key fails.
                Assert.Equal(reference.Keys.OrderBy(k => k, StringComparer.Ordinal), table.Value.Keys.OrderBy(k => k, StringComparer.Ordinal));
                foreach (var key in reference.Keys)
                    Assert.True(holes(reference[key]) == holes(table.Value[key]), table.Key + ": " + key);
            }
        }
    }
}
