using System.IO;
using System.Linq;
using System.Windows.Forms;
using MultiFormatConverter.Models;
using Xunit;
using static MultiFormatConverter.Tests.TestSupport;

namespace MultiFormatConverter.Tests
{
    /// <summary>The main window and its batch queue.</summary>
    public class MainFormTests
    {
        /// <summary>Adds the files as the 文件 menu does.</summary>
        internal static void AddFiles(MainForm form, params string[] paths) => Call(form, "AddFiles", new object[] { paths });

        /// <summary>Picks a template for one extension in the 转换格式 tab, as a user does.</summary>
        internal static void PickRule(MainForm form, string extension, string templateName)
        {
            var extensions = Field<ListBox>(form, "lbExtensions");
            extensions.SelectedItem = extension;
            var templates = Field<ComboBox>(form, "cboTemplate");
            templates.SelectedItem = templates.Items.Cast<ConversionTemplate>().First(t => t.TemplateName == templateName);
        }

        /// <summary>开始转换, then waits until the batch has ended.</summary>
        internal static void Convert(MainForm form)
        {
            Call(form, "BtnStartConvert_Click", form, System.EventArgs.Empty);
            var start = Field<Button>(form, "btnStartConvert");
            PumpUntil(() => start.Enabled);
        }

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
    

        [Fact]
        public void ExtensionRule_OnBuiltInTemplate_ConvertsWithThatTemplate()
        {
            string dir = NewDir(), output = Path.Combine(dir, "out");
            SaveSettings(s => { s.DefaultOutputPath = output; s.CompletionNotification = CompletionNotification.None; });
            Tone(dir, "a1.wav");
            Tone(dir, "b1.mp3");
            OnUiThread(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    AddFiles(form, Path.Combine(dir, "a1.wav"), Path.Combine(dir, "b1.mp3"));
                    PickRule(form, "wav", "MP3 高质量");
                    PickRule(form, "mp3", "WAV 无损");
                    Convert(form);
                }
            });
            Assert.Equal("320000", Probe(Path.Combine(output, "a1.mp3"), "stream=bit_rate"));
            Assert.Equal("pcm_s16le", Probe(Path.Combine(output, "b1.wav"), "stream=codec_name"));
        }
    }
}
