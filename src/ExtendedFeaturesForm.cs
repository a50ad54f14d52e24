/*
 * Gives the user two tools on separate tabs: one joins an ordered list of images into a single
 * multi-page PDF with Magick.NET, and the other converts a chosen PDF into a text or document
 * format through ConversionEngine. Both long jobs run under Task.Run while their buttons are
 * disabled, and the UI state is restored in finally blocks. The extraction run copies the form's
 * choices into a clone of the settings. It reports progress back to the UI thread through
 * BeginInvoke, and it shares _ctsExtract with the cancel button. Choosing a PDF also reads its
 * size and, when tools\pdfinfo.exe is present, its page count.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using ImageMagick;
using MultiFormatConverter.Models;
using MultiFormatConverter.Services;

namespace MultiFormatConverter
{
    /// <summary>
    /// PDF 扩展工具主界面 (使用 Designer 模式构建控件，适配 .NET Framework 4.x)
    /// </summary>
    public class ExtendedFeaturesForm : Form
    {
        /// <summary>
        /// Holds the cancellation source for the running extraction only. BtnStartExtract_Click
        /// creates it, BtnCancelExtract_Click cancels it, and the finally block disposes it and
        /// sets it to null, so null means no extraction is running.
        /// </summary>
        private CancellationTokenSource _ctsExtract;
        /// <summary>
        /// Holds the settings that seed the controls in the constructor; each extraction works on a
        /// clone, so the values chosen on this form are never written back here.
        /// </summary>
        private readonly AppSettings _settings;

        private System.ComponentModel.IContainer components;

        // 控件
        private TabControl tabControl;
        private TabPage tabMakePdf;
        private ListBox lstImages;
        private Button btnAddImage;
        private Button btnRemoveImage;
        private Button btnClearImages;
        private Button btnMoveUp;
        private Button btnMoveDown;
        private Label lblOutputPdf;
        private TextBox txtOutputPdfPath;
        private Button btnBrowseOutputPdf;
        private Button btnGeneratePdf;

        private TabPage tabExtractPdf;

        private Label lblInputPdf;
        private TextBox txtInputPdfPath;
        private Button btnBrowseInputPdf;
        private Label lblExtractOutput;
        private TextBox txtExtractOutputPath;
        private Button btnBrowseExtractOutput;
        private Label lblTargetFormat;
        private ComboBox cboTargetFormat;
        private CheckBox chkExtractKeepLayout;
        private CheckBox chkExtractOcr;
        private Label lblOcrEngine;
        private ComboBox cboOcrEngine;
        private Label lblProgress;
        private ProgressBar progressBarExtract;
        private Label lblExtractOcrLang;
        private TextBox txtExtractOcrLang;
        private CheckBox chkExportImages;
        private ComboBox cboImageFormat;
        private CheckBox chkExportPageText;
        private Button btnStartExtract;
        private GroupBox grpFile;
        private GroupBox grpInfo;
        private GroupBox grpOcr;
        private GroupBox grpExport;
        private Label lblPdfInfo;
        private Button btnCancelExtract;

        /// <summary>
        /// InitializeComponent must run first because it creates every control that the following
        /// lines fill and configure.
        /// </summary>
        public ExtendedFeaturesForm(AppSettings settings)
        {
            InitializeComponent();

            // 绑定取消按钮事件 (避免 InitializeComponent 被 Designer 刷新时丢失)
            if (btnCancelExtract != null)
                btnCancelExtract.Click += BtnCancelExtract_Click;

            // A null argument falls back to default settings, so every later read of _settings can
            // skip a null check.
            _settings = settings ?? new AppSettings();

            // 初始化扩展下拉框数据
            cboTargetFormat.Items.AddRange(new object[] { "txt", "docx", "epub", "html", "md" });
            cboTargetFormat.SelectedIndex = 0;

            cboImageFormat.Items.AddRange(new object[] { "jpg", "png" });
            // Any stored value other than "png" selects index 0 ("jpg"), so this index must stay
            // in step with the item order added just above.
            cboImageFormat.SelectedIndex = _settings.PdfExportImageFormat == "png" ? 1 : 0;

            // 初始化 OCR 引擎下拉框
            cboOcrEngine.Items.AddRange(new object[] { "Tesseract OCR", "Windows 10 内置 OCR" });
            // Item order matters: BtnStartExtract_Click maps index 1 to "Windows10" and every
            // other index to "Tesseract".
            cboOcrEngine.SelectedIndex = 0;

            // 初始化 OCR 设置
            chkExtractOcr.Checked = _settings.PdfOcrEnabled;
            chkExtractKeepLayout.Checked = _settings.PdfKeepLayout;
            txtExtractOcrLang.Text = _settings.PdfOcrLanguage;
            chkExportImages.Checked = _settings.PdfExportImages;
            chkExportPageText.Checked = _settings.PdfExportPageText;

            // Setting Checked above raises CheckedChanged only when the value actually changes, so
            // this explicit call makes sure the enabled states match even when the loaded values
            // equal the defaults.
            UpdateOcrControlsState();
        }

        #region 多页 PDF 制作逻辑

        /// <summary>
        /// Appends the picked files in dialog order and skips any path string already in the list,
        /// so re-adding the same file does not produce a duplicate page.
        /// </summary>
        private void BtnAddImage_Click(object sender, EventArgs e)
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Multiselect = true;
                ofd.Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.tiff;*.gif;*.webp|所有文件|*.*";
                ofd.Title = "添加图片到 PDF 列表";

                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    foreach (var file in ofd.FileNames)
                    {
                        if (!lstImages.Items.Contains(file))
                        {
                            lstImages.Items.Add(file);
                        }
                    }

                    // 自动设置默认输出路径
                    if (string.IsNullOrEmpty(txtOutputPdfPath.Text) && lstImages.Items.Count > 0)
                    {
                        var firstFileDir = Path.GetDirectoryName(lstImages.Items[0].ToString());
                        txtOutputPdfPath.Text = Path.Combine(firstFileDir, "合并输出.pdf");
                    }
                }
            }
        }

        /// <summary>
        /// The list allows one selection only, so SelectedIndex is the whole selection; -1 (nothing
        /// selected) leaves the list unchanged.
        /// </summary>
        private void BtnRemoveImage_Click(object sender, EventArgs e)
        {
            if (lstImages.SelectedIndex >= 0)
            {
                lstImages.Items.RemoveAt(lstImages.SelectedIndex);
            }
        }

        private void BtnClearImages_Click(object sender, EventArgs e)
        {
            lstImages.Items.Clear();
        }

        /// <summary>
        /// Moves the selected path one place earlier, which changes its page position in the
        /// generated PDF; index 0 and -1 are ignored.
        /// </summary>
        private void BtnMoveUp_Click(object sender, EventArgs e)
        {
            int index = lstImages.SelectedIndex;
            if (index > 0)
            {
                object item = lstImages.SelectedItem;
                lstImages.Items.RemoveAt(index);
                lstImages.Items.Insert(index - 1, item);
                // Reselecting the moved item lets repeated clicks keep moving the same entry; for
                // example, index 2 is removed, reinserted at 1 and left selected at 1.
                lstImages.SelectedIndex = index - 1;
            }
        }

        private void BtnMoveDown_Click(object sender, EventArgs e)
        {
            int index = lstImages.SelectedIndex;
            // The upper bound stops the last item from moving. After RemoveAt the list is one
            // shorter, so Insert at index + 1 is at most the new Count; for example, with 3 items
            // and index 1, the item ends up at index 2, the end.
            if (index >= 0 && index < lstImages.Items.Count - 1)
            {
                object item = lstImages.SelectedItem;
                lstImages.Items.RemoveAt(index);
                lstImages.Items.Insert(index + 1, item);
                lstImages.SelectedIndex = index + 1;
            }
        }

        private void BtnBrowseOutputPdf_Click(object sender, EventArgs e)
        {
            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = "PDF 文件|*.pdf";
                sfd.Title = "保存 PDF 文件";

                if (!string.IsNullOrEmpty(txtOutputPdfPath.Text))
                {
                    sfd.FileName = Path.GetFileName(txtOutputPdfPath.Text);
                    // Path text that GetDirectoryName rejects is ignored here, and the dialog
                    // opens in its default folder while keeping the suggested file name.
                    try { sfd.InitialDirectory = Path.GetDirectoryName(txtOutputPdfPath.Text); } catch { }
                }

                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    txtOutputPdfPath.Text = sfd.FileName;
                }
            }
        }

        /// <summary>
        /// Validates the list and output path, then builds the PDF in the background; every outcome
        /// is reported by a message box, and the finally block always re-enables the tab.
        /// </summary>
        private async void BtnGeneratePdf_Click(object sender, EventArgs e)
        {
            if (lstImages.Items.Count == 0)
            {
                MessageBox.Show("请先添加图片文件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string outputPath = txtOutputPdfPath.Text.Trim();
            if (string.IsNullOrEmpty(outputPath))
            {
                MessageBox.Show("请指定输出 PDF 文件的保存位置。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SetMakePdfUiEnabled(false);
            btnGeneratePdf.Text = "制作中...";

            try
            {
                // The paths are copied to an array on the UI thread, so the background task never
                // reads the ListBox itself.
                var files = lstImages.Items.Cast<string>().ToArray();

                await Task.Run(() =>
                {
                    using (var collection = new MagickImageCollection())
                    {
                        foreach (var file in files)
                        {
                            // Paths that no longer exist are skipped silently. Only when none of
                            // them exist is the FileNotFoundException below thrown, and the catch
                            // block turns it into the error message.
                            if (File.Exists(file))
                            {
                                collection.Add(new MagickImage(file));
                            }
                        }

                        if (collection.Count > 0)
                        {
                            // Pages are written in list order, so the order shown in the list is
                            // the page order of the output file.
                            collection.Write(outputPath);
                        }
                        else
                        {
                            throw new FileNotFoundException("列表中的图片文件均不存在！");
                        }
                    }
                });

                MessageBox.Show("多页 PDF 制作成功！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("制作 PDF 失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after success or failure alike, so the tab never stays locked or keeps the
                // busy caption.
                SetMakePdfUiEnabled(true);
                btnGeneratePdf.Text = "开始制作多页 PDF";
            }
        }

        /// <summary>
        /// Locks or unlocks every input on the make-PDF tab together, so the list and output path
        /// cannot change while a PDF is being written.
        /// </summary>
        private void SetMakePdfUiEnabled(bool enabled)
        {
            btnAddImage.Enabled = enabled;
            btnRemoveImage.Enabled = enabled;
            btnClearImages.Enabled = enabled;
            btnMoveUp.Enabled = enabled;
            btnMoveDown.Enabled = enabled;
            txtOutputPdfPath.Enabled = enabled;
            btnBrowseOutputPdf.Enabled = enabled;
            btnGeneratePdf.Enabled = enabled;
            lstImages.Enabled = enabled;
        }

        #endregion

        #region PDF 提取与解析逻辑

        /// <summary>
        /// Picking a file always resets the output folder to the PDF's own folder and then loads
        /// the size and page count into lblPdfInfo.
        /// </summary>
        private async void BtnBrowseInputPdf_Click(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = "PDF 文件|*.pdf";
                dlg.Title = "选择要提取的 PDF 文件";

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    txtInputPdfPath.Text = dlg.FileName;
                    txtExtractOutputPath.Text = Path.GetDirectoryName(dlg.FileName);

                    // 提取并展示 PDF 信息 (如果 UI 中存在该标签)
                    if (lblPdfInfo != null)
                    {
                        lblPdfInfo.Text = "正在解析 PDF 信息...";
                        await LoadPdfInfoAsync(dlg.FileName);
                    }
                }
            }
        }

        /// <summary>
        /// The size comes from FileInfo: for example, 3,145,728 bytes / 1024 / 1024 gives "3.00
        /// MB". The page count comes from the "Pages:" line printed by tools\pdfinfo.exe, and any
        /// exception is shown in red instead of being rethrown.
        /// </summary>
        private async Task LoadPdfInfoAsync(string filePath)
        {
            try
            {
                var fileInfo = new FileInfo(filePath);
                double sizeMb = fileInfo.Length / 1024.0 / 1024.0;

                int totalPages = 0;
                string pdfInfoExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "pdfinfo.exe");
                // Without the tool, totalPages stays 0 and the label shows the page count as
                // unknown instead of failing.
                if (File.Exists(pdfInfoExe))
                {
                    using (var wrapper = new ProcessWrapper())
                    {
                        wrapper.OnStdoutLine += (line) =>
                        {
                            if (line != null && line.StartsWith("Pages:"))
                            {
                                int p;
                                // Substring(6) drops the "Pages:" prefix: "Pages:      12" becomes
                                // "      12", Trim gives "12", and totalPages becomes 12; a line
                                // that does not parse leaves the earlier value.
                                if (int.TryParse(line.Substring(6).Trim(), out p)) totalPages = p;
                            }
                        };
                        // The path is quoted so a path containing spaces reaches the tool as one
                        // argument. CancellationToken.None means this read cannot be cancelled.
                        await wrapper.StartAsync(pdfInfoExe, "\"" + filePath + "\"", CancellationToken.None, null);
                    }
                }

                // The form may have been closed during the await, so the label is only updated
                // while the form is not disposed.
                if (lblPdfInfo != null && !IsDisposed)
                {
                    string infoText = string.Format("文件大小: {0:F2} MB", sizeMb);
                    if (totalPages > 0) infoText += string.Format("  |  总页数: {0} 页", totalPages);
                    else infoText += "  |  总页数: 未知";

                    lblPdfInfo.Text = infoText;
                    lblPdfInfo.ForeColor = Color.DarkGreen;
                }
            }
            catch (Exception ex)
            {
                if (lblPdfInfo != null && !IsDisposed)
                {
                    lblPdfInfo.Text = "解析信息失败: " + ex.Message;
                    lblPdfInfo.ForeColor = Color.Red;
                }
            }
        }

        /// <summary>
        /// Only requests cancellation and marks it as pending; BtnStartExtract_Click reports the
        /// final outcome and resets the buttons in its finally block.
        /// </summary>
        private void BtnCancelExtract_Click(object sender, EventArgs e)
        {
            if (_ctsExtract != null && !_ctsExtract.IsCancellationRequested)
            {
                _ctsExtract.Cancel();
                btnCancelExtract.Enabled = false;
                lblProgress.Text = "正在取消提取...";
            }
        }

        private void BtnBrowseExtractOutput_Click(object sender, EventArgs e)
        {
            using (var fbd = new FolderBrowserDialog())
            {
                fbd.Description = "选择保存转换文档的文件夹";
                // The current folder is preselected only when it still exists on disk.
                if (!string.IsNullOrEmpty(txtExtractOutputPath.Text) && Directory.Exists(txtExtractOutputPath.Text))
                {
                    fbd.SelectedPath = txtExtractOutputPath.Text;
                }
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    txtExtractOutputPath.Text = fbd.SelectedPath;
                }
            }
        }

        private void ChkExtractOcr_CheckedChanged(object sender, EventArgs e)
        {
            UpdateOcrControlsState();
        }

        /// <summary>
        /// The OCR language, engine and per-page text option follow the OCR checkbox, while the
        /// image format follows only the export-images checkbox, whatever the OCR state.
        /// </summary>
        private void UpdateOcrControlsState()
        {
            bool ocrEnabled = chkExtractOcr.Checked;
            txtExtractOcrLang.Enabled = ocrEnabled;
            cboOcrEngine.Enabled = ocrEnabled;
            chkExportPageText.Enabled = ocrEnabled;
            cboImageFormat.Enabled = chkExportImages.Checked;
        }

        private void ChkExportImages_CheckedChanged(object sender, EventArgs e)
        {
            cboImageFormat.Enabled = chkExportImages.Checked;
        }

        /// <summary>
        /// Checks that the input file and output folder exist, runs
        /// ConversionEngine.ConvertPdfToDocAsync in the background and reports success,
        /// cancellation or failure, always restoring the buttons afterwards.
        /// </summary>
        private async void BtnStartExtract_Click(object sender, EventArgs e)
        {
            string inputPdf = txtInputPdfPath.Text.Trim();
            string outputDir = txtExtractOutputPath.Text.Trim();
            // Falls back to "txt" when nothing is selected.
            string format = cboTargetFormat.SelectedItem as string ?? "txt";

            if (string.IsNullOrEmpty(inputPdf) || !File.Exists(inputPdf))
            {
                MessageBox.Show("请指定有效的输入 PDF 文件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrEmpty(outputDir) || !Directory.Exists(outputDir))
            {
                MessageBox.Show("请指定有效的保存文件夹目录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 将表单设定同步到 AppSettings 副本，确保换代后的引擎在静默模式下也能拿到设定
            var tempSettings = _settings.Clone();
            tempSettings.PdfOcrEnabled = chkExtractOcr.Checked;
            tempSettings.PdfKeepLayout = chkExtractKeepLayout.Checked;
            tempSettings.PdfOcrLanguage = txtExtractOcrLang.Text.Trim();
            tempSettings.PdfExportImages = chkExportImages.Checked;
            tempSettings.PdfExportImageFormat = cboImageFormat.SelectedItem as string ?? "jpg";
            tempSettings.PdfExportPageText = chkExportPageText.Checked;
            // Index 1 is the Windows OCR item added in the constructor; every other index maps to
            // Tesseract.
            tempSettings.PdfOcrEngine = cboOcrEngine.SelectedIndex == 1 ? "Windows10" : "Tesseract";

            // 界面设为只读状态
            btnStartExtract.Enabled = false;
            btnStartExtract.Text = "提取中...";
            if (btnCancelExtract != null) btnCancelExtract.Enabled = true;
            lblProgress.Text = "准备启动引擎...";
            progressBarExtract.Value = 0;

            // A fresh source for each run, which the cancel button reaches through the field.
            _ctsExtract = new CancellationTokenSource();

            try
            {
                // 拼接输出文件名
                string outputFilename = Path.GetFileNameWithoutExtension(inputPdf) + "." + format;
                // The output uses the input's base name with the chosen format: "report.pdf" with
                // "docx" gives outputDir\report.docx.
                string fullOutputPath = Path.Combine(outputDir, outputFilename);

                bool success = false;
                string errorMsg = "";

                // 在后台线程运行 PDF 解析，确保 UI 流畅
                await Task.Run(async () =>
                {
                    using (var engine = new ConversionEngine(tempSettings))
                    {
                        engine.OnFileProgressChanged += (file, progress) =>
                        {
                            // Engine events may arrive off the UI thread, so updates are posted
                            // with BeginInvoke, and only while the form's window still exists.
                            if (IsHandleCreated && !IsDisposed)
                            {
                                BeginInvoke(new Action(() =>
                                {
                                    // Clamped because ProgressBar rejects values outside its 0–100
                                    // range: 120 becomes 100 and -5 becomes 0.
                                    progressBarExtract.Value = Math.Max(0, Math.Min(100, progress));
                                }));
                            }
                        };

                        engine.OnStatusTextChanged += (text) =>
                        {
                            if (IsHandleCreated && !IsDisposed)
                            {
                                BeginInvoke(new Action(() =>
                                {
                                    lblProgress.Text = text;
                                }));
                            }
                        };

                        var fileItem = new FileItem
                        {
                            FileName = Path.GetFileName(inputPdf),
                            SourcePath = inputPdf,
                            Extension = "pdf",
                            Category = FileCategory.Text
                        };

                        var template = new ConversionTemplate
                        {
                            TargetFormat = format
                        };

                        success = await engine.ConvertPdfToDocAsync(fileItem, template, fullOutputPath, _ctsExtract.Token);
                        // On failure the engine's reason is read from fileItem.ErrorMessage and
                        // shown in the error dialog below.
                        if (!success) errorMsg = fileItem.ErrorMessage;
                    }
                });

                // After the await, execution is back on the UI thread, so the controls are updated
                // directly.
                if (success)
                {
                    progressBarExtract.Value = 100;
                    lblProgress.Text = "转换完成！";
                    MessageBox.Show("PDF 提取与转换成功！\n保存路径: " + fullOutputPath, "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    // A false result after a cancel request is reported as a cancellation, not a
                    // failure, which matches the OperationCanceledException path below.
                    if (_ctsExtract.IsCancellationRequested)
                    {
                        lblProgress.Text = "已取消转换";
                        MessageBox.Show("转换已被用户取消。", "已取消", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        lblProgress.Text = "转换失败";
                        MessageBox.Show("提取失败: " + errorMsg, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                lblProgress.Text = "已取消转换";
                MessageBox.Show("转换已被用户取消。", "已取消", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                lblProgress.Text = "发生异常";
                MessageBox.Show("处理 PDF 时出错: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnStartExtract.Enabled = true;
                btnStartExtract.Text = "开始提取并转换";
                if (btnCancelExtract != null)
                    btnCancelExtract.Enabled = false;
                // Disposing and clearing the field tells BtnCancelExtract_Click that no extraction
                // is running anymore.
                _ctsExtract?.Dispose();
                _ctsExtract = null;
            }
        }
        #endregion

        #region 窗体 Boilerplate 代码

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The container is disposed only when it has been assigned; the controls themselves
            // are disposed through base.Dispose.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer 生成的控件布局方法
        /// </summary>
        private void InitializeComponent()
        {
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabMakePdf = new System.Windows.Forms.TabPage();
            this.lstImages = new System.Windows.Forms.ListBox();
            this.btnAddImage = new System.Windows.Forms.Button();
            this.btnRemoveImage = new System.Windows.Forms.Button();
            this.btnClearImages = new System.Windows.Forms.Button();
            this.btnMoveUp = new System.Windows.Forms.Button();
            this.btnMoveDown = new System.Windows.Forms.Button();
            this.lblOutputPdf = new System.Windows.Forms.Label();
            this.txtOutputPdfPath = new System.Windows.Forms.TextBox();
            this.btnBrowseOutputPdf = new System.Windows.Forms.Button();
            this.btnGeneratePdf = new System.Windows.Forms.Button();
            this.tabExtractPdf = new System.Windows.Forms.TabPage();
            this.lblInputPdf = new System.Windows.Forms.Label();
            this.txtInputPdfPath = new System.Windows.Forms.TextBox();
            this.btnBrowseInputPdf = new System.Windows.Forms.Button();
            this.lblExtractOutput = new System.Windows.Forms.Label();
            this.txtExtractOutputPath = new System.Windows.Forms.TextBox();
            this.btnBrowseExtractOutput = new System.Windows.Forms.Button();
            this.lblTargetFormat = new System.Windows.Forms.Label();
            this.cboTargetFormat = new System.Windows.Forms.ComboBox();
            this.chkExtractKeepLayout = new System.Windows.Forms.CheckBox();
            this.chkExtractOcr = new System.Windows.Forms.CheckBox();
            this.lblOcrEngine = new System.Windows.Forms.Label();
            this.cboOcrEngine = new System.Windows.Forms.ComboBox();
            this.lblExtractOcrLang = new System.Windows.Forms.Label();
            this.txtExtractOcrLang = new System.Windows.Forms.TextBox();
            this.chkExportImages = new System.Windows.Forms.CheckBox();
            this.cboImageFormat = new System.Windows.Forms.ComboBox();
            this.chkExportPageText = new System.Windows.Forms.CheckBox();
            this.lblProgress = new System.Windows.Forms.Label();
            this.progressBarExtract = new System.Windows.Forms.ProgressBar();
            this.btnStartExtract = new System.Windows.Forms.Button();
            this.tabControl.SuspendLayout();
            this.tabMakePdf.SuspendLayout();
            this.tabExtractPdf.SuspendLayout();
            this.SuspendLayout();
            this.tabControl.Controls.Add(this.tabMakePdf);
            this.tabControl.Controls.Add(this.tabExtractPdf);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Location = new System.Drawing.Point(0, 0);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(584, 550);
            this.tabControl.TabIndex = 0;
            this.tabMakePdf.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.lstImages,
            this.btnAddImage,
            this.btnRemoveImage,
            this.btnClearImages,
            this.btnMoveUp,
            this.btnMoveDown,
            this.lblOutputPdf,
            this.txtOutputPdfPath,
            this.btnBrowseOutputPdf,
            this.btnGeneratePdf});
            this.tabMakePdf.Padding = new System.Windows.Forms.Padding(12);
            this.tabMakePdf.Text = "多页 PDF 制作";
            this.lstImages.Location = new System.Drawing.Point(16, 16);
            this.lstImages.Size = new System.Drawing.Size(420, 300);
            this.lstImages.Name = "lstImages";
            this.lstImages.SelectionMode = System.Windows.Forms.SelectionMode.One;
            this.lstImages.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.btnAddImage.Location = new System.Drawing.Point(450, 16);
            this.btnAddImage.Size = new System.Drawing.Size(110, 30);
            this.btnAddImage.Text = "添加图片...";
            this.btnAddImage.Click += new System.EventHandler(this.BtnAddImage_Click);
            this.btnAddImage.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnRemoveImage.Location = new System.Drawing.Point(450, 56);
            this.btnRemoveImage.Size = new System.Drawing.Size(110, 30);
            this.btnRemoveImage.Text = "移除选中";
            this.btnRemoveImage.Click += new System.EventHandler(this.BtnRemoveImage_Click);
            this.btnRemoveImage.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnClearImages.Location = new System.Drawing.Point(450, 96);
            this.btnClearImages.Size = new System.Drawing.Size(110, 30);
            this.btnClearImages.Text = "清空列表";
            this.btnClearImages.Click += new System.EventHandler(this.BtnClearImages_Click);
            this.btnClearImages.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnMoveUp.Location = new System.Drawing.Point(450, 150);
            this.btnMoveUp.Size = new System.Drawing.Size(110, 30);
            this.btnMoveUp.Text = "上移";
            this.btnMoveUp.Click += new System.EventHandler(this.BtnMoveUp_Click);
            this.btnMoveUp.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnMoveDown.Location = new System.Drawing.Point(450, 190);
            this.btnMoveDown.Size = new System.Drawing.Size(110, 30);
            this.btnMoveDown.Text = "下移";
            this.btnMoveDown.Click += new System.EventHandler(this.BtnMoveDown_Click);
            this.btnMoveDown.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.lblOutputPdf.Text = "输出 PDF 路径:";
            this.lblOutputPdf.Location = new System.Drawing.Point(16, 340);
            this.lblOutputPdf.Size = new System.Drawing.Size(100, 20);
            this.lblOutputPdf.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblOutputPdf.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.txtOutputPdfPath.Location = new System.Drawing.Point(120, 338);
            this.txtOutputPdfPath.Size = new System.Drawing.Size(316, 22);
            this.txtOutputPdfPath.Name = "txtOutputPdfPath";
            this.txtOutputPdfPath.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.btnBrowseOutputPdf.Location = new System.Drawing.Point(450, 335);
            this.btnBrowseOutputPdf.Size = new System.Drawing.Size(110, 28);
            this.btnBrowseOutputPdf.Text = "选择保存位置...";
            this.btnBrowseOutputPdf.Click += new System.EventHandler(this.BtnBrowseOutputPdf_Click);
            this.btnBrowseOutputPdf.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.btnGeneratePdf.Location = new System.Drawing.Point(120, 380);
            this.btnGeneratePdf.Size = new System.Drawing.Size(150, 36);
            this.btnGeneratePdf.Text = "开始制作多页 PDF";
            this.btnGeneratePdf.Font = new System.Drawing.Font("Microsoft YaHei UI", 10F, System.Drawing.FontStyle.Bold);
            this.btnGeneratePdf.Click += new System.EventHandler(this.BtnGeneratePdf_Click);
            this.btnGeneratePdf.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            // 构建 GroupBox 分组框架
            this.grpFile = new System.Windows.Forms.GroupBox();
            this.grpFile.Text = "1. 文件选择";
            this.grpFile.Location = new System.Drawing.Point(12, 12);
            this.grpFile.Size = new System.Drawing.Size(536, 100);
            this.grpFile.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.lblInputPdf, this.txtInputPdfPath, this.btnBrowseInputPdf,
            this.lblExtractOutput, this.txtExtractOutputPath, this.btnBrowseExtractOutput});
            this.lblInputPdf.Location = new System.Drawing.Point(16, 25);
            this.lblInputPdf.Text = "源 PDF 文件:";
            this.lblInputPdf.Size = new System.Drawing.Size(100, 20);
            this.lblInputPdf.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.txtInputPdfPath.Location = new System.Drawing.Point(120, 23);
            this.txtInputPdfPath.Size = new System.Drawing.Size(280, 22);
            this.btnBrowseInputPdf.Location = new System.Drawing.Point(410, 20);
            this.lblExtractOutput.Location = new System.Drawing.Point(16, 65);
            this.lblExtractOutput.Text = "输出目录:";
            this.lblExtractOutput.Size = new System.Drawing.Size(100, 20);
            this.lblExtractOutput.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.txtExtractOutputPath.Location = new System.Drawing.Point(120, 63);
            this.txtExtractOutputPath.Size = new System.Drawing.Size(280, 22);
            this.btnBrowseExtractOutput.Location = new System.Drawing.Point(410, 60);
            this.grpInfo = new System.Windows.Forms.GroupBox();
            this.grpInfo.Text = "2. 文档信息";
            this.grpInfo.Location = new System.Drawing.Point(12, 120);
            this.grpInfo.Size = new System.Drawing.Size(536, 60);
            this.lblPdfInfo = new System.Windows.Forms.Label();
            this.lblPdfInfo.Location = new System.Drawing.Point(16, 25);
            this.lblPdfInfo.Size = new System.Drawing.Size(500, 20);
            this.lblPdfInfo.Text = "请先选择 PDF 文件";
            this.lblPdfInfo.ForeColor = Color.DimGray;
            this.grpInfo.Controls.Add(this.lblPdfInfo);
            this.grpOcr = new System.Windows.Forms.GroupBox();
            this.grpOcr.Text = "3. 提取与 OCR 配置";
            this.grpOcr.Location = new System.Drawing.Point(12, 190);
            this.grpOcr.Size = new System.Drawing.Size(536, 120);
            this.grpOcr.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.lblTargetFormat, this.cboTargetFormat, this.chkExtractKeepLayout,
            this.chkExtractOcr, this.lblOcrEngine, this.cboOcrEngine,
            this.lblExtractOcrLang, this.txtExtractOcrLang});
            this.lblTargetFormat.Location = new System.Drawing.Point(16, 25);
            this.lblTargetFormat.Text = "目标格式:";
            this.lblTargetFormat.Size = new System.Drawing.Size(100, 20);
            this.lblTargetFormat.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.cboTargetFormat.Location = new System.Drawing.Point(120, 23);
            this.chkExtractKeepLayout.Location = new System.Drawing.Point(280, 25);
            this.chkExtractOcr.Location = new System.Drawing.Point(16, 55);
            this.lblOcrEngine.Location = new System.Drawing.Point(30, 85);
            this.lblOcrEngine.Text = "OCR 引擎:";
            this.lblOcrEngine.Size = new System.Drawing.Size(86, 20);
            this.lblOcrEngine.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.cboOcrEngine.Location = new System.Drawing.Point(120, 83);
            this.lblExtractOcrLang.Location = new System.Drawing.Point(280, 85);
            this.lblExtractOcrLang.Text = "识别语言:";
            this.lblExtractOcrLang.Size = new System.Drawing.Size(96, 20);
            this.lblExtractOcrLang.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.txtExtractOcrLang.Location = new System.Drawing.Point(380, 83);
            this.txtExtractOcrLang.Size = new System.Drawing.Size(80, 22);
            this.grpExport = new System.Windows.Forms.GroupBox();
            this.grpExport.Text = "4. 辅助导出设置";
            this.grpExport.Location = new System.Drawing.Point(12, 320);
            this.grpExport.Size = new System.Drawing.Size(536, 60);
            this.grpExport.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.chkExportImages, this.cboImageFormat, this.chkExportPageText});
            this.chkExportImages.Location = new System.Drawing.Point(16, 25);
            this.cboImageFormat.Location = new System.Drawing.Point(140, 23);
            this.chkExportPageText.Location = new System.Drawing.Point(240, 25);
            this.lblProgress.Location = new System.Drawing.Point(12, 395);
            this.lblProgress.Size = new System.Drawing.Size(536, 20);
            this.progressBarExtract.Location = new System.Drawing.Point(12, 420);
            this.progressBarExtract.Size = new System.Drawing.Size(536, 15);
            this.btnStartExtract.Location = new System.Drawing.Point(100, 445);
            this.btnStartExtract.Size = new System.Drawing.Size(150, 36);
            this.btnCancelExtract = new System.Windows.Forms.Button();
            this.btnCancelExtract.Text = "取消转换";
            this.btnCancelExtract.Location = new System.Drawing.Point(280, 445);
            this.btnCancelExtract.Size = new System.Drawing.Size(150, 36);
            this.btnCancelExtract.ForeColor = Color.Red;
            this.btnCancelExtract.Font = new System.Drawing.Font("Microsoft YaHei UI", 10F, System.Drawing.FontStyle.Regular);
            this.btnCancelExtract.Enabled = false;
            this.btnBrowseInputPdf.Size = new System.Drawing.Size(110, 28);
            this.btnBrowseInputPdf.Text = "选择 PDF 文件...";
            this.btnBrowseInputPdf.Click += new System.EventHandler(this.BtnBrowseInputPdf_Click);
            this.btnBrowseExtractOutput.Size = new System.Drawing.Size(110, 28);
            this.btnBrowseExtractOutput.Text = "选择目录...";
            this.btnBrowseExtractOutput.Click += new System.EventHandler(this.BtnBrowseExtractOutput_Click);
            this.cboTargetFormat.Size = new System.Drawing.Size(150, 22);
            this.cboTargetFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.chkExtractKeepLayout.Size = new System.Drawing.Size(350, 20);
            this.chkExtractKeepLayout.Text = "物理排版布局 (适合表格/多栏，关闭OCR时有效)";
            this.chkExtractOcr.Size = new System.Drawing.Size(380, 20);
            this.chkExtractOcr.Text = "启用扫描版 OCR 识别 (针对图片 PDF 或需要高精度识别)";
            this.chkExtractOcr.CheckedChanged += new System.EventHandler(this.ChkExtractOcr_CheckedChanged);
            this.cboOcrEngine.Size = new System.Drawing.Size(150, 22);
            this.cboOcrEngine.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.chkExportImages.Size = new System.Drawing.Size(120, 20);
            this.chkExportImages.Text = "保留提取的图片";
            this.chkExportImages.CheckedChanged += new System.EventHandler(this.ChkExportImages_CheckedChanged);
            this.cboImageFormat.Size = new System.Drawing.Size(80, 22);
            this.cboImageFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.chkExportPageText.Size = new System.Drawing.Size(250, 20);
            this.chkExportPageText.Text = "保留每页的OCR纯文本文件 (.txt)";
            this.lblProgress.ForeColor = Color.DimGray;
            this.lblProgress.Text = "等待开始...";
            this.lblProgress.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnStartExtract.Text = "开始提取并转换";
            this.btnStartExtract.Font = new System.Drawing.Font("Microsoft YaHei UI", 10F, System.Drawing.FontStyle.Bold);
            this.btnStartExtract.Click += new System.EventHandler(this.BtnStartExtract_Click);
            this.txtInputPdfPath.AccessibleName = "源PDF文件路径";
            this.txtInputPdfPath.AccessibleDescription = "显示当前选中的PDF文件路径";
            this.btnBrowseInputPdf.AccessibleName = "选择PDF文件";
            this.btnBrowseInputPdf.AccessibleDescription = "点击以浏览并选择需要转换的PDF文件";
            this.txtExtractOutputPath.AccessibleName = "提取输出路径";
            this.txtExtractOutputPath.AccessibleDescription = "显示转换后文件的保存目录";
            this.btnBrowseExtractOutput.AccessibleName = "选择输出目录";
            this.btnBrowseExtractOutput.AccessibleDescription = "点击以浏览并选择保存目录";
            this.cboTargetFormat.AccessibleName = "目标文件格式";
            this.cboTargetFormat.AccessibleDescription = "选择转换的目标文档格式";
            this.chkExtractKeepLayout.AccessibleName = "物理排版布局";
            this.chkExtractKeepLayout.AccessibleDescription = "选中以在提取文本时尽量保持原有排版";
            this.chkExtractOcr.AccessibleName = "启用OCR识别";
            this.chkExtractOcr.AccessibleDescription = "选中以使用光学字符识别处理图片类PDF";
            this.cboOcrEngine.AccessibleName = "OCR识别引擎";
            this.txtExtractOcrLang.AccessibleName = "OCR识别语言";
            this.chkExportImages.AccessibleName = "保留提取的图片";
            this.cboImageFormat.AccessibleName = "导出图片格式";
            this.chkExportPageText.AccessibleName = "保留每页的OCR纯文本";
            this.progressBarExtract.AccessibleName = "提取进度";
            this.btnStartExtract.AccessibleName = "开始处理";
            this.btnCancelExtract.AccessibleName = "取消";
            this.tabExtractPdf.Controls.Clear();
            this.tabExtractPdf.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.grpFile, this.grpInfo, this.grpOcr, this.grpExport,
            this.lblProgress, this.progressBarExtract, this.btnStartExtract, this.btnCancelExtract});
            this.tabExtractPdf.Padding = new System.Windows.Forms.Padding(12);
            this.tabExtractPdf.Text = "PDF 提取与转换";
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(584, 550);
            this.Controls.Add(this.tabControl);
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);
            this.Name = "ExtendedFeaturesForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "PDF 扩展工具";
            this.tabControl.ResumeLayout(false);
            this.tabMakePdf.ResumeLayout(false);
            this.tabMakePdf.PerformLayout();
            this.tabExtractPdf.ResumeLayout(false);
            this.tabExtractPdf.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
