/*
 * A modal settings dialog that copies an AppSettings into its controls, lets the user edit them,
 * and writes them back on Save. The constructor fills the controls through LoadSettingsToUI, and
 * BtnSave_Click copies them back into the same working object. The caller reads that object
 * through GetSettings once the dialog returns OK. The buttons in the system-integration group act
 * at once through ContextMenuHelper and PathEnvironmentHelper, whether the dialog is later saved
 * or cancelled.
 */
using System;
using System.Windows.Forms;
using MultiFormatConverter.Models;
using MultiFormatConverter.Services;
using MultiFormatConverter.Utils;

namespace MultiFormatConverter
{
    public class SettingsForm : Form
    {
        /// <summary>
        /// Working copy taken from the constructor's Clone call. Edits land here and not in the
        /// object passed in, and GetSettings returns this same instance.
        /// </summary>
        private AppSettings _settings;

        private System.ComponentModel.IContainer components;
        private GroupBox groupBoxPaths;
        private Button btnAutoDetect;
        private Button btnBrowsePandoc;
        private TextBox txtPandocPath;
        private Label labelPandoc;
        private Button btnBrowseFfmpeg;
        private TextBox txtFfmpegPath;
        private Label labelFfmpeg;
        private GroupBox groupBoxPerformance;
        private NumericUpDown numCpuThreads;
        private Label labelThreads;
        private NumericUpDown numMaxConcurrent;
        private Label labelConcurrent;
        private ComboBox cboHwAccel;
        private Label labelHwAccel;
        private GroupBox groupBoxOutput;
        private CheckBox chkKeepDirTree;
        private ComboBox cboDuplicateAction;
        private Label labelDuplicate;
        private Button btnBrowseOutput;
        private TextBox txtDefaultOutput;
        private Label labelDefaultOutput;
        private GroupBox groupBoxPostAction;
        private ComboBox cboNotification;
        private Label labelNotification;
        private ComboBox cboPostAction;
        private Label labelPostAction;
        private CheckBox chkHideToTray;
        private CheckBox chkPlaySoundOnSingle;
        private GroupBox groupBoxSystemIntegration;
        private Button btnRegisterContext;
        private Button btnUnregisterContext;
        private Button btnAddToPath;
        private Button btnSave;
        private Button btnCancel;

        public SettingsForm(AppSettings currentSettings)
        {
            InitializeComponent();
            // InitializeComponent must run first, because LoadSettingsToUI writes to controls that
            // only exist after it.
            _settings = currentSettings.Clone();
            LoadSettingsToUI();
        }

        /// <summary>
        /// Escape closes the form without running BtnSave_Click, so no control values are copied
        /// into _settings. Returning true marks the key as handled.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                this.Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Each enum combo gets its full list of values as DataSource before SelectedItem is set,
        /// so the stored setting can be matched against a boxed enum item.
        /// </summary>
        private void LoadSettingsToUI()
        {
            // Paths
            txtFfmpegPath.Text = _settings.FfmpegPath;
            txtPandocPath.Text = _settings.PandocPath;

            // Hardware Accel
            cboHwAccel.DataSource = Enum.GetValues(typeof(HardwareAccelType));
            cboHwAccel.SelectedItem = _settings.HardwareAcceleration;

            // Performance
            numMaxConcurrent.Value = Math.Max(1, Math.Min(16, _settings.MaxConcurrentProcesses));
            numCpuThreads.Value = Math.Max(0, Math.Min(32, _settings.CpuThreadsPerTask));

            // Output
            txtDefaultOutput.Text = _settings.DefaultOutputPath;
            chkKeepDirTree.Checked = _settings.KeepDirectoryStructure;

            cboDuplicateAction.DataSource = Enum.GetValues(typeof(DuplicateAction));
            cboDuplicateAction.SelectedItem = _settings.DuplicateFileAction;

            // Post Actions
            cboPostAction.DataSource = Enum.GetValues(typeof(PostAction));
            cboPostAction.SelectedItem = _settings.PostConversionAction;

            cboNotification.DataSource = Enum.GetValues(typeof(CompletionNotification));
            cboNotification.SelectedItem = _settings.CompletionNotification;

            chkHideToTray.Checked = _settings.MinimizeToTrayDuringConversion;
            chkPlaySoundOnSingle.Checked = _settings.PlaySoundOnSingleFileComplete;
        }

