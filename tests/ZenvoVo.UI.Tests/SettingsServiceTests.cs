/*
 * Checks per-mode voice settings and the app config. Saved values must read back, unset fields
 * keep their defaults, and missing or unreadable files give default objects instead of exceptions.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;
using ZenvoVo.UI.Models;
using ZenvoVo.UI.Services;

namespace ZenvoVo.UI.Tests
{
    public class SettingsServiceTests
    {
        [Fact]
        public void SettingsAreKeptPerModeAndBadFilesGiveDefaults()
        {
            using (new TempAppData())
            {
                // SettingsDir 只在首次使用时计算一次，按实际目录放置/清理文件
                string dir = (string)typeof(SettingsService).GetField("SettingsDir", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                bool existed = Directory.Exists(dir);
                // Guid-based mode names keep these files apart from any others in SettingsDir,
                // which may lie outside the temp folder.
                string id = Guid.NewGuid().ToString("N"), max = "Max" + id, expert = "Expert" + id, bad = "Bad" + id;
                try
                {
                    // Each mode is stored as <mode>_settings.json, the name the corrupt-file step
                    // writes to.
                    SettingsService.SaveSettings(max, new VoiceSettings { TranslationSpeed = 1.5, OutputMyTranslated = true, MyLanguage = "ZH" });
                    SettingsService.SaveSettings(expert, new VoiceSettings { TranslationSpeed = 0.75, ListenOpponentOriginal = false });

                    VoiceSettings a = SettingsService.GetSettings(max), b = SettingsService.GetSettings(expert);
                    Assert.Equal(1.5, a.TranslationSpeed);
                    Assert.True(a.OutputMyTranslated);
                    Assert.Equal("ZH", a.MyLanguage);
                    // Fields not set when saving come back with defaults, e.g.
                    // ListenOpponentOriginal true for max.
                    Assert.True(a.ListenOpponentOriginal);
                    Assert.Equal(0.75, b.TranslationSpeed);
                    Assert.False(b.ListenOpponentOriginal);
                    Assert.False(b.OutputMyTranslated);

                    // 文件不存在：默认值
                    VoiceSettings missing = SettingsService.GetSettings("None" + id);
                    Assert.Equal(1.0, missing.TranslationSpeed);
                    Assert.Equal(24.0, missing.ExtensionFontSize);
                    Assert.Equal("Female", missing.MicVoiceGender);

                    // 文件损坏：默认值，不抛异常
                    File.WriteAllText(Path.Combine(dir, bad + "_settings.json"), "{ not json");
                    VoiceSettings corrupt = SettingsService.GetSettings(bad);
                    Assert.Equal(1.0, corrupt.TranslationSpeed);
                    Assert.Equal(0.85, corrupt.ExtensionOpacity);
                    Assert.True(corrupt.ListenOpponentOriginal);
                }
                finally
                {
                    // Only this test's files are removed, and the folder goes only if it did not
                    // exist before.
                    foreach (string mode in new[] { max, expert, bad })
                        if (Directory.Exists(dir)) File.Delete(Path.Combine(dir, mode + "_settings.json"));
                    if (!existed && Directory.Exists(dir)) Directory.Delete(dir, true);
                }
            }
        }
    }

    /// <summary>
    /// Runs inside TempAppData, so GetConfig starts without a saved file.
    /// </summary>
    public class AppConfigServiceTests
    {
        [Fact]
        public void ConfigRoundTripsAndBadFilesGiveDefault()
        {
            using (var env = new TempAppData())
            {
                AppConfig missing = AppConfigService.GetConfig();
                Assert.NotNull(missing);
                Assert.False(missing.AutoStart);
                Assert.Null(missing.CustomHistoryPath);

                // The non-ASCII path checks that text survives save and load unchanged.
                AppConfigService.SaveConfig(new AppConfig { AutoStart = true, CustomHistoryPath = @"D:\记录" });
                AppConfig saved = AppConfigService.GetConfig();
                Assert.True(saved.AutoStart);
                Assert.Equal(@"D:\记录", saved.CustomHistoryPath);

                // The config lives in Settings/AppConfig.json under RennoVex.
                string path = Path.Combine(env.RennoVex, "Settings", "AppConfig.json");
                File.WriteAllText(path, "{ broken");
                Assert.False(AppConfigService.GetConfig().AutoStart);
                File.WriteAllText(path, "null");   // 反序列化得到 null 时也不返回 null
                Assert.NotNull(AppConfigService.GetConfig());
            }
        }
    }
}
