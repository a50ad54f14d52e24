/*
 * Provides a two-tab dialog that uses Magick.NET to merge several image files into one strip and
 * to cut one image into a grid of tiles. Each job validates its inputs on the UI thread, copies
 * control values into locals, and then runs the image work inside Task.Run. Progress and status
 * text go back to the UI through Invoke. Both jobs share the single _cts field, which the cancel
 * button and the closing handler signal, and which is disposed when the job ends. Image templates
 * loaded at construction fill both template boxes; picking one switches the target format, and a
 * merge also applies the template to its result.
 */
using ImageMagick;
using MultiFormatConverter.Models;
using MultiFormatConverter.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MultiFormatConverter
{
    public class ImageToolsForm : Form
    {
        private AppSettings _settings = null!;
        /// <summary>
        /// Non-null only while a merge or split is running: it is created just before Task.Run and
        /// disposed and set back to null in that job's finally block. The closing handler relies on
        /// this to tell whether work is in progress.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Loaded once in the constructor; its Templates list is only read afterwards, filtered to
        /// the Image category.
        /// </summary>
        private TemplateManager _templateManager = null!;
        
        public ImageToolsForm(AppSettings settings)
        {
            _settings = settings;
            _templateManager = new TemplateManager();
            // Templates must be loaded before LoadFormats runs, because LoadFormats reads them to
            // fill the template boxes.
            _templateManager.LoadTemplates();
            InitializeComponent();
            // Runs after InitializeComponent because the combo boxes it fills are created there.
            LoadFormats();
        }

        /// <summary>
        /// Both format boxes get the same six lower-case format names. Both template boxes get a
        /// placeholder at index 0 followed by every image template name, so box index n maps to the
        /// (n-1)th filtered template.
        /// </summary>
        private void LoadFormats()
        {
            string[] formats = { "jpg", "png", "webp", "bmp", "tiff", "gif" };
            cboMergeFormat.Items.AddRange(formats);
            cboSplitFormat.Items.AddRange(formats);
            cboMergeFormat.SelectedIndex = 0;
            cboSplitFormat.SelectedIndex = 0;
            
            // Templates
            cboMergeTemplate.Items.Add("无参数 (不应用模板)");
            cboSplitTemplate.Items.Add("无参数 (不应用模板)");
            
            var imgTemplates = _templateManager.Templates.Where(x => x.SourceCategory == FileCategory.Image);
            foreach (var tpl in imgTemplates)
            {
                cboMergeTemplate.Items.Add(tpl.TemplateName);
                cboSplitTemplate.Items.Add(tpl.TemplateName);
            }
            
            // These assignments raise SelectedIndexChanged, which InitializeComponent has already
            // wired. The placeholder matches no template name unless a template shares it, so the
            // formats normally stay at jpg.
            cboMergeTemplate.SelectedIndex = 0;
            cboSplitTemplate.SelectedIndex = 0;
        }
        
        /// <summary>
        /// When names are duplicated, the first image template with the selected name wins.
        /// Items.Contains compares strings exactly, so a TargetFormat such as "JPG" or "jpeg"
        /// leaves the current format unchanged.
        /// </summary>
        private void CboMergeTemplate_SelectedIndexChanged(object? sender, EventArgs e)
        {
            string? tplName = cboMergeTemplate.SelectedItem?.ToString();
            var tpl = _templateManager.Templates.FirstOrDefault(x => x.TemplateName == tplName && x.SourceCategory == FileCategory.Image);
            if (tpl != null && cboMergeFormat.Items.Contains(tpl.TargetFormat))
            {
                cboMergeFormat.SelectedItem = tpl.TargetFormat;
            }
        }

        /// <summary>
        /// Same lookup as the merge tab, applied to the split tab's template and format boxes.
        /// </summary>
        private void CboSplitTemplate_SelectedIndexChanged(object? sender, EventArgs e)
        {
            string? tplName = cboSplitTemplate.SelectedItem?.ToString();
            var tpl = _templateManager.Templates.FirstOrDefault(x => x.TemplateName == tplName && x.SourceCategory == FileCategory.Image);
            if (tpl != null && cboSplitFormat.Items.Contains(tpl.TargetFormat))
            {
                cboSplitFormat.SelectedItem = tpl.TargetFormat;
            }
        }

        /// <summary>
        /// A live, uncancelled _cts means a job is running. Answering Yes signals cancellation and
        /// lets the form close without waiting for the worker. Answering No sets e.Cancel so the
        /// form stays open. If cancellation was already requested, the form closes without asking.
        /// </summary>
        private void ImageToolsForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (_cts != null && !_cts.IsCancellationRequested)
            {
                if (MessageBox.Show("正在处理中，确认强行关闭并取消任务吗？", "警告", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    // Nulls are passed because BtnCancel_Click ignores its arguments.
                    BtnCancel_Click(null, null);
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Only signals the token. The worker stops at its next ThrowIfCancellationRequested check,
        /// so an image load or write already under way finishes first. The button is re-enabled
        /// through SetBusy(false) in the job's finally block.
        /// </summary>
        private void BtnCancel_Click(object? sender, EventArgs? e)
        {
            if (_cts != null)
            {
                _cts.Cancel();
                btnCancel.Enabled = false;
                lblStatus.Text = "正在取消...";
            }
        }

        /// <summary>
        /// Disabling both start buttons while busy keeps a second job from replacing _cts while the
        /// first is still using it.
        /// </summary>
        private void SetBusy(bool busy)
        {
            btnStartMerge.Enabled = !busy;
            btnStartSplit.Enabled = !busy;
            btnCancel.Enabled = busy;
            if (busy) progressBar.Value = 0;
        }

        private void BtnAddMergeFile_Click(object? sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Multiselect = true;
                ofd.Filter = "图片文件|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.tiff;*.gif|所有文件 (*.*)|*.*";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    // Appends to the list and allows duplicates. List order is the order in which
                    // images are joined.
                    lstMergeFiles.Items.AddRange(ofd.FileNames);
                }
            }
        }

        private void BtnClearMergeFiles_Click(object? sender, EventArgs e)
        {
            lstMergeFiles.Items.Clear();
        }

        private void BtnBrowseMergeOutput_Click(object? sender, EventArgs e)
        {
            // The format here only shapes the dialog filter; BtnStartMerge_Click forces the
            // extension again from the format box.
            string fmt = cboMergeFormat.SelectedItem?.ToString() ?? "jpg";
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = fmt.ToUpper() + $" 文件 (*.{fmt})|*.{fmt}|所有文件 (*.*)|*.*";
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    txtMergeOutput.Text = sfd.FileName;
                }
            }
        }

        /// <summary>
        /// Progress covers loading in the 0–50 range, jumps to 80 after appending, and ends at 100.
        /// Cancellation lands in the OperationCanceledException branch; any other failure shows its
        /// message.
        /// </summary>
        private async void BtnStartMerge_Click(object? sender, EventArgs e)
        {
            if (lstMergeFiles.Items.Count < 2)
            {
                MessageBox.Show("请至少添加两个图片文件进行合并。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(txtMergeOutput.Text))
            {
                MessageBox.Show("请指定输出文件路径。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SetBusy(true);
            lblStatus.Text = "正在加载图片...";
            _cts = new CancellationTokenSource();

            try
            {
                // Control values are copied here because the worker thread must not read the
                // controls directly.
                string[] files = new string[lstMergeFiles.Items.Count];
                lstMergeFiles.Items.CopyTo(files, 0);
                string output = txtMergeOutput.Text;
                bool isVertical = radMergeVertical.Checked;
                string fmt = cboMergeFormat.SelectedItem?.ToString() ?? "jpg";
                // The chosen target format decides the written file's extension, from which
                // Magick.NET takes the format.
                output = Path.ChangeExtension(output, fmt);

                // Resolved on the UI thread; template is null when the placeholder or an unmatched
                // name is selected.
                string? tplName = cboMergeTemplate.SelectedItem?.ToString();
                var template = _templateManager.Templates.FirstOrDefault(t => t.TemplateName == tplName && t.SourceCategory == FileCategory.Image);
                
                // Passing the token makes the task cancel without running if cancellation was
                // requested before it started.
                await Task.Run(() => {
                    using (MagickImageCollection images = new MagickImageCollection())
                    {
                        for (int i = 0; i < files.Length; i++)
                        {
                            _cts.Token.ThrowIfCancellationRequested();
                            var img = new MagickImage(files[i]);
                            // Loaded images belong to the collection and are disposed with it by
                            // the using block.
                            images.Add(img);
                            // Example: with 4 files, progress is 12, 25, 37 and 50, because 12.5
                            // and 37.5 are truncated by the int cast.
                            int progress = (int)(((double)(i + 1) / files.Length) * 50);
                            this.Invoke(new Action(() => progressBar.Value = progress));
                        }

                        _cts.Token.ThrowIfCancellationRequested();
                        this.Invoke(new Action(() => lblStatus.Text = "正在拼接图片..."));

                        // AppendVertically stacks images top to bottom in list order;
                        // AppendHorizontally places them left to right. The result is a separate
                        // image with its own using block.
                        using (IMagickImage<byte> result = isVertical ? images.AppendVertically() : images.AppendHorizontally())
                        {
                            _cts.Token.ThrowIfCancellationRequested();
                            this.Invoke(new Action(() => progressBar.Value = 80));
                            this.Invoke(new Action(() => lblStatus.Text = "正在保存..."));
                            // The template is applied after appending and before writing, so it
                            // affects the whole merged image.
                            if (template != null) ConversionEngine.ApplyImageTemplate(result, template);
                            result.Write(output);
                        }
                    }
                }, _cts.Token);

                // After the await, execution is back on the UI thread, so controls can be updated
                // directly here.
                lblStatus.Text = "合并完成！";
                progressBar.Value = 100;
                MessageBox.Show("图片合并完成！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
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
                // Runs on success, cancellation and error alike; setting _cts to null tells
                // FormClosing that no job is running.
                _cts?.Dispose();
                _cts = null;
                SetBusy(false);
            }
        }

        private void BtnBrowseSplitInput_Click(object? sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "图片文件|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.tiff;*.gif|所有文件 (*.*)|*.*";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    txtSplitInput.Text = ofd.FileName;
                    if (string.IsNullOrWhiteSpace(txtSplitOutput.Text))
                    {
                        // Defaults the output folder to the source image's folder, but only when
                        // none is set yet.
                        txtSplitOutput.Text = Path.GetDirectoryName(ofd.FileName);
                    }
                }
            }
        }

        private void BtnBrowseSplitOutput_Click(object? sender, EventArgs e)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    txtSplitOutput.Text = fbd.SelectedPath;
                }
            }
        }

        private async void BtnStartSplit_Click(object? sender, EventArgs e)
        {
            // Only the input file's existence is checked; the output folder is just required to be
            // non-blank.
            if (string.IsNullOrWhiteSpace(txtSplitInput.Text) || !File.Exists(txtSplitInput.Text) || string.IsNullOrWhiteSpace(txtSplitOutput.Text))
            {
                MessageBox.Show("请指定有效的输入文件和输出目录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SetBusy(true);
            lblStatus.Text = "正在加载图片...";
            _cts = new CancellationTokenSource();

            try
            {
                string input = txtSplitInput.Text;
                string outputDir = txtSplitOutput.Text;
                int rows = (int)numSplitRows.Value;
                int cols = (int)numSplitCols.Value;
                string baseName = Path.GetFileNameWithoutExtension(input);
                string ext = "." + (cboSplitFormat.SelectedItem?.ToString() ?? "jpg");

                await Task.Run(() => {
                    using (MagickImage image = new MagickImage(input))
                    {
                        int width = (int)image.Width;
                        int height = (int)image.Height;
                        // Integer division puts the leftover pixels into the last column and row.
                        // Example: width 1001 with 3 columns gives partW 333; columns 1 and 2 are
                        // 333 wide and column 3 is 1001 - 666 = 335.
                        int partW = width / cols;
                        int partH = height / rows;

                        int totalParts = rows * cols;
                        int partIdx = 1;

                        for (int r = 0; r < rows; r++)
                        {
                            for (int c = 0; c < cols; c++)
                            {
                                _cts.Token.ThrowIfCancellationRequested();

                                // Only the last column and row take the remainder, so the tiles
                                // exactly cover the image.
                                int w = c == cols - 1 ? width - (c * partW) : partW;
                                int h = r == rows - 1 ? height - (r * partH) : partH;

                                // Crop changes the image it is called on, so each tile is cut from
                                // a fresh clone and the source stays whole for the next tile.
                                using (var clone = image.Clone())
                                {
                                    var geom = new MagickGeometry(c * partW, r * partH, (uint)w, (uint)h);
                                    clone.Crop(geom);
                                    // Crop leaves a page offset on the clone; ResetPage clears it
                                    // so the written tile starts at 0,0.
                                    clone.ResetPage();

                                    // Example: input photo.png with format webp gives
                                    // photo_r1c2.webp for row 1, column 2.
                                    string outPath = Path.Combine(outputDir, $"{baseName}_r{r+1}c{c+1}{ext}");
                                    clone.Write(outPath);
                                }

                                // Example: a 2×2 grid reports 25, 50, 75 and 100.
                                int progress = (int)(((double)partIdx / totalParts) * 100);
                                this.Invoke(new Action(() => progressBar.Value = progress));
                                this.Invoke(new Action(() => lblStatus.Text = $"正在分割... ({partIdx}/{totalParts})"));
                                partIdx++;
                            }
                        }
                    }
                }, _cts.Token);

                lblStatus.Text = "分割完成！";
                progressBar.Value = 100;
                MessageBox.Show("图片分割完成！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (OperationCanceledException)
            {
                lblStatus.Text = "任务已取消。";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "分割失败";
                MessageBox.Show("分割失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _cts?.Dispose();
                _cts = null;
                SetBusy(false);
            }
        }

        // --- UI Designer Generated ---
        private IContainer? components = null;
        private TabControl tabControl;
        private TabPage tabMerge;
        private TabPage tabSplit;
        private ListBox lstMergeFiles;
        private Button btnClearMergeFiles;
        private Button btnAddMergeFile;
        private GroupBox groupBoxMergeSettings;
        private RadioButton radMergeVertical;
        private RadioButton radMergeHorizontal;
        private Label labelMergeFormat;
        private ComboBox cboMergeFormat;
        private Button btnStartMerge;
        private Button btnBrowseMergeOutput;
        private TextBox txtMergeOutput;
        private Label labelMergeOutput;
        private GroupBox groupBoxSplitSettings;
        private Label labelSplitRows;
        /// <summary>
        /// InitializeComponent sets Minimum to 1 for both row and column counts, which keeps the
        /// split's divisions by rows and cols from ever dividing by zero.
        /// </summary>
        private NumericUpDown numSplitRows;
        private Label labelSplitCols;
        private NumericUpDown numSplitCols;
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

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out every control and wires the event handlers; merge direction
        /// defaults to vertical and both split counts default to 2.
        /// </summary>
        private void InitializeComponent()
        {
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabMerge = new System.Windows.Forms.TabPage();
            this.groupBoxMergeSettings = new System.Windows.Forms.GroupBox();
            this.radMergeVertical = new System.Windows.Forms.RadioButton();
            this.radMergeHorizontal = new System.Windows.Forms.RadioButton();
            this.labelMergeTemplate = new System.Windows.Forms.Label();
            this.cboMergeTemplate = new System.Windows.Forms.ComboBox();
            this.labelMergeFormat = new System.Windows.Forms.Label();
            this.cboMergeFormat = new System.Windows.Forms.ComboBox();
            this.btnStartMerge = new System.Windows.Forms.Button();
            this.btnBrowseMergeOutput = new System.Windows.Forms.Button();
            this.txtMergeOutput = new System.Windows.Forms.TextBox();
            this.labelMergeOutput = new System.Windows.Forms.Label();
            this.btnClearMergeFiles = new System.Windows.Forms.Button();
            this.btnAddMergeFile = new System.Windows.Forms.Button();
            this.lstMergeFiles = new System.Windows.Forms.ListBox();
            this.tabSplit = new System.Windows.Forms.TabPage();
            this.groupBoxSplitSettings = new System.Windows.Forms.GroupBox();
            this.labelSplitCols = new System.Windows.Forms.Label();
            this.numSplitCols = new System.Windows.Forms.NumericUpDown();
            this.labelSplitRows = new System.Windows.Forms.Label();
            this.numSplitRows = new System.Windows.Forms.NumericUpDown();
            this.labelSplitTemplate = new System.Windows.Forms.Label();
            this.cboSplitTemplate = new System.Windows.Forms.ComboBox();
            this.labelSplitFormat = new System.Windows.Forms.Label();
            this.cboSplitFormat = new System.Windows.Forms.ComboBox();
            this.btnStartSplit = new System.Windows.Forms.Button();
            this.btnBrowseSplitOutput = new System.Windows.Forms.Button();
            this.txtSplitOutput = new System.Windows.Forms.TextBox();
            this.labelSplitOutput = new System.Windows.Forms.Label();
            this.btnBrowseSplitInput = new System.Windows.Forms.Button();
            this.txtSplitInput = new System.Windows.Forms.TextBox();
            this.labelSplitInput = new System.Windows.Forms.Label();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.lblStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.progressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.btnCancel = new System.Windows.Forms.Button();
            this.tabControl.SuspendLayout();
            this.tabMerge.SuspendLayout();
            this.groupBoxMergeSettings.SuspendLayout();
            this.tabSplit.SuspendLayout();
            this.groupBoxSplitSettings.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numSplitCols)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numSplitRows)).BeginInit();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl
            // 
            this.tabControl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.tabControl.Controls.Add(this.tabMerge);
            this.tabControl.Controls.Add(this.tabSplit);
            this.tabControl.Location = new System.Drawing.Point(12, 12);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(600, 380);
            this.tabControl.TabIndex = 0;
            // 
            // tabMerge
            // 
            this.tabMerge.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
            this.tabMerge.Controls.Add(this.groupBoxMergeSettings);
            this.tabMerge.Controls.Add(this.btnStartMerge);
            this.tabMerge.Controls.Add(this.btnBrowseMergeOutput);
            this.tabMerge.Controls.Add(this.txtMergeOutput);
            this.tabMerge.Controls.Add(this.labelMergeOutput);
            this.tabMerge.Controls.Add(this.btnClearMergeFiles);
            this.tabMerge.Controls.Add(this.btnAddMergeFile);
            this.tabMerge.Controls.Add(this.lstMergeFiles);
            this.tabMerge.ForeColor = System.Drawing.Color.White;
            this.tabMerge.Location = new System.Drawing.Point(4, 26);
            this.tabMerge.Name = "tabMerge";
            this.tabMerge.Padding = new System.Windows.Forms.Padding(3);
            this.tabMerge.Size = new System.Drawing.Size(592, 350);
            this.tabMerge.TabIndex = 0;
            this.tabMerge.Text = "图片合并";
            // 
            // groupBoxMergeSettings
            // 
            this.groupBoxMergeSettings.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxMergeSettings.Controls.Add(this.radMergeVertical);
            this.groupBoxMergeSettings.Controls.Add(this.radMergeHorizontal);
            this.groupBoxMergeSettings.Controls.Add(this.labelMergeTemplate);
            this.groupBoxMergeSettings.Controls.Add(this.cboMergeTemplate);
            this.groupBoxMergeSettings.Controls.Add(this.labelMergeFormat);
            this.groupBoxMergeSettings.Controls.Add(this.cboMergeFormat);
            this.groupBoxMergeSettings.ForeColor = System.Drawing.Color.White;
            this.groupBoxMergeSettings.Location = new System.Drawing.Point(15, 175);
            this.groupBoxMergeSettings.Name = "groupBoxMergeSettings";
            this.groupBoxMergeSettings.Size = new System.Drawing.Size(560, 90);
            this.groupBoxMergeSettings.TabIndex = 7;
            this.groupBoxMergeSettings.TabStop = false;
            this.groupBoxMergeSettings.Text = "合并设置";
            // 
            // radMergeVertical
            // 
            this.radMergeVertical.AutoSize = true;
            this.radMergeVertical.Checked = true;
            this.radMergeVertical.Location = new System.Drawing.Point(110, 25);
            this.radMergeVertical.Name = "radMergeVertical";
            this.radMergeVertical.Size = new System.Drawing.Size(86, 21);
            this.radMergeVertical.TabIndex = 1;
            this.radMergeVertical.TabStop = true;
            this.radMergeVertical.Text = "纵向拼接";
            this.radMergeVertical.UseVisualStyleBackColor = true;
            // 
            // radMergeHorizontal
            // 
            this.radMergeHorizontal.AutoSize = true;
            this.radMergeHorizontal.Location = new System.Drawing.Point(15, 25);
            this.radMergeHorizontal.Name = "radMergeHorizontal";
            this.radMergeHorizontal.Size = new System.Drawing.Size(86, 21);
            this.radMergeHorizontal.TabIndex = 0;
            this.radMergeHorizontal.Text = "横向拼接";
            this.radMergeHorizontal.UseVisualStyleBackColor = true;
            // 
            // labelMergeTemplate
            // 
            this.labelMergeTemplate.AutoSize = true;
            this.labelMergeTemplate.Location = new System.Drawing.Point(220, 58);
            this.labelMergeTemplate.Name = "labelMergeTemplate";
            this.labelMergeTemplate.Size = new System.Drawing.Size(68, 17);
            this.labelMergeTemplate.TabIndex = 4;
            this.labelMergeTemplate.Text = "处理模板:";
            // 
            // cboMergeTemplate
            // 
            this.cboMergeTemplate.BackColor = System.Drawing.Color.FromArgb(45, 45, 45);
            this.cboMergeTemplate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboMergeTemplate.ForeColor = System.Drawing.Color.White;
            this.cboMergeTemplate.FormattingEnabled = true;
            this.cboMergeTemplate.Location = new System.Drawing.Point(294, 55);
            this.cboMergeTemplate.Name = "cboMergeTemplate";
            this.cboMergeTemplate.Size = new System.Drawing.Size(250, 25);
            this.cboMergeTemplate.TabIndex = 5;
            this.cboMergeTemplate.SelectedIndexChanged += new System.EventHandler(CboMergeTemplate_SelectedIndexChanged);
            // 
            // labelMergeFormat
            // 
            this.labelMergeFormat.AutoSize = true;
            this.labelMergeFormat.Location = new System.Drawing.Point(12, 58);
            this.labelMergeFormat.Name = "labelMergeFormat";
            this.labelMergeFormat.Size = new System.Drawing.Size(68, 17);
            this.labelMergeFormat.TabIndex = 2;
            this.labelMergeFormat.Text = "目标格式:";
            // 
            // cboMergeFormat
            // 
            this.cboMergeFormat.BackColor = System.Drawing.Color.FromArgb(45, 45, 45);
            this.cboMergeFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboMergeFormat.ForeColor = System.Drawing.Color.White;
            this.cboMergeFormat.FormattingEnabled = true;
            this.cboMergeFormat.Location = new System.Drawing.Point(86, 55);
            this.cboMergeFormat.Name = "cboMergeFormat";
            this.cboMergeFormat.Size = new System.Drawing.Size(120, 25);
            this.cboMergeFormat.TabIndex = 3;
            // 
            // btnStartMerge
            // 
            this.btnStartMerge.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnStartMerge.BackColor = System.Drawing.Color.FromArgb(0, 122, 204);
            this.btnStartMerge.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnStartMerge.ForeColor = System.Drawing.Color.White;
            this.btnStartMerge.Location = new System.Drawing.Point(475, 310);
            this.btnStartMerge.Name = "btnStartMerge";
            this.btnStartMerge.Size = new System.Drawing.Size(100, 30);
            this.btnStartMerge.TabIndex = 11;
            this.btnStartMerge.Text = "开始合并";
            this.btnStartMerge.UseVisualStyleBackColor = false;
            this.btnStartMerge.Click += new System.EventHandler(this.BtnStartMerge_Click);
            // 
            // btnBrowseMergeOutput
            // 
            this.btnBrowseMergeOutput.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBrowseMergeOutput.BackColor = System.Drawing.Color.FromArgb(60, 60, 60);
            this.btnBrowseMergeOutput.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnBrowseMergeOutput.ForeColor = System.Drawing.Color.White;
            this.btnBrowseMergeOutput.Location = new System.Drawing.Point(495, 275);
            this.btnBrowseMergeOutput.Name = "btnBrowseMergeOutput";
            this.btnBrowseMergeOutput.Size = new System.Drawing.Size(80, 25);
            this.btnBrowseMergeOutput.TabIndex = 10;
            this.btnBrowseMergeOutput.Text = "浏览...";
            this.btnBrowseMergeOutput.UseVisualStyleBackColor = false;
            this.btnBrowseMergeOutput.Click += new System.EventHandler(this.BtnBrowseMergeOutput_Click);
            // 
            // txtMergeOutput
            // 
            this.txtMergeOutput.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtMergeOutput.BackColor = System.Drawing.Color.FromArgb(45, 45, 45);
            this.txtMergeOutput.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtMergeOutput.ForeColor = System.Drawing.Color.White;
            this.txtMergeOutput.Location = new System.Drawing.Point(85, 275);
            this.txtMergeOutput.Name = "txtMergeOutput";
            this.txtMergeOutput.Size = new System.Drawing.Size(400, 23);
            this.txtMergeOutput.TabIndex = 9;
            // 
            // labelMergeOutput
            // 
            this.labelMergeOutput.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelMergeOutput.AutoSize = true;
            this.labelMergeOutput.Location = new System.Drawing.Point(15, 278);
            this.labelMergeOutput.Name = "labelMergeOutput";
            this.labelMergeOutput.Size = new System.Drawing.Size(68, 17);
            this.labelMergeOutput.TabIndex = 8;
            this.labelMergeOutput.Text = "输出文件:";
            // 
            // btnClearMergeFiles
            // 
            this.btnClearMergeFiles.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClearMergeFiles.BackColor = System.Drawing.Color.FromArgb(60, 60, 60);
            this.btnClearMergeFiles.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnClearMergeFiles.ForeColor = System.Drawing.Color.White;
            this.btnClearMergeFiles.Location = new System.Drawing.Point(495, 45);
            this.btnClearMergeFiles.Name = "btnClearMergeFiles";
            this.btnClearMergeFiles.Size = new System.Drawing.Size(80, 25);
            this.btnClearMergeFiles.TabIndex = 2;
            this.btnClearMergeFiles.Text = "清空列表";
            this.btnClearMergeFiles.UseVisualStyleBackColor = false;
            this.btnClearMergeFiles.Click += new System.EventHandler(this.BtnClearMergeFiles_Click);
            // 
            // btnAddMergeFile
            // 
            this.btnAddMergeFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAddMergeFile.BackColor = System.Drawing.Color.FromArgb(60, 60, 60);
            this.btnAddMergeFile.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnAddMergeFile.ForeColor = System.Drawing.Color.White;
            this.btnAddMergeFile.Location = new System.Drawing.Point(495, 15);
            this.btnAddMergeFile.Name = "btnAddMergeFile";
            this.btnAddMergeFile.Size = new System.Drawing.Size(80, 25);
            this.btnAddMergeFile.TabIndex = 1;
            this.btnAddMergeFile.Text = "添加图片";
            this.btnAddMergeFile.UseVisualStyleBackColor = false;
            this.btnAddMergeFile.Click += new System.EventHandler(this.BtnAddMergeFile_Click);
            // 
            // lstMergeFiles
            // 
            this.lstMergeFiles.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lstMergeFiles.BackColor = System.Drawing.Color.FromArgb(45, 45, 45);
            this.lstMergeFiles.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lstMergeFiles.ForeColor = System.Drawing.Color.White;
            this.lstMergeFiles.FormattingEnabled = true;
            this.lstMergeFiles.ItemHeight = 17;
            this.lstMergeFiles.Location = new System.Drawing.Point(15, 15);
            this.lstMergeFiles.Name = "lstMergeFiles";
            this.lstMergeFiles.Size = new System.Drawing.Size(470, 155);
            this.lstMergeFiles.TabIndex = 0;
            // 
            // tabSplit
            // 
            this.tabSplit.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
            this.tabSplit.Controls.Add(this.groupBoxSplitSettings);
            this.tabSplit.Controls.Add(this.btnStartSplit);
            this.tabSplit.Controls.Add(this.btnBrowseSplitOutput);
            this.tabSplit.Controls.Add(this.txtSplitOutput);
            this.tabSplit.Controls.Add(this.labelSplitOutput);
            this.tabSplit.Controls.Add(this.btnBrowseSplitInput);
            this.tabSplit.Controls.Add(this.txtSplitInput);
            this.tabSplit.Controls.Add(this.labelSplitInput);
            this.tabSplit.ForeColor = System.Drawing.Color.White;
            this.tabSplit.Location = new System.Drawing.Point(4, 26);
            this.tabSplit.Name = "tabSplit";
            this.tabSplit.Padding = new System.Windows.Forms.Padding(3);
            this.tabSplit.Size = new System.Drawing.Size(592, 350);
            this.tabSplit.TabIndex = 1;
            this.tabSplit.Text = "图片分割";
            // 
            // groupBoxSplitSettings
            // 
            this.groupBoxSplitSettings.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxSplitSettings.Controls.Add(this.labelSplitCols);
            this.groupBoxSplitSettings.Controls.Add(this.numSplitCols);
            this.groupBoxSplitSettings.Controls.Add(this.labelSplitRows);
            this.groupBoxSplitSettings.Controls.Add(this.numSplitRows);
            this.groupBoxSplitSettings.Controls.Add(this.labelSplitTemplate);
            this.groupBoxSplitSettings.Controls.Add(this.cboSplitTemplate);
            this.groupBoxSplitSettings.Controls.Add(this.labelSplitFormat);
            this.groupBoxSplitSettings.Controls.Add(this.cboSplitFormat);
            this.groupBoxSplitSettings.ForeColor = System.Drawing.Color.White;
            this.groupBoxSplitSettings.Location = new System.Drawing.Point(15, 60);
            this.groupBoxSplitSettings.Name = "groupBoxSplitSettings";
            this.groupBoxSplitSettings.Size = new System.Drawing.Size(560, 100);
            this.groupBoxSplitSettings.TabIndex = 3;
            this.groupBoxSplitSettings.TabStop = false;
            this.groupBoxSplitSettings.Text = "分割设置";
            // 
            // labelSplitCols
            // 
            this.labelSplitCols.AutoSize = true;
            this.labelSplitCols.Location = new System.Drawing.Point(145, 27);
            this.labelSplitCols.Name = "labelSplitCols";
            this.labelSplitCols.Size = new System.Drawing.Size(35, 17);
            this.labelSplitCols.TabIndex = 2;
            this.labelSplitCols.Text = "列数:";
            // 
            // numSplitCols
            // 
            this.numSplitCols.BackColor = System.Drawing.Color.FromArgb(45, 45, 45);
            this.numSplitCols.ForeColor = System.Drawing.Color.White;
            this.numSplitCols.Location = new System.Drawing.Point(185, 25);
            this.numSplitCols.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numSplitCols.Name = "numSplitCols";
            this.numSplitCols.Size = new System.Drawing.Size(60, 23);
            this.numSplitCols.TabIndex = 3;
            this.numSplitCols.Value = new decimal(new int[] {
            2,
            0,
            0,
            0});
            // 
            // labelSplitRows
            // 
            this.labelSplitRows.AutoSize = true;
            this.labelSplitRows.Location = new System.Drawing.Point(15, 27);
            this.labelSplitRows.Name = "labelSplitRows";
            this.labelSplitRows.Size = new System.Drawing.Size(35, 17);
            this.labelSplitRows.TabIndex = 0;
            this.labelSplitRows.Text = "行数:";
            // 
            // numSplitRows
            // 
            this.numSplitRows.BackColor = System.Drawing.Color.FromArgb(45, 45, 45);
            this.numSplitRows.ForeColor = System.Drawing.Color.White;
            this.numSplitRows.Location = new System.Drawing.Point(55, 25);
            this.numSplitRows.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numSplitRows.Name = "numSplitRows";
            this.numSplitRows.Size = new System.Drawing.Size(60, 23);
            this.numSplitRows.TabIndex = 1;
            this.numSplitRows.Value = new decimal(new int[] {
            2,
            0,
            0,
            0});
            // 
            // labelSplitTemplate
            // 
            this.labelSplitTemplate.AutoSize = true;
            this.labelSplitTemplate.Location = new System.Drawing.Point(220, 63);
            this.labelSplitTemplate.Name = "labelSplitTemplate";
            this.labelSplitTemplate.Size = new System.Drawing.Size(68, 17);
            this.labelSplitTemplate.TabIndex = 6;
            this.labelSplitTemplate.Text = "处理模板:";
            // 
            // cboSplitTemplate
            // 
            this.cboSplitTemplate.BackColor = System.Drawing.Color.FromArgb(45, 45, 45);
            this.cboSplitTemplate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboSplitTemplate.ForeColor = System.Drawing.Color.White;
            this.cboSplitTemplate.FormattingEnabled = true;
            this.cboSplitTemplate.Location = new System.Drawing.Point(294, 60);
            this.cboSplitTemplate.Name = "cboSplitTemplate";
            this.cboSplitTemplate.Size = new System.Drawing.Size(250, 25);
            this.cboSplitTemplate.TabIndex = 7;
            this.cboSplitTemplate.SelectedIndexChanged += new System.EventHandler(CboSplitTemplate_SelectedIndexChanged);
            // 
            // labelSplitFormat
            // 
            this.labelSplitFormat.AutoSize = true;
            this.labelSplitFormat.Location = new System.Drawing.Point(12, 63);
            this.labelSplitFormat.Name = "labelSplitFormat";
            this.labelSplitFormat.Size = new System.Drawing.Size(68, 17);
            this.labelSplitFormat.TabIndex = 4;
            this.labelSplitFormat.Text = "目标格式:";
            // 
            // cboSplitFormat
            // 
            this.cboSplitFormat.BackColor = System.Drawing.Color.FromArgb(45, 45, 45);
            this.cboSplitFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboSplitFormat.ForeColor = System.Drawing.Color.White;
            this.cboSplitFormat.FormattingEnabled = true;
            this.cboSplitFormat.Location = new System.Drawing.Point(86, 60);
            this.cboSplitFormat.Name = "cboSplitFormat";
            this.cboSplitFormat.Size = new System.Drawing.Size(120, 25);
            this.cboSplitFormat.TabIndex = 5;
            // 
            // btnStartSplit
            // 
            this.btnStartSplit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnStartSplit.BackColor = System.Drawing.Color.FromArgb(0, 122, 204);
            this.btnStartSplit.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnStartSplit.ForeColor = System.Drawing.Color.White;
            this.btnStartSplit.Location = new System.Drawing.Point(475, 310);
            this.btnStartSplit.Name = "btnStartSplit";
            this.btnStartSplit.Size = new System.Drawing.Size(100, 30);
            this.btnStartSplit.TabIndex = 7;
            this.btnStartSplit.Text = "开始分割";
            this.btnStartSplit.UseVisualStyleBackColor = false;
            this.btnStartSplit.Click += new System.EventHandler(this.BtnStartSplit_Click);
            // 
            // btnBrowseSplitOutput
            // 
            this.btnBrowseSplitOutput.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBrowseSplitOutput.BackColor = System.Drawing.Color.FromArgb(60, 60, 60);
            this.btnBrowseSplitOutput.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnBrowseSplitOutput.ForeColor = System.Drawing.Color.White;
            this.btnBrowseSplitOutput.Location = new System.Drawing.Point(495, 175);
            this.btnBrowseSplitOutput.Name = "btnBrowseSplitOutput";
            this.btnBrowseSplitOutput.Size = new System.Drawing.Size(80, 25);
            this.btnBrowseSplitOutput.TabIndex = 6;
            this.btnBrowseSplitOutput.Text = "浏览...";
            this.btnBrowseSplitOutput.UseVisualStyleBackColor = false;
            this.btnBrowseSplitOutput.Click += new System.EventHandler(this.BtnBrowseSplitOutput_Click);
            // 
            // txtSplitOutput
            // 
            this.txtSplitOutput.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtSplitOutput.BackColor = System.Drawing.Color.FromArgb(45, 45, 45);
            this.txtSplitOutput.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtSplitOutput.ForeColor = System.Drawing.Color.White;
            this.txtSplitOutput.Location = new System.Drawing.Point(85, 175);
            this.txtSplitOutput.Name = "txtSplitOutput";
            this.txtSplitOutput.Size = new System.Drawing.Size(400, 23);
            this.txtSplitOutput.TabIndex = 5;
            // 
            // labelSplitOutput
            // 
            this.labelSplitOutput.AutoSize = true;
            this.labelSplitOutput.Location = new System.Drawing.Point(15, 178);
            this.labelSplitOutput.Name = "labelSplitOutput";
            this.labelSplitOutput.Size = new System.Drawing.Size(68, 17);
            this.labelSplitOutput.TabIndex = 4;
            this.labelSplitOutput.Text = "输出目录:";
            // 
            // btnBrowseSplitInput
            // 
            this.btnBrowseSplitInput.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBrowseSplitInput.BackColor = System.Drawing.Color.FromArgb(60, 60, 60);
            this.btnBrowseSplitInput.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnBrowseSplitInput.ForeColor = System.Drawing.Color.White;
            this.btnBrowseSplitInput.Location = new System.Drawing.Point(495, 15);
            this.btnBrowseSplitInput.Name = "btnBrowseSplitInput";
            this.btnBrowseSplitInput.Size = new System.Drawing.Size(80, 25);
            this.btnBrowseSplitInput.TabIndex = 2;
            this.btnBrowseSplitInput.Text = "浏览...";
            this.btnBrowseSplitInput.UseVisualStyleBackColor = false;
            this.btnBrowseSplitInput.Click += new System.EventHandler(this.BtnBrowseSplitInput_Click);
            // 
            // txtSplitInput
            // 
            this.txtSplitInput.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtSplitInput.BackColor = System.Drawing.Color.FromArgb(45, 45, 45);
            this.txtSplitInput.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtSplitInput.ForeColor = System.Drawing.Color.White;
            this.txtSplitInput.Location = new System.Drawing.Point(85, 15);
            this.txtSplitInput.Name = "txtSplitInput";
            this.txtSplitInput.Size = new System.Drawing.Size(400, 23);
            this.txtSplitInput.TabIndex = 1;
            // 
            // labelSplitInput
            // 
            this.labelSplitInput.AutoSize = true;
            this.labelSplitInput.Location = new System.Drawing.Point(15, 18);
            this.labelSplitInput.Name = "labelSplitInput";
            this.labelSplitInput.Size = new System.Drawing.Size(68, 17);
            this.labelSplitInput.TabIndex = 0;
            this.labelSplitInput.Text = "源图片:";
            // 
            // statusStrip
            // 
            this.statusStrip.BackColor = System.Drawing.Color.FromArgb(45, 45, 45);
            this.statusStrip.ForeColor = System.Drawing.Color.White;
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.lblStatus,
            this.progressBar});
            this.statusStrip.Location = new System.Drawing.Point(0, 400);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(624, 22);
            this.statusStrip.TabIndex = 2;
            // 
            // lblStatus
            // 
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(32, 17);
            this.lblStatus.Text = "就绪";
            // 
            // progressBar
            // 
            this.progressBar.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(150, 16);
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCancel.BackColor = System.Drawing.Color.FromArgb(60, 60, 60);
            this.btnCancel.Enabled = false;
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCancel.ForeColor = System.Drawing.Color.White;
            this.btnCancel.Location = new System.Drawing.Point(12, 396);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(80, 26);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            // 
            // ImageToolsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
            this.ClientSize = new System.Drawing.Size(624, 422);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.tabControl);
            this.Font = new System.Drawing.Font("Microsoft YaHei", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MinimumSize = new System.Drawing.Size(640, 460);
            this.Name = "ImageToolsForm";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "图片工具 (Image Tools)";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ImageToolsForm_FormClosing);
            this.tabControl.ResumeLayout(false);
            this.tabMerge.ResumeLayout(false);
            this.tabMerge.PerformLayout();
            this.groupBoxMergeSettings.ResumeLayout(false);
            this.groupBoxMergeSettings.PerformLayout();
            this.tabSplit.ResumeLayout(false);
            this.tabSplit.PerformLayout();
            this.groupBoxSplitSettings.ResumeLayout(false);
            this.groupBoxSplitSettings.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numSplitCols)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numSplitRows)).EndInit();
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
