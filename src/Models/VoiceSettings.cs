/*
 * Defines per-mode voice and floating-window preferences and stores them as JSON files, one per
 * mode, under the user's roaming application-data folder. GetSettings and SaveSettings both build
 * the path with GetFilePath, so a mode name maps to the same file for reading and writing. Both
 * catch and trace their errors, so a failed read returns defaults and a failed write is only
 * traced.
 */
using System;
using System.IO;
using System.Windows;

namespace ZenvoVo.UI.Models
{
    /// <summary>
    /// 声音与界面显示配置
    /// </summary>
    public class VoiceSettings
    {
        /// <summary>
        /// These defaults apply to new instances and also to keys missing from a saved file,
        /// because the deserializer builds the object through this constructor and sets only the
        /// keys present in the JSON. MyLanguage and OpponentLanguage get no default and stay null.
        /// The documented ranges are not enforced; any number read from the file is kept.
        /// </summary>
        public VoiceSettings()
        {
            // 默认配置
            ListenOpponentOriginal = true;
            ListenOpponentTranslated = true;
            OutputMyOriginal = true;
            OutputMyTranslated = false;
            MicVoiceGender = "Female";
            SpeakerVoiceGender = "Female";
            TranslationSpeed = 1.0; // 正常速度 1.0X（范围：0.5X - 2.0X）
            ExtensionFontSize = 24.0;
            ExtensionOpacity = 0.85;
            EnableFloatingWindow = false;
        }

        /// <summary>
        /// 是否播放对方的原文语音 (ttsq)
        /// </summary>
        public bool ListenOpponentOriginal { get; set; }

        /// <summary>
        /// 是否播放对方的译后语音 (ttshq)
        /// </summary>
        public bool ListenOpponentTranslated { get; set; }

        /// <summary>
        /// 是否播放我的原文语音 (ttsy)
        /// </summary>
        public bool OutputMyOriginal { get; set; }

        /// <summary>
        /// 是否播放我的译后语音 (ttshy)
        /// </summary>
        public bool OutputMyTranslated { get; set; }

        /// <summary>
        /// 麦克风提示声音说话人 (tone1)
        /// </summary>
        public string MicVoiceGender { get; set; }

        /// <summary>
        /// 扬声器提示声音说话人 (tone2)
        /// </summary>
        public string SpeakerVoiceGender { get; set; }

        /// <summary>
        /// 语音播报速度 (0.5 - 2.0)
        /// </summary>
        public double TranslationSpeed { get; set; }

        /// <summary>
        /// 浮窗字号大小
        /// </summary>
        public double ExtensionFontSize { get; set; }

        /// <summary>
        /// 浮窗透明度 (0.1 - 1.0)
        /// </summary>
        public double ExtensionOpacity { get; set; }

        /// <summary>
        /// 是否启用翻译浮窗
        /// </summary>
        public bool EnableFloatingWindow { get; set; }

        /// <summary>
        /// 源语言标识 (如 "ZH")，用于支持动态斜体
        /// </summary>
        public string MyLanguage { get; set; }

        /// <summary>
        /// 目标语言标识 (如 "UN")，用于支持动态斜体
        /// </summary>
        public string OpponentLanguage { get; set; }
    }

    /// <summary>
    /// 声音与界面配置持久化服务 (JSON)
    /// </summary>
    public static class SettingsService
    {
        // 存储于：用户 AppData\Roaming 下的 Settings 目录
        private static readonly string SettingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RennoVex", "Settings");

        /// <summary>
        /// 读取配置（支持 Max 和 Expert 模式隔离）
        /// </summary>
        public static VoiceSettings GetSettings(string mode)
        {
            // A missing file returns a fresh default instance; a file that exists but cannot be
            // read or parsed is traced and also yields defaults.
            try
            {
                string filePath = GetFilePath(mode);
                if (File.Exists(filePath))
                {
                    string json = File.ReadAllText(filePath);
                    return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<VoiceSettings>(json);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("读取配置失败 ({0}): {1}", mode, ex.Message));
            }
            return new VoiceSettings(); // 返回包含默认值的实例
        }

        /// <summary>
        /// 保存配置到磁盘文件
        /// </summary>
        public static void SaveSettings(string mode, VoiceSettings settings)
        {
            try
            {
                // Creates the folder on the first save; reading never creates it.
                if (!Directory.Exists(SettingsDir))
                {
                    Directory.CreateDirectory(SettingsDir);
                }

                string filePath = GetFilePath(mode);
                string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(settings);
                // Overwrites the whole file with every property, including null language fields.
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("保存配置失败 ({0}): {1}", mode, ex.Message));
            }
        }

        private static string GetFilePath(string mode)
        {
            // The mode string is used verbatim in the file name, so "Max" gives Max_settings.json
            // and each mode keeps its own file.
            return Path.Combine(SettingsDir, string.Format("{0}_settings.json", mode));
        }
    }
}
