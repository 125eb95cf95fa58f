namespace ZenvoVo.UI.Models
{
    /// <summary>
    /// SummaryApi AI 文本处理 API 连接配置
    /// 包含用于总结的 URL 以及额度拉取的 URL
    /// </summary>
    public class SummaryApiConfig
    {
        /// <summary>
        /// SummaryApi 引擎类型 (例如 deepseek)
        /// </summary>
        public string Engine { get; set; }

        /// <summary>
        /// 文本总结接口 URL
        /// </summary>
        public string SummaryUrl { get; set; }

        /// <summary>
        /// 剩余额度拉取接口 URL
        /// </summary>
        public string QuotaUrl { get; set; }

        /// <summary>
        /// 是否获取正常
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(Engine) && !string.IsNullOrEmpty(SummaryUrl) && !string.IsNullOrEmpty(QuotaUrl);
    }
}
