using System;
using System.Collections.Generic;

namespace ZenvoVo.UI.Models
{
    /// <summary>
    /// 纪要项目条目记录 (WPF 数据绑定属性)
    /// </summary>
    public class SummaryRecord : ModelBase
    {
        private string _title;
        private string _content;

        /// <summary>
        /// 唯一编号
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 标题 (支持生成后修改)
        /// </summary>
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// 读取内容的语言 (如 "Chinese" / "English")
        /// </summary>
        public string InputLanguage { get; set; }

        /// <summary>
        /// 输出内容的语种转换 (如 "中文" / "English")
        /// </summary>
        public string OutputLanguage { get; set; }

        /// <summary>
        /// 源记录 ID 集合
        /// </summary>
        public List<string> SourceRecordIds { get; set; }

        /// <summary>
        /// Kept in parallel with SourceRecordIds; nothing here keeps the two lists the same length.
        /// </summary>
        public List<string> SourceRecordTitles { get; set; }

        /// <summary>
        /// AI 处理后返回的纪要文本内容 (Markdown Format)
        /// </summary>
        public string Content
        {
            get => _content;
            set => SetProperty(ref _content, value);
        }

        /// <summary>
        /// ToLocalTime treats an Unspecified Kind as UTC, so CreatedAt should be stored as UTC or
        /// local with its Kind set.
        /// </summary>
        public string FormattedDate => CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

        /// <summary>
        /// The "依据"/"输出" labels are fixed Chinese text and are not localized.
        /// </summary>
        public string LanguageTag => $"依据:{InputLanguage} | 输出:{OutputLanguage}";
    }

    /// <summary>
    /// 语言选项模型
    /// </summary>
    public class LanguageModel
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public override string ToString() => Name;
        /// <summary>
        /// Two models are equal when their Code matches and Name is ignored, so selection binding
        /// still finds an item rebuilt with a different display name.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is LanguageModel model && Code == model.Code;
        }

        public override int GetHashCode()
        {
            return Code?.GetHashCode() ?? 0;
        }
    }
}
