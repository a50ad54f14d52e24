using System.Windows.Forms;
using Xunit;
using static MultiFormatConverter.Tests.TestSupport;

namespace MultiFormatConverter.Tests
{
    /// <summary>The main window and its batch queue.</summary>
    public class MainFormTests
    {
        [Fact]
        public void MainWindow_ShowsToolsFoundAndTheManual()
        {
            SaveSettings();
            OnUiThread(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    Application.DoEvents();
                    Assert.Equal("FFmpeg: ✓ | Pandoc: ✓", Field<ToolStripStatusLabel>(form, "statusLabelTools").Text);
                    Assert.Contains("--cli", Field<RichTextBox>(form, "rtbHelpText").Text);
                }
            });
        }
    }
}
