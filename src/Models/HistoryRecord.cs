using System;
using System.Collections.ObjectModel;

namespace ZenvoVo.UI.Models
{
    /// <summary>
    /// 历史记录数据模型
    /// </summary>
    public class HistoryRecord : ModelBase
    {
        private string _title;
        private bool _isSelected;

        /// <summary>
        /// 唯一ID，采用 yyyyMMdd_HHmmss 格式
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 录音模式名称 (例如 CallMeeting)
        /// </summary>
        public string Mode { get; set; }

        /// <summary>
        /// 录音开始时间
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// 源语言，例如 "en-US", "zh-CN", "" (未知)
        /// </summary>
        public string SourceLanguage { get; set; }

        /// <summary>
        /// 目标语言
        /// </summary>
        public string TargetLanguage { get; set; }

        /// <summary>
        /// 记录标题 (用户可自由重命名)
        /// </summary>
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        /// <summary>
        /// 在 UI 中是否被选中 (用于批量导出和批量删除)
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        /// <summary>
        /// 对应的音频文件路径
        /// </summary>
        public string AudioFilePath { get; set; }

        /// <summary>
        /// 供搜索使用的聚合字符串
        /// </summary>
        public string SearchContent { get; set; }

        /// <summary>
        /// 双语消息列表
        /// </summary>
        public ObservableCollection<TranslationMessage> Messages { get; set; }

        /// <summary>
        /// 格式化为易读的日期字符串
        /// </summary>
        public string FormattedTime
        {
            get
            {
                // An Id in yyyyMMdd_HHmmss form is shown exactly as written, with no time zone
                // conversion. Only when it fails to parse does StartTime get converted to local
                // time.
                if (!string.IsNullOrEmpty(Id) && DateTime.TryParseExact(Id, "yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedTime))
                {
                    return parsedTime.ToString("yyyy-MM-dd HH:mm:ss");
                }
                return StartTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            }
        }
    }
}
