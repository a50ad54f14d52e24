/*
 * Drives the audio, video, image and text tool forms through their private click handlers on the
 * shared UI thread, then checks the files they write on disk. Each test first saves fresh default
 * settings and works in its own temp folder. Test media is made with ffmpeg through the
 * TestSupport helpers. Controls are set by their private field names, and ClickAndWait pumps until
 * the completion message box has been closed. The files are checked with ffprobe, ImageMagick or
 * plain reads only after OnUiThread returns. Each test reuses one form, so every click inherits
 * the control values set for the clicks before it.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MultiFormatConverter.Models;
using Xunit;
using static MultiFormatConverter.Tests.TestSupport;

namespace MultiFormatConverter.Tests
{
    /// <summary>The audio, video, image and text merge/split tools (扩展功能 menu).</summary>
    public class ToolsTests
    {
        /// <summary>
        /// ffprobe prints the duration with a dot as the decimal point, so it is parsed with the
        /// invariant culture and the machine's locale cannot change the result.
        /// </summary>
        private static double Duration(string path) => double.Parse(Probe(path, "format=duration"), System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void Audio_MergeByCopyCrossfadeAndTemplate()
        {
            // Writes settings.json with the resolved ffmpeg and pandoc paths, so the
            // AppSettings.Load inside the form sees the same tools whatever an earlier test saved.
            SaveSettings();
            string dir = NewDir();
            string a = Tone(dir, "a.wav", 2), b = Tone(dir, "b.wav", 2);
            OnUiThread(() =>
            {
                using (var form = new AudioToolsForm(AppSettings.Load()))
                {
                    form.Show();
                    // Adding the paths straight to the private list box stands in for the file
                    // dialog; the order a then b is the merge order.
                    Field<ListBox>(form, "lstMergeFiles").Items.AddRange(new[] { a, b });
                    var output = Field<TextBox>(form, "txtMergeOutput");
                    output.Text = Path.Combine(dir, "joined.wav");   // the target format stays mp3
                    // Only the first click checks the success text; the later clicks only wait for
                    // their box, and their results are checked on disk afterwards.
                    Assert.Equal("音频合并完成！", ClickAndWait(form, "BtnStartMerge_Click"));
                    Field<ComboBox>(form, "cboMergeFormat").SelectedItem = "wav";
                    output.Text = Path.Combine(dir, "copy.wav");
                    ClickAndWait(form, "BtnStartMerge_Click");
                    // The format is still wav from the previous step, so the two 2 s tones
                    // overlapping by 1 s should give 2 + 2 − 1 = 3 s.
                    Field<CheckBox>(form, "chkMergeCrossfade").Checked = true;
                    Field<NumericUpDown>(form, "numMergeFadeDuration").Value = 1;
                    output.Text = Path.Combine(dir, "fade.wav");
                    ClickAndWait(form, "BtnStartMerge_Click");
                    // The crossfade is switched off again so that only the template shapes the
                    // last output.
                    Field<CheckBox>(form, "chkMergeCrossfade").Checked = false;
                    Field<ComboBox>(form, "cboMergeTemplate").SelectedItem = "MP3 高质量";
                    output.Text = Path.Combine(dir, "tpl.mp3");
                    ClickAndWait(form, "BtnStartMerge_Click");
                }
            });
            Assert.Equal("mp3", Probe(Path.Combine(dir, "joined.mp3"), "stream=codec_name"));
            // Two 2 s tones joined end to end give 4 s; the last argument is the number of decimal
            // places compared.
            Assert.Equal(4, Duration(Path.Combine(dir, "copy.wav")), 1);
            Assert.Equal(3, Duration(Path.Combine(dir, "fade.wav")), 1);
            // The 320000 bit/s stream is what shows the template's settings were applied.
            Assert.Equal("320000", Probe(Path.Combine(dir, "tpl.mp3"), "stream=bit_rate"));
        }

        [Fact]
        public void Audio_SplitByDurationAndByPartsWithFades_NeedsTheDuration()
        {
            SaveSettings();
            string dir = NewDir(), byTime = Path.Combine(dir, "t"), byParts = Path.Combine(dir, "p"), toMp3 = Path.Combine(dir, "m");
            // The ffmpeg.exe link sits alone in the temp folder, so the program finds no
            // ffprobe.exe next to the configured ffmpeg.
            string noProbe = Path.Combine(dir, "ffmpeg.exe"), unknown = Path.Combine(dir, "u");
            foreach (string d in new[] { byTime, byParts, toMp3, unknown }) Directory.CreateDirectory(d);
            string input = Tone(dir, "a.wav", 4), longInput = Tone(dir, "long.wav", 120);
            Tool("ln", $"-s \"{Path.Combine(ProgramDir, "tools", "ffmpeg.exe")}\" \"{noProbe}\"");   // no ffprobe.exe beside it
            string failure = null;
            OnUiThread(() =>
            {
                using (var form = new AudioToolsForm(AppSettings.Load()))
                {
                    form.Show();
                    Field<TextBox>(form, "txtSplitInput").Text = input;
                    Field<ComboBox>(form, "cboSplitFormat").SelectedItem = "wav";
                    Field<NumericUpDown>(form, "numSplitValue").Value = 2;
                    Field<TextBox>(form, "txtSplitOutput").Text = byTime;
                    Assert.Equal("音频分割完成！", ClickAndWait(form, "BtnStartSplit_Click"));
                    Field<RadioButton>(form, "radSplitSegments").Checked = true;
                    Field<NumericUpDown>(form, "numSplitValue").Value = 4;
                    Field<CheckBox>(form, "chkSplitFade").Checked = true;
                    Field<TextBox>(form, "txtSplitOutput").Text = byParts;
                    ClickAndWait(form, "BtnStartSplit_Click");
                    Field<RadioButton>(form, "radSplitDuration").Checked = true;
                    Field<NumericUpDown>(form, "numSplitValue").Value = 2;
                    Field<CheckBox>(form, "chkSplitFade").Checked = false;
                    Field<ComboBox>(form, "cboSplitFormat").SelectedItem = "mp3";
                    Field<TextBox>(form, "txtSplitOutput").Text = toMp3;
                    ClickAndWait(form, "BtnStartSplit_Click");
                }
                // The broken path is set only on this in-memory settings object and never saved,
                // so settings.json still points at the real tools.
                var settings = AppSettings.Load();
                settings.FfmpegPath = noProbe;
                using (var form = new AudioToolsForm(settings))
                {
                    form.Show();
                    Field<TextBox>(form, "txtSplitInput").Text = longInput;
                    // Split-by-parts with fades is the mode that needs the input's duration, so
                    // this run reaches the duration lookup that has no ffprobe.
                    Field<RadioButton>(form, "radSplitSegments").Checked = true;
                    Field<CheckBox>(form, "chkSplitFade").Checked = true;
                    Field<TextBox>(form, "txtSplitOutput").Text = unknown;
                    failure = ClickAndWait(form, "BtnStartSplit_Click");
                }
            });
            // Splitting the 4 s tone every 2 s gives two parts, numbered from 000.
            Assert.Equal(new[] { "a_part000.wav", "a_part001.wav" }, Directory.GetFiles(byTime).Select(Path.GetFileName).OrderBy(n => n));
            // Four parts of 4 s / 4 = 1 s each; exactly four files match the 00? pattern, and
            // a_part004 is among them.
            Assert.Equal(4, Directory.GetFiles(byParts, "a_part00?.wav").Length);
            Assert.Equal(1, Duration(Path.Combine(byParts, "a_part004.wav")), 1);
            Assert.Equal("mp3", Probe(Path.Combine(toMp3, "a_part001.mp3"), "stream=codec_name"));
            Assert.Equal("分割失败: 无法获取音频时长，或音频无效。", failure);   // not a 100 s guess
            // On failure the split must leave the output folder empty, with no partial parts.
            Assert.Empty(Directory.GetFiles(unknown));
        }

        [Fact]
        public void Video_MergeAndSplit()
        {
            SaveSettings();
            string dir = NewDir(), parts = Path.Combine(dir, "parts");
            Directory.CreateDirectory(parts);
            string a = Path.Combine(dir, "a.mp4"), b = Path.Combine(dir, "b.mp4"), merged = Path.Combine(dir, "m.mp4");
            foreach (string clip in new[] { a, b })
                Tool("ffmpeg", $"-v error -y -f lavfi -i testsrc=s=64x48:d=2:r=10 -g 10 -c:v mpeg4 \"{clip}\"");
            OnUiThread(() =>
            {
                using (var form = new VideoToolsForm(AppSettings.Load()))
                {
                    form.Show();
                    Field<ListBox>(form, "lstMergeFiles").Items.AddRange(new[] { a, b });
                    Field<TextBox>(form, "txtMergeOutput").Text = Path.Combine(dir, "m");   // mp4 by the target format
                    Assert.Equal("视频合并完成！", ClickAndWait(form, "BtnStartMerge_Click"));
                    Field<TextBox>(form, "txtSplitInput").Text = merged;
                    Field<TextBox>(form, "txtSplitOutput").Text = parts;
                    Field<NumericUpDown>(form, "numSplitDuration").Value = 2;
                    Field<ComboBox>(form, "cboSplitFormat").SelectedItem = "mp4";
                    Assert.Equal("视频分割完成！", ClickAndWait(form, "BtnStartSplit_Click"));
                }
            });
            // The two 2 s clips give a 4 s merge.
            Assert.Equal(4, Duration(merged), 1);
            // The 4 s merge cut every 2 s yields exactly two parts.
            Assert.Equal(new[] { "m_part000.mp4", "m_part001.mp4" }, Directory.GetFiles(parts).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void Image_MergeSideBySideAndTopToBottom_WithTemplate_AndSplitIntoTiles()
        {
            SaveSettings();
            string dir = NewDir(), tiles = Path.Combine(dir, "tiles");
            Directory.CreateDirectory(tiles);
            // Both images are 40×30, so a side-by-side merge should be 80×30 and a stacked merge
            // 40×60.
            string a = Picture(dir, "a.png", 40, 30), b = Picture(dir, "b.png", 40, 30);
            OnUiThread(() =>
            {
                using (var form = new ImageToolsForm(AppSettings.Load()))
                {
                    form.Show();
                    Field<ListBox>(form, "lstMergeFiles").Items.AddRange(new[] { a, b });
                    Field<RadioButton>(form, "radMergeHorizontal").Checked = true;
                    Field<ComboBox>(form, "cboMergeFormat").SelectedItem = "png";
                    Field<TextBox>(form, "txtMergeOutput").Text = Path.Combine(dir, "h");   // the format gives the extension
                    Assert.Equal("图片合并完成！", ClickAndWait(form, "BtnStartMerge_Click"));
                    Field<RadioButton>(form, "radMergeVertical").Checked = true;
                    Field<TextBox>(form, "txtMergeOutput").Text = Path.Combine(dir, "v.png");
                    ClickAndWait(form, "BtnStartMerge_Click");
                    Field<ComboBox>(form, "cboMergeFormat").SelectedItem = "jpg";
                    // Same jpg format without a template, as a baseline for the template's quality
                    // below.
                    Field<TextBox>(form, "txtMergeOutput").Text = Path.Combine(dir, "plain.jpg");
                    ClickAndWait(form, "BtnStartMerge_Click");
                    Field<ComboBox>(form, "cboMergeTemplate").SelectedItem = "JPEG 标准";
                    Field<TextBox>(form, "txtMergeOutput").Text = Path.Combine(dir, "template.jpg");
                    ClickAndWait(form, "BtnStartMerge_Click");
                    // The horizontal merge from the first step becomes the split input.
                    Field<TextBox>(form, "txtSplitInput").Text = Path.Combine(dir, "h.png");
                    Field<TextBox>(form, "txtSplitOutput").Text = tiles;
                    Field<NumericUpDown>(form, "numSplitRows").Value = 2;
                    Field<NumericUpDown>(form, "numSplitCols").Value = 3;
                    Field<ComboBox>(form, "cboSplitFormat").SelectedItem = "png";
                    Assert.Equal("图片分割完成！", ClickAndWait(form, "BtnStartSplit_Click"));
                }
            });
            // ffprobe prints width and height on separate lines; replacing the newline with x
            // turns them into 80x30.
            Assert.Equal("80x30", Probe(Path.Combine(dir, "h.png"), "stream=width,height").Replace("\n", "x"));
            Assert.Equal("40x60", Probe(Path.Combine(dir, "v.png"), "stream=width,height").Replace("\n", "x"));
            Assert.Equal(92u, new ImageMagick.MagickImage(Path.Combine(dir, "plain.jpg")).Quality);   // Magick's default
            Assert.Equal(90u, new ImageMagick.MagickImage(Path.Combine(dir, "template.jpg")).Quality);
            Assert.Equal(6, Directory.GetFiles(tiles).Length);
            // Rows and columns count from 1, so r2c3 is the bottom-right tile. The height is 30 /
            // 2 = 15. The width 80 does not divide by 3: the tiles are 26, 26 and 28, so the last
            // column takes the remainder.
            Assert.Equal("28x15", Probe(Path.Combine(tiles, "h_r2c3.png"), "stream=width,height").Replace("\n", "x"));
        }

        [Fact]
        public void Text_MergeWithPreviewConfirmUndoAndPandoc()
        {
            SaveSettings();
            string dir = NewDir();
            string a = Write(dir, "a.txt", "alpha"), b = Write(dir, "b.txt", "beta");
            // Two thousand reference-link lines that all reuse the label home. This merge must
            // still end with the success box.
            string refs = Write(dir, "refs.md", string.Concat(Enumerable.Range(0, 2000).Select(i => $"[home]: http://example.org/{i}\n")));
            string preview = null;
            bool undo = false;
            OnUiThread(() =>
            {
                using (var form = new TextToolsForm(AppSettings.Load()))
                {
                    form.Show();
                    Field<ListBox>(form, "lstMergeFiles").Items.AddRange(new[] { a, b });
                    Field<CheckBox>(form, "chkMergeIncludeFileName").Checked = true;
                    Field<ComboBox>(form, "cboMergeFormat").SelectedItem = "txt";
                    Field<TextBox>(form, "txtMergeOutput").Text = Path.Combine(dir, "m.txt");
                    Assert.Equal("文本合并完成！", ClickAndWait(form, "BtnStartMerge_Click"));
                    Field<ComboBox>(form, "cboMergeFormat").SelectedItem = "docx";
                    Field<TextBox>(form, "txtMergeOutput").Text = Path.Combine(dir, "m.docx");
                    Assert.Equal("合并与格式转换完成！", ClickAndWait(form, "BtnStartMerge_Click"));
                    Field<ListBox>(form, "lstMergeFiles").Items.Clear();
                    Field<ListBox>(form, "lstMergeFiles").Items.Add(refs);   // ~140 KB of warnings from the converter
                    Field<TextBox>(form, "txtMergeOutput").Text = Path.Combine(dir, "refs.docx");
                    Assert.Equal("合并与格式转换完成！", ClickAndWait(form, "BtnStartMerge_Click"));
                    // The preview answer now presses Undo. No message box follows, so the handler
                    // is called directly and the status label is polled instead of ClickAndWait.
                    undo = true;
                    Field<TextBox>(form, "txtMergeOutput").Text = Path.Combine(dir, "undone.txt");
                    Field<ComboBox>(form, "cboMergeFormat").SelectedItem = "txt";
                    Call(form, "BtnStartMerge_Click", form, System.EventArgs.Empty);
                    PumpUntil(() => Field<Label>(form, "lblStatus").Text == "已撤销合并操作。");
                }
            }, box =>
            {
                // Returning false for any other modal box lets OnUiThread close it and record its
                // text, which is how ClickAndWait sees the completion boxes.
                if (!(box is TextPreviewForm)) return false;
                // Keeps the text of the first preview only, the a + b merge; later previews leave
                // it unchanged.
                preview = preview ?? box.Controls.OfType<TextBox>().Single().Text;
                // Returning true tells OnUiThread not to close the preview itself, because the
                // button handler does so.
                Call(box, undo ? "BtnUndo_Click" : "BtnConfirm_Click", box, System.EventArgs.Empty);
                return true;
            });
            // With file names included, each part is preceded by a # heading naming its source
            // file.
            Assert.Matches(@"# a\.txt\s+alpha\s+# b\.txt\s+beta", File.ReadAllText(Path.Combine(dir, "m.txt")));
            Assert.Contains("beta", preview);
            Assert.True(new FileInfo(Path.Combine(dir, "m.docx")).Length > 0);
            Assert.True(new FileInfo(Path.Combine(dir, "refs.docx")).Length > 0);
            // After Undo, no output file may remain.
            Assert.False(File.Exists(Path.Combine(dir, "undone.txt")));
        }

        [Fact]
        public void Text_SplitByLinesCharactersAndRegex()
        {
            SaveSettings();
            string dir = NewDir();
            // Five lines, 36 characters in all when each newline counts as one: 2 + 7 + 9 + 7 +
            // 11.
            string input = Write(dir, "book.txt", "序\n第1章 开始\nline one\n第2章 结束\nline three\n");
            string lines = Path.Combine(dir, "l"), chars = Path.Combine(dir, "c"), regex = Path.Combine(dir, "r");
            foreach (string d in new[] { lines, chars, regex }) Directory.CreateDirectory(d);
            OnUiThread(() =>
            {
                using (var form = new TextToolsForm(AppSettings.Load()))
                {
                    form.Show();
                    Field<TextBox>(form, "txtSplitInput").Text = input;
                    Field<NumericUpDown>(form, "numSplitValue").Value = 2;
                    Field<RadioButton>(form, "radSplitLines").Checked = true;
                    Field<TextBox>(form, "txtSplitOutput").Text = lines;
                    Assert.Equal("分割完成！", ClickAndWait(form, "BtnStartSplit_Click"));
                    Field<NumericUpDown>(form, "numSplitValue").Value = 10;
                    Field<RadioButton>(form, "radSplitChars").Checked = true;
                    Field<TextBox>(form, "txtSplitOutput").Text = chars;
                    ClickAndWait(form, "BtnStartSplit_Click");
                    Field<RadioButton>(form, "radSplitRegex").Checked = true;
                    Field<TextBox>(form, "txtSplitRegex").Text = @"^第\d+章";
                    Field<TextBox>(form, "txtSplitOutput").Text = regex;
                    ClickAndWait(form, "BtnStartSplit_Click");
                }
            });
            // Five lines split two at a time give files of 2, 2 and 1 lines.
            Assert.Equal(3, Directory.GetFiles(lines).Length);
            Assert.Equal("line one\n第2章 结束\n", File.ReadAllText(Path.Combine(lines, "book_part002.txt")).Replace("\r", ""));
            // 36 characters in pieces of 10 give ⌈36 / 10⌉ = 4 files.
            Assert.Equal(4, Directory.GetFiles(chars).Length);   // 36 characters
            // The chapter regex yields two files, each named with a running number and the first
            // line of its section.
            Assert.Equal(new[] { "book_001_序.txt", "book_002_第2章 结束.txt" }, Directory.GetFiles(regex).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("序\n第1章 开始\nline one\n", File.ReadAllText(Path.Combine(regex, "book_001_序.txt")));   // the preface is kept
        }
    }
}
