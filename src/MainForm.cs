/*
 * Runs the main window of a batch converter. Paths from dialogs, folder scans, drag and drop, the
 * clipboard or the command line go through AddFiles, which keeps _fileItems and the rows of
 * dgvFiles in the same order. The format tab binds a template to each extension in
 * _extensionRules, or to the global entry in _globalTemplate. BtnStartConvert_Click picks a
 * template for each file, may probe audio and store track or channel choices in
 * CustomExtractionRules, then hands the list to ConversionEngine. The engine reports back through
 * events that SafeInvoke moves onto the UI thread. The template tab edits TemplateManager entries
 * through generated parameter controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MultiFormatConverter.Models;
using MultiFormatConverter.Services;
using MultiFormatConverter.Utils;

namespace MultiFormatConverter
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Loaded and tool-resolved at startup, and replaced by the settings dialog's result; the
        /// engine, the preview builder and every tool form are given this instance.
        /// </summary>
        private AppSettings _settings;
        private TemplateManager _templateManager;
        /// <summary>
        /// Maps an extension, as listed in lbExtensions, to a template Id.
        /// CboTemplate_SelectedIndexChanged writes it, UpdateFormatTabRightSide reads it to restore
        /// a pick, and BtnStartConvert_Click reads it and passes the whole map to the engine.
        /// </summary>
        private Dictionary<string, string> _extensionRules = new Dictionary<string, string>();
        /// <summary>
        /// Item i belongs to row i of dgvFiles. AddFiles appends to both, RemoveSelectedFiles
        /// removes the same index from both, and MenuClearList_Click clears both. UpdateFileRow and
        /// the context-menu handlers turn a row index into an item, or an item into a row, on this
        /// basis.
        /// </summary>
        private List<FileItem> _fileItems;
        private ConversionEngine _engine;
        /// <summary>
        /// Created for each batch in BtnStartConvert_Click and disposed and set to null in its
        /// finally block. BtnStop_Click checks it for null before stopping.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// While true, the SelectedIndexChanged handlers of the format tab return at once. This
        /// keeps index changes made by code from being treated as user picks that would write
        /// rules.
        /// </summary>
        private bool _isUpdatingUI = false;

        /// <summary>
        /// Keyed by source path, ignoring case. It is cleared at the start of each batch and then
        /// holds the tracks or channels chosen in the probe dialogs; it is public and static, so
        /// code outside this form can reach it without an instance.
        /// </summary>
        public static Dictionary<string, ExtractionConfig> CustomExtractionRules = new Dictionary<string, ExtractionConfig>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Id of the template loaded into the editor by a double-click or by a new add. When it is
        /// null, or names a template that no longer exists, 保存模板 behaves as 添加为新模板.
        /// </summary>
        private string _editingTemplateId;
        /// <summary>
        /// The template last picked for the global entry, used when the batch starts with a
        /// specific extension selected.
        /// </summary>
        private ConversionTemplate _globalTemplate;
        /// <summary>Set when the settings change during a batch; the engine is rebuilt after it.</summary>
        private bool _rebuildEngineAfterRun;

        /// <summary>
        /// The order matters. InitializeComponent creates the controls the handlers attach to.
        /// Settings load before the engine because the engine is built from _settings. Templates
        /// load before the list view and the format tab read them.
        /// </summary>
        public MainForm(string[] args = null)
        {
            InitializeComponent();

            _fileItems = new List<FileItem>();
            this.lbExtensions.SelectedIndexChanged += LbExtensions_SelectedIndexChanged;
            this.cboTemplate.SelectedIndexChanged += CboTemplate_SelectedIndexChanged;
            this.cboTargetFormat.SelectedIndexChanged += CboTargetFormat_SelectedIndexChanged;
            // The target-format box has its own TextChanged handler from the designer. A change in
            // the source format only needs the command-line preview rebuilt.
            this.cboTplSourceFormat.SelectedIndexChanged += (s, e) => UpdateTplPreview();

            LoadSettingsAndTools();
            InitializeTemplateManager();
            InitializeConversionEngine();
            InitializeHelpText();

            PopulateTemplateFormatComboBox();
            RefreshTemplateListView();

            // The tray icon reuses the form's icon, so it shows the same image when the window is
            // hidden during a batch.
            this.trayIcon.Icon = this.Icon;
            PlaySoundFile("welcome.wav");

            if (args != null && args.Length > 0)
            {
                // Command-line paths are added on Load, after construction finishes. They go
                // through AddFiles, so they are filtered the same way as paths from dialogs.
                this.Load += (s, e) => AddFiles(args);
            }
        }

        private void LoadSettingsAndTools()
        {
            // The stored FFmpeg and Pandoc paths are replaced with what ToolPathResolver returns.
            // The settings are saved at once, so the next launch starts from the resolved paths.
            // The status label then reflects them.
            _settings = AppSettings.Load();
            _settings.FfmpegPath = ToolPathResolver.ResolveFfmpeg(_settings.FfmpegPath, false);
            _settings.PandocPath = ToolPathResolver.ResolvePandoc(_settings.PandocPath, false);
            _settings.Save();
            UpdateToolStatusLabel();
        }

        private void InitializeTemplateManager()
        {
            _templateManager = new TemplateManager();
            _templateManager.LoadTemplates();
        }

        private void InitializeConversionEngine()
        {
            // The method is called again after a settings change. The old engine is disposed and a
            // new one is built, so the handlers below are attached to the new instance only.
            _engine?.Dispose();
            _engine = new ConversionEngine(_settings);

            // Engine events may arrive off the UI thread, so every handler touches controls only
            // through SafeInvoke. The error sound plays on each failure; the single-file sound
            // plays on completion only when its setting is on.
            _engine.OnFileStatusChanged += (file, statusText) =>
            {
                SafeInvoke(() =>
                {
                    UpdateFileRow(file);
                    if (file.Status == ConversionStatus.Completed && _settings.PlaySoundOnSingleFileComplete)
                        PlaySoundFile("single_complete.wav");
                    else if (file.Status == ConversionStatus.Failed)
                        PlaySoundFile("error.wav");
                });
            };

            _engine.OnFileProgressChanged += (file, progress) =>
            {
                SafeInvoke(() => UpdateFileRow(file));
            };

            // The bar is a percentage cut down to an int and clamped to 0–100. Completed 3 of
            // total 8 gives 3/8·100 = 37.5, shown as 37. A total of 0 leaves the bar unchanged and
            // avoids dividing by zero.
            _engine.OnOverallProgressChanged += (completed, total) =>
            {
                SafeInvoke(() =>
                {
                    statusLabelProgress.Text = $"进度: {completed}/{total}";
                    if (total > 0)
                        statusProgressBar.Value = Math.Min(100, Math.Max(0, (int)((double)completed / total * 100)));
                });
            };

            _engine.OnStatusTextChanged += (text) => SafeInvoke(() => statusLabelState.Text = text);
            _engine.OnLogOutput += (line) => SafeInvoke(() => AppendLog(line));
            // The backslashes escape the colons in the TimeSpan custom format string, so a
            // TimeSpan of 1h2m3s prints as 01:02:03.
            _engine.OnTimeEstimateChanged += (elapsed, remaining) => SafeInvoke(() =>
                statusLabelTime.Text = $"耗时: {elapsed:hh\\:mm\\:ss} | 剩余: {remaining:hh\\:mm\\:ss}");
        }

        /// <summary>
        /// Each tool is checked at its resolved path, and the results are joined with a bar, for
        /// example "FFmpeg: ✓ | Pandoc: ✗". Called again after settings are saved.
        /// </summary>
        private void UpdateToolStatusLabel()
        {
            var parts = new List<string>();
            parts.Add(ToolPathResolver.IsToolAvailable(_settings.FfmpegPath) ? "FFmpeg: ✓" : "FFmpeg: ✗");
            parts.Add(ToolPathResolver.IsToolAvailable(_settings.PandocPath) ? "Pandoc: ✓" : "Pandoc: ✗");
            statusLabelTools.Text = string.Join(" | ", parts);
        }

        /// <summary>
        /// The format lines are built from the FormatDefinitions arrays, so the counts and lists in
        /// the help text follow whatever those arrays hold at startup.
        /// </summary>
        private void InitializeHelpText()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("RabbitCV (兔子快转) 核心操作手册");
            sb.AppendLine("-------------------------------------------------");
            sb.AppendLine("【快捷操作】Ctrl+O: 添加文件 | Ctrl+Shift+O: 添加目录 | Ctrl+V/C: 粘贴/复制文件 | Del: 移除");
            sb.AppendLine();
            sb.AppendLine("=================================================");
            sb.AppendLine("【一、支持的格式总览】");
            sb.AppendLine($"  • 音频 ({FormatDefinitions.AudioFormats.Length} 种): {string.Join(", ", FormatDefinitions.AudioFormats)}");
            sb.AppendLine($"  • 视频 ({FormatDefinitions.VideoFormats.Length} 种): {string.Join(", ", FormatDefinitions.VideoFormats)}");
            sb.AppendLine($"  • 图片 ({FormatDefinitions.ImageFormats.Length} 种): {string.Join(", ", FormatDefinitions.ImageFormats)}");
            sb.AppendLine($"  • 文本 (输入 {FormatDefinitions.TextFormats.Length} 种): {string.Join(", ", FormatDefinitions.TextFormats)}");
            sb.AppendLine($"  • 文本 (输出 {FormatDefinitions.TextOutputFormats.Length} 种): {string.Join(", ", FormatDefinitions.TextOutputFormats)}");
            sb.AppendLine("=================================================");
            sb.AppendLine();
            sb.AppendLine("【二、参数模板配置详解】");
            sb.AppendLine("  模板系统是本程序的核心，用于精准控制转换质量与逻辑：");
            sb.AppendLine("  1. 独立格式绑定：在主界面左侧选中后缀（如.mp4），在右侧为其指定专属模板。您可以实现“所有视频转MP4，所有音频转MP3，所有图片转JPG”的一键混转。");
            sb.AppendLine("  2. 动态参数面板：在“参数模板设置”中，根据选择的“目标格式”，系统会严格过滤并显示兼容的音视频编码器（如 libx264, libvpx-vp9, pcm_s16le）。");
            sb.AppendLine("  3. 开放底层指令：如果您熟悉 FFmpeg/Pandoc，可无视下拉框，直接在下方的“命令行预览”中编写原生的底层指令，点击“添加为新模板”即可保存。");
            sb.AppendLine();
            sb.AppendLine("=================================================");
            sb.AppendLine("【三、命令行模式使用指南 (CLI)】");
            sb.AppendLine("  交互式调用 (如发送到菜单): RabbitConverter.exe <输入路径>");
            sb.AppendLine("  静默批处理 (无头自动化):   RabbitConverter.exe --cli -i <输入路径> [-o <输出路径>] [-t <模板或后缀>]");
            sb.AppendLine();
            sb.AppendLine("  参数说明:");
            sb.AppendLine("    --cli   [必填] 声明进入静默模式，不显示任何图形界面。");
            sb.AppendLine("    -i      [必填] 指定输入文件或文件夹(自动递归扫描目录下所有支持的文件)。");
            sb.AppendLine("    -o      [选填] 输出目录。若省略，将读取偏好设置中的“默认输出路径”。");
            sb.AppendLine("    -t      [选填] 可传入目标后缀 (如 mp4, png) 或 您自定义的模板名称 (如 \"极限压缩_H265\")。");
            sb.AppendLine("=================================================");
            sb.AppendLine();
            sb.AppendLine("【四、扩展功能：PDF 工具集】");
            sb.AppendLine("  PDF处理独立于主转换引擎，请点击顶部菜单栏“扩展功能 -> PDF 扩展工具”进入：");
            sb.AppendLine("  1. 多页 PDF 制作：");
            sb.AppendLine("     支持将多张零散的图片（jpg/png/webp等）按自定义排序合并为单一的PDF文件。");
            sb.AppendLine("  2. PDF 提取与格式转换：");
            sb.AppendLine("     • 格式转换：支持将 PDF 转为 txt, docx, epub, html, md。");
            sb.AppendLine("     • 双引擎 OCR：内置 Tesseract 与 Windows 10 原生 OCR。遇到纯图片或扫描版 PDF 时，勾选“启用扫描版 OCR 识别”即可强行提取文字。");
            sb.AppendLine("     • 排版与副产物：关闭 OCR 时可开启\"物理排版布局\"以还原表格/多栏格式；转换期间可选择分离并保留 PDF 内的原始图片。");
            sb.AppendLine();
            sb.AppendLine("=================================================");
            sb.AppendLine("【五、音频轨道无损提取】");
            sb.AppendLine("  从 MKV, MP4, WebM 等容器中直接提取原始音频轨道，不重新编码，码率和格式完全保持原样。");
            sb.AppendLine("  使用方法:");
            sb.AppendLine("    • GUI 模式: 添加视频文件 → 在\"转换格式\"页面选择 _extract (提取原始音频) → 开始转换");
            sb.AppendLine("    • CLI 模式: RabbitConverter.exe --cli -i 视频文件.mkv -t _extract [-o 输出路径]");
            sb.AppendLine("  程序会自动探测容器内音频流的编解码器，并以正确的扩展名输出 (如 AAC→.m4a, FLAC→.flac, MP3→.mp3)。");

            rtbHelpText.Text = sb.ToString();
        }

        /// <summary>
        /// The dialog's filter comes from FormatDefinitions. The chosen files still go through
        /// AddFiles, which drops PDFs, duplicates and missing paths.
        /// </summary>
        private void MenuAddFiles_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Multiselect = true;
                ofd.Filter = FormatDefinitions.BuildFileDialogFilter();
                ofd.Title = "选择要添加的文件";
                if (ofd.ShowDialog() == DialogResult.OK)
                    AddFiles(ofd.FileNames);
            }
        }

        /// <summary>
        /// The recursive scan runs on the thread pool so the window stays responsive. Adding the
        /// rows and setting the status go back to the UI thread through SafeInvoke.
        /// </summary>
        private void MenuAddFolder_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = "选择要添加的文件夹（将递归扫描）";
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    statusLabelState.Text = "扫描文件夹中...";
                    Task.Run(() =>
                    {
                        var files = ScanFolder(fbd.SelectedPath);
                        SafeInvoke(() =>
                        {
                            AddFiles(files.ToArray());
                            statusLabelState.Text = $"已添加 {files.Count} 个文件";
                        });
                    });
                }
            }
        }

        /// <summary>
        /// Walks every subfolder and keeps the paths that FileTypeDetector.IsSupported accepts. Any
        /// exception during enumeration ends the walk, reports the error on the UI thread, and
        /// returns the files collected up to that point. Called from background tasks.
        /// </summary>
        private List<string> ScanFolder(string folderPath)
        {
            var result = new List<string>();
            try
            {
                foreach (var file in Directory.EnumerateFiles(folderPath, "*.*", SearchOption.AllDirectories))
                {
                    if (FileTypeDetector.IsSupported(file))
                        result.Add(file);
                }
            }
            catch (Exception ex)
            {
                SafeInvoke(() =>
                {
                    MessageBox.Show($"扫描文件夹时出错: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                });
            }
            return result;
        }

        /// <summary>
        /// Skips paths that do not exist, any .pdf in any letter case, and paths already listed
        /// (compared ignoring case). Each kept path becomes a FileItem and a row in the same step,
        /// so the list and the grid stay aligned. The duplicate check scans the whole list for each
        /// path.
        /// </summary>
        private void AddFiles(string[] filePaths)
        {
            dgvFiles.SuspendLayout();
            int addedCount = 0;
            foreach (var path in filePaths)
            {
                if (!File.Exists(path)) continue;
                if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) continue;
                if (_fileItems.Any(f => f.SourcePath.Equals(path, StringComparison.OrdinalIgnoreCase))) continue;

                var fileItem = FileTypeDetector.CreateFileItem(path);
                _fileItems.Add(fileItem);
                AddFileRow(fileItem);
                addedCount++;
            }
            dgvFiles.ResumeLayout();
            // The extension list is rebuilt only when something was added. A drop of only
            // duplicates or PDFs leaves the format tab as it was.
            if (addedCount > 0) RefreshFormatTab();
        }

        private void AddFileRow(FileItem file)
        {
            // Values are given in the designer's column order: name, extension, source path,
            // output path, status, progress. Reordering the columns means reordering these
            // arguments too.
            dgvFiles.Rows.Add(
                file.FileName,
                file.Extension,
                file.SourcePath,
                file.OutputPath,
                file.GetStatusText(),
                $"{file.Progress}%"
            );
        }

        /// <summary>
        /// The row is found from the item's position in _fileItems. If the item has been removed,
        /// or the grid has fewer rows, the update is dropped. A completed item adds one row to the
        /// output grid, unless a row with the same output path text is already there.
        /// </summary>
        private void UpdateFileRow(FileItem file)
        {
            int index = _fileItems.IndexOf(file);
            if (index < 0 || index >= dgvFiles.Rows.Count) return;

            var row = dgvFiles.Rows[index];
            row.Cells["colOutputPath"].Value = file.OutputPath;
            row.Cells["colStatus"].Value = file.GetStatusText();
            row.Cells["colProgress"].Value = $"{file.Progress}%";

            if (file.Status == ConversionStatus.Completed)
            {
                bool outputExists = false;
                foreach (DataGridViewRow outRow in dgvOutputFiles.Rows)
                {
                    if (outRow.Cells["colOutPath"].Value != null && outRow.Cells["colOutPath"].Value.ToString() == file.OutputPath)
                    {
                        outputExists = true;
                        break;
                    }
                }
                if (!outputExists)
                {
                    dgvOutputFiles.Rows.Add(
                        Path.GetFileName(file.OutputPath),
                        Path.GetExtension(file.OutputPath),
                        file.OutputPath,
                        "完成"
                    );
                }
            }

            // The row colour follows the status. Converting is blue, completed green, failed red,
            // paused orange, skipped gray and cancelled dark gray. Any other status falls back to
            // the grid's default colour.
            switch (file.Status)
            {
                case ConversionStatus.Converting:
                    row.DefaultCellStyle.ForeColor = Color.Blue;
                    break;
                case ConversionStatus.Completed:
                    row.DefaultCellStyle.ForeColor = Color.Green;
                    break;
                case ConversionStatus.Failed:
                    row.DefaultCellStyle.ForeColor = Color.Red;
                    break;
                case ConversionStatus.Paused:
                    row.DefaultCellStyle.ForeColor = Color.Orange;
                    break;
                case ConversionStatus.Skipped:
                    row.DefaultCellStyle.ForeColor = Color.Gray;
                    break;
                case ConversionStatus.Cancelled:
                    row.DefaultCellStyle.ForeColor = Color.DarkGray;
                    break;
                default:
                    row.DefaultCellStyle.ForeColor = dgvFiles.DefaultCellStyle.ForeColor;
                    break;
            }
        }

        /// <summary>
        /// Indices are removed highest first, so earlier removals do not shift the rows still to
        /// go. With rows 1 and 3 selected, 3 is removed, then 1. The same index is taken from
        /// _fileItems and from the grid, which keeps them aligned.
        /// </summary>
        private void RemoveSelectedFiles()
        {
            if (dgvFiles.SelectedRows.Count == 0) return;
            var indices = dgvFiles.SelectedRows.Cast<DataGridViewRow>()
                .Select(r => r.Index)
                .OrderByDescending(i => i)
                .ToList();

            foreach (int i in indices)
            {
                if (i >= 0 && i < _fileItems.Count)
                {
                    _fileItems.RemoveAt(i);
                    dgvFiles.Rows.RemoveAt(i);
                }
            }
            RefreshFormatTab();
        }

        /// <summary>
        /// Only file drops are accepted. Any other data shows the no-drop cursor, and
        /// DgvFiles_DragDrop then receives no drop.
        /// </summary>
        private void DgvFiles_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
            else
                e.Effect = DragDropEffects.None;
        }

        private void DgvFiles_DragDrop(object sender, DragEventArgs e)
        {
            var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
            HandleIncomingPaths(paths);
        }

        /// <summary>
        /// Folders are scanned recursively and existing files are kept; paths that are neither are
        /// dropped. The work runs on the thread pool, and AddFiles runs on the UI thread, where
        /// PDFs and duplicates are filtered.
        /// </summary>
        private void HandleIncomingPaths(string[] paths)
        {
            if (paths == null || paths.Length == 0) return;

            Task.Run(() =>
            {
                var filesToAdd = new List<string>();
                foreach (var path in paths)
                {
                    if (Directory.Exists(path))
                    {
                        filesToAdd.AddRange(ScanFolder(path));
                    }
                    else if (File.Exists(path))
                    {
                        filesToAdd.Add(path);
                    }
                }
                SafeInvoke(() =>
                {
                    AddFiles(filesToAdd.ToArray());
                });
            });
        }

        /// <summary>
        /// The handler is async so the Ctrl+V retry can wait without blocking the UI. Delete
        /// removes rows only when no batch is running. Ctrl+A selects every row.
        /// </summary>
        private async void DgvFiles_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete && !_engine.IsConverting)
            {
                RemoveSelectedFiles();
                e.Handled = true;
            }
            else if (e.Control && e.KeyCode == Keys.A)
            {
                foreach (DataGridViewRow row in dgvFiles.Rows)
                    row.Selected = true;
                e.Handled = true;
            }
            else if (e.Control && e.KeyCode == Keys.C)
            {
                e.Handled = true;
                if (dgvFiles.SelectedRows.Count > 0)
                {
                    var sc = new System.Collections.Specialized.StringCollection();
                    foreach (DataGridViewRow row in dgvFiles.SelectedRows)
                    {
                        // The grid row index is used directly as the _fileItems index, which
                        // relies on the two staying aligned.
                        var file = _fileItems[row.Index];
                        if (file != null)
                        {
                            // A completed item whose output file exists is copied as its output.
                            // Otherwise the source is copied if it still exists, and items with
                            // neither are left out.
                            if (file.Status == ConversionStatus.Completed && !string.IsNullOrEmpty(file.OutputPath) && File.Exists(file.OutputPath))
                                sc.Add(file.OutputPath);
                            else if (File.Exists(file.SourcePath))
                                sc.Add(file.SourcePath);
                        }
                    }

                    if (sc.Count > 0)
                    {
                        try
                        {
                            // Setting the clipboard can throw while another process holds it. The
                            // failure only changes the status text; nothing is retried.
                            Clipboard.SetFileDropList(sc);
                            statusLabelState.Text = $"已成功复制 {sc.Count} 个文件到剪贴板。";
                        }
                        catch (Exception)
                        {
                            statusLabelState.Text = "剪贴板被占用，复制失败，请稍后重试。";
                        }
                    }
                }
            }
            else if (e.Control && e.KeyCode == Keys.V)
            {
                e.Handled = true;
                // Up to five attempts, 100 ms apart, are made, and only for ExternalException.
                // Four failures and then a success paste after about 400 ms; five failures show
                // the locked message. Any other exception stops at once.
                int retries = 5;
                while (retries > 0)
                {
                    try
                    {
                        if (Clipboard.ContainsFileDropList())
                        {
                            var sc = Clipboard.GetFileDropList();
                            var paths = new string[sc.Count];
                            sc.CopyTo(paths, 0);
                            HandleIncomingPaths(paths);
                        }
                        // The loop ends after the first read that does not throw, even when the
                        // clipboard holds no file list.
                        break; // Success
                    }
                    catch (System.Runtime.InteropServices.ExternalException)
                    {
                        retries--;
                        if (retries == 0)
                        {
                            statusLabelState.Text = "剪贴板被其他程序(如读屏软件)锁定，粘贴失败。";
                        }
                        else
                        {
                            await Task.Delay(100);
                        }
                    }
                    catch (Exception)
                    {
                        statusLabelState.Text = "读取剪贴板时发生错误。";
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the source of the first selected row with its shell association. If opening fails,
        /// a message box shows the error.
        /// </summary>
        private void MenuFilePreview_Click(object sender, EventArgs e)
        {
            if (dgvFiles.SelectedRows.Count == 0) return;
            int row = dgvFiles.SelectedRows[0].Index;
            if (row >= 0 && row < _fileItems.Count)
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_fileItems[row].SourcePath) { UseShellExecute = true }); }
                catch (Exception ex) { MessageBox.Show($"无法打开文件: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        /// <summary>
        /// An existing output file is opened in Explorer with /select, which highlights it.
        /// Otherwise its folder is opened if it exists. An item with no output path yet gets its
        /// own message.
        /// </summary>
        private void MenuOpenOutputFolder_Click(object sender, EventArgs e)
        {
            if (dgvFiles.SelectedRows.Count == 0) return;
            int row = dgvFiles.SelectedRows[0].Index;
            if (row >= 0 && row < _fileItems.Count)
            {
                string outputPath = _fileItems[row].OutputPath;
                if (!string.IsNullOrEmpty(outputPath))
                {
                    try
                    {
                        if (File.Exists(outputPath))
                        {
                            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{outputPath}\"");
                        }
                        else
                        {
                            string dir = Path.GetDirectoryName(outputPath);
                            if (Directory.Exists(dir))
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
                            else
                                MessageBox.Show("该文件的输出目录尚不存在（可能尚未转换或已被删除）。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    catch (Exception ex) { MessageBox.Show("无法打开输出目录: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                }
                else
                {
                    MessageBox.Show("该文件尚未开始转换，暂无输出路径。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// A right-click on an unselected row makes it the only selection before the menu opens. A
        /// right-click inside an existing selection keeps all the selected rows, so the menu acts
        /// on the rows under the cursor.
        /// </summary>
        private void DgvFiles_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                if (!dgvFiles.Rows[e.RowIndex].Selected)
                {
                    dgvFiles.ClearSelection();
                    dgvFiles.Rows[e.RowIndex].Selected = true;
                    dgvFiles.CurrentCell = dgvFiles.Rows[e.RowIndex].Cells[e.ColumnIndex];
                }
            }
        }

        private void DgvOutputFiles_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                if (!dgvOutputFiles.Rows[e.RowIndex].Selected)
                {
                    dgvOutputFiles.ClearSelection();
                    dgvOutputFiles.Rows[e.RowIndex].Selected = true;
                    dgvOutputFiles.CurrentCell = dgvOutputFiles.Rows[e.RowIndex].Cells[e.ColumnIndex];
                }
            }
        }

        /// <summary>
        /// The menu opens on mouse-up at the cursor, after CellMouseDown has adjusted the
        /// selection.
        /// </summary>
        private void DgvFiles_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
                contextMenuFiles.Show(dgvFiles, e.Location);
        }

        /// <summary>
        /// The Apps key or Shift+F10 opens the menu centred on the first selected row. With no
        /// selection it opens at the grid's centre.
        /// </summary>
        private void DgvFiles_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Apps || (e.Shift && e.KeyCode == Keys.F10))
            {
                Point pt = new Point(dgvFiles.Width / 2, dgvFiles.Height / 2);
                if (dgvFiles.SelectedRows.Count > 0)
                {
                    var rect = dgvFiles.GetRowDisplayRectangle(dgvFiles.SelectedRows[0].Index, false);
                    pt = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
                }
                contextMenuFiles.Show(dgvFiles, pt);
                e.Handled = true;
            }
        }

        private void DgvOutputFiles_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
                contextMenuOutputFiles.Show(dgvOutputFiles, e.Location);
        }

        private void DgvOutputFiles_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Apps || (e.Shift && e.KeyCode == Keys.F10))
            {
                Point pt = new Point(dgvOutputFiles.Width / 2, dgvOutputFiles.Height / 2);
                if (dgvOutputFiles.SelectedRows.Count > 0)
                {
                    var rect = dgvOutputFiles.GetRowDisplayRectangle(dgvOutputFiles.SelectedRows[0].Index, false);
                    pt = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
                }
                contextMenuOutputFiles.Show(dgvOutputFiles, pt);
                e.Handled = true;
            }
        }

        private void LvTemplates_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
                contextMenuTemplate.Show(lvTemplates, e.Location);
        }

        /// <summary>
        /// Same keyboard rule as the grids. The menu is placed at the centre of the first selected
        /// item's full bounds.
        /// </summary>
        private void LvTemplates_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Apps || (e.Shift && e.KeyCode == Keys.F10))
            {
                Point pt = new Point(lvTemplates.Width / 2, lvTemplates.Height / 2);
                if (lvTemplates.SelectedItems.Count > 0)
                {
                    var rect = lvTemplates.SelectedItems[0].GetBounds(ItemBoundsPortion.Entire);
                    pt = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
                }
                contextMenuTemplate.Show(lvTemplates, pt);
                e.Handled = true;
            }
        }

        private void MenuFileRemove_Click(object sender, EventArgs e) => RemoveSelectedFiles();

        /// <summary>
        /// Shows properties for the source file of the first selected row, or a message if that
        /// file is gone.
        /// </summary>
        private void MenuFileProperties_Click(object sender, EventArgs e)
        {
            if (dgvFiles.SelectedRows.Count == 0) return;
            int row = dgvFiles.SelectedRows[0].Index;
            if (row >= 0 && row < _fileItems.Count)
            {
                string path = _fileItems[row].SourcePath;
                if (File.Exists(path))
                {
                    using (FilePropertiesForm propDialog = new FilePropertiesForm(path))
                    {
                        propDialog.ShowDialog(this);
                    }
                }
                else
                {
                    MessageBox.Show("原文件不存在。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Output rows do not line up with _fileItems, so the path is read from the row's own 路径
        /// cell.
        /// </summary>
        private void MenuOutOpenFolder_Click(object sender, EventArgs e)
        {
            if (dgvOutputFiles.SelectedRows.Count == 0) return;
            string outPath = dgvOutputFiles.SelectedRows[0].Cells["colOutPath"].Value?.ToString();
            if (!string.IsNullOrEmpty(outPath))
            {
                if (File.Exists(outPath))
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{outPath}\"");
                else
                {
                    string dir = Path.GetDirectoryName(outPath);
                    if (Directory.Exists(dir))
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
                    else
                        MessageBox.Show("该文件的输出目录尚不存在（可能尚未转换或已被删除）。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        private void MenuOutProperties_Click(object sender, EventArgs e)
        {
            if (dgvOutputFiles.SelectedRows.Count == 0) return;
            string outPath = dgvOutputFiles.SelectedRows[0].Cells["colOutPath"].Value?.ToString();
            if (!string.IsNullOrEmpty(outPath) && File.Exists(outPath))
            {
                using (FilePropertiesForm propDialog = new FilePropertiesForm(outPath))
                {
                    propDialog.ShowDialog(this);
                }
            }
            else
            {
                MessageBox.Show("输出文件不存在。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Removes only rows from the output list, highest index first, and leaves the files on
        /// disk.
        /// </summary>
        private void MenuOutRemove_Click(object sender, EventArgs e)
        {
            if (dgvOutputFiles.SelectedRows.Count == 0) return;
            var rows = dgvOutputFiles.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).OrderByDescending(i => i).ToList();
            foreach (var r in rows)
            {
                dgvOutputFiles.Rows.RemoveAt(r);
            }
        }

        /// <summary>
        /// Runs a batch in order. It checks there are files, settles the output folder, picks the
        /// global template, and creates the folder. It then probes extraction targets and resets
        /// item states. Finally it runs the engine and handles the end.
        /// </summary>
        private async void BtnStartConvert_Click(object sender, EventArgs e)
        {
            if (_fileItems.Count == 0)
            {
                MessageBox.Show("请先添加待转换的文件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // With no default output folder set, the user picks one. It is stored and saved as the
            // new default. Cancelling the dialog aborts the start.
            string outputPath = _settings.DefaultOutputPath;
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                using (FolderBrowserDialog fbd = new FolderBrowserDialog())
                {
                    fbd.Description = "请选择全局输出文件夹";
                    if (fbd.ShowDialog() != DialogResult.OK) return;
                    outputPath = fbd.SelectedPath;
                    _settings.DefaultOutputPath = outputPath;
                    _settings.Save();
                }
            }

            ConversionTemplate globalTemplate = null;
            // Index 0 of lbExtensions is always the global entry. The global template is the one
            // shown when that entry is selected, else the one last picked for it; a clone is taken
            // so later edits in the combo box do not reach the running batch.
            if (lbExtensions.SelectedIndex == 0 && cboTemplate.SelectedItem != null)
            {
                globalTemplate = (cboTemplate.SelectedItem as ConversionTemplate)?.Clone();
            }
            else
            {
                globalTemplate = _globalTemplate?.Clone();
            }

            // CreateDirectory does nothing if the folder already exists. A failure here aborts
            // before any probing.
            try
            {
                Directory.CreateDirectory(outputPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"无法创建输出目录: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Choices from an earlier run are dropped. Only files probed in this run get an entry.
            MainForm.CustomExtractionRules.Clear();
            bool hasExtractionCancel = false;
            foreach (var file in _fileItems)
            {
                // The template for each file is found in this order. First comes the extension's
                // rule, if its Id resolves in the manager. Next comes the global template, then
                // the first manager template with the file's category. A .flac with no rule and no
                // global choice gets the first template whose SourceCategory matches the item's
                // category.
                string ext = file.Extension?.ToLowerInvariant() ?? "";
                _extensionRules.TryGetValue(ext, out string templateId);

                ConversionTemplate fileTemplate = null;
                if (!string.IsNullOrEmpty(templateId))
                {
                    fileTemplate = _templateManager.GetTemplateById(templateId);
                }
                if (fileTemplate == null)
                {
                    fileTemplate = globalTemplate;
                }

                if (fileTemplate == null)
                {
                    fileTemplate = _templateManager.Templates.FirstOrDefault(t => t.SourceCategory == file.Category);
                }

                // Tracks are probed only for the extract tag. A dialog appears only when there is
                // more than one track; with one track no entry is stored. Cancelling any dialog
                // ends the loop and aborts the whole batch.
                if (fileTemplate != null && FormatDefinitions.IsExtractAudioTag(fileTemplate.TargetFormat))
                {
                    statusLabelState.Text = $"正在探测 {file.FileName} 的音轨信息...";
                    this.SetUIConverting(true); // temporarily lock UI so user doesn't do weird things during probing
                    var tracks = await AudioProber.ProbeAllAudioCodecsAsync(_settings.FfmpegPath, file.SourcePath);

                    if (tracks != null && tracks.Count > 1)
                    {
                        using (var trackDialog = new MultiTrackSelectForm(file.FileName, tracks))
                        {
                            if (trackDialog.ShowDialog(this) == DialogResult.OK)
                            {
                                MainForm.CustomExtractionRules[file.SourcePath] = new ExtractionConfig
                                {
                                    SelectedTrackIndices = trackDialog.SelectedIndices,
                                    NamingPattern = trackDialog.NamingPattern
                                };
                            }
                            else
                            {
                                hasExtractionCancel = true;
                                break;
                            }
                        }
                    }
                }
                else if (fileTemplate != null && FormatDefinitions.IsSplitChannelsTag(fileTemplate.TargetFormat))
                {
                    statusLabelState.Text = $"正在探测 {file.FileName} 的声道信息...";
                    this.SetUIConverting(true);
                    int channels = await AudioProber.GetAudioChannelCountAsync(_settings.FfmpegPath, file.SourcePath);

                    // A dialog is shown only for more than one channel. The choice is stored in
                    // the same shared map under the source path, as track choices are.
                    if (channels > 1)
                    {
                        using (var chanDialog = new MultiChannelSelectForm(file.FileName, channels))
                        {
                            if (chanDialog.ShowDialog(this) == DialogResult.OK)
                            {
                                MainForm.CustomExtractionRules[file.SourcePath] = new ExtractionConfig
                                {
                                    SelectedTrackIndices = chanDialog.SelectedIndices,
                                    NamingPattern = chanDialog.NamingPattern
                                };
                            }
                            else
                            {
                                hasExtractionCancel = true;
                                break;
                            }
                        }
                    }
                }
            }

            // After a cancelled probe dialog the UI is unlocked, and the file states from the last
            // run are left untouched.
            if (hasExtractionCancel)
            {
                SetUIConverting(false);
                statusLabelState.Text = "已取消转换。";
                return;
            }

            // Every item goes back to Waiting with zero progress and no error, including files
            // completed in an earlier run, so the whole list is converted again.
            foreach (var file in _fileItems)
            {
                file.Status = ConversionStatus.Waiting;
                file.Progress = 0;
                file.ErrorMessage = string.Empty;
                UpdateFileRow(file);
            }

            _cts = new CancellationTokenSource();
            SetUIConverting(true);
            statusLabelState.Text = "准备就绪...";

            // With the tray option on, the window hides and a balloon appears for 3 seconds.
            // HandlePostConversion or the tray's 显示界面 item brings the window back.
            if (_settings.MinimizeToTrayDuringConversion)
            {
                this.Hide();
                trayIcon.Visible = true;
                trayIcon.ShowBalloonTip(3000, "兔子快转", "任务已在后台开始转换...", ToolTipIcon.Info);
            }

            try
            {
                // ToList makes a new list, so adding to or removing from _fileItems during the run
                // does not change what the engine walks; the items themselves are shared.
                var pendingFiles = _fileItems.ToList();
                await _engine.StartConversionAsync(pendingFiles, globalTemplate, _extensionRules, outputPath, _cts);
                // The serial path returns normally when stopped, so cancellation is raised here.
                // Cancellation and engine errors skip the completion notice, tray restore and
                // post-action.
                _cts.Token.ThrowIfCancellationRequested();
                HandlePostConversion();
            }
            catch (OperationCanceledException)
            {
                statusLabelState.Text = "转换已被用户手动取消";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"转换引擎抛出异常: {ex.Message}", "致命错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // This runs after success, cancellation or error. It unlocks the UI and disposes
                // the token, which BtnStop_Click then sees as null. An engine rebuild requested
                // while the batch ran happens here.
                SetUIConverting(false);
                _cts?.Dispose();
                _cts = null;
                if (_rebuildEngineAfterRun)
                {
                    _rebuildEngineAfterRun = false;
                    InitializeConversionEngine();
                }
            }
        }

        /// <summary>
        /// Pause toggles on the engine's own state, and the button text follows it. SetUIConverting
        /// resets the text to 暂停 when a batch ends.
        /// </summary>
        private void BtnPause_Click(object sender, EventArgs e)
        {
            if (_engine.IsPaused)
            {
                _engine.ResumeAll();
                btnPause.Text = "暂停";
                statusLabelState.Text = "转换已恢复...";
            }
            else
            {
                _engine.PauseAll();
                btnPause.Text = "恢复";
                statusLabelState.Text = "转换已暂停";
            }
        }

        /// <summary>
        /// The button is disabled while stopping, so a second click cannot start another stop.
        /// StopAllAsync reports whether the stop went ahead.
        /// </summary>
        private async void BtnStop_Click(object sender, EventArgs e)
        {
            if (_engine.IsConverting && _cts != null)
            {
                btnStop.Enabled = false;
                string previousStatus = statusLabelState.Text;
                statusLabelState.Text = "正在终止进程...";
                // Answering No to the confirmation leaves the batch running, so 停止 and the
                // status come back.
                if (!await _engine.StopAllAsync(_cts))
                {
                    btnStop.Enabled = true;
                    statusLabelState.Text = previousStatus;
                }
            }
        }

        /// <summary>
        /// Only the buttons and the add and clear menu items are locked. Delete in the grid is
        /// guarded by its own IsConverting check.
        /// </summary>
        private void SetUIConverting(bool converting)
        {
            btnStartConvert.Enabled = !converting;
            btnPause.Enabled = converting;
            btnStop.Enabled = converting;
            menuAddFiles.Enabled = !converting;
            menuAddFolder.Enabled = !converting;
            menuClearList.Enabled = !converting;

            if (!converting)
            {
                btnPause.Text = "暂停";
            }
        }

        /// <summary>
        /// The counts cover completed, failed and skipped items; any other status is in the total
        /// only. Only the popup and sound settings produce a notice. A tray-hidden window is
        /// restored before the post action runs.
        /// </summary>
        private void HandlePostConversion()
        {
            int total = _fileItems.Count;
            int success = _fileItems.Count(f => f.Status == ConversionStatus.Completed);
            int failed = _fileItems.Count(f => f.Status == ConversionStatus.Failed);
            int skipped = _fileItems.Count(f => f.Status == ConversionStatus.Skipped);

            if (_settings.CompletionNotification == CompletionNotification.Popup)
            {
                MessageBox.Show($"批处理完成！\n\n总计: {total} 项\n成功: {success} 项\n失败: {failed} 项\n跳过: {skipped} 项",
                    "任务完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (_settings.CompletionNotification == CompletionNotification.Sound)
            {
                PlaySoundFile("all_complete.wav");
            }

            if (_settings.MinimizeToTrayDuringConversion)
            {
                this.Show();
                this.WindowState = FormWindowState.Normal;
                trayIcon.Visible = false;
            }

            // Close goes through MainForm_FormClosing. For shutdown, answering No to "是否取消？" means
            // do not cancel, so the shutdown command runs with a 60-second delay.
            if (_settings.PostConversionAction == PostAction.CloseProgram)
            {
                this.Close();
            }
            else if (_settings.PostConversionAction == PostAction.Shutdown)
            {
                if (MessageBox.Show("转换已完成，系统将在 60 秒后关机。是否取消？", "自动关机提示", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                {
                    System.Diagnostics.Process.Start("shutdown", "/s /t 60");
                }
            }
        }

        /// <summary>
        /// The extension list is rebuilt as the global entry followed by each distinct lowercased
        /// extension. The earlier selection is kept if it still exists, otherwise the global entry
        /// is selected. The guard hides these changes from the handler, and the right side is then
        /// refreshed once.
        /// </summary>
        private void RefreshFormatTab()
        {
            _isUpdatingUI = true;

            var allExts = _fileItems.Select(f => f.Extension.ToLowerInvariant()).Where(e => !string.IsNullOrEmpty(e)).Distinct().ToList();
            var currentSelectedExt = lbExtensions.SelectedItem as string;

            lbExtensions.Items.Clear();
            lbExtensions.Items.Add("全局默认 (兜底)");
            foreach (var ex in allExts)
            {
                lbExtensions.Items.Add(ex);
            }

            if (!string.IsNullOrEmpty(currentSelectedExt) && lbExtensions.Items.Contains(currentSelectedExt))
            {
                lbExtensions.SelectedItem = currentSelectedExt;
            }
            else
            {
                lbExtensions.SelectedIndex = 0;
            }

            _isUpdatingUI = false;
            UpdateFormatTabRightSide();
        }

        private void LbExtensions_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_isUpdatingUI) return;
            UpdateFormatTabRightSide();
        }

        /// <summary>
        /// Clears both combo boxes and fills them from the selected entry. With no files or no
        /// selection it shows a hint and clears the parameter preview.
        /// </summary>
        private void UpdateFormatTabRightSide()
        {
            _isUpdatingUI = true;
            cboTargetFormat.Items.Clear();
            cboTemplate.Items.Clear();
            lblMixedWarning.Text = "";

            string selectedExt = lbExtensions.SelectedItem as string;

            if (_fileItems.Count == 0 || string.IsNullOrEmpty(selectedExt))
            {
                lblMixedWarning.Text = "请先添加文件。";
                txtParams.Text = "";
                _isUpdatingUI = false;
                return;
            }

            if (selectedExt == "全局默认 (兜底)")
            {
                // Unknown categories are left out. One known category fills the boxes for that
                // category. None, or several (an .mp4 and an .mp3 give Video and Audio), fill them
                // for Unknown with a warning.
                var allCategories = _fileItems.Select(f => f.Category).Where(c => c != FileCategory.Unknown).Distinct().ToList();

                if (allCategories.Count == 1)
                {
                    PopulateCboFormatsAndTemplates(allCategories[0]);
                }
                else if (allCategories.Count == 0)
                {
                    lblMixedWarning.Text = "当前包含未知扩展名的文件，以解锁格式限制，请自行新建或修改参数。";
                    PopulateCboFormatsAndTemplates(FileCategory.Unknown);
                }
                else
                {
                    lblMixedWarning.Text = "⚠ 存在多种已知类型的文件。未独立配置扩展名的文件将自动匹配此全局默认模板。";
                    PopulateCboFormatsAndTemplates(FileCategory.Unknown);
                }
                // The global choice is shown again when the entry is selected again.
                if (_globalTemplate != null)
                    cboTemplate.SelectedItem = cboTemplate.Items.Cast<ConversionTemplate>().FirstOrDefault(t => t.Id == _globalTemplate.Id);
            }
            else
            {
                // Particular extension selected.
                string normalizedExt = selectedExt.TrimStart('.');
                // The dot is trimmed for the category and the template filter. The rule lookup
                // below uses the extension as it appears in the list.
                var category = FormatDefinitions.GetCategory(normalizedExt);
                PopulateCboFormatsAndTemplates(category, normalizedExt);

                lblMixedWarning.Text = $"💡 当前正在为 {selectedExt} 格式单独指派转换模板。";

                // Try select the stored template for this extension
                if (_extensionRules.TryGetValue(selectedExt, out string savedTemplateId))
                {
                    for (int i = 0; i < cboTemplate.Items.Count; i++)
                    {
                        var t = cboTemplate.Items[i] as ConversionTemplate;
                        if (t != null && t.Id == savedTemplateId)
                        {
                            cboTemplate.SelectedIndex = i;
                            break;
                        }
                    }
                }
            }

            // These first-item defaults are set while the guard is on. They are shown, but not
            // written to _extensionRules or _globalTemplate until the user picks.
            if (cboTargetFormat.Items.Count > 0 && cboTargetFormat.SelectedIndex == -1)
                cboTargetFormat.SelectedIndex = 0;

            if (cboTemplate.Items.Count > 0 && cboTemplate.SelectedIndex == -1)
                cboTemplate.SelectedIndex = 0;

            _isUpdatingUI = false;
            // The preview is built after the guard is released, from whatever template is now
            // selected.
            UpdateParamsPreview();
        }

        /// <summary>
        /// Gathers the target formats: those compatible with the category, plus the targets of
        /// templates for that category or for Unknown. Tag formats get descriptive labels.
        /// Templates are filtered to these formats, and a default template is made for any format
        /// that has none.
        /// </summary>
        private void PopulateCboFormatsAndTemplates(FileCategory category, string sourceExt = null)
        {
            cboTargetFormat.Items.Clear();
            cboTemplate.Items.Clear();

            var compatibleFormats = FormatDefinitions.GetCompatibleOutputFormats(category).ToList();
            var customFormats = _templateManager.Templates
                .Where(t => t.SourceCategory == category || t.SourceCategory == FileCategory.Unknown)
                .Select(t => t.TargetFormat)
                .Distinct()
                .ToList();

            foreach (var fmt in customFormats)
            {
                // The check ignores case and the format is added lowercased. A custom "MP4" is not
                // added again when "mp4" is already listed.
                if (!compatibleFormats.Contains(fmt, StringComparer.OrdinalIgnoreCase))
                    compatibleFormats.Add(fmt.ToLowerInvariant());
            }

            foreach (var fmt in compatibleFormats)
            {
                // Tag formats appear as labels that begin with the tag. The two handlers below
                // turn a label back into its tag by prefix.
                if (FormatDefinitions.IsExtractAudioTag(fmt))
                    cboTargetFormat.Items.Add("_extract (提取原始音频)");
                else if (FormatDefinitions.IsSplitChannelsTag(fmt))
                    cboTargetFormat.Items.Add("_split_channels (分离多声道)");
                else
                    cboTargetFormat.Items.Add(fmt);
            }

            // A template is kept when three things hold. Its category is this category or Unknown.
            // Its target is in the list, ignoring case. It has no source format, or no extension
            // was given (the global entry), or the source matches the extension ignoring case.
            var validTemplates = _templateManager.Templates
                .Where(t => (t.SourceCategory == category || t.SourceCategory == FileCategory.Unknown) &&
                            compatibleFormats.Contains(t.TargetFormat, StringComparer.OrdinalIgnoreCase) &&
                            (string.IsNullOrEmpty(t.SourceFormat) || string.IsNullOrEmpty(sourceExt) || t.SourceFormat.Equals(sourceExt, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            // Each listed format with no kept template gets a read-only default. For "webm" that
            // is Id "default_webm" named "默认 WEBM". These are built fresh on each call and are not
            // added to the template manager.
            foreach (var fmt in compatibleFormats)
            {
                if (!validTemplates.Any(t => t.TargetFormat.Equals(fmt, StringComparison.OrdinalIgnoreCase)))
                {
                    var defaultTpl = new ConversionTemplate
                    {
                        Id = "default_" + fmt.ToLowerInvariant(),
                        TemplateName = "默认 " + fmt.ToUpperInvariant(),
                        TargetFormat = fmt.ToLowerInvariant(),
                        SourceCategory = category,
                        Parameters = new Dictionary<string, string>(),
                        RawCommandLine = string.Empty,
                        IsBuiltIn = true
                    };
                    validTemplates.Add(defaultTpl);
                }
            }

            foreach (var tpl in validTemplates)
            {
                cboTemplate.Items.Add(tpl);
            }
        }

        /// <summary>
        /// A user pick selects the matching target format, with tag templates matched by label
        /// prefix. The parameter preview is then refreshed and the pick is recorded.
        /// </summary>
        private void CboTemplate_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_isUpdatingUI) return;
            var tpl = cboTemplate.SelectedItem as ConversionTemplate;
            if (tpl == null) return;

            _isUpdatingUI = true;
            for (int i = 0; i < cboTargetFormat.Items.Count; i++)
            {
                string itemStr = cboTargetFormat.Items[i].ToString();
                bool isMatch = false;
                // Plain formats must match the item text exactly. Tag templates match any label
                // that starts with the tag.
                if (itemStr == tpl.TargetFormat || (FormatDefinitions.IsExtractAudioTag(tpl.TargetFormat) && itemStr.StartsWith(FormatDefinitions.ExtractAudioTag, StringComparison.OrdinalIgnoreCase)) || (FormatDefinitions.IsSplitChannelsTag(tpl.TargetFormat) && itemStr.StartsWith(FormatDefinitions.SplitChannelsTag, StringComparison.OrdinalIgnoreCase))) isMatch = true;

                if (isMatch)
                {
                    cboTargetFormat.SelectedIndex = i;
                    break;
                }
            }
            _isUpdatingUI = false;
            UpdateParamsPreview();

            string selectedExt = lbExtensions.SelectedItem as string;
            // The rule is written after the preview is refreshed, for a specific extension; a pick
            // for the global entry is kept as the global template.
            if (!string.IsNullOrEmpty(selectedExt) && selectedExt != "全局默认 (兜底)")
            {
                _extensionRules[selectedExt] = tpl.Id;
            }
            else if (selectedExt == "全局默认 (兜底)")
            {
                _globalTemplate = tpl;
            }
        }

        /// <summary>
        /// The chosen label is turned back into its tag if it is one. The best template for that
        /// target is then selected.
        /// </summary>
        private void CboTargetFormat_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_isUpdatingUI) return;
            string fmt = cboTargetFormat.SelectedItem as string;
            if (string.IsNullOrEmpty(fmt)) return;

            if (fmt.StartsWith(FormatDefinitions.ExtractAudioTag, StringComparison.OrdinalIgnoreCase)) fmt = FormatDefinitions.ExtractAudioTag;
            else if (fmt.StartsWith(FormatDefinitions.SplitChannelsTag, StringComparison.OrdinalIgnoreCase)) fmt = FormatDefinitions.SplitChannelsTag;

            ConversionTemplate matchedTpl = null;

            foreach (var item in cboTemplate.Items)
            {
                var tpl = item as ConversionTemplate;
                if (tpl != null && tpl.TargetFormat.Equals(fmt, StringComparison.OrdinalIgnoreCase))
                {
                    // Among templates with this target, the first is taken unless a later one is
                    // named 默认… or is built in, which replaces it. With a custom mp4 template
                    // followed by 默认 MP4, the default wins.
                    if (matchedTpl == null || tpl.TemplateName.StartsWith("默认", StringComparison.OrdinalIgnoreCase) || tpl.IsBuiltIn)
                        matchedTpl = tpl;
                }
            }

            if (matchedTpl != null)
            {
                // The guard keeps CboTemplate_SelectedIndexChanged from firing mid-change; it is
                // then called once, so the matched template is recorded as a pick would be.
                _isUpdatingUI = true;
                cboTemplate.SelectedItem = matchedTpl;
                _isUpdatingUI = false;
                CboTemplate_SelectedIndexChanged(cboTemplate, EventArgs.Empty);
            }
            UpdateParamsPreview();
        }

        /// <summary>
        /// The preview uses the selected template, passing true to the builder. With nothing
        /// selected, the old text stays.
        /// </summary>
        private void UpdateParamsPreview()
        {
            var tpl = GetSelectedTemplate();
            if (tpl != null)
            {
                txtParams.Text = CommandLineBuilder.BuildPreview(tpl, _settings, true);
            }
        }

        private ConversionTemplate GetSelectedTemplate()
        {
            return cboTemplate.SelectedItem as ConversionTemplate;
        }

        /// <summary>
        /// Setting index 0 fires CboTplFormat_TextChanged. That fills the source list and the
        /// parameter panel for the first supported extension.
        /// </summary>
        private void PopulateTemplateFormatComboBox()
        {
            cboTplFormat.Items.Clear();
            foreach (var fmt in FormatDefinitions.GetAllSupportedExtensions())
            {
                cboTplFormat.Items.Add(fmt);
            }
            if (cboTplFormat.Items.Count > 0)
                cboTplFormat.SelectedIndex = 0;
        }

        /// <summary>
        /// Each item's Tag holds the template Id. The double-click and delete handlers use it to
        /// look the template up again.
        /// </summary>
        private void RefreshTemplateListView()
        {
            lvTemplates.Items.Clear();
            foreach (var tmpl in _templateManager.Templates)
            {
                var item = new ListViewItem(tmpl.TemplateName);
                item.SubItems.Add(tmpl.TargetFormat);
                item.SubItems.Add(FormatDefinitions.GetCategoryDisplayName(tmpl.SourceCategory));
                item.Tag = tmpl.Id;
                lvTemplates.Items.Add(item);
            }
        }

        /// <summary>
        /// Loads a template into the editor. Setting the format index fires
        /// CboTplFormat_TextChanged, which rebuilds the source list and an empty panel. The source
        /// is then chosen from that new list, and the panel is rebuilt with the template's values.
        /// The preview is set last, because the handler overwrote it.
        /// </summary>
        private void LvTemplates_DoubleClick(object sender, EventArgs e)
        {
            if (lvTemplates.SelectedItems.Count == 0) return;
            var selectedId = lvTemplates.SelectedItems[0].Tag as string;
            if (string.IsNullOrEmpty(selectedId)) return;
            var tmpl = _templateManager.GetTemplateById(selectedId);
            if (tmpl == null) return;

            _editingTemplateId = tmpl.Id;
            txtTplName.Text = tmpl.TemplateName;

            for (int i = 0; i < cboTplFormat.Items.Count; i++)
            {
                if (cboTplFormat.Items[i].ToString() == tmpl.TargetFormat)
                {
                    cboTplFormat.SelectedIndex = i;
                    break;
                }
            }

            // An empty SourceFormat is shown as the 不限 entry. If the stored format or source is
            // not in its list, that box keeps its current value.
            string srcFmt = string.IsNullOrEmpty(tmpl.SourceFormat) ? "不限" : tmpl.SourceFormat;
            for (int i = 0; i < cboTplSourceFormat.Items.Count; i++)
            {
                if (cboTplSourceFormat.Items[i].ToString() == srcFmt)
                {
                    cboTplSourceFormat.SelectedIndex = i;
                    break;
                }
            }

            BuildDynamicParamsPanel(tmpl);

            txtTplPreview.Text = !string.IsNullOrEmpty(tmpl.RawCommandLine)
                ? tmpl.RawCommandLine
                : CommandLineBuilder.BuildPreview(tmpl, _settings, false);
        }

        /// <summary>
        /// Deletes the first selected template after confirmation, saves, and refreshes both the
        /// list view and the format tab. The editor forgets the Id if it was the deleted template.
        /// </summary>
        private void MenuTemplateDelete_Click(object sender, EventArgs e)
        {
            if (lvTemplates.SelectedItems.Count == 0) return;
            string selectedId = lvTemplates.SelectedItems[0].Tag as string;
            if (MessageBox.Show("确定要彻底删除此模板吗？", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                if (_templateManager.DeleteTemplate(selectedId))
                {
                    _templateManager.SaveTemplates();
                    RefreshTemplateListView();
                    RefreshFormatTab();
                    if (_editingTemplateId == selectedId)
                        _editingTemplateId = null;
                }
            }
        }

        /// <summary>
        /// The box is editable, so this runs on each typed character as well as on picks. Each
        /// change rebuilds the source list, the parameter panel and the preview. A previous source
        /// that is still valid is kept; otherwise 不限 is selected.
        /// </summary>
        private void CboTplFormat_TextChanged(object sender, EventArgs e)
        {
            string selectedFmt = cboTplFormat.Text;
            if (string.IsNullOrEmpty(selectedFmt)) return;

            // Detect category automatically from the format definition
            var category = FormatDefinitions.GetCategory(selectedFmt);

            // Re-configure Source Format options dynamically
            string oldSource = cboTplSourceFormat.Text;
            cboTplSourceFormat.Items.Clear();
            // "不限" stands for an empty SourceFormat. The same literal is tested in
            // UpdateTplPreview, BtnTplSave_Click and BtnTplAddNew_Click.
            cboTplSourceFormat.Items.Add("不限");
            foreach (var inputFmt in FormatDefinitions.GetInputFormats(category))
            {
                cboTplSourceFormat.Items.Add(inputFmt);
            }

            if (!string.IsNullOrEmpty(oldSource) && cboTplSourceFormat.Items.Contains(oldSource))
                cboTplSourceFormat.Text = oldSource;
            else
                cboTplSourceFormat.SelectedIndex = 0;

            BuildDynamicParamsPanelForCategory(category, selectedFmt, null);
            UpdateTplPreview();
        }

        private void BuildDynamicParamsPanel(ConversionTemplate tpl)
        {
            var category = FormatDefinitions.GetCategory(tpl.TargetFormat);
            BuildDynamicParamsPanelForCategory(category, tpl.TargetFormat, tpl.Parameters);
        }

        /// <summary>
        /// Clears the panel and adds rows for the category: combo rows move 30 px, checkbox rows 28
        /// px, starting at 8. A null map becomes empty so lookups do not throw. A category with no
        /// case, such as Unknown, leaves the panel empty.
        /// </summary>
        private void BuildDynamicParamsPanelForCategory(FileCategory category, string format, Dictionary<string, string> existingParams)
        {
            panelDynamicParams.Controls.Clear();
            int y = 8;

            if (existingParams == null)
                existingParams = new Dictionary<string, string>();

            format = format.ToLowerInvariant();

            switch (category)
            {
                case FileCategory.Video:
                    // Video encoder filtering
                    string[] videoEncoders = { "libx264", "libx265", "mpeg4", "libvpx-vp9", "copy" };
                    // Each container limits the video encoder list. mp4, mkv and mov offer
                    // libx264, libx265, mpeg4 and copy; a format not named keeps the general list.
                    if (format == "mp4" || format == "mkv" || format == "mov")
                    {
                        videoEncoders = new[] { "libx264", "libx265", "mpeg4", "copy" };
                    }
                    else if (format == "webm")
                    {
                        videoEncoders = new[] { "libvpx-vp9", "libvpx", "copy" };
                    }
                    else if (format == "flv" || format == "f4v")
                    {
                        videoEncoders = new[] { "flv", "libx264", "copy" };
                    }
                    else if (format == "avi" || format == "divx")
                    {
                        videoEncoders = new[] { "mpeg4", "libx264", "copy" };
                    }
                    else if (format == "wmv")
                    {
                        videoEncoders = new[] { "wmv1", "wmv2", "copy" };
                    }
                    else if (format == "ogv")
                    {
                        videoEncoders = new[] { "libtheora", "copy" };
                    }
                    else if (format == "rm" || format == "rmvb")
                    {
                        videoEncoders = new[] { "rv10", "rv20", "copy" };
                    }

                    // Audio encoder filtering
                    string[] audioEncoders = { "aac", "libmp3lame", "libopus", "copy" };
                    // Only webm and rm/rmvb narrow the audio encoders. Every other video target
                    // offers aac, libmp3lame, libopus and copy.
                    if (format == "webm")
                    {
                        audioEncoders = new[] { "libopus", "libvorbis", "copy" };
                    }
                    else if (format == "rm" || format == "rmvb")
                    {
                        audioEncoders = new[] { "ac3", "aac", "copy" };
                    }

                    AddParamRow("视频编码:", "VideoEncoder", videoEncoders, existingParams, ref y);
                    AddParamRow("分辨率:", "Resolution", new[] { "", "3840x2160", "1920x1080", "1280x720", "854x480" }, existingParams, ref y);
                    AddParamRow("帧率:", "FrameRate", new[] { "", "60", "30", "25", "24" }, existingParams, ref y);
                    AddParamRow("CRF(质量):", "CRF", new[] { "", "18", "20", "23", "28" }, existingParams, ref y);
                    AddParamRow("编码预设:", "Preset", new[] { "", "ultrafast", "fast", "medium", "slow" }, existingParams, ref y);
                    AddParamRow("音频编码:", "AudioEncoder", audioEncoders, existingParams, ref y);
                    AddParamRow("音频码率:", "AudioBitRate", new[] { "128k", "192k", "256k", "320k" }, existingParams, ref y);
                    break;

                case FileCategory.Audio:
                    // A format not named below offers only copy. For ac3 and eac3, the encoder
                    // name is the format itself.
                    string[] audioFormatEncoders = { "copy" };
                    if (format == "mp3")
                    {
                        audioFormatEncoders = new[] { "libmp3lame", "copy" };
                    }
                    else if (format == "wav")
                    {
                        audioFormatEncoders = new[] { "pcm_s16le", "pcm_s16be", "pcm_s24le", "copy" };
                    }
                    else if (format == "flac")
                    {
                        audioFormatEncoders = new[] { "flac", "copy" };
                    }
                    else if (format == "aac" || format == "m4a")
                    {
                        audioFormatEncoders = new[] { "aac", "copy" };
                    }
                    else if (format == "ogg")
                    {
                        audioFormatEncoders = new[] { "libvorbis", "libopus", "copy" };
                    }
                    else if (format == "wma")
                    {
                        audioFormatEncoders = new[] { "wmav2", "copy" };
                    }
                    else if (format == "ac3" || format == "eac3")
                    {
                        audioFormatEncoders = new[] { format, "copy" };
                    }
                    else if (format == "dts")
                    {
                        audioFormatEncoders = new[] { "dca", "copy" };
                    }
                    else if (format == "opus")
                    {
                        audioFormatEncoders = new[] { "libopus", "copy" };
                    }
                    else if (format == "ape")
                    {
                        audioFormatEncoders = new[] { "ape", "copy" };
                    }
                    else if (format == "amr")
                    {
                        audioFormatEncoders = new[] { "amr_nb", "amr_wb", "copy" };
                    }
                    else if (format == "ra" || format == "rmj")
                    {
                        audioFormatEncoders = new[] { "real_144", "real_288", "copy" };
                    }

                    AddParamRow("音频编码:", "AudioEncoder", audioFormatEncoders, existingParams, ref y);
                    // Sample-rate rows are chosen so each format gets exactly one. wav gets
                    // encoder, 采样率 (44100/48000/96000), 比特率 and 声道数. amr gets its own bitrates,
                    // 采样率 8000/16000 and a single-channel choice.
                    if (format == "wav" || format == "flac" || format == "ape")
                    {
                        AddParamRow("采样率:", "SampleRate", new[] { "", "44100", "48000", "96000" }, existingParams, ref y);
                    }
                    if (format == "flac")
                    {
                        AddParamRow("压缩级别 (0-12):", "CompressionLevel", new[] { "", "5", "8", "12" }, existingParams, ref y);
                    }
                    else if (format == "amr")
                    {
                        AddParamRow("比特率:", "AudioBitRate", new[] { "", "12.2k", "10.2k", "7.95k", "7.40k", "6.70k", "5.90k", "5.15k", "4.75k" }, existingParams, ref y);
                        AddParamRow("采样率:", "SampleRate", new[] { "8000", "16000" }, existingParams, ref y);
                    }
                    else
                    {
                        AddParamRow("比特率:", "AudioBitRate", new[] { "", "128k", "192k", "256k", "320k" }, existingParams, ref y);
                        // wav and ape already have their 采样率 row above.
                        if (format != "wav" && format != "ape")
                        {
                            AddParamRow("采样率:", "SampleRate", new[] { "", "44100", "48000" }, existingParams, ref y);
                        }
                    }
                    if (format == "amr")
                    {
                        AddParamRow("声道数:", "Channels", new[] { "1" }, existingParams, ref y);
                    }
                    else
                    {
                        AddParamRow("声道数:", "Channels", new[] { "", "1", "2" }, existingParams, ref y);
                    }
                    break;

                case FileCategory.Image:
                    // The last argument locks these rows to DropDownList, so only the listed sizes
                    // and qualities can be picked.
                    AddParamRow("输出尺寸:", "ImageSize", new[] { "", "1920x1080", "1280x720", "800x600" }, existingParams, ref y, true);
                    AddParamRow("质量 (1最差-100最好):", "ImageQuality", new[] { "", "100", "90", "80", "60", "40" }, existingParams, ref y, true);
                    break;

                // Text targets get checkbox rows. pdf adds an engine choice, and html adds a
                // free-text CSS path.
                case FileCategory.Text:
                    if (format == "pdf")
                    {
                        AddParamRow("PDF引擎:", "PdfEngine", new[] { "", "xelatex", "pdflatex", "wkhtmltopdf", "weasyprint" }, existingParams, ref y);
                        AddCheckboxRow("包含目录:", "IncludeToc", existingParams, ref y);
                    }
                    else if (format == "html" || format == "epub")
                    {
                        AddCheckboxRow("包含目录:", "IncludeToc", existingParams, ref y);
                        AddCheckboxRow("独立文件:", "Standalone", existingParams, ref y);
                        if (format == "html")
                            AddParamRow("CSS路径:", "CssPath", new string[] { }, existingParams, ref y);
                    }
                    else
                    {
                        AddCheckboxRow("独立文件 (Standalone):", "Standalone", existingParams, ref y);
                        AddCheckboxRow("包含目录 (TOC):", "IncludeToc", existingParams, ref y);
                    }
                    break;
            }
        }

        /// <summary>
        /// A non-empty option array gives a combo box; an empty one, as for CssPath, gives a text
        /// box. Both carry the key in Tag, which CollectDynamicParams reads. A stored value is
        /// written to the control; otherwise the first option is selected. Every edit refreshes the
        /// preview.
        /// </summary>
        private void AddParamRow(string labelText, string paramKey, string[] options, Dictionary<string, string> existing, ref int y, bool isLocked = false)
        {
            var lbl = new Label
            {
                Text = labelText,
                Location = new Point(5, y + 3),
                Size = new Size(80, 20),
                TextAlign = ContentAlignment.MiddleRight
            };

            Control inputCtrl;
            if (options != null && options.Length > 0)
            {
                var cbo = new ComboBox
                {
                    Location = new Point(90, y),
                    Size = new Size(180, 22),
                    DropDownStyle = isLocked ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown,
                    Name = "param_" + paramKey,
                    Tag = paramKey
                };
                cbo.Items.AddRange(options);

                if (existing.TryGetValue(paramKey, out string val))
                {
                    cbo.Text = val;
                }
                else if (cbo.Items.Count > 0)
                {
                    cbo.SelectedIndex = 0;
                }

                cbo.TextChanged += (s, e) => UpdateTplPreview();
                inputCtrl = cbo;
            }
            else
            {
                var txt = new TextBox
                {
                    Location = new Point(90, y),
                    Size = new Size(300, 22),
                    Name = "param_" + paramKey,
                    Tag = paramKey
                };
                if (existing.TryGetValue(paramKey, out string val))
                {
                    txt.Text = val;
                }
                txt.TextChanged += (s, e) => UpdateTplPreview();
                inputCtrl = txt;
            }

            panelDynamicParams.Controls.Add(lbl);
            panelDynamicParams.Controls.Add(inputCtrl);
            y += 30;
        }

        /// <summary>
        /// Only the exact string "true" checks the box, matching what CollectDynamicParams writes.
        /// </summary>
        private void AddCheckboxRow(string labelText, string paramKey, Dictionary<string, string> existing, ref int y)
        {
            var chk = new CheckBox
            {
                Text = labelText,
                Location = new Point(90, y),
                Size = new Size(200, 22),
                Name = "param_" + paramKey,
                Tag = paramKey
            };
            if (existing.TryGetValue(paramKey, out string val))
            {
                chk.Checked = (val == "true");
            }
            chk.CheckedChanged += (s, e) => UpdateTplPreview();

            panelDynamicParams.Controls.Add(chk);
            y += 28;
        }

        /// <summary>
        /// Labels have no Tag and are skipped. Each input reports its current text or state under
        /// its key, so a typed value counts as much as a picked one. A checked 包含目录 gives
        /// IncludeToc = "true".
        /// </summary>
        private Dictionary<string, string> CollectDynamicParams()
        {
            var dict = new Dictionary<string, string>();
            foreach (Control ctrl in panelDynamicParams.Controls)
            {
                if (ctrl.Tag is string key && !string.IsNullOrEmpty(key))
                {
                    if (ctrl is ComboBox cbo)
                    {
                        dict[key] = cbo.Text;
                    }
                    else if (ctrl is TextBox txt)
                    {
                        dict[key] = txt.Text;
                    }
                    else if (ctrl is CheckBox chk)
                    {
                        dict[key] = chk.Checked ? "true" : "false";
                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// Builds a throwaway template from the editor fields for the preview. The category comes
        /// from the source format if that is known, otherwise from the target. 不限 becomes an empty
        /// source.
        /// </summary>
        private void UpdateTplPreview()
        {
            string src = cboTplSourceFormat.Text.Trim();
            if (src == "不限") src = "";

            var category = FileCategory.Unknown;
            if (!string.IsNullOrEmpty(src))
            {
                category = FormatDefinitions.GetCategory(src);
            }
            if (category == FileCategory.Unknown)
            {
                category = FormatDefinitions.GetCategory(cboTplFormat.Text.Trim());
            }

            var tpl = new ConversionTemplate
            {
                TargetFormat = cboTplFormat.Text.Trim(),
                SourceCategory = category,
                SourceFormat = src,
                Parameters = CollectDynamicParams()
            };
            txtTplPreview.Text = CommandLineBuilder.BuildPreview(tpl, _settings, false);
        }

        /// <summary>
        /// Updates the template being edited in place, saves the library, and refreshes both tabs.
        /// With no editing Id, or an Id no longer found, it adds a new template instead. Built-in
        /// templates are refused.
        /// </summary>
        private void BtnTplSave_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtTplName.Text))
            {
                MessageBox.Show("请输入模板名称。");
                return;
            }

            if (string.IsNullOrEmpty(_editingTemplateId))
            {
                BtnTplAddNew_Click(sender, e);
                return;
            }

            var existing = _templateManager.GetTemplateById(_editingTemplateId);
            if (existing == null)
            {
                BtnTplAddNew_Click(sender, e);
                return;
            }

            if (existing.IsBuiltIn)
            {
                MessageBox.Show("系统内置模板只读，请「添加为新模板」。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            existing.TemplateName = txtTplName.Text;
            existing.TargetFormat = cboTplFormat.Text.Trim();
            // The category comes from the target format. RawCommandLine takes the preview box as
            // is, including any hand edits.
            existing.SourceCategory = FormatDefinitions.GetCategory(existing.TargetFormat);
            existing.SourceFormat = (cboTplSourceFormat.SelectedItem as string == "不限") ? "" : (cboTplSourceFormat.SelectedItem as string);
            existing.Parameters = CollectDynamicParams();
            existing.RawCommandLine = txtTplPreview.Text;
            existing.ModifiedAt = DateTime.Now;

            _templateManager.UpdateTemplate(existing);
            _templateManager.SaveTemplates();
            RefreshTemplateListView();
            RefreshFormatTab();
            MessageBox.Show("保存成功。");
        }

        /// <summary>
        /// Adds the editor contents as a new template with a fresh GUID. It then becomes the
        /// editing template, so a later 保存模板 updates it instead of adding another.
        /// </summary>
        private void BtnTplAddNew_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtTplName.Text))
            {
                MessageBox.Show("请输入模板名称。");
                return;
            }

            var newTpl = new ConversionTemplate
            {
                Id = Guid.NewGuid().ToString(),
                TemplateName = txtTplName.Text,
                TargetFormat = cboTplFormat.Text.Trim(),
                SourceCategory = FormatDefinitions.GetCategory(cboTplFormat.Text.Trim()),
                SourceFormat = (cboTplSourceFormat.SelectedItem as string == "不限") ? "" : (cboTplSourceFormat.SelectedItem as string),
                Parameters = CollectDynamicParams(),
                RawCommandLine = txtTplPreview.Text,
                IsBuiltIn = false,
                ModifiedAt = DateTime.Now
            };

            _templateManager.AddTemplate(newTpl);
            _templateManager.SaveTemplates();
            RefreshTemplateListView();
            RefreshFormatTab();
            _editingTemplateId = newTpl.Id;
            MessageBox.Show("已添加至库中。");
        }

        /// <summary>
        /// Past 5000 lines, the box is cut to its last 3000 before appending. At 5001 lines, the
        /// first 2001 are dropped. Empty lines and a disposed box are ignored.
        /// </summary>
        private void AppendLog(string line)
        {
            if (string.IsNullOrEmpty(line) || txtLog.IsDisposed) return;
            if (txtLog.Lines.Length > 5000)
            {
                txtLog.Text = string.Join(Environment.NewLine, txtLog.Lines.Skip(txtLog.Lines.Length - 3000));
            }
            txtLog.AppendText(line + Environment.NewLine);
        }

        private void BtnClearLog_Click(object sender, EventArgs e) => txtLog.Clear();

        /// <summary>
        /// Refused while a batch runs. Clears the items and rows together, while _extensionRules
        /// and _globalTemplate stay as they are.
        /// </summary>
        private void MenuClearList_Click(object sender, EventArgs e)
        {
            if (_engine.IsConverting)
            {
                MessageBox.Show("正在转换，无法清空。");
                return;
            }
            _fileItems.Clear();
            dgvFiles.Rows.Clear();
            RefreshFormatTab();
        }

        private void MenuExit_Click(object sender, EventArgs e) => this.Close();

        /// <summary>
        /// OK replaces and saves the settings and refreshes the tool label. The engine is rebuilt
        /// at once, or after the running batch ends.
        /// </summary>
        private void MenuSettings_Click(object sender, EventArgs e)
        {
            using (SettingsForm settingsDialog = new SettingsForm(_settings))
            {
                if (settingsDialog.ShowDialog() == DialogResult.OK)
                {
                    _settings = settingsDialog.GetSettings();
                    _settings.Save();
                    UpdateToolStatusLabel();
                    // A new engine is built from the new settings, and the progress and log
                    // handlers are attached to that new instance. A running batch keeps its
                    // engine, so 停止 and 暂停 still reach it; the new one is built when it ends.
                    if (_engine.IsConverting)
                    {
                        _rebuildEngineAfterRun = true;
                    }
                    else
                    {
                        _engine.RebuildSemaphore();
                        InitializeConversionEngine();
                    }
                }
            }
        }

        /// <summary>
        /// The tool forms are modal and receive the current settings instance. Each is disposed
        /// when it closes.
        /// </summary>
        private void MenuExtendPdfTools_Click(object sender, EventArgs e)
        {
            using (var extForm = new ExtendedFeaturesForm(_settings))
            {
                extForm.ShowDialog(this);
            }
        }

        private void MenuTextTools_Click(object sender, EventArgs e)
        {
            using (var textForm = new TextToolsForm(_settings))
            {
                textForm.ShowDialog(this);
            }
        }

        private void MenuAudioTools_Click(object sender, EventArgs e)
        {
            using (var audioForm = new AudioToolsForm(_settings))
            {
                audioForm.ShowDialog(this);
            }
        }

        private void MenuImageTools_Click(object sender, EventArgs e)
        {
            using (var imageForm = new ImageToolsForm(_settings))
            {
                imageForm.ShowDialog(this);
            }
        }

        private void MenuVideoTools_Click(object sender, EventArgs e)
        {
            using (var videoForm = new VideoToolsForm(_settings))
            {
                videoForm.ShowDialog(this);
            }
        }

        private void MenuAbout_Click(object sender, EventArgs e)
        {
            MessageBox.Show("兔子快转 v1.6\n一个多格式转换与处理工具\n© 2026 由小林开发构建", "关于", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// While a batch runs, closing asks for confirmation; No cancels the close. Otherwise the
        /// engine is stopped and disposed, along with any token still held.
        /// </summary>
        private async void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_engine != null && _engine.IsConverting)
            {
                var result = MessageBox.Show("正在转换，确认强行终止退出？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result == DialogResult.No)
                {
                    e.Cancel = true;
                    return;
                }
                await _engine.StopAllAsync(_cts);
            }
            _engine?.Dispose();
            _cts?.Dispose();
        }

        /// <summary>
        /// BeginInvoke posts the action and returns without waiting, so updates run in order on the
        /// UI thread. Nothing runs once the form is disposed.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            if (this.IsDisposed) return;
            if (this.InvokeRequired) this.BeginInvoke(action);
            else action();
        }

        /// <summary>
        /// Looks in the sounds folder beside the executable. A missing file is silently skipped,
        /// and any playback error is swallowed, so sound never interrupts conversion.
        /// </summary>
        private void PlaySoundFile(string fileName)
        {
            try
            {
                string path = Path.Combine(Application.StartupPath, "sounds", fileName);
                if (File.Exists(path))
                {
                    using (var player = new System.Media.SoundPlayer(path))
                        player.Play();
                }
            }
            catch { }
        }

        /// <summary>
        /// Restores the window hidden during a batch and hides the tray icon again, as
        /// HandlePostConversion does when a batch completes.
        /// </summary>
        private void TrayMenuShow_Click(object sender, EventArgs e)
        {
            this.Show();
            this.WindowState = FormWindowState.Normal;
            trayIcon.Visible = false;
        }
    }
}
