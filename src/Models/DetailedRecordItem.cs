namespace ZenvoVo.UI.Models
{
    /// <summary>
    /// 发送给后端大模型整理的单条语料项目
    /// </summary>
    public class DetailedRecordItem
    {
        /// <summary>
        /// 发声者名称
        /// </summary>
        public string Speaker { get; set; }

        /// <summary>
        /// 文本语料内容
        /// </summary>
        public string Content { get; set; }
    }
}