        /// <summary>
        /// Meaningful only after the dialog closed with OK. On cancel, the returned object still
        /// holds the loaded values.
        /// </summary>
        public AppSettings GetSettings() => _settings;

        private void BtnBrowseFfmpeg_Click(object sender, EventArgs e)
        {
            using (var ofd = new OpenFileDialog
            {
                Filter = "Executable|ffmpeg.exe|All files|*.*"
            })
            {
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    txtFfmpegPath.Text = ofd.FileName;
                }
            }
        }

        private void BtnBrowsePandoc_Click(object sender, EventArgs e)
        {
            using (var ofd = new OpenFileDialog
            {
                Filter = "Executable|pandoc.exe|All files|*.*"
            })
            {
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    txtPandocPath.Text = ofd.FileName;
                }
            }
        }

        private void BtnBrowseOutput_Click(object sender, EventArgs e)
        {
            using (var fbd = new FolderBrowserDialog
            {
                Description = "选择默认全局输出目录"
            })
            {
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    txtDefaultOutput.Text = fbd.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Both paths are resolved with an empty preferred path and false, and whatever comes back
        /// replaces the text boxes, even an empty result.
        /// </summary>
        private void BtnAutoDetect_Click(object sender, EventArgs e)
        {
            txtFfmpegPath.Text = ToolPathResolver.ResolveFfmpeg("", false);
            txtPandocPath.Text = ToolPathResolver.ResolvePandoc("", false);
            MessageBox.Show("自动检测完成！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Only a non-empty FFmpeg path is checked for existence, and a failed check returns before
        /// any field of _settings changes. An empty path passes.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(txtFfmpegPath.Text) && !System.IO.File.Exists(txtFfmpegPath.Text))
            {
                MessageBox.Show("FFmpeg 路径无效，请检查。", "验证失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _settings.FfmpegPath = txtFfmpegPath.Text.Trim();
            _settings.PandocPath = txtPandocPath.Text.Trim();
            // These casts work because each combo is a DropDownList bound to enum values, so
            // SelectedItem is always one of those boxed values.
            _settings.HardwareAcceleration = (HardwareAccelType)cboHwAccel.SelectedItem;
            _settings.MaxConcurrentProcesses = (int)numMaxConcurrent.Value;
            _settings.CpuThreadsPerTask = (int)numCpuThreads.Value;
            _settings.DefaultOutputPath = txtDefaultOutput.Text;
            _settings.KeepDirectoryStructure = chkKeepDirTree.Checked;
            _settings.DuplicateFileAction = (DuplicateAction)cboDuplicateAction.SelectedItem;

            _settings.PostConversionAction = (PostAction)cboPostAction.SelectedItem;
            _settings.CompletionNotification = (CompletionNotification)cboNotification.SelectedItem;
            _settings.MinimizeToTrayDuringConversion = chkHideToTray.Checked;
            _settings.PlaySoundOnSingleFileComplete = chkPlaySoundOnSingle.Checked;

            // Setting DialogResult to OK is what tells the caller to read GetSettings.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Registration errors are caught and shown in a message box, so a failure never leaves
        /// this handler as an exception.
        /// </summary>
        private void BtnRegisterContext_Click(object sender, EventArgs e)
        {
            try
            {
                ContextMenuHelper.RegisterContextMenu();
                MessageBox.Show("右键菜单注册成功！\n现在您可以在资源管理器中右键点击支持的文件或任意文件夹进行转换了。", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("右键菜单注册失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnUnregisterContext_Click(object sender, EventArgs e)
        {
            try
            {
                ContextMenuHelper.UnregisterContextMenu();
                MessageBox.Show("右键菜单注销成功！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("右键菜单注销失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// AddToUserPath fills message in both outcomes. The return value only decides between an
        /// information icon and a warning icon.
        /// </summary>
        private void BtnAddToPath_Click(object sender, EventArgs e)
        {
            string message;
            if (PathEnvironmentHelper.AddToUserPath(out message))
            {
                MessageBox.Show(message, "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The groups are stacked top to bottom at y = 12, 175, 275, 410 and 510, with the Save and
        /// Cancel buttons at y = 580 inside a 625-pixel-high client area. Any height change needs
        /// the later Y values shifted to match.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBoxPaths = new GroupBox();
            this.btnAutoDetect = new Button();
            this.btnBrowsePandoc = new Button();
            this.txtPandocPath = new TextBox();
            this.labelPandoc = new Label();
            this.btnBrowseFfmpeg = new Button();
            this.txtFfmpegPath = new TextBox();
            this.labelFfmpeg = new Label();
            this.groupBoxPerformance = new GroupBox();
            this.numCpuThreads = new NumericUpDown();
            this.labelThreads = new Label();
            this.numMaxConcurrent = new NumericUpDown();
            this.labelConcurrent = new Label();
            this.cboHwAccel = new ComboBox();
            this.labelHwAccel = new Label();
            this.groupBoxOutput = new GroupBox();
            this.chkKeepDirTree = new CheckBox();
            this.cboDuplicateAction = new ComboBox();
            this.labelDuplicate = new Label();
            this.btnBrowseOutput = new Button();
            this.txtDefaultOutput = new TextBox();
            this.labelDefaultOutput = new Label();
            this.groupBoxPostAction = new GroupBox();
            this.cboNotification = new ComboBox();
            this.labelNotification = new Label();
            this.cboPostAction = new ComboBox();
            this.labelPostAction = new Label();
            this.chkHideToTray = new CheckBox();
            this.chkPlaySoundOnSingle = new CheckBox();
            this.btnSave = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();

            // Paths
            this.groupBoxPaths.Text = "核心工具路径";
            this.groupBoxPaths.Location = new System.Drawing.Point(12, 12);
            this.groupBoxPaths.Size = new System.Drawing.Size(460, 155);
            this.groupBoxPaths.Controls.Add(this.labelFfmpeg);
            this.groupBoxPaths.Controls.Add(this.txtFfmpegPath);
            this.groupBoxPaths.Controls.Add(this.btnBrowseFfmpeg);
            this.groupBoxPaths.Controls.Add(this.btnAutoDetect);
            this.groupBoxPaths.Controls.Add(this.labelPandoc);
            this.groupBoxPaths.Controls.Add(this.txtPandocPath);
            this.groupBoxPaths.Controls.Add(this.btnBrowsePandoc);

            this.labelFfmpeg.Location = new System.Drawing.Point(15, 25);
            this.labelFfmpeg.Text = "FFmpeg路径:";
            this.labelFfmpeg.AutoSize = true;

            this.txtFfmpegPath.Location = new System.Drawing.Point(100, 22);
            this.txtFfmpegPath.Width = 230;

            this.btnBrowseFfmpeg.Location = new System.Drawing.Point(340, 20);
            this.btnBrowseFfmpeg.Text = "浏览...";
            this.btnBrowseFfmpeg.Click += new EventHandler(this.BtnBrowseFfmpeg_Click);

            this.btnAutoDetect.Location = new System.Drawing.Point(340, 122);
            this.btnAutoDetect.Size = new System.Drawing.Size(105, 25);
            this.btnAutoDetect.Text = "自动检测";
            this.btnAutoDetect.Click += new EventHandler(this.BtnAutoDetect_Click);

            this.labelPandoc.Location = new System.Drawing.Point(15, 60);
            this.labelPandoc.Text = "Pandoc路径:";
            this.labelPandoc.AutoSize = true;

            this.txtPandocPath.Location = new System.Drawing.Point(100, 57);
            this.txtPandocPath.Width = 230;

            this.btnBrowsePandoc.Location = new System.Drawing.Point(340, 55);
            this.btnBrowsePandoc.Text = "浏览...";
            this.btnBrowsePandoc.Click += new EventHandler(this.BtnBrowsePandoc_Click);

            // Performance
            this.groupBoxPerformance.Text = "性能与调度";
            this.groupBoxPerformance.Location = new System.Drawing.Point(12, 175);
            this.groupBoxPerformance.Size = new System.Drawing.Size(460, 90);

            this.labelHwAccel.Location = new System.Drawing.Point(15, 25);
            this.labelHwAccel.Text = "硬件加速(GPU):";
            this.labelHwAccel.AutoSize = true;

            this.cboHwAccel.Location = new System.Drawing.Point(110, 22);
            this.cboHwAccel.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboHwAccel.Width = 150;

            this.labelConcurrent.Location = new System.Drawing.Point(15, 55);
            this.labelConcurrent.Text = "并行文件数量:";
            this.labelConcurrent.AutoSize = true;

            this.numMaxConcurrent.Location = new System.Drawing.Point(110, 53);
            this.numMaxConcurrent.Width = 60;
            this.numMaxConcurrent.Minimum = 1;
            this.numMaxConcurrent.Maximum = 16;

            this.labelThreads.Location = new System.Drawing.Point(200, 55);
            this.labelThreads.Text = "单任务CPU线程数(0=自动):";
            this.labelThreads.AutoSize = true;

            this.numCpuThreads.Location = new System.Drawing.Point(360, 53);
            this.numCpuThreads.Width = 60;
            this.numCpuThreads.Maximum = 32;

            this.groupBoxPerformance.Controls.AddRange(new Control[] { this.labelHwAccel, this.cboHwAccel, this.labelConcurrent, this.numMaxConcurrent, this.labelThreads, this.numCpuThreads });

            // Output
            this.groupBoxOutput.Text = "输出设置";
            this.groupBoxOutput.Location = new System.Drawing.Point(12, 275);
            this.groupBoxOutput.Size = new System.Drawing.Size(460, 125);

            this.labelDefaultOutput.Location = new System.Drawing.Point(15, 25);
            this.labelDefaultOutput.Text = "默认输出路径:";
            this.labelDefaultOutput.AutoSize = true;

            this.txtDefaultOutput.Location = new System.Drawing.Point(110, 22);
            this.txtDefaultOutput.Width = 260;

            this.btnBrowseOutput.Location = new System.Drawing.Point(380, 20);
            this.btnBrowseOutput.Text = "浏览...";
            this.btnBrowseOutput.Click += new EventHandler(this.BtnBrowseOutput_Click);

            this.chkKeepDirTree.Location = new System.Drawing.Point(110, 55);
            this.chkKeepDirTree.Text = "批量导入时保持原始目录层级结构";
            this.chkKeepDirTree.AutoSize = true;

            this.labelDuplicate.Location = new System.Drawing.Point(15, 85);
            this.labelDuplicate.Text = "文件重复处理:";
            this.labelDuplicate.AutoSize = true;

            this.cboDuplicateAction.Location = new System.Drawing.Point(110, 82);
            this.cboDuplicateAction.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboDuplicateAction.Width = 150;

            this.groupBoxOutput.Controls.AddRange(new Control[] { this.labelDefaultOutput, this.txtDefaultOutput, this.btnBrowseOutput, this.chkKeepDirTree, this.labelDuplicate, this.cboDuplicateAction });

            // Post Actions
            this.groupBoxPostAction.Text = "任务过程与完成动作";
            this.groupBoxPostAction.Location = new System.Drawing.Point(12, 410);
            this.groupBoxPostAction.Size = new System.Drawing.Size(460, 90);

            this.labelPostAction.Location = new System.Drawing.Point(15, 25);
            this.labelPostAction.Text = "系统操作:";
            this.labelPostAction.AutoSize = true;

            this.cboPostAction.Location = new System.Drawing.Point(80, 22);
            this.cboPostAction.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboPostAction.Width = 120;
            this.cboPostAction.TabIndex = 0;

            this.labelNotification.Location = new System.Drawing.Point(220, 25);
            this.labelNotification.Text = "全部完成通知:";
            this.labelNotification.AutoSize = true;

            this.cboNotification.Location = new System.Drawing.Point(300, 22);
            this.cboNotification.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboNotification.Width = 120;
            this.cboNotification.TabIndex = 1;

            this.chkHideToTray.Location = new System.Drawing.Point(15, 55);
            this.chkHideToTray.Text = "转换过程中自动隐藏到系统托盘";
            this.chkHideToTray.AutoSize = true;
            this.chkHideToTray.TabIndex = 2;

            this.chkPlaySoundOnSingle.Location = new System.Drawing.Point(220, 55);
            this.chkPlaySoundOnSingle.Text = "单个文件完成时播放提示音";
            this.chkPlaySoundOnSingle.AutoSize = true;
            this.chkPlaySoundOnSingle.TabIndex = 3;

            this.groupBoxPostAction.Controls.AddRange(new Control[] { this.labelPostAction, this.cboPostAction, this.labelNotification, this.cboNotification, this.chkHideToTray, this.chkPlaySoundOnSingle });

            // System Integration
            this.groupBoxSystemIntegration = new GroupBox();
            this.btnRegisterContext = new Button();
            this.btnUnregisterContext = new Button();
            this.btnAddToPath = new Button();

            this.groupBoxSystemIntegration.Text = "系统集成";
            this.groupBoxSystemIntegration.Location = new System.Drawing.Point(12, 510);
            this.groupBoxSystemIntegration.Size = new System.Drawing.Size(460, 60);

            this.btnRegisterContext.Location = new System.Drawing.Point(15, 20);
            this.btnRegisterContext.Size = new System.Drawing.Size(150, 28);
            this.btnRegisterContext.Text = "注册右键菜单";
            this.btnRegisterContext.Click += new EventHandler(this.BtnRegisterContext_Click);

            this.btnUnregisterContext.Location = new System.Drawing.Point(180, 20);
            this.btnUnregisterContext.Size = new System.Drawing.Size(150, 28);
            this.btnUnregisterContext.Text = "取消右键菜单";
            this.btnUnregisterContext.Click += new EventHandler(this.BtnUnregisterContext_Click);

            this.btnAddToPath.Location = new System.Drawing.Point(340, 20);
            this.btnAddToPath.Size = new System.Drawing.Size(100, 28);
            this.btnAddToPath.Text = "加到 PATH";
            this.btnAddToPath.Click += new EventHandler(this.BtnAddToPath_Click);

            this.groupBoxSystemIntegration.Controls.AddRange(new Control[] { this.btnRegisterContext, this.btnUnregisterContext, this.btnAddToPath });

            // Buttons
            this.btnSave.Location = new System.Drawing.Point(290, 580);
            this.btnSave.Size = new System.Drawing.Size(80, 30);
            this.btnSave.Text = "保存";
            this.btnSave.Click += new EventHandler(this.BtnSave_Click);

            this.btnCancel.Location = new System.Drawing.Point(390, 580);
            this.btnCancel.Size = new System.Drawing.Size(80, 30);
            this.btnCancel.Text = "取消";
            this.btnCancel.Click += new EventHandler(this.BtnCancel_Click);

            // Form
            this.ClientSize = new System.Drawing.Size(484, 625);
            this.Controls.AddRange(new Control[] { this.groupBoxPaths, this.groupBoxPerformance, this.groupBoxOutput, this.groupBoxPostAction, this.groupBoxSystemIntegration, this.btnSave, this.btnCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "系统设置";
            ((System.ComponentModel.ISupportInitialize)this.numCpuThreads).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.numMaxConcurrent).EndInit();
            this.ResumeLayout(false);
        }
    }
}
