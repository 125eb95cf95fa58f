/*
 * Keeps the application settings as one JSON file under the roaming AppData folder and resolves
 * the history folder from them. The path is built on every access and the file is read again on
 * each GetConfig call, so nothing is cached and callers see what was last saved.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace ZenvoVo.UI.Services
{
    /// <summary>
    /// 应用全局配置（开机自启、自定义历史记录目录）
    /// </summary>
    public class AppConfig
    {
        public bool AutoStart { get; set; }
        public string CustomHistoryPath { get; set; }
    }

    /// <summary>
    /// 应用配置服务：配置以 JSON 保存在 SettingsService 的配置目录中
    /// </summary>
    public static class AppConfigService
    {
        // 每次调用时重新读取 AppData，与 SummaryService 的目录规则一致
        private static string ConfigPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RennoVex", "Settings", "AppConfig.json");

        /// <summary>
        /// 读取配置；文件不存在或损坏时返回默认配置，从不返回 null
        /// </summary>
        public static AppConfig GetConfig()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    // Properties absent from the JSON keep their defaults; a file holding just
                    // null falls through to a fresh default object.
                    var config = new JavaScriptSerializer().Deserialize<AppConfig>(File.ReadAllText(ConfigPath));
                    if (config != null) return config;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("读取应用配置失败: " + ex.Message);
            }
            return new AppConfig();
        }

        /// <summary>
        /// 保存配置到磁盘
        /// </summary>
        public static void SaveConfig(AppConfig config)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                // Errors are only traced, so a caller cannot tell whether the save reached the
                // disk.
                File.WriteAllText(ConfigPath, new JavaScriptSerializer().Serialize(config));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("保存应用配置失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 历史记录根目录：自定义目录已设置且存在时使用它，否则为 %AppData%\RennoVex\History
        /// </summary>
        public static string GetHistoryPath()
        {
            var config = GetConfig();
            // A custom folder that no longer exists is skipped for this call without changing the
            // stored setting, so it is used again once it reappears.
            if (!string.IsNullOrEmpty(config.CustomHistoryPath) && Directory.Exists(config.CustomHistoryPath))
            {
                return config.CustomHistoryPath;
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RennoVex", "History");
        }
    }
}
