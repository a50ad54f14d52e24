/*
 * Drives MainForm on the UI thread the way a user would. It calls private handlers and reads
 * private controls and fields through Call and Field, then checks the files written and the texts
 * shown. AddFiles, PickRule and Convert are shared with ExtractionTests. Dialogs raised during a
 * run go to the second argument of OnUiThread, which answers them, and the finish notices are
 * compared afterwards through Messages. Recorder replaces system commands such as shutdown and
 * explorer.exe with a logging script, so their arguments can be checked.
 */
using System.Collections.Generic;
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
            // The extension has to be selected first, so that the template picked next is stored
            // as the rule for that entry.
            var extensions = Field<ListBox>(form, "lbExtensions");
            extensions.SelectedItem = extension;
            var templates = Field<ComboBox>(form, "cboTemplate");
            // Templates are matched by exact TemplateName among the combo's items. First throws
            // when none matches, which fails the test at once.
            templates.SelectedItem = templates.Items.Cast<ConversionTemplate>().First(t => t.TemplateName == templateName);
        }

        /// <summary>开始转换, then waits until the batch has ended.</summary>
        internal static void Convert(MainForm form)
        {
            // Start is disabled while a batch runs, so its being enabled again marks the end.
            // PumpUntil keeps the UI loop turning until then, so the batch's updates on this
            // thread can complete.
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
                    // Both tools must be found for the status bar to show two ticks. The help tab
                    // must mention the --cli switch.
                    Assert.Equal("FFmpeg: ✓ | Pandoc: ✓", Field<ToolStripStatusLabel>(form, "statusLabelTools").Text);
                    Assert.Contains("--cli", Field<RichTextBox>(form, "rtbHelpText").Text);
                }
            });
        }
    

        [Fact]
        public void ExtensionRule_OnBuiltInTemplateOrTargetFormat_AndGlobalPick_ConvertWithThoseTemplates()
        {
            string dir = NewDir(), output = Path.Combine(dir, "out");
            SaveSettings(s => { s.DefaultOutputPath = output; s.CompletionNotification = CompletionNotification.None; });
            string[] files = { Tone(dir, "a1.wav"), Tone(dir, "b1.mp3"), Tone(dir, "c1.ogg"), Tone(dir, "d1.m4a") };
            OnUiThread(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    AddFiles(form, files);
                    PickRule(form, "wav", "MP3 高质量");
                    PickRule(form, "mp3", "WAV 无损");
                    Field<ListBox>(form, "lbExtensions").SelectedItem = "ogg";
                    Field<ComboBox>(form, "cboTargetFormat").SelectedItem = "flac";   // only the target format
                    PickRule(form, "全局默认 (兜底)", "AIFF 无损");   // for .m4a, then another entry is selected
                    // Moving to another entry at the end shows that the earlier picks are kept as
                    // rules and not lost when the selection changes.
                    Field<ListBox>(form, "lbExtensions").SelectedItem = "wav";
                    Convert(form);
                }
            });
            // Each file gets its own route. a1.wav takes its rule to MP3 at 320 kb/s, and b1.mp3
            // takes its rule to 16-bit little-endian WAV. c1.ogg has only a target format, so it
            // becomes flac. d1.m4a has no entry and falls to the global AIFF template, big-endian
            // PCM.
            Assert.Equal("320000", Probe(Path.Combine(output, "a1.mp3"), "stream=bit_rate"));
            Assert.Equal("pcm_s16le", Probe(Path.Combine(output, "b1.wav"), "stream=codec_name"));
            Assert.Equal("flac", Probe(Path.Combine(output, "c1.flac"), "stream=codec_name"));
            Assert.Equal("pcm_s16be", Probe(Path.Combine(output, "d1.aiff"), "stream=codec_name"));
        }
    

        private static List<FileItem> Items(MainForm form) => Field<List<FileItem>>(form, "_fileItems");

        /// <summary>
        /// Sends the keys straight to the grid's KeyDown handler, so shortcuts are tested without
        /// focus or a real keystroke.
        /// </summary>
        private static void Key(MainForm form, Keys keys) => Call(form, "DgvFiles_KeyDown", form, new KeyEventArgs(keys));

        [Fact]
        public void FileList_AddDropSelectCopyDeletePasteAndClear()
        {
            SaveSettings();
            string dir = NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            string wav = Tone(dir, "a.wav");
            Picture(dir, "sub/b.png");
            string pdf = Write(dir, "c.pdf", "%PDF");
            OnUiThread(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    // The WAV is passed twice and a .pdf once. The duplicate is ignored and the
                    // pdf is not taken, leaving a.wav alone.
                    AddFiles(form, wav, pdf, wav);
                    Assert.Equal(new[] { "a.wav" }, Items(form).Select(f => f.FileName));
                    // The dropped folder is searched into its sub folder. b.png is added, while
                    // a.wav is already listed and c.pdf is left out again, so the list grows to
                    // exactly 2.
                    var drop = new DataObject(DataFormats.FileDrop, new[] { dir });
                    Call(form, "DgvFiles_DragDrop", form, new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                    // The test waits for the count instead of asserting at once, because the
                    // drop's files appear only after UI messages are pumped.
                    PumpUntil(() => Items(form).Count == 2);
                    Assert.Equal("b.png", Items(form)[1].FileName);

                    Key(form, Keys.Control | Keys.A);
                    // Ctrl+A selects both rows, so Ctrl+C copies both.
                    Key(form, Keys.Control | Keys.C);
                    Assert.Equal("已成功复制 2 个文件到剪贴板。", Field<ToolStripStatusLabel>(form, "statusLabelState").Text);
                    // Delete removes every selected row, leaving the list empty before the paste.
                    Key(form, Keys.Delete);
                    Assert.Empty(Items(form));
                    // The paste takes the two files back from the clipboard, so the count returns
                    // to 2.
                    Key(form, Keys.Control | Keys.V);
                    PumpUntil(() => Items(form).Count == 2);
                    // Clearing must empty both the backing _fileItems list and the grid's rows.
                    Call(form, "MenuClearList_Click", form, System.EventArgs.Empty);
                    Assert.Empty(Items(form));
                    Assert.Equal(0, Field<DataGridView>(form, "dgvFiles").Rows.Count);
                }
            });
        }

        [Fact]
        public void Batch_RulesAndGlobalTemplate_FillOutputList_ThenSkipDuplicates()
        {
            string dir = NewDir(), output = Path.Combine(dir, "out");
            // Skip makes the second batch meet outputs that already exist.
            SaveSettings(s => { s.DefaultOutputPath = output; s.DuplicateFileAction = DuplicateAction.Skip; });
            string[] files = { Tone(dir, "a.wav"), Picture(dir, "b.png"), Write(dir, "c.md", "# hi"), Tone(dir, "d.ogg") };
            int outputRows = 0;
            OnUiThread(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    AddFiles(form, files);
                    // Templates other than the preselected first one, which records no rule.
                    PickRule(form, "wav", "FLAC 无损");
                    PickRule(form, "png", "WebP 标准");
                    PickRule(form, "md", "DOCX 文档");
                    // Index 0 is the global default entry, which is the only template .ogg will
                    // meet. Its TargetFormat is read so that d's output file name need not be
                    // hard-coded.
                    Field<ListBox>(form, "lbExtensions").SelectedIndex = 0;   // the global template for .ogg
                    string globalFormat = ((ConversionTemplate)Field<ComboBox>(form, "cboTemplate").SelectedItem).TargetFormat;
                    Convert(form);
                    // Read after the first batch: four successes give four output rows.
                    outputRows = Field<DataGridView>(form, "dgvOutputFiles").Rows.Count;
                    Assert.True(File.Exists(Path.Combine(output, "d." + globalFormat)));
                    // The same four files go out again. Every output exists, so under Skip all
                    // four are skipped.
                    Convert(form);
                }
            });
            Assert.Equal(4, outputRows);
            Assert.Equal("flac", Probe(Path.Combine(output, "a.flac"), "format=format_name"));
            Assert.Equal("webp", Probe(Path.Combine(output, "b.webp"), "stream=codec_name"));
            Assert.True(File.Exists(Path.Combine(output, "c.docx")));
            // One summary text per batch, in order: all four succeed in the first and all four are
            // skipped in the second.
            Assert.Equal(new[]
            {
                "批处理完成！\n\n总计: 4 项\n成功: 4 项\n失败: 0 项\n跳过: 0 项",
                "批处理完成！\n\n总计: 4 项\n成功: 0 项\n失败: 0 项\n跳过: 4 项"
            }, Messages);
        }

        [Fact]
        public void LongConversion_PauseResume_Settings_StopAnsweredNoThenYes_EndsCancelled()
        {
            string dir = NewDir(), output = Path.Combine(dir, "out");
            SaveSettings(s => { s.DefaultOutputPath = output; s.CompletionNotification = CompletionNotification.None; });
            string video = LongVideo(dir);
            FileItem item = null;
            int asked = 0;
            OnUiThread(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    AddFiles(form, video);
                    PickRule(form, "mp4", "MKV 高质量");
                    // Called directly, not through Convert, because the test must act while the
                    // batch is still running.
                    Call(form, "BtnStartConvert_Click", form, System.EventArgs.Empty);
                    item = Items(form)[0];
                    // Waiting for progress makes pause, settings and stop act on a conversion that
                    // has really started.
                    PumpUntil(() => item.Progress > 0);
                    var pause = Field<Button>(form, "btnPause");
                    Call(form, "BtnPause_Click", form, System.EventArgs.Empty);
                    Assert.Equal("恢复", pause.Text);
                    Call(form, "BtnPause_Click", form, System.EventArgs.Empty);
                    Assert.Equal("暂停", pause.Text);
                    Call(form, "MenuSettings_Click", form, System.EventArgs.Empty);   // saved while converting
                    Tool("xdotool", $"windowfocus --sync {form.Handle}");   // as a click does; the question needs an active window
                    Call(form, "BtnStop_Click", form, System.EventArgs.Empty);   // 否
                    Assert.True(Field<Button>(form, "btnStop").Enabled);
                    // After a No, Stop stays enabled and the terminating status is never shown.
                    Assert.NotEqual("正在终止进程...", Field<ToolStripStatusLabel>(form, "statusLabelState").Text);
                    Call(form, "BtnStop_Click", form, System.EventArgs.Empty);   // 是
                    PumpUntil(() => Field<Button>(form, "btnStartConvert").Enabled);
                }
            }, box =>
            {
                // The settings dialog is saved as shown. Any other box is the stop question,
                // answered No first and Yes second, with asked counting them.
                if (box is SettingsForm) Call(box, "BtnSave_Click", box, System.EventArgs.Empty);
                else box.DialogResult = asked++ == 0 ? DialogResult.No : DialogResult.Yes;
                return true;
            });
            // Two questions mean each Stop click asked again rather than reusing the earlier
            // answer.
            Assert.Equal(2, asked);
            Assert.Equal(ConversionStatus.Cancelled, item.Status);
        }

        private static string LongVideo(string dir)
        {
            string video = Path.Combine(dir, "long.mp4");
            // A 60-second 320x240 clip runs long enough for the test to pause and stop it midway.
            Tool("ffmpeg", $"-v error -y -f lavfi -i testsrc=s=320x240:d=60 -c:v mpeg4 \"{video}\"");
            return video;
        }

        [Fact]
        public void StoppedSerialBatch_SkipsNoticeAndPostAction()
        {
            string dir = NewDir();
            SaveSettings(s =>
            {
                s.DefaultOutputPath = Path.Combine(dir, "out");
                // One process at a time, with Popup and CloseProgram both set, so a stopped batch
                // has a notice and a post action to skip.
                s.MaxConcurrentProcesses = 1;
                s.CompletionNotification = CompletionNotification.Popup;
                s.PostConversionAction = PostAction.CloseProgram;
            });
            string video = LongVideo(dir);
            string status = null;
            OnUiThread(() =>
            {
                // Not in a using block, so IsDisposed shows whether the close action ran.
                var form = new MainForm();
                form.Show();
                AddFiles(form, video);
                PickRule(form, "mp4", "MKV 高质量");
                Call(form, "BtnStartConvert_Click", form, System.EventArgs.Empty);
                PumpUntil(() => Items(form)[0].Progress > 0);
                Call(form, "BtnStop_Click", form, System.EventArgs.Empty);
                PumpUntil(() => Field<Button>(form, "btnStartConvert").Enabled);
                Assert.False(form.IsDisposed);
                status = Field<ToolStripStatusLabel>(form, "statusLabelState").Text;
            }, box => { box.DialogResult = DialogResult.Yes; return MessageText(box) == "转换正在进行，确定要停止吗？"; });
            // No finish notice was recorded for the stopped batch.
            Assert.Empty(Messages);
            Assert.Equal("转换已被用户手动取消", status);
        }

        [Fact]
        public void TrayWhileConverting_ThenCloseProgram()
        {
            string dir = NewDir();
            SaveSettings(s =>
            {
                s.DefaultOutputPath = Path.Combine(dir, "out");
                s.CompletionNotification = CompletionNotification.None;
                s.MinimizeToTrayDuringConversion = true;
                s.PostConversionAction = PostAction.CloseProgram;
            });
            string wav = Tone(dir, "a.wav");
            OnUiThread(() =>
            {
                var form = new MainForm();
                form.Show();
                AddFiles(form, wav);
                Call(form, "BtnStartConvert_Click", form, System.EventArgs.Empty);
                // Starting the batch hides the window and shows the tray icon at once, and this is
                // checked before the batch ends.
                Assert.False(form.Visible);
                Assert.True(Field<NotifyIcon>(form, "trayIcon").Visible);
                // The single file finishes, then CloseProgram disposes the form, which ends the
                // wait.
                PumpUntil(() => form.IsDisposed);
            });
            // With no rule picked, the WAV went through the global default, which yields mp3.
            Assert.True(File.Exists(Path.Combine(dir, "out", "a.mp3")));
        }

        /// <summary>Puts a script first on PATH that records how the program called it.</summary>
        internal static string Recorder(string dir, string command)
        {
            string log = Path.Combine(dir, command + ".log");
            // The script appends its arguments to the log as one line per call.
            string script = Write(dir, command, $"#!/bin/sh\necho \"$@\" >> '{log}'\n");
            Tool("chmod", $"+x \"{script}\"");
            // Putting the folder first on PATH makes it found before the system command. The
            // change is process-wide and stays for every later test in the process.
            System.Environment.SetEnvironmentVariable("PATH", dir + ":" + System.Environment.GetEnvironmentVariable("PATH"));
            return log;
        }

        [Fact]
        public void Shutdown_AsksThenCallsShutdown()
        {
            string dir = NewDir();
            string log = Recorder(dir, "shutdown");
            SaveSettings(s =>
            {
                s.DefaultOutputPath = Path.Combine(dir, "out");
                s.CompletionNotification = CompletionNotification.None;
                s.PostConversionAction = PostAction.Shutdown;
            });
            string wav = Tone(dir, "a.wav");
            string question = null;
            OnUiThread(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    AddFiles(form, wav);
                    Convert(form);
                    // The shutdown command runs only after the question is answered, so the test
                    // pumps until the log exists.
                    PumpUntil(() => File.Exists(log));
                }
            }, box => { question = MessageText(box); box.DialogResult = DialogResult.No; return true; });
            Assert.Equal("转换已完成，系统将在 60 秒后关机。是否取消？", question);
            // The recorded arguments carry the same 60-second delay the question announced.
            Assert.Equal("/s /t 60", File.ReadAllText(log).Trim());
        }

        [Fact]
        public void OutputAndFileLists_OpenFolderPropertiesAndRemove()
        {
            string dir = NewDir(), output = Path.Combine(dir, "out");
            string explorer = Recorder(dir, "explorer.exe");
            SaveSettings(s => { s.DefaultOutputPath = output; s.CompletionNotification = CompletionNotification.None; });
            string video = TwoTrackVideo(dir, "v.mkv");
            var properties = new List<string>();
            OnUiThread(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    AddFiles(form, video);
                    // The default FLAC template turns the two-track mkv into a single v.flac, the
                    // only output row.
                    PickRule(form, "mkv", "默认 FLAC");
                    Convert(form);
                    var outputs = Field<DataGridView>(form, "dgvOutputFiles");
                    outputs.Rows[0].Selected = true;
                    // Opening the folder logs the first explorer call. The properties menu raises
                    // a FilePropertiesForm, captured by the callback, and Remove drops the output
                    // row.
                    Call(form, "MenuOutOpenFolder_Click", form, System.EventArgs.Empty);
                    Call(form, "MenuOutProperties_Click", form, System.EventArgs.Empty);
                    Call(form, "MenuOutRemove_Click", form, System.EventArgs.Empty);
                    Assert.Equal(0, outputs.Rows.Count);

                    // The same two actions on the source row: its properties, and then the output
                    // folder, which logs the second explorer call.
                    Field<DataGridView>(form, "dgvFiles").Rows[0].Selected = true;
                    Call(form, "MenuFileProperties_Click", form, System.EventArgs.Empty);
                    Call(form, "MenuOpenOutputFolder_Click", form, System.EventArgs.Empty);
                    // Explorer is started as a separate process, so the log may fill late; the
                    // test waits for exactly two lines.
                    PumpUntil(() => File.Exists(explorer) && File.ReadAllLines(explorer).Length == 2);
                }
            }, box =>
            {
                // Returning false leaves other boxes unhandled.
                if (!(box is FilePropertiesForm)) return false;
                properties.Add(box.Controls.OfType<TextBox>().Single().Text);
                box.Close();
                return true;
            });
            string flac = Path.Combine(output, "v.flac");
            // Both calls select the output file, so opening the output folder from the source row
            // also points at that row's result.
            Assert.Equal(new[] { $"/select,{flac}", $"/select,{flac}" }, File.ReadAllLines(explorer));
            Assert.Contains("文件名: v.flac", properties[0]);
            Assert.Contains("采样率: 44100", properties[0]);   // audio files are probed too
            Assert.Contains("文件名: v.mkv", properties[1]);
            // The video's properties list its video codec, so the source file is probed as well.
            Assert.Contains("编码器: mpeg4", properties[1]);
        }
    }
}
