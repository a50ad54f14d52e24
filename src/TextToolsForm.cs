/*
 * Provides a two-tab window that merges several text files into one output and splits one text
 * file into numbered parts. A merge streams every listed file into a temporary Markdown file,
 * shows it in a preview that can undo the merge, and then either copies the file as is or runs the
 * external converter at the configured path to produce another format. A split runs on a worker
 * thread and cuts the input by line count, by character count, or at regular-expression matches.
 * Both jobs share one cancellation source, which also serves as the "job running" flag for the
 * cancel button and for form closing. Both jobs also share one progress bar, which the worker
 * threads update through Invoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MultiFormatConverter.Models;
using MultiFormatConverter.Services;

namespace MultiFormatConverter
{
    public class TextToolsForm : Form
    {
        /// <summary>
        /// Holds the settings passed in by the caller; only the converter executable path is read
        /// here.
        /// </summary>
        private AppSettings _settings;
        /// <summary>
        /// Non-null only while a merge or split is running. Each job creates it at the start and
        /// disposes and clears it in its finally block, so the cancel and closing handlers use it
        /// to tell whether work is in flight.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Text-category templates from this manager fill the template dropdown and supply
        /// converter arguments for non-text merge targets.
        /// </summary>
        private TemplateManager _templateManager;

        /// <summary>
        /// The order of these calls matters. Templates must be loaded before LoadFormats lists
        /// them, and the designer controls must exist before the extra checkbox is added to
        /// tabMerge and before accessibility properties are set on them.
        /// </summary>
        public TextToolsForm(AppSettings settings)
        {
            _settings = settings;
            _templateManager = new TemplateManager();
            _templateManager.LoadTemplates();
            InitializeComponent();
            InitializeDynamicControls();
            SetupAccessibility();
            LoadFormats();
        }

        /// <summary>
        /// Created after InitializeComponent rather than in it, so it is nullable. The merge worker
        /// reads it with a null-safe check.
        /// </summary>
        private CheckBox? chkMergeIncludeFileName;

        /// <summary>
        /// Places the checkbox on the merge tab to the right of the start button. It is checked by
        /// default, so each merged file gets a Markdown heading with its file name.
        /// </summary>
        private void InitializeDynamicControls()
        {
            chkMergeIncludeFileName = new CheckBox
            {
                AutoSize = true,
                Location = new System.Drawing.Point(260, 317),
                Name = "chkMergeIncludeFileName",
                Text = "合并时包含原文件名",
                Checked = true,
                AccessibleName = "包含原文件名",
                AccessibleDescription = "合并多个文本文件时，在每段内容前自动插入原始文件的名称和扩展名"
            };
            tabMerge.Controls.Add(chkMergeIncludeFileName);
        }

        /// <summary>
        /// Assigns consecutive tab stops starting at 1: the merge tab controls first, then the
        /// split tab controls, and the shared cancel button last. Each control also gets a
        /// screen-reader name and description.
        /// </summary>
        private void SetupAccessibility()
        {
            int tabIndex = 1;
            btnAddMergeFile.TabIndex = tabIndex++;
            btnAddMergeFile.AccessibleName = "添加合并文件";
            btnAddMergeFile.AccessibleDescription = "添加需要合并的文本文件到列表";

            btnClearMergeFiles.TabIndex = tabIndex++;
            btnClearMergeFiles.AccessibleName = "清空列表";
            btnClearMergeFiles.AccessibleDescription = "清空当前所有的待合并文件";

            cboMergeFormat.TabIndex = tabIndex++;
            cboMergeFormat.AccessibleName = "目标格式";
            cboMergeFormat.AccessibleDescription = "选择合并后输出的文本格式";

            cboMergeTemplate.TabIndex = tabIndex++;
            cboMergeTemplate.AccessibleName = "处理模板";
            cboMergeTemplate.AccessibleDescription = "选择用于合并的转换参数模板";

            txtMergeOutput.TabIndex = tabIndex++;
            txtMergeOutput.AccessibleName = "输出路径";
            txtMergeOutput.AccessibleDescription = "合并后文件的保存路径";

            btnBrowseMergeOutput.TabIndex = tabIndex++;
            btnBrowseMergeOutput.AccessibleName = "浏览输出路径";
            btnBrowseMergeOutput.AccessibleDescription = "浏览并选择合并后文件的保存位置";

            btnStartMerge.TabIndex = tabIndex++;
            btnStartMerge.AccessibleName = "开始合并";
            btnStartMerge.AccessibleDescription = "执行文本合并操作";

            txtSplitInput.TabIndex = tabIndex++;
            txtSplitInput.AccessibleName = "输入文件";
            txtSplitInput.AccessibleDescription = "选择需要分割的源文本文件";

            btnBrowseSplitInput.TabIndex = tabIndex++;
            btnBrowseSplitInput.AccessibleName = "浏览输入文件";
            btnBrowseSplitInput.AccessibleDescription = "浏览并选择需要分割的源文本文件";

            radSplitLines.TabIndex = tabIndex++;
            radSplitLines.AccessibleName = "按行数分割";
            radSplitLines.AccessibleDescription = "按每段固定的行数来分割文本";

            radSplitChars.TabIndex = tabIndex++;
            radSplitChars.AccessibleName = "按字数分割";
            radSplitChars.AccessibleDescription = "按每段固定的字符数来分割文本";

            radSplitRegex.TabIndex = tabIndex++;
            radSplitRegex.AccessibleName = "按正则表达式分割";
            radSplitRegex.AccessibleDescription = "根据指定的正则表达式匹配点来分割文本";

            numSplitValue.TabIndex = tabIndex++;
            numSplitValue.AccessibleName = "分割参数值";
            numSplitValue.AccessibleDescription = "输入分割的行数或字数";

            txtSplitRegex.TabIndex = tabIndex++;
            txtSplitRegex.AccessibleName = "正则表达式";
            txtSplitRegex.AccessibleDescription = "输入用于分割文本的正则表达式内容";

            txtSplitOutput.TabIndex = tabIndex++;
            txtSplitOutput.AccessibleName = "输出目录";
            txtSplitOutput.AccessibleDescription = "分割后文件保存的文件夹路径";

            btnBrowseSplitOutput.TabIndex = tabIndex++;
            btnBrowseSplitOutput.AccessibleName = "浏览输出目录";
            btnBrowseSplitOutput.AccessibleDescription = "浏览并选择分割后文件的保存文件夹";

            btnStartSplit.TabIndex = tabIndex++;
            btnStartSplit.AccessibleName = "开始分割";
            btnStartSplit.AccessibleDescription = "执行文本分割操作";

            btnCancel.TabIndex = tabIndex++;
            btnCancel.AccessibleName = "取消";
            btnCancel.AccessibleDescription = "取消当前正在进行的合并或分割任务";
        }

        /// <summary>
        /// Index 0 of the template list is a plain "no parameters" entry, not a template. When it
        /// is selected, no template matches by name, and the merge falls back to default converter
        /// arguments. Setting SelectedIndex here also raises the template change handler, which
        /// finds no template for that entry and leaves the format unchanged.
        /// </summary>
        private void LoadFormats()
        {
            cboMergeFormat.Items.AddRange(new object[] { "txt", "md", "pdf", "docx", "epub", "html" });
            cboMergeFormat.SelectedIndex = 0;

            cboMergeTemplate.Items.Add("无参数 (直接合并)");
            foreach (var tpl in _templateManager.Templates.Where(x => x.SourceCategory == FileCategory.Text))
            {
                cboMergeTemplate.Items.Add(tpl.TemplateName);
            }
            cboMergeTemplate.SelectedIndex = 0;
        }

        /// <summary>
        /// Keeps the target format in step with the chosen template. The format is changed only
        /// when the template's target format is one of the six listed entries; otherwise the
        /// current choice stays.
        /// </summary>
        private void CboMergeTemplate_SelectedIndexChanged(object? sender, EventArgs e)
        {
            string? tplName = cboMergeTemplate.SelectedItem?.ToString();
            var tpl = _templateManager.Templates.FirstOrDefault(x => x.TemplateName == tplName && x.SourceCategory == FileCategory.Text);
            if (tpl != null && cboMergeFormat.Items.Contains(tpl.TargetFormat))
            {
                cboMergeFormat.SelectedItem = tpl.TargetFormat;
            }
        }

        /// <summary>
        /// While a job runs, closing asks first. "Yes" requests cancellation through the cancel
        /// handler and lets the form close. "No" keeps the form open.
        /// </summary>
        private void TextToolsForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (_cts != null && !_cts.IsCancellationRequested)
            {
                var res = MessageBox.Show("正在处理中，确认强行关闭并取消任务吗？", "警告", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (res == DialogResult.Yes)
                {
                    BtnCancel_Click(null, EventArgs.Empty);
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// The regex box and the numeric value are mutually exclusive inputs. The numeric value
        /// serves both the line mode and the character mode.
        /// </summary>
        private void SplitOptions_CheckedChanged(object? sender, EventArgs e)
        {
            txtSplitRegex.Enabled = radSplitRegex.Checked;
            numSplitValue.Enabled = !radSplitRegex.Checked;
        }

        /// <summary>
        /// Only signals the token. The running job notices it at its next check, and its finally
        /// block then disposes the source and re-enables the start buttons.
        /// </summary>
        private void BtnCancel_Click(object? sender, EventArgs e)
        {
            if (_cts != null)
            {
                _cts.Cancel();
                btnCancel.Enabled = false;
                lblStatus.Text = "正在取消...";
            }
        }

        /// <summary>
        /// Resetting the bar only when a job starts leaves the final value visible after a job
        /// ends.
        /// </summary>
        private void SetBusy(bool busy)
        {
            btnStartMerge.Enabled = !busy;
            btnStartSplit.Enabled = !busy;
            btnCancel.Enabled = busy;
            if (busy) progressBar.Value = 0;
        }

        /// <summary>
        /// Paths are appended without checking for duplicates, so a file added twice is merged
        /// twice.
        /// </summary>
        private void BtnAddMergeFile_Click(object? sender, EventArgs e)
        {
            using var ofd = new OpenFileDialog { Multiselect = true, Filter = "代码/文本文件 (*.txt;*.md;*.cs;*.py;*.js;*.java;*.json;*.html;*.xml;*.csv)|*.txt;*.md;*.cs;*.py;*.js;*.java;*.json;*.html;*.xml;*.csv|所有文件 (*.*)|*.*" };
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                lstMergeFiles.Items.AddRange(ofd.FileNames);
            }
        }

        private void BtnClearMergeFiles_Click(object? sender, EventArgs e)
        {
            lstMergeFiles.Items.Clear();
        }

        private void BtnBrowseMergeOutput_Click(object? sender, EventArgs e)
        {
            // The save filter follows the currently selected format, falling back to txt when
            // nothing is selected.
            string ext = cboMergeFormat.SelectedItem?.ToString() ?? "txt";
            using var sfd = new SaveFileDialog { Filter = $"{ext} 文件 (*.{ext})|*.{ext}|所有文件 (*.*)|*.*" };
            if (sfd.ShowDialog() == DialogResult.OK) txtMergeOutput.Text = sfd.FileName;
        }

        /// <summary>
        /// The flow runs in order: validate the inputs, stream all files into a temporary .md file
        /// on a worker thread, show a preview, then copy the file or convert it. The temporary file
        /// is deleted on every path out of the method.
        /// </summary>
        private async void BtnStartMerge_Click(object? sender, EventArgs e)
        {
            if (lstMergeFiles.Items.Count == 0 || string.IsNullOrWhiteSpace(txtMergeOutput.Text))
            {
                MessageBox.Show("请先添加要合并的文件，并指定输出文件路径。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SetBusy(true);
            lblStatus.Text = "正在合并文本内容...";
            _cts = new CancellationTokenSource();

            // A GUID name keeps concurrent or repeated runs from colliding in the temp folder. The
            // .md extension matches the Markdown input the converter is given.
            string tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".md");
            try
            {
                // Control values are read here on the UI thread, before Task.Run, because the
                // worker must not touch the controls.
                string[] files = new string[lstMergeFiles.Items.Count];
                lstMergeFiles.Items.CopyTo(files, 0);
                string output = txtMergeOutput.Text;
                string? targetFormat = cboMergeFormat.SelectedItem?.ToString();
                string? tplName = cboMergeTemplate.SelectedItem?.ToString();

                // Sizes are summed up front, so a listed path that no longer exists fails here and
                // is reported by the general catch.
                long totalBytes = files.Sum(f => new FileInfo(f).Length);
                long processedBytes = 0;

                await Task.Run(async () =>
                {
                    using (var writer = new StreamWriter(tempFile, false, Encoding.UTF8))
                    {
                        foreach (var file in files)
                        {
                            _cts.Token.ThrowIfCancellationRequested();
                            // With the option on, each file is preceded by blank lines and a
                            // level-one heading holding its name, which becomes a section in the
                            // Markdown output. With the option off, only blank lines separate the
                            // files.
                            if (chkMergeIncludeFileName?.Checked == true)
                                await writer.WriteLineAsync("\n\n# " + Path.GetFileName(file) + "\n");
                            else
                                await writer.WriteLineAsync("\n");

                            using (var reader = new StreamReader(file, Encoding.UTF8))
                            {
                                char[] buffer = new char[8192];
                                int read;
                                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    _cts.Token.ThrowIfCancellationRequested();
                                    writer.Write(buffer, 0, read);
                                    // Progress re-encodes the characters just read as UTF-8 bytes
                                    // to approximate the file size consumed. For example, 8192
                                    // characters of ASCII count as 8192 bytes. Math.Min caps the
                                    // bar at 100.
                                    processedBytes += Encoding.UTF8.GetByteCount(buffer, 0, read);
                                    int pct = (int)((processedBytes * 100) / totalBytes);
                                    this.Invoke((Action)(() => progressBar.Value = Math.Min(pct, 100)));
                                }
                            }
                        }
                    }
                }, _cts.Token);

                // The preview runs modally after the temporary file is complete. If the user
                // chooses undo there, nothing is written to the output path.
                using (var preview = new TextPreviewForm(tempFile))
                {
                    preview.ShowDialog(this);
                    if (preview.IsUndo)
                    {
                        File.Delete(tempFile);
                        lblStatus.Text = "已撤销合并操作。";
                        return;
                    }
                }

                // Text targets need no conversion: the temporary Markdown is copied over the
                // output, overwriting any existing file.
                if (targetFormat == "txt" || targetFormat == "md")
                {
                    File.Copy(tempFile, output, true);
                    lblStatus.Text = "合并完成！";
                    MessageBox.Show("文本合并完成！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    lblStatus.Text = "正在生成最终格式...";
                    // The converter reports no progress, so the bar switches to marquee until the
                    // process exits.
                    progressBar.Style = ProgressBarStyle.Marquee;
                    var tpl = _templateManager.Templates.FirstOrDefault(t => t.TemplateName == tplName && t.SourceCategory == FileCategory.Text);
                    string args = "";
                    if (tpl != null)
                    {
                        // A matching template builds the full argument list for the temporary .md
                        // file and the chosen output.
                        args = CommandLineBuilder.BuildPandocArgs(new FileItem { SourcePath = tempFile, Extension = ".md", FileName = Path.GetFileName(tempFile) }, tpl, output, null);
                    }
                    else
                    {
                        // Without a template, the converter is told to read Markdown and write the
                        // selected format, with both paths quoted.
                        args = $"-f markdown -t {targetFormat} \"{tempFile}\" -o \"{output}\"";
                    }

                    await RunProcessAsync(_settings.PandocPath, args, _cts.Token);
                    progressBar.Style = ProgressBarStyle.Continuous;
                    progressBar.Value = 100;
                    lblStatus.Text = "合并转换完成！";
                    MessageBox.Show("合并与格式转换完成！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (OperationCanceledException)
            {
                lblStatus.Text = "任务已取消。";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "合并失败";
                MessageBox.Show("合并失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on success, undo, cancel and failure alike, so the temporary file never
                // outlives the method.
                if (File.Exists(tempFile)) File.Delete(tempFile);
                if (progressBar.Style == ProgressBarStyle.Marquee) progressBar.Style = ProgressBarStyle.Continuous;
                _cts?.Dispose();
                _cts = null;
                SetBusy(false);
            }
        }

        /// <summary>
        /// The output directory defaults to the input file's folder, but only when none is set yet.
        /// </summary>
        private void BtnBrowseSplitInput_Click(object? sender, EventArgs e)
        {
            using var ofd = new OpenFileDialog { Filter = "文本文件 (*.txt;*.md;*.cs;*.py;*.js;*.json)|*.txt;*.md;*.cs;*.py;*.js;*.json|所有文件 (*.*)|*.*" };
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                txtSplitInput.Text = ofd.FileName;
                if (string.IsNullOrWhiteSpace(txtSplitOutput.Text))
                    txtSplitOutput.Text = Path.GetDirectoryName(ofd.FileName);
            }
        }

        private void BtnBrowseSplitOutput_Click(object? sender, EventArgs e)
        {
            using var fbd = new FolderBrowserDialog();
            if (fbd.ShowDialog() == DialogResult.OK) txtSplitOutput.Text = fbd.SelectedPath;
        }

        /// <summary>
        /// Each mode names its parts after the input's base name and extension, so parts land
        /// beside one another in the output directory. An existing part with the same name is
        /// overwritten.
        /// </summary>
        private async void BtnStartSplit_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtSplitInput.Text) || !File.Exists(txtSplitInput.Text) || string.IsNullOrWhiteSpace(txtSplitOutput.Text))
            {
                MessageBox.Show("请指定有效的输入文件和输出目录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SetBusy(true);
            lblStatus.Text = "正在分割...";
            _cts = new CancellationTokenSource();

            // Every UI value is captured before the worker starts, because the worker must not
            // read controls. The numeric control is limited to the range 1 to 1,000,000, so
            // splitValue is always at least 1.
            string input = txtSplitInput.Text;
            string outputDir = txtSplitOutput.Text;
            int splitValue = (int)numSplitValue.Value;
            bool byLines = radSplitLines.Checked;
            bool byChars = radSplitChars.Checked;
            bool byRegex = radSplitRegex.Checked;
            string regexPattern = txtSplitRegex.Text;

            string baseName = Path.GetFileNameWithoutExtension(input);
            string ext = Path.GetExtension(input);

            try
            {
                await Task.Run(() =>
                {
                    long fileSize = new FileInfo(input).Length;
                    long processed = 0;

                    // A new part opens on the first line and whenever the current part already
                    // holds splitValue lines. Parts are opened only when a line needs one, so no
                    // empty trailing file appears. For example, 2500 lines with a value of 1000
                    // give part001 and part002 with 1000 lines each, and part003 with 500.
                    if (byLines)
                    {
                        int partNum = 1;
                        int currentLines = 0;
                        StreamWriter? writer = null;

                        // The open part is also closed on cancel or error, so it is flushed.
                        try
                        {
                            foreach (var line in File.ReadLines(input))
                            {
                                _cts.Token.ThrowIfCancellationRequested();
                                if (writer == null || currentLines >= splitValue)
                                {
                                    writer?.Dispose();
                                    writer = new StreamWriter(Path.Combine(outputDir, $"{baseName}_part{partNum:D3}{ext}"), false, Encoding.UTF8);
                                    partNum++;
                                    currentLines = 0;
                                }
                                writer.WriteLine(line);
                                currentLines++;
                                // Each line adds two bytes for its terminator as an estimate.
                                // Math.Min keeps the bar from passing 100 when the estimate runs
                                // high.
                                processed += Encoding.UTF8.GetByteCount(line) + 2;
                                int pct = (int)((processed * 100) / fileSize);
                                this.Invoke((Action)(() => progressBar.Value = Math.Min(pct, 100)));
                            }
                        }
                        finally
                        {
                            writer?.Dispose();
                        }
                    }
                    else if (byChars)
                    {
                        int partNum = 1;
                        int currentChars = 0;
                        StreamWriter? writer = null;

                        // The open part is also closed on cancel or error, so it is flushed.
                        try
                        {
                            // Each buffer is poured into parts in slices of at most the remaining
                            // capacity. For example, with a value of 1000 and 4096 characters
                            // read, parts 1 to 4 take 1000 characters each, and part 5 takes 96
                            // and stays open for the next buffer.
                            using (var reader = new StreamReader(input))
                            {
                                char[] buffer = new char[4096];
                                int read;
                                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    _cts.Token.ThrowIfCancellationRequested();
                                    int bufIdx = 0;
                                    while (bufIdx < read)
                                    {
                                        // The writer opens lazily, so an input whose length is an
                                        // exact multiple of splitValue ends with no empty part.
                                        if (writer == null)
                                        {
                                            writer = new StreamWriter(Path.Combine(outputDir, $"{baseName}_part{partNum:D3}{ext}"), false, Encoding.UTF8);
                                        }
                                        // Capacity is always at least 1 here, because a full part
                                        // is closed at once below. This guarantees each pass
                                        // writes at least one character and the loop advances.
                                        int capacity = splitValue - currentChars;
                                        int toWrite = Math.Min(read - bufIdx, capacity);
                                        writer.Write(buffer, bufIdx, toWrite);
                                        bufIdx += toWrite;
                                        currentChars += toWrite;

                                        if (currentChars >= splitValue)
                                        {
                                            writer.Dispose();
                                            writer = null;
                                            partNum++;
                                            currentChars = 0;
                                        }
                                    }
                                    // Progress is updated once per buffer, after all slices of it
                                    // are written.
                                    processed += Encoding.UTF8.GetByteCount(buffer, 0, read);
                                    int pct = (int)((processed * 100) / fileSize);
                                    this.Invoke((Action)(() => progressBar.Value = Math.Min(pct, 100)));
                                }
                            }
                        }
                        finally
                        {
                            writer?.Dispose();
                        }
                    }
                    else if (byRegex)
                    {
                        // Reading the whole file and finding all matches cannot be measured, so
                        // the bar shows marquee until the matches are known.
                        this.Invoke((Action)(() => progressBar.Style = ProgressBarStyle.Marquee));
                        string content = File.ReadAllText(input);
                        _cts.Token.ThrowIfCancellationRequested();
                        // Multiline makes ^ and $ match at line boundaries. This is what lets the
                        // default pattern find chapter headings at the start of any line.
                        var matches = Regex.Matches(content, regexPattern, RegexOptions.Multiline);
                        // Finding no match is treated as a failure, so the catch below shows this
                        // message and no files are written.
                        if (matches.Count == 0) throw new Exception("没有找到匹配的正则表达式模式。");

                        this.Invoke((Action)(() => { progressBar.Style = ProgressBarStyle.Continuous; progressBar.Value = 0; }));

                        for (int i = 0; i < matches.Count; i++)
                        {
                            _cts.Token.ThrowIfCancellationRequested();
                            // Each chunk runs from one match to the next. The first chunk also takes
                            // any text before the first match, and the last runs to the end.
                            int start = i == 0 ? 0 : matches[i].Index;
                            int end = (i == matches.Count - 1) ? content.Length : matches[i + 1].Index;
                            string chunk = content.Substring(start, end - start);

                            // The first non-empty line of the chunk, the matched heading line or the
                            // first chunk's preface, becomes part of the file name.
                            string titleLine = chunk.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0];
                            // Each invalid file-name character is replaced with an underscore by
                            // splitting on those characters and rejoining. The result is cut to 50
                            // characters.
                            string invalidChars = new string(Path.GetInvalidFileNameChars());
                            string safeTitle = string.Join("_", titleLine.Split(invalidChars.ToCharArray()));
                            if (safeTitle.Length > 50) safeTitle = safeTitle.Substring(0, 50);

                            // The three-digit chunk number comes before the title, so the files
                            // sort in document order.
                            string chunkPath = Path.Combine(outputDir, $"{baseName}_{i + 1:D3}_{safeTitle}{ext}");
                            File.WriteAllText(chunkPath, chunk, Encoding.UTF8);

                            // Progress counts finished chunks. For example, with 3 matches the bar
                            // reads 33, 66, then 100.
                            int pct = ((i + 1) * 100) / matches.Count;
                            this.Invoke((Action)(() => progressBar.Value = Math.Min(pct, 100)));
                        }
                    }
                }, _cts.Token);

                lblStatus.Text = "分割完成！";
                MessageBox.Show("分割完成！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (OperationCanceledException)
            {
                lblStatus.Text = "分割已取消。";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "分割失败";
                MessageBox.Show("分割失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Covers a regex run that stopped while the bar was still in marquee.
                if (progressBar.Style == ProgressBarStyle.Marquee) progressBar.Style = ProgressBarStyle.Continuous;
                _cts?.Dispose();
                _cts = null;
                SetBusy(false);
            }
        }

        /// <summary>
        /// Completes when the process exits. Exit code 0 succeeds, and any other code faults the
        /// task with the code in the message. A missing executable throws before anything starts.
        /// </summary>
        private async Task RunProcessAsync(string exePath, string args, CancellationToken token)
        {
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                throw new Exception("找不到可执行文件: " + exePath);

            // The Exited event completes the task source, and EnableRaisingEvents is what makes
            // that event fire. The Try methods let the exit handler and the cancel callback both
            // run without throwing on whichever comes second.
            var tcs = new TaskCompletionSource<bool>();
            using var process = new Process();
            process.StartInfo.FileName = exePath;
            process.StartInfo.Arguments = args;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            process.EnableRaisingEvents = true;
            process.Exited += (s, e) =>
            {
                if (process.ExitCode == 0) tcs.TrySetResult(true);
                else tcs.TrySetException(new Exception($"退出码 {process.ExitCode}"));
            };
            process.Start();
            // stderr is drained and discarded, so warnings cannot fill the pipe and stall it.
            process.BeginErrorReadLine();

            // When cancellation is requested, the process is killed if it is still running and the
            // task ends as cancelled. The caller's catch for OperationCanceledException then
            // reports this as a cancel. The registration and the process are both disposed once
            // the await returns.
            using var reg = token.Register(() =>
            {
                try { if (!process.HasExited) process.Kill(); } catch { }
                tcs.TrySetCanceled();
            });
            await tcs.Task;
        }

        private System.ComponentModel.IContainer? components = null;
        private TabControl tabControl;
        private TabPage tabMerge;
        private TabPage tabSplit;
        private ListBox lstMergeFiles;
        private Button btnAddMergeFile;
        private Button btnClearMergeFiles;
        private Label lblMergeFormat;
        private ComboBox cboMergeFormat;
        private Label lblMergeTemplate;
        private ComboBox cboMergeTemplate;
        private Label lblMergeOutput;
        private TextBox txtMergeOutput;
        private Button btnBrowseMergeOutput;
        private Button btnStartMerge;
        private Label lblSplitInput;
        private TextBox txtSplitInput;
        private Button btnBrowseSplitInput;
        private GroupBox grpSplitOptions;
        private RadioButton radSplitLines;
        private RadioButton radSplitChars;
        private RadioButton radSplitRegex;
        private NumericUpDown numSplitValue;
        private TextBox txtSplitRegex;
        private Label lblSplitOutput;
        private TextBox txtSplitOutput;
        private Button btnBrowseSplitOutput;
        private Button btnStartSplit;
        private Panel panelStatus;
        private Label lblStatus;
        private ProgressBar progressBar;
        private Button btnCancel;

        /// <summary>
        /// Releases designer components along with the form.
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
        /// Builds the merge tab, the split tab and the bottom-docked status panel holding the
        /// status text, progress bar and cancel button. Layout stays suspended until every control
        /// is added, and the start, browse, template, option and closing handlers are wired here.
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
            lblMergeOutput = new Label();
            txtMergeOutput = new TextBox();
            btnBrowseMergeOutput = new Button();
            btnStartMerge = new Button();
            lblSplitInput = new Label();
            txtSplitInput = new TextBox();
            btnBrowseSplitInput = new Button();
            grpSplitOptions = new GroupBox();
            radSplitLines = new RadioButton();
            radSplitChars = new RadioButton();
            radSplitRegex = new RadioButton();
            numSplitValue = new NumericUpDown();
            txtSplitRegex = new TextBox();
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
            grpSplitOptions.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numSplitValue).BeginInit();
            panelStatus.SuspendLayout();
            this.SuspendLayout();

            // tabControl
            tabControl.Controls.Add(tabMerge);
            tabControl.Controls.Add(tabSplit);
            tabControl.Dock = DockStyle.Fill;
            tabControl.Location = new System.Drawing.Point(0, 0);
            tabControl.Name = "tabControl";
            tabControl.SelectedIndex = 0;
            tabControl.Size = new System.Drawing.Size(584, 450);
            tabControl.Padding = new System.Drawing.Point(10, 5);

            // tabMerge
            tabMerge.Controls.Add(lstMergeFiles);
            tabMerge.Controls.Add(btnAddMergeFile);
            tabMerge.Controls.Add(btnClearMergeFiles);
            tabMerge.Controls.Add(lblMergeFormat);
            tabMerge.Controls.Add(cboMergeFormat);
            tabMerge.Controls.Add(lblMergeTemplate);
            tabMerge.Controls.Add(cboMergeTemplate);
            tabMerge.Controls.Add(lblMergeOutput);
            tabMerge.Controls.Add(txtMergeOutput);
            tabMerge.Controls.Add(btnBrowseMergeOutput);
            tabMerge.Controls.Add(btnStartMerge);
            tabMerge.Text = "文本合并";
            tabMerge.Padding = new Padding(12);

            lstMergeFiles.Location = new System.Drawing.Point(15, 15);
            lstMergeFiles.Size = new System.Drawing.Size(430, 200);

            btnAddMergeFile.Location = new System.Drawing.Point(460, 15);
            btnAddMergeFile.Size = new System.Drawing.Size(90, 28);
            btnAddMergeFile.Text = "添加文件";
            btnAddMergeFile.Click += BtnAddMergeFile_Click;

            btnClearMergeFiles.Location = new System.Drawing.Point(460, 50);
            btnClearMergeFiles.Size = new System.Drawing.Size(90, 28);
            btnClearMergeFiles.Text = "清空列表";
            btnClearMergeFiles.Click += BtnClearMergeFiles_Click;

            lblMergeFormat.Location = new System.Drawing.Point(15, 230);
            lblMergeFormat.Size = new System.Drawing.Size(80, 20);
            lblMergeFormat.Text = "目标格式:";

            cboMergeFormat.Location = new System.Drawing.Point(95, 228);
            cboMergeFormat.Size = new System.Drawing.Size(120, 22);
            cboMergeFormat.DropDownStyle = ComboBoxStyle.DropDownList;

            lblMergeTemplate.Location = new System.Drawing.Point(230, 230);
            lblMergeTemplate.Size = new System.Drawing.Size(80, 20);
            lblMergeTemplate.Text = "参数模板:";

            cboMergeTemplate.Location = new System.Drawing.Point(310, 228);
            cboMergeTemplate.Size = new System.Drawing.Size(240, 22);
            cboMergeTemplate.DropDownStyle = ComboBoxStyle.DropDownList;
            cboMergeTemplate.SelectedIndexChanged += CboMergeTemplate_SelectedIndexChanged;

            lblMergeOutput.Location = new System.Drawing.Point(15, 270);
            lblMergeOutput.Size = new System.Drawing.Size(80, 20);
            lblMergeOutput.Text = "输出文件:";

            txtMergeOutput.Location = new System.Drawing.Point(95, 268);
            txtMergeOutput.Size = new System.Drawing.Size(350, 22);

            btnBrowseMergeOutput.Location = new System.Drawing.Point(460, 266);
            btnBrowseMergeOutput.Size = new System.Drawing.Size(90, 28);
            btnBrowseMergeOutput.Text = "浏览...";
            btnBrowseMergeOutput.Click += BtnBrowseMergeOutput_Click;

            btnStartMerge.Location = new System.Drawing.Point(95, 310);
            btnStartMerge.Size = new System.Drawing.Size(150, 35);
            btnStartMerge.Text = "开始合并";
            btnStartMerge.Click += BtnStartMerge_Click;

            // tabSplit
            tabSplit.Controls.Add(lblSplitInput);
            tabSplit.Controls.Add(txtSplitInput);
            tabSplit.Controls.Add(btnBrowseSplitInput);
            tabSplit.Controls.Add(grpSplitOptions);
            tabSplit.Controls.Add(lblSplitOutput);
            tabSplit.Controls.Add(txtSplitOutput);
            tabSplit.Controls.Add(btnBrowseSplitOutput);
            tabSplit.Controls.Add(btnStartSplit);
            tabSplit.Text = "文本分割";
            tabSplit.Padding = new Padding(12);

            lblSplitInput.Location = new System.Drawing.Point(15, 20);
            lblSplitInput.Size = new System.Drawing.Size(80, 20);
            lblSplitInput.Text = "输入文件:";

            txtSplitInput.Location = new System.Drawing.Point(95, 18);
            txtSplitInput.Size = new System.Drawing.Size(350, 22);

            btnBrowseSplitInput.Location = new System.Drawing.Point(460, 16);
            btnBrowseSplitInput.Size = new System.Drawing.Size(90, 28);
            btnBrowseSplitInput.Text = "浏览...";
            btnBrowseSplitInput.Click += BtnBrowseSplitInput_Click;

            grpSplitOptions.Location = new System.Drawing.Point(15, 60);
            grpSplitOptions.Size = new System.Drawing.Size(535, 150);
            grpSplitOptions.Text = "分割选项";
            grpSplitOptions.Controls.Add(radSplitLines);
            grpSplitOptions.Controls.Add(radSplitChars);
            grpSplitOptions.Controls.Add(radSplitRegex);
            grpSplitOptions.Controls.Add(numSplitValue);
            grpSplitOptions.Controls.Add(txtSplitRegex);

            radSplitLines.Location = new System.Drawing.Point(20, 30);
            radSplitLines.Size = new System.Drawing.Size(120, 20);
            radSplitLines.Text = "按行数分割:";
            radSplitLines.Checked = true;
            radSplitLines.CheckedChanged += SplitOptions_CheckedChanged;

            radSplitChars.Location = new System.Drawing.Point(20, 70);
            radSplitChars.Size = new System.Drawing.Size(120, 20);
            radSplitChars.Text = "按字数分割:";
            radSplitChars.CheckedChanged += SplitOptions_CheckedChanged;

            numSplitValue.Location = new System.Drawing.Point(150, 30);
            numSplitValue.Size = new System.Drawing.Size(100, 22);
            numSplitValue.Minimum = 1;
            numSplitValue.Maximum = 1000000;
            numSplitValue.Value = 1000;

            radSplitRegex.Location = new System.Drawing.Point(20, 110);
            radSplitRegex.Size = new System.Drawing.Size(120, 20);
            radSplitRegex.Text = "按正则表达式:";
            radSplitRegex.CheckedChanged += SplitOptions_CheckedChanged;

            txtSplitRegex.Location = new System.Drawing.Point(150, 110);
            txtSplitRegex.Size = new System.Drawing.Size(300, 22);
            txtSplitRegex.Text = "^第[零一二三四五六七八九十百千万\\d]+章";
            txtSplitRegex.Enabled = false;

            lblSplitOutput.Location = new System.Drawing.Point(15, 230);
            lblSplitOutput.Size = new System.Drawing.Size(80, 20);
            lblSplitOutput.Text = "输出目录:";

            txtSplitOutput.Location = new System.Drawing.Point(95, 228);
            txtSplitOutput.Size = new System.Drawing.Size(350, 22);

            btnBrowseSplitOutput.Location = new System.Drawing.Point(460, 226);
            btnBrowseSplitOutput.Size = new System.Drawing.Size(90, 28);
            btnBrowseSplitOutput.Text = "浏览...";
            btnBrowseSplitOutput.Click += BtnBrowseSplitOutput_Click;

            btnStartSplit.Location = new System.Drawing.Point(95, 280);
            btnStartSplit.Size = new System.Drawing.Size(150, 35);
            btnStartSplit.Text = "开始分割";
            btnStartSplit.Click += BtnStartSplit_Click;

            // panelStatus
            panelStatus.Dock = DockStyle.Bottom;
            panelStatus.Height = 60;
            panelStatus.Padding = new Padding(10, 5, 10, 5);

            lblStatus.Location = new System.Drawing.Point(10, 5);
            lblStatus.Size = new System.Drawing.Size(460, 20);
            lblStatus.ForeColor = System.Drawing.Color.DimGray;
            lblStatus.Text = "就绪";

            progressBar.Location = new System.Drawing.Point(10, 30);
            progressBar.Size = new System.Drawing.Size(460, 15);
            progressBar.Style = ProgressBarStyle.Continuous;

            btnCancel.Location = new System.Drawing.Point(480, 15);
            btnCancel.Size = new System.Drawing.Size(90, 30);
            btnCancel.Text = "取消";
            btnCancel.Enabled = false;
            btnCancel.ForeColor = System.Drawing.Color.Red;
            btnCancel.Click += BtnCancel_Click;

            panelStatus.Controls.Add(lblStatus);
            panelStatus.Controls.Add(progressBar);
            panelStatus.Controls.Add(btnCancel);

            // TextToolsForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(584, 450);
            this.Controls.Add(tabControl);
            this.Controls.Add(panelStatus);
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);
            this.Name = "TextToolsForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "文本工具 (Text Tools)";
            this.FormClosing += TextToolsForm_FormClosing;

            tabControl.ResumeLayout(false);
            tabMerge.ResumeLayout(false);
            tabMerge.PerformLayout();
            tabSplit.ResumeLayout(false);
            tabSplit.PerformLayout();
            grpSplitOptions.ResumeLayout(false);
            grpSplitOptions.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)numSplitValue).EndInit();
            panelStatus.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
