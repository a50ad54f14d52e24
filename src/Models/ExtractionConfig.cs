using System.Collections.Generic;

namespace MultiFormatConverter.Models
{
    /// <summary>
    /// 音轨提取 / 声道分离的用户选择（按源文件路径保存在 MainForm.CustomExtractionRules 中）
    /// </summary>
    public class ExtractionConfig
    {
        /// <summary>选中的音轨或声道序号（从 0 开始）</summary>
        public List<int> SelectedTrackIndices { get; set; }

        /// <summary>输出文件命名规则，如 {filename}_track{track}.{ext}</summary>
        public string NamingPattern { get; set; }
    }
}
