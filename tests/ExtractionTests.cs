/*
 * Exercises track extraction and channel splitting in the main window, plus the CLI extract
 * template. MainForm runs on the UI thread, and each dialog it shows is passed to a callback that
 * can read its rows and tick a choice. ConvertWithDialog saves settings with the output folder and
 * no completion notice. It then adds the files, sets a rule for the first file's extension and
 * converts, returning the final status text. The outputs are checked by file name and by probed
 * stream fields.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MultiFormatConverter.Models;
using Xunit;
using static MultiFormatConverter.Tests.MainFormTests;
using static MultiFormatConverter.Tests.TestSupport;

namespace MultiFormatConverter.Tests
{
    /// <summary>提取原始音频 and 分离多声道, with their selection dialogs.</summary>
    public class ExtractionTests
    {
        /// <summary>Converts the files with a rule on the template; the dialog is answered by <paramref name="answer"/>.</summary>
        private static string ConvertWithDialog(string output, string template, System.Func<Form, bool> answer, params string[] files)
        {
            SaveSettings(s => { s.DefaultOutputPath = output; s.CompletionNotification = CompletionNotification.None; });
            string status = null;
            OnUiThread(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    AddFiles(form, files);
                    // The rule is keyed on the first file's extension only. In the channel test
                    // both files are .wav, so one rule covers both.
                    PickRule(form, Path.GetExtension(files[0]).TrimStart('.'), template);
                    Convert(form);
                    // The status is read inside the using block, before the form is disposed. The
                    // cancel test compares this text.
                    status = Field<ToolStripStatusLabel>(form, "statusLabelState").Text;
                }
            }, answer);
            return status;
        }

        /// <summary>Answers the selection dialog: checks only the given rows, then OK.</summary>
        private static System.Func<Form, bool> Choose(params int[] rows)
        {
            // Rows not listed are unchecked, so Choose(1) on a two-row list leaves row 0 out.
            // BtnOK_Click is called directly so that SelectedIndices and NamingPattern are filled
            // as the OK button would fill them.
            return form =>
            {
                var list = form.Controls.OfType<CheckedListBox>().Single();
                for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, rows.Contains(i));
                Call(form, "BtnOK_Click", form, System.EventArgs.Empty);
                return true;
            };
        }

        [Fact]
        public void TrackDialog_ListsTracks_AndCheckedOnesAreCopiedOut()
        {
            string dir = NewDir(), output = Path.Combine(dir, "out");
            string video = TwoTrackVideo(dir, "v.mkv");
            string[] rows = null;

            // The row texts are copied into rows before answering, so they can be asserted after
            // the dialog and the form are gone.
            ConvertWithDialog(output, "提取原始音频 (无损)", form =>
            {
                rows = form.Controls.OfType<CheckedListBox>().Single().Items.Cast<string>().ToArray();
                return Choose(0, 1)(form);
            }, video);

            // Each row shows the zero-based index, the codec's display name and the extension
            // chosen for that codec. File names reuse the same index through {track}: track 0
            // becomes v_track0.m4a and track 1 becomes v_track1.flac.
            Assert.Equal(new[] { "音轨 0: AAC → .m4a", "音轨 1: FLAC (无损) → .flac" }, rows);
            Assert.Equal("aac", Probe(Path.Combine(output, "v_track0.m4a"), "stream=codec_name"));
            Assert.Equal("flac", Probe(Path.Combine(output, "v_track1.flac"), "stream=codec_name"));
        }

        [Fact]
        public void TrackProbe_WithoutFfprobe_ReadsALongStreamListing()
        {
            // 1500 chapter entries, each five lines, make ffmpeg's description of the file long.
            string dir = NewDir(), ffmpeg = Path.Combine(dir, "ffmpeg.exe"), book = Path.Combine(dir, "book.mka");
            string chapters = Write(dir, "chapters.txt", ";FFMETADATA1\n" + string.Concat(Enumerable.Range(0, 1500)
                .Select(i => $"[CHAPTER]\nTIMEBASE=1/1000\nSTART={i}\nEND={i + 1}\ntitle=Chapter {i}\n")));
            // Two sine inputs become the two audio streams, aac then flac, and the third input
            // supplies only the chapter metadata.
            Tool("ffmpeg", $"-v error -y -f lavfi -i sine=d=2 -f lavfi -i sine=f=880:d=2 -i \"{chapters}\" -map 0 -map 1 -map_chapters 2 -c:a:0 aac -c:a:1 flac \"{book}\"");
            // With no ffprobe.exe beside it, the prober has to work from ffmpeg's own listing of
            // the file.
            Tool("ln", $"-s \"{Path.Combine(ProgramDir, "tools", "ffmpeg.exe")}\" \"{ffmpeg}\"");   // no ffprobe.exe beside it

            var probe = MultiFormatConverter.Services.AudioProber.ProbeAllAudioCodecsAsync(ffmpeg, book);

            // Wait returns false after 30 seconds, so a read that stalls fails the test instead of
            // blocking the run.
            Assert.True(probe.Wait(30000), "the probe hangs on ffmpeg's 150 KB stream listing");
            Assert.Equal(new[] { "aac", "flac" }, probe.Result);
        }

        [Fact]
        public void TrackDialog_Cancel_ConvertsNothing()
        {
            string dir = NewDir(), output = Path.Combine(dir, "out");
            string video = TwoTrackVideo(dir, "v.mkv");

            // With no answer callback the dialog is never confirmed. The form then reports a
            // cancelled conversion.
            string status = ConvertWithDialog(output, "提取原始音频 (无损)", null, video);

            Assert.Equal("已取消转换。", status);
            // Passes whether the output folder was never created or was created but left empty.
            Assert.False(Directory.Exists(output) && Directory.EnumerateFiles(output).Any());
        }

        [Fact]
        public void ChannelDialog_SplitsCheckedChannels_AndMonoFails()
        {
            string dir = NewDir(), output = Path.Combine(dir, "out");
            // The stereo tone gives two channels to split. The mono one, made with the default, is
            // the case expected to fail.
            string stereo = Tone(dir, "s.wav", channels: 2);
            string mono = Tone(dir, "m.wav");

            // Channel rows 0 and 1 become s_ch1 and s_ch2, because {channel} counts from 1 in file
            // names.
            ConvertWithDialog(output, "分离多声道 (单声道 WAV)", Choose(0, 1), stereo, mono);

            Assert.Equal("1", Probe(Path.Combine(output, "s_ch1.wav"), "stream=channels"));
            Assert.Equal("1", Probe(Path.Combine(output, "s_ch2.wav"), "stream=channels"));
            Assert.False(File.Exists(Path.Combine(output, "m_ch1.wav")));
        }

        [Fact]
        public void Cli_Extract_WritesTrackZeroOnly()
        {
            SaveSettings();
            string dir = NewDir(), output = Path.Combine(dir, "out");
            string video = TwoTrackVideo(dir, "v.mkv");

            // The CLI shows no dialog. Only track 0 is written, and it is named after the source
            // alone, without the _track pattern.
            RunMain("--cli", "-i", video, "-o", output, "-t", "_extract");

            Assert.Equal(new[] { "v.m4a" }, Directory.GetFiles(output).Select(Path.GetFileName).ToArray());
            Assert.Equal("aac", Probe(Path.Combine(output, "v.m4a"), "stream=codec_name"));
        }
    }
}
