/*
 * A two-tab WinForms dialog that runs an external ffmpeg to join several videos into one file or
 * to cut one video into fixed-length pieces. Both start handlers check their inputs, pick encoder
 * arguments from the chosen video template (or stream copy "-c copy" when none matches), measure
 * total duration with an ffprobe found beside ffmpeg, then run ffmpeg and turn its "time=" output
 * into progress percentages. The field _cts is shared state: a start handler creates it, the
 * cancel button and form closing read it, and the handler's finally disposes and clears it.
 * SetBusy disables both start buttons while a job runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MultiFormatConverter.Models;
using MultiFormatConverter.Services;

namespace MultiFormatConverter
{
    public class VideoToolsForm : Form
    {
        /// <summary>
        /// Supplies FfmpegPath. It is read at the start of each job, so a path changed in settings
        /// applies to the next job.
        /// </summary>
        private AppSettings _settings;
        /// <summary>
        /// Non-null only between a start handler's creation of it and that handler's finally block,
        /// so null means no job is running.
        /// </summary>
        private CancellationTokenSource _cts;
        private TemplateManager _templateManager;

        public VideoToolsForm(AppSettings settings)
        {
            _settings = settings;
            _templateManager = new TemplateManager();
            // Templates are loaded before LoadFormats reads them. LoadFormats in turn must follow
            // InitializeComponent, because the combo boxes do not exist before that call.
            _templateManager.LoadTemplates();
            InitializeComponent();
            LoadFormats();
        }

        private void LoadFormats()
        {
            string[] formats = new string[] { "mp4", "mkv", "avi", "mov", "flv", "webm", "wmv" };
            cboMergeFormat.Items.AddRange(formats);
            cboSplitFormat.Items.AddRange(formats);
            // Index 0 is "mp4", so both tabs default to mp4 output.
            cboMergeFormat.SelectedIndex = 0;
            cboSplitFormat.SelectedIndex = 0;

            // Load templates
            cboMergeTemplate.Items.Add("无参数 (不应用模板)");
            // This placeholder sits at index 0. Unless a video template has the same name,
            // selecting it matches no template, and the jobs fall back to "-c copy".
            cboSplitTemplate.Items.Add("无参数 (不应用模板)");

            // Only video-category templates are offered. When two templates share a name, the
            // FirstOrDefault lookups in the handlers always resolve to the first one.
            foreach(var t in _templateManager.Templates.Where(x => x.SourceCategory == FileCategory.Video))
            {
                cboMergeTemplate.Items.Add(t.TemplateName);
                cboSplitTemplate.Items.Add(t.TemplateName);
            }
            // InitializeComponent has already wired the SelectedIndexChanged handlers, so these
            // assignments run them once. The placeholder matches nothing, so the format selection
            // stays at mp4.
            cboMergeTemplate.SelectedIndex = 0;
            cboSplitTemplate.SelectedIndex = 0;
        }

        private void CboMergeTemplate_SelectedIndexChanged(object sender, EventArgs e)
        {
            string tplName = cboMergeTemplate.SelectedItem?.ToString();
            var tpl = _templateManager.Templates.FirstOrDefault(x => x.TemplateName == tplName && x.SourceCategory == FileCategory.Video);
            // The format follows the template only when its TargetFormat is one of the seven
            // listed strings. The comparison is case-sensitive, so "MP4" would leave the selection
            // unchanged.
            if(tpl != null && cboMergeFormat.Items.Contains(tpl.TargetFormat))
            {
                cboMergeFormat.SelectedItem = tpl.TargetFormat;
            }
        }

        private void CboSplitTemplate_SelectedIndexChanged(object sender, EventArgs e)
        {
            string tplName = cboSplitTemplate.SelectedItem?.ToString();
            var tpl = _templateManager.Templates.FirstOrDefault(x => x.TemplateName == tplName && x.SourceCategory == FileCategory.Video);
            if(tpl != null && cboSplitFormat.Items.Contains(tpl.TargetFormat))
            {
                cboSplitFormat.SelectedItem = tpl.TargetFormat;
            }
        }

        private void VideoToolsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A live, uncancelled token source means a merge or split is still running.
            if (_cts != null && !_cts.IsCancellationRequested)
            {
                var result = MessageBox.Show("正在处理中，确认强行关闭并取消任务吗？", "警告", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result == DialogResult.Yes)
                {
                    // Passing nulls is enough because BtnCancel_Click ignores sender and args. The
                    // form then closes while cancellation proceeds.
                    BtnCancel_Click(null, null);
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            if (_cts != null)
            {
                // Cancelling fires the callback registered in RunFfmpegAsync, which kills ffmpeg
                // and faults the awaited task as canceled.
                _cts.Cancel();
                btnCancel.Enabled = false;
                lblStatus.Text = "正在取消...";
            }
        }

        private void SetBusy(bool busy)
        {
            btnStartMerge.Enabled = !busy;
            btnStartSplit.Enabled = !busy;
            btnCancel.Enabled = busy;
            if (busy)
            {
                // Progress restarts at zero for each new job. It is left at its last value when
                // the job ends.
                progressBar.Value = 0;
            }
        }

        #region Merge Functions

        private void BtnAddMergeFile_Click(object sender, EventArgs e)
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Multiselect = true;
                ofd.Filter = "视频文件|*.mp4;*.mkv;*.avi;*.mov;*.flv;*.webm;*.wmv;*.ts|所有文件 (*.*)|*.*";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    // Appends in selection order without removing duplicates. List order is the
                    // order of the joined output.
                    lstMergeFiles.Items.AddRange(ofd.FileNames);
                }
            }
        }

        private void BtnClearMergeFiles_Click(object sender, EventArgs e)
        {
            lstMergeFiles.Items.Clear();
        }

        private void BtnBrowseMergeOutput_Click(object sender, EventArgs e)
        {
            string ext = cboMergeFormat.SelectedItem?.ToString() ?? "mp4";
            using (var sfd = new SaveFileDialog())
            {
                // For "mkv" the filter becomes "MKV 文件 (*.mkv)|*.mkv|所有文件 (*.*)|*.*".
                sfd.Filter = $"{ext.ToUpper()} 文件 (*.{ext})|*.{ext}|所有文件 (*.*)|*.*";
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    txtMergeOutput.Text = sfd.FileName;
                }
            }
        }

        private async void BtnStartMerge_Click(object sender, EventArgs e)
        {
            // Joining needs at least two entries. The list itself is not re-checked, so paths that
            // no longer exist only surface as an ffmpeg or ffprobe failure.
            if (lstMergeFiles.Items.Count < 2)
            {
                MessageBox.Show("请至少添加两个视频文件进行合并。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(txtMergeOutput.Text))
            {
                MessageBox.Show("请指定输出文件路径。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SetBusy(true);
            lblStatus.Text = "正在准备合并...";
            _cts = new CancellationTokenSource();

            try
            {
                string ffmpeg = _settings.FfmpegPath;
                if (!File.Exists(ffmpeg)) throw new Exception("未找到 ffmpeg.exe，请在设置中配置路径。");

                // ffprobe is expected in ffmpeg's folder. If it is absent, each duration lookup
                // returns the fallback of 100 seconds.
                string ffprobe = Path.Combine(Path.GetDirectoryName(ffmpeg), "ffprobe.exe");

                string[] files = new string[lstMergeFiles.Items.Count];
                // A snapshot array, so the rest of the job does not read the ListBox.
                lstMergeFiles.Items.CopyTo(files, 0);
                // The chosen target format decides the written file's extension and so its format.
                string output = Path.ChangeExtension(txtMergeOutput.Text, cboMergeFormat.SelectedItem?.ToString());

                string tplName = cboMergeTemplate.SelectedItem?.ToString();
                var tpl = _templateManager.Templates.FirstOrDefault(t => t.TemplateName == tplName && t.SourceCategory == FileCategory.Video);
                string encArgs = tpl != null ? CommandLineBuilder.BuildFfmpegParamsFromTemplate(tpl) : "-c copy";

                double totalDuration = 0;
                foreach (var f in files)
                {
                    // Durations are summed in sequence. For inputs of 30, 45 and 60 seconds,
                    // totalDuration is 135, and an ffmpeg "time=" of 67.5 reads as 50%.
                    totalDuration += await GetVideoDurationAsync(ffprobe, f);
                }
                // Probe failures already yield 100 per file, so this only catches probes that
                // really report zero or negative lengths.
                if (totalDuration <= 0) totalDuration = 100;

                lblStatus.Text = "正在合并视频...";
                string listFile = Path.Combine(Path.GetTempPath(), "ff_concat_list_video.txt");
                // Each line uses concat-demuxer syntax: file '<path>'. A single quote is written
                // as quote, backslash-quote, quote, so it's.mp4 becomes 'it'\''s.mp4'.
                File.WriteAllLines(listFile, files.Select(f => $"file '{f.Replace("'", "'\\''")}'"));

                // -safe 0 lets the list hold absolute paths, and -y overwrites an existing output
                // without prompting.
                string args = $"-y -f concat -safe 0 -i \"{listFile}\" {encArgs} \"{output}\"";
                try
                {
                    await RunFfmpegAsync(ffmpeg, args, totalDuration, _cts.Token);
                }
                finally
                {
                    // The list file is removed whether ffmpeg succeeds, fails or is cancelled.
                    File.Delete(listFile);
                }

                lblStatus.Text = "合并完成！";
                MessageBox.Show("视频合并完成！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (OperationCanceledException)
            {
                lblStatus.Text = "任务已取消。";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "合并失败";
                MessageBox.Show($"合并失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Clearing _cts after disposal is what tells FormClosing and BtnCancel_Click that
                // no job is running.
                _cts?.Dispose();
                _cts = null;
                SetBusy(false);
            }
        }
        #endregion

        #region Split Functions

        private void BtnBrowseSplitInput_Click(object sender, EventArgs e)
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Filter = "视频文件|*.mp4;*.mkv;*.avi;*.mov;*.flv;*.webm;*.wmv;*.ts|所有文件 (*.*)|*.*";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    txtSplitInput.Text = ofd.FileName;
                    // The output folder defaults to the source file's folder only when the user
                    // has not filled it in yet.
                    if (string.IsNullOrWhiteSpace(txtSplitOutput.Text))
                    {
                        txtSplitOutput.Text = Path.GetDirectoryName(ofd.FileName);
                    }
                }
            }
        }

        private void BtnBrowseSplitOutput_Click(object sender, EventArgs e)
        {
            using (var fbd = new FolderBrowserDialog())
            {
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    txtSplitOutput.Text = fbd.SelectedPath;
                }
            }
        }

        private async void BtnStartSplit_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtSplitInput.Text) || !File.Exists(txtSplitInput.Text) || string.IsNullOrWhiteSpace(txtSplitOutput.Text))
            {
                MessageBox.Show("请指定有效的输入文件和输出目录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SetBusy(true);
            lblStatus.Text = "正在获取视频信息...";
            _cts = new CancellationTokenSource();

            try
            {
                string ffmpeg = _settings.FfmpegPath;
                if (!File.Exists(ffmpeg)) throw new Exception("未找到 ffmpeg.exe，请在设置中配置路径。");
                string ffprobe = Path.Combine(Path.GetDirectoryName(ffmpeg), "ffprobe.exe");

                string input = txtSplitInput.Text;
                string outputDir = txtSplitOutput.Text;
                // The designer limits this control to 1–36000 seconds, with a default of 60.
                int duration = (int)numSplitDuration.Value;
                string baseName = Path.GetFileNameWithoutExtension(input);
                string fmt = cboSplitFormat.SelectedItem?.ToString();

                string tplName = cboSplitTemplate.SelectedItem?.ToString();
                var tpl = _templateManager.Templates.FirstOrDefault(t => t.TemplateName == tplName && t.SourceCategory == FileCategory.Video);
                string encArgs = tpl != null ? CommandLineBuilder.BuildFfmpegParamsFromTemplate(tpl) : "-c copy";

                string ext = "." + fmt;

                double totalDuration = await GetVideoDurationAsync(ffprobe, input);
                // The fallback of 100 passes this check. Only a probe that parses to zero or less
                // aborts here.
                if (totalDuration <= 0) throw new Exception("无法获取视频时长，或视频无效。");

                lblStatus.Text = "正在分割视频...";
                // %03d is ffmpeg's counter. For movie.mov split as mkv, the pieces are
                // movie_part000.mkv, movie_part001.mkv and so on.
                string outPattern = Path.Combine(outputDir, $"{baseName}_part%03d{ext}");
                // The segment muxer starts a new file roughly every duration seconds, and
                // -reset_timestamps 1 starts each piece's timestamps at zero. With stream copy,
                // cuts can only land on keyframes, so pieces may run longer than requested.
                string args = $"-y -i \"{input}\" {encArgs} -f segment -segment_time {duration} -reset_timestamps 1 \"{outPattern}\"";

                await RunFfmpegAsync(ffmpeg, args, totalDuration, _cts.Token);

                lblStatus.Text = "分割完成！";
                MessageBox.Show("视频分割完成！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (OperationCanceledException)
            {
                lblStatus.Text = "任务已取消。";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "分割失败";
                MessageBox.Show($"分割失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _cts?.Dispose();
                _cts = null;
                SetBusy(false);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns the container duration in seconds. It returns 100 when ffprobe is missing or its
        /// output is not a number, and callers treat that as a rough progress denominator. This
        /// call takes no cancellation token.
        /// </summary>
        private async Task<double> GetVideoDurationAsync(string ffprobe, string file)
        {
            if (!File.Exists(ffprobe)) return 100;
            var psi = new ProcessStartInfo
            {
                FileName = ffprobe,
                Arguments = $"-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"{file}\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            using (var proc = new Process { StartInfo = psi })
            {
                proc.Start();
                // Reading all of stdout before WaitForExit keeps a full output pipe from blocking
                // the child process.
                string output = await proc.StandardOutput.ReadToEndAsync();
                proc.WaitForExit();

                // Invariant culture makes "123.456" parse the same way under locales that use a
                // comma as the decimal separator.
                if (double.TryParse(output.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double duration))
                {
                    return duration;
                }
            }
            return 100;
        }

        /// <summary>
        /// The returned task completes through tcs. Exited sets a result or an exception based on
        /// the exit code, and a token callback kills the process and sets the task canceled;
        /// whichever comes first wins.
        /// </summary>
        private async Task RunFfmpegAsync(string ffmpeg, string args, double totalDuration, CancellationToken token)
        {
            var tcs = new TaskCompletionSource<bool>();

            using (var process = new Process())
            {
                process.StartInfo.FileName = ffmpeg;
                process.StartInfo.Arguments = args;
                process.StartInfo.UseShellExecute = false;
                // ffmpeg writes its progress lines to stderr, so only stderr is redirected and
                // read.
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.CreateNoWindow = true;

                // Required for the Exited event to be raised at all.
                process.EnableRaisingEvents = true;
                process.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data != null)
                    {
                        // From "frame=250 fps=25 time=00:01:05.50 bitrate=..." the text up to the
                        // next space, "00:01:05.50", parses to 65.5 seconds.
                        var timeIdx = e.Data.IndexOf("time=");
                        if (timeIdx >= 0)
                        {
                            var timeStr = e.Data.Substring(timeIdx + 5);
                            var spaceIdx = timeStr.IndexOf(' ');
                            if (spaceIdx >= 0) timeStr = timeStr.Substring(0, spaceIdx);

                            if(TimeSpan.TryParse(timeStr, out var ts))
                            {
                                double current = ts.TotalSeconds;
                                if(totalDuration > 0)
                                {
                                    // The percentage is clamped to 0–100, which matches the
                                    // progress bar's default range, so overshooting estimates such
                                    // as the 100-second fallback cannot throw.
                                    int pct = (int)((current / totalDuration) * 100);
                                    if (pct > 100) pct = 100;
                                    if (pct < 0) pct = 0;
                                    // ErrorDataReceived runs off the UI thread, so the progress
                                    // bar is updated through Invoke. Lines still buffered after
                                    // the form was closed and disposed are dropped.
                                    try { Invoke(new Action(() => progressBar.Value = pct)); } catch (InvalidOperationException) { }
                                }
                            }
                        }
                    }
                };

                process.Exited += (s, e) =>
                {
                    // A zero exit code is success. Any other code, including one from a killed
                    // process, becomes an exception, unless cancellation already completed the
                    // task.
                    if (process.ExitCode == 0)
                        tcs.TrySetResult(true);
                    else
                        tcs.TrySetException(new Exception($"FFmpeg 退出码 {process.ExitCode}"));
                };

                process.Start();
                // Asynchronous reading of stderr can only begin after Start.
                process.BeginErrorReadLine();

                // If the token is already cancelled, the callback runs immediately. Disposing the
                // registration after the await keeps a later cancel from touching the disposed
                // process.
                using (token.Register(() =>
                {
                    try
                    {
                        // The process can exit between the HasExited check and Kill, so Kill's
                        // exception is swallowed.
                        if (!process.HasExited) process.Kill();
                    }
                    catch { }
                    // TrySet is used because Exited may also fire after the kill. Only the first
                    // completion counts.
                    tcs.TrySetCanceled();
                }))
                {
                    await tcs.Task;
                }
            }
        }

        #endregion

        #region Designer

        private IContainer components;
        private TabControl tabControl;
        private TabPage tabMerge;
        private TabPage tabSplit;
        private ListBox lstMergeFiles;
        private Button btnClearMergeFiles;
        private Button btnAddMergeFile;
        private GroupBox groupBoxMergeSettings;
        private Label labelMergeFormat;
        private ComboBox cboMergeFormat;
        private Button btnStartMerge;
        private Button btnBrowseMergeOutput;
        private TextBox txtMergeOutput;
        private Label labelMergeOutput;
        private GroupBox groupBoxSplitSettings;
        private Label labelSplitDuration;
        private NumericUpDown numSplitDuration;
        private Label labelSplitFormat;
        private ComboBox cboSplitFormat;
        private Button btnStartSplit;
        private Button btnBrowseSplitOutput;
        private TextBox txtSplitOutput;
        private Label labelSplitOutput;
        private Button btnBrowseSplitInput;
        private TextBox txtSplitInput;
        private Label labelSplitInput;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel lblStatus;
        private ToolStripProgressBar progressBar;
        private Button btnCancel;
        private Label labelMergeTemplate;
        private ComboBox cboMergeTemplate;
        private Label labelSplitTemplate;
        private ComboBox cboSplitTemplate;
        private Label labelMergeInfo;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out every control, sets the dark colour scheme and wires all event
        /// handlers. Layout is suspended while children are added, and the number box's
        /// BeginInit/EndInit applies its 1–36000 range together with its value of 60.
        /// </summary>
        private void InitializeComponent()
        {
            tabControl = new TabControl();
            tabMerge = new TabPage();
            groupBoxMergeSettings = new GroupBox();
            labelMergeInfo = new Label();
            labelMergeTemplate = new Label();
            cboMergeTemplate = new ComboBox();
            labelMergeFormat = new Label();
            cboMergeFormat = new ComboBox();
            btnStartMerge = new Button();
            btnBrowseMergeOutput = new Button();
            txtMergeOutput = new TextBox();
            labelMergeOutput = new Label();
            btnClearMergeFiles = new Button();
            btnAddMergeFile = new Button();
            lstMergeFiles = new ListBox();
            tabSplit = new TabPage();
            groupBoxSplitSettings = new GroupBox();
            labelSplitDuration = new Label();
            numSplitDuration = new NumericUpDown();
            labelSplitTemplate = new Label();
            cboSplitTemplate = new ComboBox();
            labelSplitFormat = new Label();
            cboSplitFormat = new ComboBox();
            btnStartSplit = new Button();
            btnBrowseSplitOutput = new Button();
            txtSplitOutput = new TextBox();
            labelSplitOutput = new Label();
            btnBrowseSplitInput = new Button();
            txtSplitInput = new TextBox();
            labelSplitInput = new Label();
            statusStrip = new StatusStrip();
            lblStatus = new ToolStripStatusLabel();
            progressBar = new ToolStripProgressBar();
            btnCancel = new Button();
            tabControl.SuspendLayout();
            tabMerge.SuspendLayout();
            groupBoxMergeSettings.SuspendLayout();
            tabSplit.SuspendLayout();
            groupBoxSplitSettings.SuspendLayout();
            ((ISupportInitialize)numSplitDuration).BeginInit();
            statusStrip.SuspendLayout();
            SuspendLayout();
            // 
            // tabControl
            // 
            tabControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tabControl.Controls.Add(tabMerge);
            tabControl.Controls.Add(tabSplit);
            tabControl.Location = new Point(12, 12);
            tabControl.Name = "tabControl";
            tabControl.SelectedIndex = 0;
            tabControl.Size = new Size(600, 380);
            tabControl.TabIndex = 0;
            // 
            // tabMerge
            // 
            tabMerge.BackColor = Color.FromArgb(30, 30, 30);
            tabMerge.Controls.Add(groupBoxMergeSettings);
            tabMerge.Controls.Add(btnStartMerge);
            tabMerge.Controls.Add(btnBrowseMergeOutput);
            tabMerge.Controls.Add(txtMergeOutput);
            tabMerge.Controls.Add(labelMergeOutput);
            tabMerge.Controls.Add(btnClearMergeFiles);
            tabMerge.Controls.Add(btnAddMergeFile);
            tabMerge.Controls.Add(lstMergeFiles);
            tabMerge.ForeColor = Color.White;
            tabMerge.Location = new Point(4, 26);
            tabMerge.Name = "tabMerge";
            tabMerge.Padding = new Padding(3);
            tabMerge.Size = new Size(592, 350);
            tabMerge.TabIndex = 0;
            tabMerge.Text = "视频合并";
            // 
            // groupBoxMergeSettings
            // 
            groupBoxMergeSettings.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            groupBoxMergeSettings.Controls.Add(labelMergeInfo);
            groupBoxMergeSettings.Controls.Add(labelMergeTemplate);
            groupBoxMergeSettings.Controls.Add(cboMergeTemplate);
            groupBoxMergeSettings.Controls.Add(labelMergeFormat);
            groupBoxMergeSettings.Controls.Add(cboMergeFormat);
            groupBoxMergeSettings.ForeColor = Color.White;
            groupBoxMergeSettings.Location = new Point(15, 175);
            groupBoxMergeSettings.Name = "groupBoxMergeSettings";
            groupBoxMergeSettings.Size = new Size(560, 90);
            groupBoxMergeSettings.TabIndex = 7;
            groupBoxMergeSettings.TabStop = false;
            groupBoxMergeSettings.Text = "合并设置";
            // 
            // labelMergeInfo
            // 
            labelMergeInfo.AutoSize = true;
            labelMergeInfo.ForeColor = Color.LightGray;
            labelMergeInfo.Location = new Point(12, 25);
            labelMergeInfo.Name = "labelMergeInfo";
            labelMergeInfo.Size = new Size(268, 17);
            labelMergeInfo.TabIndex = 6;
            labelMergeInfo.Text = "注: 默认使用流复制(Copy)进行极速无损合并。";
            // 
            // labelMergeTemplate
            // 
            labelMergeTemplate.AutoSize = true;
            labelMergeTemplate.Location = new Point(220, 58);
            labelMergeTemplate.Name = "labelMergeTemplate";
            labelMergeTemplate.Size = new Size(68, 17);
            labelMergeTemplate.TabIndex = 4;
            labelMergeTemplate.Text = "处理模板:";
            // 
            // cboMergeTemplate
            // 
            cboMergeTemplate.BackColor = Color.FromArgb(45, 45, 45);
            cboMergeTemplate.DropDownStyle = ComboBoxStyle.DropDownList;
            cboMergeTemplate.ForeColor = Color.White;
            cboMergeTemplate.FormattingEnabled = true;
            cboMergeTemplate.Location = new Point(294, 55);
            cboMergeTemplate.Name = "cboMergeTemplate";
            cboMergeTemplate.Size = new Size(250, 25);
            cboMergeTemplate.TabIndex = 5;
            cboMergeTemplate.SelectedIndexChanged += new EventHandler(CboMergeTemplate_SelectedIndexChanged);
            // 
            // labelMergeFormat
            // 
            labelMergeFormat.AutoSize = true;
            labelMergeFormat.Location = new Point(12, 58);
            labelMergeFormat.Name = "labelMergeFormat";
            labelMergeFormat.Size = new Size(68, 17);
            labelMergeFormat.TabIndex = 2;
            labelMergeFormat.Text = "目标格式:";
            // 
            // cboMergeFormat
            // 
            cboMergeFormat.BackColor = Color.FromArgb(45, 45, 45);
            cboMergeFormat.DropDownStyle = ComboBoxStyle.DropDownList;
            cboMergeFormat.ForeColor = Color.White;
            cboMergeFormat.FormattingEnabled = true;
            cboMergeFormat.Location = new Point(86, 55);
            cboMergeFormat.Name = "cboMergeFormat";
            cboMergeFormat.Size = new Size(120, 25);
            cboMergeFormat.TabIndex = 3;
            // 
            // btnStartMerge
            // 
            btnStartMerge.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnStartMerge.BackColor = Color.FromArgb(0, 122, 204);
            btnStartMerge.FlatStyle = FlatStyle.Flat;
            btnStartMerge.ForeColor = Color.White;
            btnStartMerge.Location = new Point(475, 310);
            btnStartMerge.Name = "btnStartMerge";
            btnStartMerge.Size = new Size(100, 30);
            btnStartMerge.TabIndex = 11;
            btnStartMerge.Text = "开始合并";
            btnStartMerge.UseVisualStyleBackColor = false;
            btnStartMerge.Click += new EventHandler(BtnStartMerge_Click);
            // 
            // btnBrowseMergeOutput
            // 
            btnBrowseMergeOutput.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnBrowseMergeOutput.BackColor = Color.FromArgb(60, 60, 60);
            btnBrowseMergeOutput.FlatStyle = FlatStyle.Flat;
            btnBrowseMergeOutput.ForeColor = Color.White;
            btnBrowseMergeOutput.Location = new Point(495, 275);
            btnBrowseMergeOutput.Name = "btnBrowseMergeOutput";
            btnBrowseMergeOutput.Size = new Size(80, 25);
            btnBrowseMergeOutput.TabIndex = 10;
            btnBrowseMergeOutput.Text = "浏览...";
            btnBrowseMergeOutput.UseVisualStyleBackColor = false;
            btnBrowseMergeOutput.Click += new EventHandler(BtnBrowseMergeOutput_Click);
            // 
            // txtMergeOutput
            // 
            txtMergeOutput.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            txtMergeOutput.BackColor = Color.FromArgb(45, 45, 45);
            txtMergeOutput.BorderStyle = BorderStyle.FixedSingle;
            txtMergeOutput.ForeColor = Color.White;
            txtMergeOutput.Location = new Point(85, 275);
            txtMergeOutput.Name = "txtMergeOutput";
            txtMergeOutput.Size = new Size(400, 23);
            txtMergeOutput.TabIndex = 9;
            // 
            // labelMergeOutput
            // 
            labelMergeOutput.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            labelMergeOutput.AutoSize = true;
            labelMergeOutput.Location = new Point(15, 278);
            labelMergeOutput.Name = "labelMergeOutput";
            labelMergeOutput.Size = new Size(68, 17);
            labelMergeOutput.TabIndex = 8;
            labelMergeOutput.Text = "输出文件:";
            // 
            // btnClearMergeFiles
            // 
            btnClearMergeFiles.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnClearMergeFiles.BackColor = Color.FromArgb(60, 60, 60);
            btnClearMergeFiles.FlatStyle = FlatStyle.Flat;
            btnClearMergeFiles.ForeColor = Color.White;
            btnClearMergeFiles.Location = new Point(495, 45);
            btnClearMergeFiles.Name = "btnClearMergeFiles";
            btnClearMergeFiles.Size = new Size(80, 25);
            btnClearMergeFiles.TabIndex = 2;
            btnClearMergeFiles.Text = "清空列表";
            btnClearMergeFiles.UseVisualStyleBackColor = false;
            btnClearMergeFiles.Click += new EventHandler(BtnClearMergeFiles_Click);
            // 
            // btnAddMergeFile
            // 
            btnAddMergeFile.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnAddMergeFile.BackColor = Color.FromArgb(60, 60, 60);
            btnAddMergeFile.FlatStyle = FlatStyle.Flat;
            btnAddMergeFile.ForeColor = Color.White;
            btnAddMergeFile.Location = new Point(495, 15);
            btnAddMergeFile.Name = "btnAddMergeFile";
            btnAddMergeFile.Size = new Size(80, 25);
            btnAddMergeFile.TabIndex = 1;
            btnAddMergeFile.Text = "添加视频";
            btnAddMergeFile.UseVisualStyleBackColor = false;
            btnAddMergeFile.Click += new EventHandler(BtnAddMergeFile_Click);
            // 
            // lstMergeFiles
            // 
            lstMergeFiles.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lstMergeFiles.BackColor = Color.FromArgb(45, 45, 45);
            lstMergeFiles.BorderStyle = BorderStyle.FixedSingle;
            lstMergeFiles.ForeColor = Color.White;
            lstMergeFiles.FormattingEnabled = true;
            lstMergeFiles.ItemHeight = 17;
            lstMergeFiles.Location = new Point(15, 15);
            lstMergeFiles.Name = "lstMergeFiles";
            lstMergeFiles.Size = new Size(470, 155);
            lstMergeFiles.TabIndex = 0;
            // 
            // tabSplit
            // 
            tabSplit.BackColor = Color.FromArgb(30, 30, 30);
            tabSplit.Controls.Add(groupBoxSplitSettings);
            tabSplit.Controls.Add(btnStartSplit);
            tabSplit.Controls.Add(btnBrowseSplitOutput);
            tabSplit.Controls.Add(txtSplitOutput);
            tabSplit.Controls.Add(labelSplitOutput);
            tabSplit.Controls.Add(btnBrowseSplitInput);
            tabSplit.Controls.Add(txtSplitInput);
            tabSplit.Controls.Add(labelSplitInput);
            tabSplit.ForeColor = Color.White;
            tabSplit.Location = new Point(4, 26);
            tabSplit.Name = "tabSplit";
            tabSplit.Padding = new Padding(3);
            tabSplit.Size = new Size(592, 350);
            tabSplit.TabIndex = 1;
            tabSplit.Text = "视频分割";
            // 
            // groupBoxSplitSettings
            // 
            groupBoxSplitSettings.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            groupBoxSplitSettings.Controls.Add(labelSplitDuration);
            groupBoxSplitSettings.Controls.Add(numSplitDuration);
            groupBoxSplitSettings.Controls.Add(labelSplitTemplate);
            groupBoxSplitSettings.Controls.Add(cboSplitTemplate);
            groupBoxSplitSettings.Controls.Add(labelSplitFormat);
            groupBoxSplitSettings.Controls.Add(cboSplitFormat);
            groupBoxSplitSettings.ForeColor = Color.White;
            groupBoxSplitSettings.Location = new Point(15, 60);
            groupBoxSplitSettings.Name = "groupBoxSplitSettings";
            groupBoxSplitSettings.Size = new Size(560, 100);
            groupBoxSplitSettings.TabIndex = 3;
            groupBoxSplitSettings.TabStop = false;
            groupBoxSplitSettings.Text = "分割设置";
            // 
            // labelSplitDuration
            // 
            labelSplitDuration.AutoSize = true;
            labelSplitDuration.Location = new Point(15, 27);
            labelSplitDuration.Name = "labelSplitDuration";
            labelSplitDuration.Size = new Size(107, 17);
            labelSplitDuration.TabIndex = 0;
            labelSplitDuration.Text = "每段时长 (秒):";
            // 
            // numSplitDuration
            // 
            numSplitDuration.BackColor = Color.FromArgb(45, 45, 45);
            numSplitDuration.ForeColor = Color.White;
            numSplitDuration.Location = new Point(125, 25);
            numSplitDuration.Maximum = new decimal(new int[] { 36000, 0, 0, 0 });
            numSplitDuration.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            numSplitDuration.Name = "numSplitDuration";
            numSplitDuration.Size = new Size(80, 23);
            numSplitDuration.TabIndex = 1;
            numSplitDuration.Value = new decimal(new int[] { 60, 0, 0, 0 });
            // 
            // labelSplitTemplate
            // 
            labelSplitTemplate.AutoSize = true;
            labelSplitTemplate.Location = new Point(220, 63);
            labelSplitTemplate.Name = "labelSplitTemplate";
            labelSplitTemplate.Size = new Size(68, 17);
            labelSplitTemplate.TabIndex = 6;
            labelSplitTemplate.Text = "处理模板:";
            // 
            // cboSplitTemplate
            // 
            cboSplitTemplate.BackColor = Color.FromArgb(45, 45, 45);
            cboSplitTemplate.DropDownStyle = ComboBoxStyle.DropDownList;
            cboSplitTemplate.ForeColor = Color.White;
            cboSplitTemplate.FormattingEnabled = true;
            cboSplitTemplate.Location = new Point(294, 60);
            cboSplitTemplate.Name = "cboSplitTemplate";
            cboSplitTemplate.Size = new Size(250, 25);
            cboSplitTemplate.TabIndex = 7;
            cboSplitTemplate.SelectedIndexChanged += new EventHandler(CboSplitTemplate_SelectedIndexChanged);
            // 
            // labelSplitFormat
            // 
            labelSplitFormat.AutoSize = true;
            labelSplitFormat.Location = new Point(12, 63);
            labelSplitFormat.Name = "labelSplitFormat";
            labelSplitFormat.Size = new Size(68, 17);
            labelSplitFormat.TabIndex = 4;
            labelSplitFormat.Text = "目标格式:";
            // 
            // cboSplitFormat
            // 
            cboSplitFormat.BackColor = Color.FromArgb(45, 45, 45);
            cboSplitFormat.DropDownStyle = ComboBoxStyle.DropDownList;
            cboSplitFormat.ForeColor = Color.White;
            cboSplitFormat.FormattingEnabled = true;
            cboSplitFormat.Location = new Point(86, 60);
            cboSplitFormat.Name = "cboSplitFormat";
            cboSplitFormat.Size = new Size(120, 25);
            cboSplitFormat.TabIndex = 5;
            // 
            // btnStartSplit
            // 
            btnStartSplit.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnStartSplit.BackColor = Color.FromArgb(0, 122, 204);
            btnStartSplit.FlatStyle = FlatStyle.Flat;
            btnStartSplit.ForeColor = Color.White;
            btnStartSplit.Location = new Point(475, 310);
            btnStartSplit.Name = "btnStartSplit";
            btnStartSplit.Size = new Size(100, 30);
            btnStartSplit.TabIndex = 7;
            btnStartSplit.Text = "开始分割";
            btnStartSplit.UseVisualStyleBackColor = false;
            btnStartSplit.Click += new EventHandler(BtnStartSplit_Click);
            // 
            // btnBrowseSplitOutput
            // 
            btnBrowseSplitOutput.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnBrowseSplitOutput.BackColor = Color.FromArgb(60, 60, 60);
            btnBrowseSplitOutput.FlatStyle = FlatStyle.Flat;
            btnBrowseSplitOutput.ForeColor = Color.White;
            btnBrowseSplitOutput.Location = new Point(495, 175);
            btnBrowseSplitOutput.Name = "btnBrowseSplitOutput";
            btnBrowseSplitOutput.Size = new Size(80, 25);
            btnBrowseSplitOutput.TabIndex = 6;
            btnBrowseSplitOutput.Text = "浏览...";
            btnBrowseSplitOutput.UseVisualStyleBackColor = false;
            btnBrowseSplitOutput.Click += new EventHandler(BtnBrowseSplitOutput_Click);
            // 
            // txtSplitOutput
            // 
            txtSplitOutput.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtSplitOutput.BackColor = Color.FromArgb(45, 45, 45);
            txtSplitOutput.BorderStyle = BorderStyle.FixedSingle;
            txtSplitOutput.ForeColor = Color.White;
            txtSplitOutput.Location = new Point(85, 175);
            txtSplitOutput.Name = "txtSplitOutput";
            txtSplitOutput.Size = new Size(400, 23);
            txtSplitOutput.TabIndex = 5;
            // 
            // labelSplitOutput
            // 
            labelSplitOutput.AutoSize = true;
            labelSplitOutput.Location = new Point(15, 178);
            labelSplitOutput.Name = "labelSplitOutput";
            labelSplitOutput.Size = new Size(68, 17);
            labelSplitOutput.TabIndex = 4;
            labelSplitOutput.Text = "输出目录:";
            // 
            // btnBrowseSplitInput
            // 
            btnBrowseSplitInput.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnBrowseSplitInput.BackColor = Color.FromArgb(60, 60, 60);
            btnBrowseSplitInput.FlatStyle = FlatStyle.Flat;
            btnBrowseSplitInput.ForeColor = Color.White;
            btnBrowseSplitInput.Location = new Point(495, 15);
            btnBrowseSplitInput.Name = "btnBrowseSplitInput";
            btnBrowseSplitInput.Size = new Size(80, 25);
            btnBrowseSplitInput.TabIndex = 2;
            btnBrowseSplitInput.Text = "浏览...";
            btnBrowseSplitInput.UseVisualStyleBackColor = false;
            btnBrowseSplitInput.Click += new EventHandler(BtnBrowseSplitInput_Click);
            // 
            // txtSplitInput
            // 
            txtSplitInput.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtSplitInput.BackColor = Color.FromArgb(45, 45, 45);
            txtSplitInput.BorderStyle = BorderStyle.FixedSingle;
            txtSplitInput.ForeColor = Color.White;
            txtSplitInput.Location = new Point(85, 15);
            txtSplitInput.Name = "txtSplitInput";
            txtSplitInput.Size = new Size(400, 23);
            txtSplitInput.TabIndex = 1;
            // 
            // labelSplitInput
            // 
            labelSplitInput.AutoSize = true;
            labelSplitInput.Location = new Point(15, 18);
            labelSplitInput.Name = "labelSplitInput";
            labelSplitInput.Size = new Size(68, 17);
            labelSplitInput.TabIndex = 0;
            labelSplitInput.Text = "源视频:";
            // 
            // statusStrip
            // 
            statusStrip.BackColor = Color.FromArgb(45, 45, 45);
            statusStrip.ForeColor = Color.White;
            statusStrip.Items.AddRange(new ToolStripItem[] { lblStatus, progressBar });
            statusStrip.Location = new Point(0, 400);
            statusStrip.Name = "statusStrip";
            statusStrip.Size = new Size(624, 22);
            statusStrip.TabIndex = 2;
            // 
            // lblStatus
            // 
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(32, 17);
            lblStatus.Text = "就绪";
            // 
            // progressBar
            // 
            progressBar.Alignment = ToolStripItemAlignment.Right;
            progressBar.Name = "progressBar";
            progressBar.Size = new Size(150, 16);
            progressBar.Style = ProgressBarStyle.Continuous;
            // 
            // btnCancel
            // 
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnCancel.BackColor = Color.FromArgb(60, 60, 60);
            btnCancel.Enabled = false;
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.ForeColor = Color.White;
            btnCancel.Location = new Point(12, 396);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(80, 26);
            btnCancel.TabIndex = 1;
            btnCancel.Text = "取消";
            btnCancel.UseVisualStyleBackColor = false;
            btnCancel.Click += new EventHandler(BtnCancel_Click);
            // 
            // VideoToolsForm
            // 
            AutoScaleDimensions = new SizeF(7F, 17F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(30, 30, 30);
            ClientSize = new Size(624, 422);
            Controls.Add(btnCancel);
            Controls.Add(statusStrip);
            Controls.Add(tabControl);
            Font = new Font("Microsoft YaHei", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            Margin = new Padding(4);
            MinimumSize = new Size(640, 460);
            Name = "VideoToolsForm";
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "视频工具 (Video Tools)";
            FormClosing += new FormClosingEventHandler(VideoToolsForm_FormClosing);
            tabControl.ResumeLayout(false);
            tabMerge.ResumeLayout(false);
            tabMerge.PerformLayout();
            groupBoxMergeSettings.ResumeLayout(false);
            groupBoxMergeSettings.PerformLayout();
            tabSplit.ResumeLayout(false);
            tabSplit.PerformLayout();
            groupBoxSplitSettings.ResumeLayout(false);
            groupBoxSplitSettings.PerformLayout();
            ((ISupportInitialize)numSplitDuration).EndInit();
            statusStrip.ResumeLayout(false);
            statusStrip.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
