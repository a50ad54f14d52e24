/*
 * A Windows Forms dialog with two tabs that merges several audio files into one, or splits one
 * audio file into numbered parts, by running ffmpeg as an external process. Before each job,
 * ffprobe from the same folder measures durations; while ffmpeg runs, its stderr lines are parsed
 * for time= values to drive the progress bar. Each start handler creates _cts, passes its token to
 * RunFfmpegAsync, and disposes and nulls it when the job ends. FormClosing and the cancel button
 * use _cts to tell whether a job is running. Audio templates from TemplateManager fill the
 * template lists and become extra encoder arguments via CommandLineBuilder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MultiFormatConverter.Models;
using MultiFormatConverter.Services;

namespace MultiFormatConverter
{
    /// <summary>
    /// Holds both tools in one form. The start buttons are disabled together while a job runs, so
    /// at most one ffmpeg job and one _cts exist at a time.
    /// </summary>
    public class AudioToolsForm : Form
    {
        /// <summary>
        /// Read at the start of each job for FfmpegPath; ffprobe is then looked up in the same
        /// folder.
        /// </summary>
        private AppSettings _settings;
        /// <summary>
        /// Non-null only between a start handler creating it and that handler's finally block
        /// disposing it. FormClosing and BtnCancel_Click treat non-null as "a job is running".
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Loaded once in the constructor. The template combo handlers and both start handlers
        /// search its Templates by name, restricted to the Audio category.
        /// </summary>
        private TemplateManager _templateManager;

        private System.ComponentModel.IContainer components;
        private TabControl tabControl;


        private TabPage tabMerge;
        private ListBox lstMergeFiles;
        private Button btnAddMergeFile;
        private Button btnClearMergeFiles;
        private Label lblMergeFormat;
        private ComboBox cboMergeFormat;
        private Label lblMergeTemplate;
        private ComboBox cboMergeTemplate;
        private CheckBox chkMergeCrossfade;
        private Label lblMergeFadeDuration;
        private NumericUpDown numMergeFadeDuration;
        private Label lblMergeOutput;
        private TextBox txtMergeOutput;
        private Button btnBrowseMergeOutput;
        private Button btnStartMerge;


        private TabPage tabSplit;
        private Label lblSplitInput;
        private TextBox txtSplitInput;
        private Button btnBrowseSplitInput;
        private GroupBox grpSplitOptions;
        private RadioButton radSplitDuration;
        private RadioButton radSplitSegments;
        private NumericUpDown numSplitValue;
        private CheckBox chkSplitFade;
        private Label lblSplitFadeDuration;
        private NumericUpDown numSplitFadeDuration;
        private Label lblSplitFormat;
        private ComboBox cboSplitFormat;
        private Label lblSplitTemplate;
        private ComboBox cboSplitTemplate;
        private Label lblSplitOutput;
        private TextBox txtSplitOutput;
        private Button btnBrowseSplitOutput;
        private Button btnStartSplit;

        private Panel panelStatus;
        private Label lblStatus;
        private ProgressBar progressBar;
        private Button btnCancel;

        /// <summary>
        /// Templates are loaded before InitializeComponent, and LoadFormats runs last because it
        /// needs both the created controls and the loaded Templates. SetupAccessibility must follow
        /// InitializeComponent because it sets properties on the controls.
        /// </summary>
        public AudioToolsForm(AppSettings settings)
        {
            _settings = settings;
            _templateManager = new TemplateManager();
            _templateManager.LoadTemplates();

            InitializeComponent();
            SetupAccessibility();
            LoadFormats();
        }

        /// <summary>
        /// Assigns TabIndex values counting up from 1 in the order of the statements below: merge
        /// controls first, then split controls, then cancel. Keyboard tab order therefore follows
        /// this sequence, and each control also gets a name and description for screen readers.
        /// </summary>
        private void SetupAccessibility()
        {
            // Post-increment gives the first control 1 and the cancel button, the twenty-second
            // call, 22.
            int tabIndex = 1;

            btnAddMergeFile.TabIndex = tabIndex++; btnAddMergeFile.AccessibleName = "添加合并文件"; btnAddMergeFile.AccessibleDescription = "添加需要合并的音频文件到列表";
            btnClearMergeFiles.TabIndex = tabIndex++; btnClearMergeFiles.AccessibleName = "清空列表"; btnClearMergeFiles.AccessibleDescription = "清空当前所有的待合并文件";

            cboMergeFormat.TabIndex = tabIndex++; cboMergeFormat.AccessibleName = "目标格式"; cboMergeFormat.AccessibleDescription = "选择合并后输出的音频格式";
            cboMergeTemplate.TabIndex = tabIndex++; cboMergeTemplate.AccessibleName = "处理模板"; cboMergeTemplate.AccessibleDescription = "选择用于合并的转换参数模板";

            chkMergeCrossfade.TabIndex = tabIndex++; chkMergeCrossfade.AccessibleName = "启用交叉淡入淡出"; chkMergeCrossfade.AccessibleDescription = "合并时是否在音频交接处使用淡入淡出平滑过渡";
            numMergeFadeDuration.TabIndex = tabIndex++; numMergeFadeDuration.AccessibleName = "淡入淡出时长"; numMergeFadeDuration.AccessibleDescription = "设置交叉淡入淡出的持续时长，单位为秒";

            txtMergeOutput.TabIndex = tabIndex++; txtMergeOutput.AccessibleName = "输出路径"; txtMergeOutput.AccessibleDescription = "合并后文件的保存路径";
            btnBrowseMergeOutput.TabIndex = tabIndex++; btnBrowseMergeOutput.AccessibleName = "浏览输出路径"; btnBrowseMergeOutput.AccessibleDescription = "浏览并选择合并后文件的保存位置";

            btnStartMerge.TabIndex = tabIndex++; btnStartMerge.AccessibleName = "开始合并"; btnStartMerge.AccessibleDescription = "执行音频合并操作";

            txtSplitInput.TabIndex = tabIndex++; txtSplitInput.AccessibleName = "输入文件"; txtSplitInput.AccessibleDescription = "选择需要分割的源音频文件";
            btnBrowseSplitInput.TabIndex = tabIndex++; btnBrowseSplitInput.AccessibleName = "浏览输入文件"; btnBrowseSplitInput.AccessibleDescription = "浏览并选择需要分割的源音频文件";

            radSplitDuration.TabIndex = tabIndex++; radSplitDuration.AccessibleName = "按时长分割"; radSplitDuration.AccessibleDescription = "按每段固定的时长来分割音频";
            radSplitSegments.TabIndex = tabIndex++; radSplitSegments.AccessibleName = "按段数分割"; radSplitSegments.AccessibleDescription = "将音频均分为指定的段数";
            numSplitValue.TabIndex = tabIndex++; numSplitValue.AccessibleName = "分割参数值"; numSplitValue.AccessibleDescription = "输入分割的时长(秒)或分割的段数";

            chkSplitFade.TabIndex = tabIndex++; chkSplitFade.AccessibleName = "开启边缘淡化"; chkSplitFade.AccessibleDescription = "分割后是否在每段的开头和结尾应用淡入淡出效果";
            numSplitFadeDuration.TabIndex = tabIndex++; numSplitFadeDuration.AccessibleName = "边缘淡化时长"; numSplitFadeDuration.AccessibleDescription = "设置边缘淡化效果的持续时长，单位为秒";

            cboSplitFormat.TabIndex = tabIndex++; cboSplitFormat.AccessibleName = "目标格式"; cboSplitFormat.AccessibleDescription = "选择分割后输出的音频格式";
            cboSplitTemplate.TabIndex = tabIndex++; cboSplitTemplate.AccessibleName = "处理模板"; cboSplitTemplate.AccessibleDescription = "选择用于分割的转换参数模板";

            txtSplitOutput.TabIndex = tabIndex++; txtSplitOutput.AccessibleName = "输出目录"; txtSplitOutput.AccessibleDescription = "分割后文件保存的文件夹路径";
            btnBrowseSplitOutput.TabIndex = tabIndex++; btnBrowseSplitOutput.AccessibleName = "浏览输出目录"; btnBrowseSplitOutput.AccessibleDescription = "浏览并选择分割后文件的保存文件夹";

            btnStartSplit.TabIndex = tabIndex++; btnStartSplit.AccessibleName = "开始分割"; btnStartSplit.AccessibleDescription = "执行音频分割操作";
            btnCancel.TabIndex = tabIndex++; btnCancel.AccessibleName = "取消"; btnCancel.AccessibleDescription = "取消当前正在进行的合并或分割任务";
        }

        /// <summary>
        /// Both format lists get the same nine entries and start on the first one, mp3. Setting the
        /// template lists' SelectedIndex after filling them raises their SelectedIndexChanged
        /// handlers, which look up the selected text like any other template name.
        /// </summary>
        private void LoadFormats()
        {
            var audioFormats = new[] { "mp3", "flac", "wav", "m4a", "aac", "ogg", "wma", "ape", "amr" };
            cboMergeFormat.Items.AddRange(audioFormats);
            cboSplitFormat.Items.AddRange(audioFormats);
            cboMergeFormat.SelectedIndex = 0;
            cboSplitFormat.SelectedIndex = 0;

            // Index 0 is a placeholder. The start handlers look it up by name like a template, and
            // when no Audio template has that name, encArgs stays empty.
            cboMergeTemplate.Items.Add("无参数 (不应用模板)");
            cboSplitTemplate.Items.Add("无参数 (不应用模板)");

            // Only Audio templates are offered. Names go into both lists in Templates order, so
            // the two lists hold the same entries at the same indexes.
            foreach (var tpl in _templateManager.Templates.Where(x => x.SourceCategory == FileCategory.Audio))
            {
                cboMergeTemplate.Items.Add(tpl.TemplateName);
                cboSplitTemplate.Items.Add(tpl.TemplateName);
            }
            cboMergeTemplate.SelectedIndex = 0;
            cboSplitTemplate.SelectedIndex = 0;
        }

        /// <summary>
        /// Picking a template moves the format list to the template's TargetFormat, but only when
        /// that value is already one of the list's items; otherwise the current format stays
        /// selected.
        /// </summary>
        private void CboMergeTemplate_SelectedIndexChanged(object sender, EventArgs e)
        {
            string tplName = cboMergeTemplate.SelectedItem?.ToString();
            // FirstOrDefault means that when two Audio templates share a name, the first in
            // Templates is used here and in the start handlers.
            var tpl = _templateManager.Templates.FirstOrDefault(x => x.TemplateName == tplName && x.SourceCategory == FileCategory.Audio);
            if (tpl != null && cboMergeFormat.Items.Contains(tpl.TargetFormat))
            {
                cboMergeFormat.SelectedItem = tpl.TargetFormat;
            }
        }

        /// <summary>
        /// Same behaviour as the merge handler, applied to the split tab's format list.
        /// </summary>
        private void CboSplitTemplate_SelectedIndexChanged(object sender, EventArgs e)
        {
            string tplName = cboSplitTemplate.SelectedItem?.ToString();
            var tpl = _templateManager.Templates.FirstOrDefault(x => x.TemplateName == tplName && x.SourceCategory == FileCategory.Audio);
            if (tpl != null && cboSplitFormat.Items.Contains(tpl.TargetFormat))
            {
                cboSplitFormat.SelectedItem = tpl.TargetFormat;
            }
        }

        /// <summary>
        /// A non-null _cts whose cancellation has not yet been requested means a job is running.
        /// Answering Yes cancels it and lets the form close; No sets e.Cancel and keeps the form
        /// open. If cancellation was already requested, the form closes without asking.
        /// </summary>
        private void AudioToolsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_cts != null && !_cts.IsCancellationRequested)
            {
                if (MessageBox.Show("正在处理中，确认强行关闭并取消任务吗？", "警告", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    // Null sender and args are fine because BtnCancel_Click does not use them.
                    BtnCancel_Click(null, null);
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Cancelling the token fires the registration in RunFfmpegAsync, which kills ffmpeg and
        /// cancels the awaited task. The start handler then catches OperationCanceledException,
        /// shows the cancelled status and clears _cts. Disabling the button leaves it off until
        /// SetBusy(true) enables it for the next job.
        /// </summary>
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            if (_cts != null)
            {
                _cts.Cancel();
                btnCancel.Enabled = false;
                lblStatus.Text = "正在取消...";
            }
        }

        /// <summary>
        /// The progress bar is reset only when a job starts, so after a job ends it keeps its last
        /// value until the next start.
        /// </summary>
        private void SetBusy(bool busy)
        {
            btnStartMerge.Enabled = !busy;
            btnStartSplit.Enabled = !busy;
            btnCancel.Enabled = busy;
            if (busy) progressBar.Value = 0;
        }

        /// <summary>
        /// The fade-length input is editable only while crossfade is checked; InitializeComponent
        /// starts it disabled to match the unchecked box.
        /// </summary>
        private void ChkMergeCrossfade_CheckedChanged(object sender, EventArgs e)
        {
            numMergeFadeDuration.Enabled = chkMergeCrossfade.Checked;
        }

        private void ChkSplitFade_CheckedChanged(object sender, EventArgs e)
        {
            numSplitFadeDuration.Enabled = chkSplitFade.Checked;
        }

        /// <summary>
        /// Selected files are appended after the existing entries, duplicates included. The list
        /// order is the order in which files are joined.
        /// </summary>
        private void BtnAddMergeFile_Click(object sender, EventArgs e)
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Multiselect = true;
                ofd.Filter = "音频文件|*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.wma;*.ape;*.amr|所有文件 (*.*)|*.*";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    lstMergeFiles.Items.AddRange(ofd.FileNames);
                }
            }
        }

        private void BtnClearMergeFiles_Click(object sender, EventArgs e)
        {
            lstMergeFiles.Items.Clear();
        }

        /// <summary>
        /// The filter is built from the currently selected format, defaulting to mp3 when nothing
        /// is selected. The start handler replaces the extension with the selected format anyway.
        /// </summary>
        private void BtnBrowseMergeOutput_Click(object sender, EventArgs e)
        {
            string ext = cboMergeFormat.SelectedItem?.ToString() ?? "mp3";
            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = $"{ext.ToUpper()} 文件 (*.{ext})|*.{ext}|所有文件 (*.*)|*.*";
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    txtMergeOutput.Text = sfd.FileName;
                }
            }
        }

        /// <summary>
        /// Validates the inputs, probes durations for progress, then picks one of two ffmpeg
        /// command shapes. It uses the concat demuxer when there is neither crossfade nor template,
        /// and a filter_complex graph otherwise. Being async void, it handles every exception
        /// itself, and its finally block always re-enables the UI.
        /// </summary>
        private async void BtnStartMerge_Click(object sender, EventArgs e)
        {
            // At least two inputs are required; the crossfade graph below needs two or more
            // streams.
            if (lstMergeFiles.Items.Count < 2)
            {
                MessageBox.Show("请至少添加两个音频文件进行合并。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(txtMergeOutput.Text))
            {
                MessageBox.Show("请指定输出文件路径。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SetBusy(true);
            lblStatus.Text = "正在获取音频总时长...";
            // Created just before the try so the finally block can dispose it.
            _cts = new CancellationTokenSource();

            try
            {
                string ffmpeg = _settings.FfmpegPath;
                // This exception, like any failure below, ends in the general catch and is shown
                // in a message box.
                if (!File.Exists(ffmpeg)) throw new Exception("未找到 ffmpeg.exe，请在设置中配置路径。");
                // ffprobe is expected beside ffmpeg.exe. If it is absent, every duration is 0 and
                // the total falls back to 100 s below.
                string ffprobe = Path.Combine(Path.GetDirectoryName(ffmpeg), "ffprobe.exe");

                // The list contents are copied into an array, so later edits to the ListBox do not
                // affect the running job.
                string[] files = new string[lstMergeFiles.Items.Count];
                lstMergeFiles.Items.CopyTo(files, 0);
                string output = txtMergeOutput.Text;
                bool crossfade = chkMergeCrossfade.Checked;
                // Whole seconds from 1 to 10, because of the control's Minimum and Maximum.
                int fadeDur = (int)numMergeFadeDuration.Value;
                string ext = cboMergeFormat.SelectedItem?.ToString();
                // The chosen target format decides the written file's extension and so its format.
                output = Path.ChangeExtension(output, ext);

                string tplName = cboMergeTemplate.SelectedItem?.ToString();
                // The placeholder or an unmatched name yields null, and therefore no template
                // arguments.
                var tpl = _templateManager.Templates.FirstOrDefault(t => t.TemplateName == tplName && t.SourceCategory == FileCategory.Audio);
                string encArgs = tpl != null ? CommandLineBuilder.BuildFfmpegParamsFromTemplate(tpl) : "";

                // Files are probed one after another, each in its own ffprobe process. No token is
                // passed, so a cancel during probing only takes effect once ffmpeg is started.
                double totalDuration = 0;
                foreach (var f in files)
                {
                    totalDuration += await this.GetAudioDurationAsync(ffprobe, f);
                }

                // Each crossfade overlaps two neighbours by fadeDur, so the output is shorter than
                // the sum. For example, three 60 s files with a 2 s fade give 180 − 2×2 = 176 s as
                // the progress divisor.
                if (crossfade && files.Length > 1)
                {
                    totalDuration -= (fadeDur * (files.Length - 1));
                }
                // Keeps a positive divisor for progress when no duration could be probed.
                if (totalDuration <= 0) totalDuration = 100;

                lblStatus.Text = "正在合并音频...";

                // The fast concat-demuxer route needs no filtering. A template's encoder arguments
                // are only inserted in the filter route below.
                if (!crossfade && string.IsNullOrWhiteSpace(encArgs))
                {
                    // A fixed file name in the temp folder. The finally block deletes it whether
                    // ffmpeg succeeds, fails or is cancelled.
                    string listFile = Path.Combine(Path.GetTempPath(), "ff_concat_list.txt");
                    // Each line is file '<path>', with any single quote inside the path written as
                    // '\'' (close quote, escaped quote, reopen). For example, C:\it's.mp3 becomes
                    // file 'C:\it'\''s.mp3'.
                    File.WriteAllLines(listFile, files.Select(f => $"file '{f.Replace("'", "'\\''")}'"));
                    // -safe 0 lets the list hold absolute paths. -c copy joins without
                    // re-encoding, so this path is used only with no crossfade and no template, and
                    // copies only when every input already has the target format; otherwise
                    // ffmpeg encodes with the format's default encoder.
                    string copyArg = files.All(f => Path.GetExtension(f).TrimStart('.').Equals(ext, StringComparison.OrdinalIgnoreCase)) ? "-c copy" : "";
                    // -y overwrites an existing output file. When copyArg is empty, the
                    // surrounding spaces are harmless to ffmpeg.
                    string args = $"-y -f concat -safe 0 -i \"{listFile}\" {copyArg} \"{output}\"";
                    try
                    {
                        await RunFfmpegAsync(ffmpeg, args, totalDuration, _cts.Token);
                    }
                    finally
                    {
                        File.Delete(listFile);
                    }
                }
                else
                {
                    // Each input ends with a space, so the builder's text runs straight into
                    // -filter_complex in the argument string below.
                    StringBuilder inputs = new StringBuilder();
                    for (int i = 0; i < files.Length; i++)
                    {
                        inputs.Append($"-i \"{files[i]}\" ");
                    }

                    StringBuilder filter = new StringBuilder();
                    if (crossfade)
                    {
                        // Two inputs need only one acrossfade, labelled [aout] directly.
                        if (files.Length == 2)
                        {
                            filter.Append($"[0:a][1:a]acrossfade=d={fadeDur}[aout]");
                        }
                        else
                        {
                            // For n inputs, inputs 0 and 1 fade into [a1], then step i fades [ai]
                            // with input i+1 into [a(i+1)], and the last step is labelled [aout].
                            // With n=4 the graph is
                            // [0:a][1:a]…[a1];[a1][2:a]…[a2];[a2][3:a]…[aout], with semicolons
                            // only between steps.
                            filter.Append($"[0:a][1:a]acrossfade=d={fadeDur}[a1];");
                            for (int i = 1; i < files.Length - 1; i++)
                            {
                                string inLabel = $"[a{i}]";
                                string outLabel = (i == files.Length - 2) ? "[aout]" : $"[a{i + 1}]";
                                filter.Append($"{inLabel}[{i + 1}:a]acrossfade=d={fadeDur}{outLabel}");
                                if (i < files.Length - 2) filter.Append(";");
                            }
                        }
                    }
                    else
                    {
                        // Lists every input's audio stream, then concat joins n segments with no
                        // video (v=0) and one audio output (a=1).
                        for (int i = 0; i < files.Length; i++) filter.Append($"[{i}:a]");
                        filter.Append($"concat=n={files.Length}:v=0:a=1[aout]");
                    }

                    // -map "[aout]" writes only the graph's result. Template arguments go just
                    // before the output path, and the output's extension sets the container.
                    string args = $"-y {inputs}-filter_complex \"{filter}\" -map \"[aout]\" {encArgs} \"{output}\"";
                    await RunFfmpegAsync(ffmpeg, args, totalDuration, _cts.Token);
                }

                // Reached only when RunFfmpegAsync completed, which happens only when ffmpeg exits
                // with code 0.
                lblStatus.Text = "合并完成！";
                MessageBox.Show("音频合并完成！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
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
                // Nulling _cts after disposal is what tells FormClosing that no job is running any
                // more.
                _cts?.Dispose();
                _cts = null;
                SetBusy(false);
            }
        }

        /// <summary>
        /// Also fills the output folder with the input's folder, but only when the user has not
        /// entered one yet.
        /// </summary>
        private void BtnBrowseSplitInput_Click(object sender, EventArgs e)
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Filter = "音频文件|*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.wma;*.ape;*.amr|所有文件 (*.*)|*.*";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    txtSplitInput.Text = ofd.FileName;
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

        /// <summary>
        /// Checks that the input exists, probes its length, and derives a segment length. It then
        /// either runs ffmpeg's segment muxer once, or runs ffmpeg once per part when fades or a
        /// template are used.
        /// </summary>
        private async void BtnStartSplit_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtSplitInput.Text) || !File.Exists(txtSplitInput.Text) || string.IsNullOrWhiteSpace(txtSplitOutput.Text))
            {
                MessageBox.Show("请指定有效的输入文件和输出目录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SetBusy(true);
            lblStatus.Text = "正在获取音频信息...";
            _cts = new CancellationTokenSource();

            try
            {
                string ffmpeg = _settings.FfmpegPath;
                if (!File.Exists(ffmpeg)) throw new Exception("未找到 ffmpeg.exe，请在设置中配置路径。");
                string ffprobe = Path.Combine(Path.GetDirectoryName(ffmpeg), "ffprobe.exe");

                string input = txtSplitInput.Text;
                string outputDir = txtSplitOutput.Text;
                // Either seconds per part or the number of parts, depending on the radio buttons;
                // the range is 1 to 36000.
                int splitValue = (int)numSplitValue.Value;
                bool byDuration = radSplitDuration.Checked;
                bool fade = chkSplitFade.Checked;
                int fadeDur = (int)numSplitFadeDuration.Value;
                string baseName = Path.GetFileNameWithoutExtension(input);
                string ext = cboSplitFormat.SelectedItem?.ToString();

                string tplName = cboSplitTemplate.SelectedItem?.ToString();
                var tpl = _templateManager.Templates.FirstOrDefault(t => t.TemplateName == tplName && t.SourceCategory == FileCategory.Audio);
                string encArgs = tpl != null ? CommandLineBuilder.BuildFfmpegParamsFromTemplate(tpl) : "";

                // 获取总时长
                double totalDuration = await GetAudioDurationAsync(ffprobe, input);
                // Probe failures return 0, so a duration that could not be probed is rejected here.
                if (totalDuration <= 0) throw new Exception("无法获取音频时长，或音频无效。");

                // In segment mode the length is divided evenly: a 600 s file split into 4 parts
                // gives 150 s per part.
                double segmentDuration = splitValue;
                if (!byDuration)
                {
                    segmentDuration = totalDuration / splitValue;
                }

                lblStatus.Text = "正在分割音频...";

                // The fast route is used only when there is neither fade filtering nor a template.
                if (!fade && string.IsNullOrWhiteSpace(encArgs))
                {
                    // 简单分割 (快速，同格式时无重编码，但可能不够精确)
                    string outPattern = Path.Combine(outputDir, $"{baseName}_part%03d.{ext}");
                    // The segment muxer numbers files from _part000, while the per-part path below
                    // numbers from _part001. One ffmpeg run covers the whole input, so
                    // totalDuration is the progress divisor. Streams are copied only into the
                    // input's own format; another format is encoded with its default encoder.
                    string copyArg = Path.GetExtension(input).TrimStart('.').Equals(ext, StringComparison.OrdinalIgnoreCase) ? "-c copy" : "";
                    // ffmpeg fills %03d in the pattern with each segment's number, producing names
                    // like name_part000.mp3.
                    string args = $"-y -i \"{input}\" -f segment -segment_time {segmentDuration} {copyArg} \"{outPattern}\"";
                    await RunFfmpegAsync(ffmpeg, args, totalDuration, _cts.Token);
                }
                else
                {
                    // 带淡入淡出或重编码的分割 (逐段切割)
                    int parts = (int)Math.Ceiling(totalDuration / segmentDuration);
                    // parts rounds up, so a leftover shorter piece gets its own part. For example,
                    // 610 s at 300 s per part gives 3 parts: 0–300, 300–600, and 600–610 (10 s).
                    for (int i = 0; i < parts; i++)
                    {
                        // Checked before each part, so a cancel between two ffmpeg runs stops the
                        // loop at once.
                        _cts.Token.ThrowIfCancellationRequested();
                        double partStart = i * segmentDuration;
                        double partDuration = Math.Min(segmentDuration, totalDuration - partStart);
                        // Stops if rounding leaves no time for a final part.
                        if (partDuration <= 0) break;

                        // D3 pads the 1-based part number to three digits: the first part is
                        // _part001.
                        string outPath = Path.Combine(outputDir, $"{baseName}_part{i + 1:D3}.{ext}");
                        
                        string filter = "";
                        if (fade)
                        {
                            // 计算淡出开始时间
                            double fadeOutStart = partDuration - fadeDur;
                            // For a part of 150 s with a 2 s fade, the fade-out runs from 148 s to
                            // 150 s. A part shorter than the fade has its start clamped to 0, so
                            // both fades cover the whole part.
                            if (fadeOutStart < 0) fadeOutStart = 0;
                            filter = $"-af \"afade=t=in:st=0:d={fadeDur},afade=t=out:st={fadeOutStart}:d={fadeDur}\"";
                        }

                        // -ss and -t before -i apply to the input, so ffmpeg seeks in the source
                        // and reads only partDuration seconds.
                        string args = $"-y -ss {partStart} -t {partDuration} -i \"{input}\" {filter} {encArgs} \"{outPath}\"";
                        
                        double currentProgress = ((double)i / parts) * 100;
                        // Each part's progress spans 100/parts points from a base of i/parts*100.
                        // partDuration is the divisor because ffmpeg's time= counts from the part's
                        // start. With three parts and the second half done: 33.3 + 0.5*33.3 = 50.
                        await RunFfmpegAsync(ffmpeg, args, partDuration, _cts.Token, currentProgress, 100.0 / parts);
                    }
                }

                // As with merge, reached only after every ffmpeg run exits with code 0.
                lblStatus.Text = "分割完成！";
                MessageBox.Show("音频分割完成！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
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

        // 辅助方法：获取音频时长
        private async Task<double> GetAudioDurationAsync(string ffprobe, string file)
        {
            // A missing ffprobe or unreadable output yields 0, which callers treat as unknown.
            if (!File.Exists(ffprobe)) return 0; // fallback
            
            // Asks ffprobe for the container duration only, printed as a bare number with no key
            // or section wrapper, and with only errors logged. Stdout is read to the end before
            // WaitForExit, so a full pipe cannot block the child process.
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
                string output = await proc.StandardOutput.ReadToEndAsync();
                proc.WaitForExit();
                
                // Any output that does not parse as a number, including empty output, falls
                // through to 0.
                if (double.TryParse(output.Trim(), out double dur))
                    return dur;
            }
            return 0;
        }

        // 辅助方法：运行 FFmpeg 并解析输出进度
        private async Task RunFfmpegAsync(string ffmpeg, string args, double totalDuration, CancellationToken token, double baseProgress = 0, double progressScale = 100)
        {
            // The task completes from whichever happens first, the Exited event or the
            // cancellation callback. The TrySet calls make the later one a no-op.
            var tcs = new TaskCompletionSource<bool>();
            using (var process = new Process())
            {
                process.StartInfo.FileName = ffmpeg;
                process.StartInfo.Arguments = args;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.CreateNoWindow = true;
                // Without EnableRaisingEvents the Exited handler would never fire and the await
                // would not finish.
                process.EnableRaisingEvents = true;

                // ffmpeg writes its progress lines to stderr; each line arrives here on a
                // thread-pool thread.
                process.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data != null)
                    {
                        // 匹配 time=00:00:14.40
                        int timeIdx = e.Data.IndexOf("time=");
                        if (timeIdx >= 0)
                        {
                            // Takes the text after time= up to the next space. For "size=1024kB
                            // time=00:00:14.40 bitrate=…", that is "00:00:14.40", which parses as
                            // 14.4 s. Values that do not parse are skipped.
                            string timeStr = e.Data.Substring(timeIdx + 5);
                            int spaceIdx = timeStr.IndexOf(' ');
                            if (spaceIdx >= 0) timeStr = timeStr.Substring(0, spaceIdx);

                            if (TimeSpan.TryParse(timeStr, out TimeSpan ts))
                            {
                                double currentSec = ts.TotalSeconds;
                                if (totalDuration > 0)
                                {
                                    // For a merge with a divisor of 176 s, base 0 and scale 100,
                                    // 14.4 s gives (int)8.18 = 8. The clamp keeps the bar within
                                    // its maximum when the measured time runs past the estimate.
                                    int pct = (int)(baseProgress + ((currentSec / totalDuration) * progressScale));
                                    if (pct > 100) pct = 100;
                                    // The handler runs off the UI thread, so the bar is set
                                    // through Invoke. Lines still buffered after the form was
                                    // closed and disposed are dropped.
                                    try { this.Invoke(new Action(() => progressBar.Value = pct)); } catch (InvalidOperationException) { }
                                }
                            }
                        }
                    }
                };

                // A non-zero exit code becomes an exception whose message includes the code, which
                // the start handlers show. After a cancel-kill, this TrySetException is ignored
                // because the task is already canceled.
                process.Exited += (s, e) =>
                {
                    if (process.ExitCode == 0)
                        tcs.TrySetResult(true);
                    else
                        tcs.TrySetException(new Exception($"FFmpeg 退出码 {process.ExitCode}"));
                };

                // BeginErrorReadLine may only be called after Start, and it must be called for
                // ErrorDataReceived to deliver lines.
                process.Start();
                process.BeginErrorReadLine();

                // If the token is already canceled, for example after a cancel during probing,
                // Register runs the callback immediately, killing the fresh process. The try
                // around Kill covers a process that exits between the check and the kill.
                // Disposing the registration after the await keeps a later cancel from touching
                // this process.
                using (token.Register(() => 
                {
                    try { if (!process.HasExited) process.Kill(); } catch { }
                    tcs.TrySetCanceled();
                }))
                {
                    await tcs.Task;
                }
            }
        }

        /// <summary>
        /// Disposes the designer container when it is set, then lets the base class dispose the
        /// form and its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed-position layout: the tabs fill the form, and the status panel is docked
        /// at the bottom. It wires each event handler and sets defaults such as duration mode, 300
        /// for the split value, and disabled fade inputs. Layout is suspended during setup and
        /// resumed at the end, so the controls are arranged once.
        /// </summary>
        private void InitializeComponent()
        {
            tabControl = new TabControl();
            tabMerge = new TabPage();
            tabSplit = new TabPage();
            lstMergeFiles = new ListBox();
            btnAddMergeFile = new Button();
            btnClearMergeFiles = new Button();
            lblMergeFormat = new Label();
            cboMergeFormat = new ComboBox();
            lblMergeTemplate = new Label();
            cboMergeTemplate = new ComboBox();
            chkMergeCrossfade = new CheckBox();
            lblMergeFadeDuration = new Label();
            numMergeFadeDuration = new NumericUpDown();
            lblMergeOutput = new Label();
            txtMergeOutput = new TextBox();
            btnBrowseMergeOutput = new Button();
            btnStartMerge = new Button();
            lblSplitInput = new Label();
            txtSplitInput = new TextBox();
            btnBrowseSplitInput = new Button();
            grpSplitOptions = new GroupBox();
            radSplitDuration = new RadioButton();
            radSplitSegments = new RadioButton();
            numSplitValue = new NumericUpDown();
            chkSplitFade = new CheckBox();
            lblSplitFadeDuration = new Label();
            numSplitFadeDuration = new NumericUpDown();
            lblSplitFormat = new Label();
            cboSplitFormat = new ComboBox();
            lblSplitTemplate = new Label();
            cboSplitTemplate = new ComboBox();
            lblSplitOutput = new Label();
            txtSplitOutput = new TextBox();
            btnBrowseSplitOutput = new Button();
            btnStartSplit = new Button();
            panelStatus = new Panel();
            lblStatus = new Label();
            progressBar = new ProgressBar();
            btnCancel = new Button();
            tabControl.SuspendLayout();
            tabMerge.SuspendLayout();
            tabSplit.SuspendLayout();
            ((ISupportInitialize)numMergeFadeDuration).BeginInit();
            grpSplitOptions.SuspendLayout();
            ((ISupportInitialize)numSplitValue).BeginInit();
            ((ISupportInitialize)numSplitFadeDuration).BeginInit();
            panelStatus.SuspendLayout();
            SuspendLayout();

            tabControl.Controls.Add(tabMerge);
            tabControl.Controls.Add(tabSplit);
            tabControl.Dock = DockStyle.Fill;
            tabControl.Location = new Point(0, 0);
            tabControl.Name = "tabControl";
            tabControl.SelectedIndex = 0;
            tabControl.Size = new Size(584, 500);

            tabMerge.Controls.Add(lstMergeFiles);
            tabMerge.Controls.Add(btnAddMergeFile);
            tabMerge.Controls.Add(btnClearMergeFiles);
            tabMerge.Controls.Add(chkMergeCrossfade);
            tabMerge.Controls.Add(lblMergeFadeDuration);
            tabMerge.Controls.Add(numMergeFadeDuration);
            tabMerge.Controls.Add(lblMergeFormat);
            tabMerge.Controls.Add(cboMergeFormat);
            tabMerge.Controls.Add(lblMergeTemplate);
            tabMerge.Controls.Add(cboMergeTemplate);
            tabMerge.Controls.Add(lblMergeOutput);
            tabMerge.Controls.Add(txtMergeOutput);
            tabMerge.Controls.Add(btnBrowseMergeOutput);
            tabMerge.Controls.Add(btnStartMerge);
            tabMerge.Text = "音频合并";
            tabMerge.Padding = new Padding(12);

            lstMergeFiles.Location = new Point(15, 15);
            lstMergeFiles.Size = new Size(430, 200);

            btnAddMergeFile.Location = new Point(460, 15);
            btnAddMergeFile.Size = new Size(90, 28);
            btnAddMergeFile.Text = "添加文件";
            btnAddMergeFile.Click += BtnAddMergeFile_Click;

            btnClearMergeFiles.Location = new Point(460, 50);
            btnClearMergeFiles.Size = new Size(90, 28);
            btnClearMergeFiles.Text = "清空列表";
            btnClearMergeFiles.Click += BtnClearMergeFiles_Click;

            chkMergeCrossfade.Location = new Point(15, 230);
            chkMergeCrossfade.Size = new Size(200, 20);
            chkMergeCrossfade.Text = "启用淡入淡出 (无缝衔接)";
            chkMergeCrossfade.CheckedChanged += ChkMergeCrossfade_CheckedChanged;

            lblMergeFadeDuration.Location = new Point(230, 230);
            lblMergeFadeDuration.Size = new Size(80, 20);
            lblMergeFadeDuration.Text = "淡入时间(秒):";

            numMergeFadeDuration.Location = new Point(320, 228);
            numMergeFadeDuration.Size = new Size(60, 22);
            numMergeFadeDuration.Minimum = 1;
            numMergeFadeDuration.Maximum = 10;
            numMergeFadeDuration.Value = 2;
            numMergeFadeDuration.Enabled = false;

            lblMergeFormat.Location = new Point(15, 270);
            lblMergeFormat.Size = new Size(80, 20);
            lblMergeFormat.Text = "目标格式:";

            cboMergeFormat.Location = new Point(95, 268);
            cboMergeFormat.Size = new Size(120, 22);
            cboMergeFormat.DropDownStyle = ComboBoxStyle.DropDownList;

            lblMergeTemplate.Location = new Point(230, 270);
            lblMergeTemplate.Size = new Size(80, 20);
            lblMergeTemplate.Text = "参数模板:";

            cboMergeTemplate.Location = new Point(310, 268);
            cboMergeTemplate.Size = new Size(240, 22);
            cboMergeTemplate.DropDownStyle = ComboBoxStyle.DropDownList;
            cboMergeTemplate.SelectedIndexChanged += CboMergeTemplate_SelectedIndexChanged;

            lblMergeOutput.Location = new Point(15, 310);
            lblMergeOutput.Size = new Size(80, 20);
            lblMergeOutput.Text = "输出文件:";

            txtMergeOutput.Location = new Point(95, 308);
            txtMergeOutput.Size = new Size(350, 22);

            btnBrowseMergeOutput.Location = new Point(460, 306);
            btnBrowseMergeOutput.Size = new Size(90, 28);
            btnBrowseMergeOutput.Text = "浏览...";
            btnBrowseMergeOutput.Click += BtnBrowseMergeOutput_Click;

            btnStartMerge.Location = new Point(95, 350);
            btnStartMerge.Size = new Size(150, 35);
            btnStartMerge.Text = "开始合并";
            btnStartMerge.Click += BtnStartMerge_Click;

            tabSplit.Controls.Add(lblSplitInput);
            tabSplit.Controls.Add(txtSplitInput);
            tabSplit.Controls.Add(btnBrowseSplitInput);
            tabSplit.Controls.Add(grpSplitOptions);
            tabSplit.Controls.Add(lblSplitFormat);
            tabSplit.Controls.Add(cboSplitFormat);
            tabSplit.Controls.Add(lblSplitTemplate);
            tabSplit.Controls.Add(cboSplitTemplate);
            tabSplit.Controls.Add(lblSplitOutput);
            tabSplit.Controls.Add(txtSplitOutput);
            tabSplit.Controls.Add(btnBrowseSplitOutput);
            tabSplit.Controls.Add(btnStartSplit);
            tabSplit.Text = "音频分割";
            tabSplit.Padding = new Padding(12);

            lblSplitInput.Location = new Point(15, 20);
            lblSplitInput.Size = new Size(80, 20);
            lblSplitInput.Text = "输入文件:";

            txtSplitInput.Location = new Point(95, 18);
            txtSplitInput.Size = new Size(350, 22);

            btnBrowseSplitInput.Location = new Point(460, 16);
            btnBrowseSplitInput.Size = new Size(90, 28);
            btnBrowseSplitInput.Text = "浏览...";
            btnBrowseSplitInput.Click += BtnBrowseSplitInput_Click;

            grpSplitOptions.Location = new Point(15, 60);
            grpSplitOptions.Size = new Size(535, 120);
            grpSplitOptions.Text = "分割选项";
            grpSplitOptions.Controls.Add(radSplitDuration);
            grpSplitOptions.Controls.Add(radSplitSegments);
            grpSplitOptions.Controls.Add(numSplitValue);
            grpSplitOptions.Controls.Add(chkSplitFade);
            grpSplitOptions.Controls.Add(lblSplitFadeDuration);
            grpSplitOptions.Controls.Add(numSplitFadeDuration);

            radSplitDuration.Location = new Point(20, 30);
            radSplitDuration.Size = new Size(120, 20);
            radSplitDuration.Text = "按时长(秒)分割:";
            radSplitDuration.Checked = true;

            radSplitSegments.Location = new Point(20, 60);
            radSplitSegments.Size = new Size(120, 20);
            radSplitSegments.Text = "按段数分割:";

            numSplitValue.Location = new Point(150, 30);
            numSplitValue.Size = new Size(80, 22);
            numSplitValue.Minimum = 1;
            numSplitValue.Maximum = 36000;
            numSplitValue.Value = 300;

            chkSplitFade.Location = new Point(280, 30);
            chkSplitFade.Size = new Size(120, 20);
            chkSplitFade.Text = "段首尾淡入淡出";
            chkSplitFade.CheckedChanged += ChkSplitFade_CheckedChanged;

            lblSplitFadeDuration.Location = new Point(280, 60);
            lblSplitFadeDuration.Size = new Size(80, 20);
            lblSplitFadeDuration.Text = "淡入时间(秒):";

            numSplitFadeDuration.Location = new Point(370, 58);
            numSplitFadeDuration.Size = new Size(60, 22);
            numSplitFadeDuration.Minimum = 1;
            numSplitFadeDuration.Maximum = 10;
            numSplitFadeDuration.Value = 2;
            numSplitFadeDuration.Enabled = false;

            lblSplitFormat.Location = new Point(15, 200);
            lblSplitFormat.Size = new Size(80, 20);
            lblSplitFormat.Text = "目标格式:";

            cboSplitFormat.Location = new Point(95, 198);
            cboSplitFormat.Size = new Size(120, 22);
            cboSplitFormat.DropDownStyle = ComboBoxStyle.DropDownList;

            lblSplitTemplate.Location = new Point(230, 200);
            lblSplitTemplate.Size = new Size(80, 20);
            lblSplitTemplate.Text = "参数模板:";

            cboSplitTemplate.Location = new Point(310, 198);
            cboSplitTemplate.Size = new Size(240, 22);
            cboSplitTemplate.DropDownStyle = ComboBoxStyle.DropDownList;
            cboSplitTemplate.SelectedIndexChanged += CboSplitTemplate_SelectedIndexChanged;

            lblSplitOutput.Location = new Point(15, 240);
            lblSplitOutput.Size = new Size(80, 20);
            lblSplitOutput.Text = "输出目录:";

            txtSplitOutput.Location = new Point(95, 238);
            txtSplitOutput.Size = new Size(350, 22);

            btnBrowseSplitOutput.Location = new Point(460, 236);
            btnBrowseSplitOutput.Size = new Size(90, 28);
            btnBrowseSplitOutput.Text = "浏览...";
            btnBrowseSplitOutput.Click += BtnBrowseSplitOutput_Click;

            btnStartSplit.Location = new Point(95, 280);
            btnStartSplit.Size = new Size(150, 35);
            btnStartSplit.Text = "开始分割";
            btnStartSplit.Click += BtnStartSplit_Click;

            panelStatus.Dock = DockStyle.Bottom;
            panelStatus.Height = 60;
            panelStatus.Padding = new Padding(10, 5, 10, 5);

            lblStatus.Location = new Point(10, 5);
            lblStatus.Size = new Size(460, 20);
            lblStatus.ForeColor = Color.DimGray;
            lblStatus.Text = "就绪";

            progressBar.Location = new Point(10, 30);
            progressBar.Size = new Size(460, 15);
            progressBar.Style = ProgressBarStyle.Continuous;

            btnCancel.Location = new Point(480, 15);
            btnCancel.Size = new Size(90, 30);
            btnCancel.Text = "取消";
            btnCancel.Enabled = false;
            btnCancel.ForeColor = Color.Red;
            btnCancel.Click += BtnCancel_Click;

            panelStatus.Controls.Add(lblStatus);
            panelStatus.Controls.Add(progressBar);
            panelStatus.Controls.Add(btnCancel);

            AutoScaleDimensions = new SizeF(7F, 17F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(584, 500);
            Controls.Add(tabControl);
            Controls.Add(panelStatus);
            Font = new Font("Microsoft YaHei UI", 9F);
            Name = "AudioToolsForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "音频工具 (Audio Tools)";
            FormClosing += AudioToolsForm_FormClosing;

            tabControl.ResumeLayout(false);
            tabMerge.ResumeLayout(false);
            tabMerge.PerformLayout();
            tabSplit.ResumeLayout(false);
            tabSplit.PerformLayout();
            ((ISupportInitialize)numMergeFadeDuration).EndInit();
            grpSplitOptions.ResumeLayout(false);
            grpSplitOptions.PerformLayout();
            ((ISupportInitialize)numSplitValue).EndInit();
            ((ISupportInitialize)numSplitFadeDuration).EndInit();
            panelStatus.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
