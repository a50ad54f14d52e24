using System.Linq;

namespace MultiFormatConverter
{
    /// <summary>
    /// 多声道音频的声道选择对话框。每个声道一行（声道 1, 声道 2, …），
    /// SelectedIndices 仍从 0 开始，{channel} 由 ConversionEngine 按 1 开始填写。
    /// </summary>
    public class MultiChannelSelectForm : MultiTrackSelectForm
    {
        public MultiChannelSelectForm(string fileName, int channels)
            : base(fileName, Enumerable.Range(1, channels).Select(ch => "声道 " + ch),
                "{filename}_ch{channel}.{ext}", "选择要分离的声道")
        {
            this.Name = "MultiChannelSelectForm";
        }
    }
}
