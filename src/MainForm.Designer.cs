using System.Windows.Forms;
using System.Drawing;

namespace MultiFormatConverter
{
    partial class MainForm
    {
        #region Designer Fields
        private System.ComponentModel.IContainer components = null;

        private MenuStrip menuStrip;
        private ToolStripMenuItem menuFile;
        private ToolStripMenuItem menuAddFiles;
        private ToolStripMenuItem menuAddFolder;
        private ToolStripSeparator toolStripSep1;
        private ToolStripMenuItem menuClearList;
        private ToolStripSeparator toolStripSep2;
        private ToolStripMenuItem menuExit;
        private ToolStripMenuItem menuSettings;
        private ToolStripMenuItem menuExtensions;
        private ToolStripMenuItem menuExtendPdfTools;
        private ToolStripMenuItem menuTextTools;
        private ToolStripMenuItem menuAudioTools;
        private ToolStripMenuItem menuImageTools;
        private ToolStripMenuItem menuVideoTools;
        private ToolStripMenuItem menuHelp;
        private ToolStripMenuItem menuAbout;

        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusLabelState;
        private ToolStripProgressBar statusProgressBar;
        private ToolStripStatusLabel statusLabelProgress;
        private ToolStripStatusLabel statusLabelTime;
        private ToolStripStatusLabel statusLabelTools;

        private TabControl tabControlMain;
        private TabPage tabPageFileIO;
        private TabPage tabPageFormat;
        private TabPage tabPageTemplate;
        private TabPage tabPageHelp;

        // Tab 1 Controls
        private Panel panelFileToolbar;
        private Button btnStartConvert;
        private Button btnPause;
        private Button btnStop;
        private DataGridView dgvFiles;
        private DataGridViewTextBoxColumn colFileName;
        private DataGridViewTextBoxColumn colExtension;
        private DataGridViewTextBoxColumn colSourcePath;
        private DataGridViewTextBoxColumn colOutputPath;
        private DataGridViewTextBoxColumn colStatus;
        private DataGridViewTextBoxColumn colProgress;
        private ContextMenu contextMenuFiles;
        private MenuItem menuFilePreview;
        private MenuItem menuOpenOutputFolder;
        private MenuItem menuFileRemove;
        private MenuItem menuFileProperties;
        private SplitContainer splitContainerFiles;
        private DataGridView dgvOutputFiles;
        private DataGridViewTextBoxColumn colOutFileName;
        private DataGridViewTextBoxColumn colOutFormat;
        private DataGridViewTextBoxColumn colOutPath;
        private DataGridViewTextBoxColumn colOutStatus;
        private ContextMenu contextMenuOutputFiles;
        private MenuItem menuOutOpenFolder;
        private MenuItem menuOutProperties;
        private MenuItem menuOutRemove;

        // Tab 2 (Format) Controls
        private Label lblExtensions;
        private ListBox lbExtensions;
        private Label lblTemplate;
        private ComboBox cboTemplate;
        private Label lblTargetFormat;
        private ComboBox cboTargetFormat;
        private Label lblParams;
        private TextBox txtParams;
        private Label lblMixedWarning;

        // Tab 3 (Template Editor) Controls
        private SplitContainer splitContainerTemplate;
        private ListView lvTemplates;
        private ColumnHeader colTemplateName;
        private ColumnHeader colTemplateFormat;
        private ColumnHeader colTemplateCategory;
        private ContextMenu contextMenuTemplate;
        private MenuItem menuTemplateEdit;
        private MenuItem menuTemplateDelete;

        private Label lblTplName;
        private TextBox txtTplName;
        private Label lblTplFormat;
        private ComboBox cboTplFormat;
        private Label lblTplSourceFormat;
        private ComboBox cboTplSourceFormat;
        private Panel panelDynamicParams;
        private Label lblTplPreview;
        private TextBox txtTplPreview;
        private Button btnTplSave;
        private Button btnTplAddNew;

        // Tab 4 (Help) Controls
        private SplitContainer splitContainerHelp;
        private RichTextBox rtbHelpText;
        private TextBox txtLog;
        private Button btnClearLog;

        // Tray Icon
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        private ToolStripMenuItem trayMenuShow;
        private ToolStripMenuItem trayMenuExit;
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Initialization
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            // Tray Icon Setup
            this.trayIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.trayMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.trayMenuShow = new System.Windows.Forms.ToolStripMenuItem();
            this.trayMenuExit = new System.Windows.Forms.ToolStripMenuItem();

            this.trayMenu.Items.AddRange(new ToolStripItem[] { this.trayMenuShow, this.trayMenuExit });
            this.trayMenu.Name = "trayMenu";
            this.trayMenu.Size = new System.Drawing.Size(125, 48);

            this.trayMenuShow.Name = "trayMenuShow";
            this.trayMenuShow.Size = new System.Drawing.Size(124, 22);
            this.trayMenuShow.Text = "显示界面";
            this.trayMenuShow.Click += TrayMenuShow_Click;

            this.trayMenuExit.Name = "trayMenuExit";
            this.trayMenuExit.Size = new System.Drawing.Size(124, 22);
            this.trayMenuExit.Text = "退出";
            this.trayMenuExit.Click += MenuExit_Click;

            this.trayIcon.ContextMenuStrip = this.trayMenu;
            this.trayIcon.Text = "兔子快转";

            // Menu Strip
            this.menuStrip = new MenuStrip();
            this.menuFile = new ToolStripMenuItem();
            this.menuAddFiles = new ToolStripMenuItem();
            this.menuAddFolder = new ToolStripMenuItem();
            this.toolStripSep1 = new ToolStripSeparator();
            this.menuClearList = new ToolStripMenuItem();
            this.toolStripSep2 = new ToolStripSeparator();
            this.menuExit = new ToolStripMenuItem();
            this.menuSettings = new ToolStripMenuItem();
            this.menuExtensions = new ToolStripMenuItem();
            this.menuExtendPdfTools = new ToolStripMenuItem();
            this.menuHelp = new ToolStripMenuItem();
            this.menuAbout = new ToolStripMenuItem();

            this.menuStrip.SuspendLayout();

            this.menuStrip.Items.AddRange(new ToolStripItem[] { this.menuFile, this.menuSettings, this.menuExtensions, this.menuHelp });
            this.menuStrip.Location = new Point(0, 0);
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.TabIndex = 0;

            // File Menu
            this.menuFile.DropDownItems.AddRange(new ToolStripItem[] {
                this.menuAddFiles, this.menuAddFolder, this.toolStripSep1,
                this.menuClearList, this.toolStripSep2, this.menuExit
            });
            this.menuFile.Text = "文件(&F)";
            this.menuFile.Name = "menuFile";

            this.menuAddFiles.Text = "添加文件(&A)";
            this.menuAddFiles.Name = "menuAddFiles";
            this.menuAddFiles.ShortcutKeys = Keys.Control | Keys.O;
            this.menuAddFiles.Click += MenuAddFiles_Click;

            this.menuAddFolder.Text = "添加文件夹(&D)";
            this.menuAddFolder.Name = "menuAddFolder";
            this.menuAddFolder.ShortcutKeys = Keys.Control | Keys.Shift | Keys.O;
            this.menuAddFolder.Click += MenuAddFolder_Click;

            this.menuClearList.Text = "清空列表(&L)";
            this.menuClearList.Name = "menuClearList";
            this.menuClearList.ShortcutKeys = Keys.RButton | Keys.MButton | Keys.Back | Keys.Space | Keys.Control;
            this.menuClearList.Click += MenuClearList_Click;

            this.menuExit.Text = "退出(&X)";
            this.menuExit.Name = "menuExit";
            this.menuExit.ShortcutKeys = Keys.F4 | Keys.Alt;
            this.menuExit.Click += MenuExit_Click;

            // Settings Menu
            this.menuSettings.Text = "设置(&S)";
            this.menuSettings.Name = "menuSettings";
            this.menuSettings.Click += MenuSettings_Click;

            // Extensions Menu
            this.menuExtensions.Text = "扩展功能(&E)";
            this.menuExtensions.Name = "menuExtensions";

            this.menuExtendPdfTools.Text = "PDF 扩展工具(&P)";
            this.menuExtendPdfTools.Name = "menuExtendPdfTools";
            this.menuExtendPdfTools.Click += MenuExtendPdfTools_Click;

            this.menuTextTools = new ToolStripMenuItem();
            this.menuTextTools.Text = "文本合并分割(&T)";
            this.menuTextTools.Name = "menuTextTools";
            this.menuTextTools.Click += MenuTextTools_Click;

            this.menuAudioTools = new ToolStripMenuItem();
            this.menuAudioTools.Text = "音频合并分割(&A)";
            this.menuAudioTools.Name = "menuAudioTools";
            this.menuAudioTools.Click += MenuAudioTools_Click;

            this.menuImageTools = new ToolStripMenuItem();
            this.menuImageTools.Text = "图片合并分割(&I)";
            this.menuImageTools.Name = "menuImageTools";
            this.menuImageTools.Click += MenuImageTools_Click;

            this.menuVideoTools = new ToolStripMenuItem();
            this.menuVideoTools.Text = "视频合并分割(&V)";
            this.menuVideoTools.Name = "menuVideoTools";
            this.menuVideoTools.Click += MenuVideoTools_Click;

            this.menuExtensions.DropDownItems.AddRange(new ToolStripItem[] { this.menuExtendPdfTools, this.menuTextTools, this.menuAudioTools, this.menuImageTools, this.menuVideoTools });

            // Help Menu
            this.menuHelp.DropDownItems.AddRange(new ToolStripItem[] { this.menuAbout });
            this.menuHelp.Text = "帮助(&H)";
            this.menuHelp.Name = "menuHelp";

            this.menuAbout.Text = "关于(&A)";
            this.menuAbout.Name = "menuAbout";
            this.menuAbout.Click += MenuAbout_Click;

            // Status Strip
            this.statusStrip = new StatusStrip();
            this.statusLabelState = new ToolStripStatusLabel();
            this.statusProgressBar = new ToolStripProgressBar();
            this.statusLabelProgress = new ToolStripStatusLabel();
            this.statusLabelTime = new ToolStripStatusLabel();
            this.statusLabelTools = new ToolStripStatusLabel();

            this.statusStrip.SuspendLayout();

            this.statusStrip.Items.AddRange(new ToolStripItem[] {
                this.statusLabelState,
                this.statusProgressBar,
                this.statusLabelProgress,
                this.statusLabelTime,
                this.statusLabelTools
            });
            this.statusStrip.Location = new Point(0, 0);
            this.statusStrip.Dock = DockStyle.Bottom;
            this.statusStrip.Name = "statusStrip";

            this.statusLabelState.Text = "就绪";
            this.statusLabelState.Name = "statusLabelState";

            this.statusProgressBar.Name = "statusProgressBar";
            this.statusProgressBar.Size = new Size(200, 16);
            this.statusProgressBar.Minimum = 0;
            this.statusProgressBar.Maximum = 100;

            this.statusLabelProgress.Text = "进度: 0/0";
            this.statusLabelProgress.Name = "statusLabelProgress";

            this.statusLabelTime.Text = "";
            this.statusLabelTime.Name = "statusLabelTime";
            this.statusLabelTime.Spring = true;
            this.statusLabelTime.TextAlign = ContentAlignment.MiddleRight;

            this.statusLabelTools.Text = "FFmpeg: 检测中...";
            this.statusLabelTools.Name = "statusLabelTools";

            // Tab Control
            this.tabControlMain = new TabControl();
            this.tabPageFileIO = new TabPage();
            this.tabPageFormat = new TabPage();
            this.tabPageTemplate = new TabPage();
            this.tabPageHelp = new TabPage();

            // Help controls
            this.splitContainerHelp = new SplitContainer();
            this.rtbHelpText = new RichTextBox();
            this.txtLog = new TextBox();
            this.btnClearLog = new Button();

            this.tabControlMain.SuspendLayout();
            this.tabPageFileIO.SuspendLayout();
            this.tabPageFormat.SuspendLayout();
            this.tabPageTemplate.SuspendLayout();
            this.tabPageHelp.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.splitContainerHelp).BeginInit();
            this.splitContainerHelp.Panel1.SuspendLayout();
            this.splitContainerHelp.Panel2.SuspendLayout();
            this.splitContainerHelp.SuspendLayout();
            this.SuspendLayout();

            this.tabControlMain.Controls.Add(this.tabPageFileIO);
            this.tabControlMain.Controls.Add(this.tabPageFormat);
            this.tabControlMain.Controls.Add(this.tabPageTemplate);
            this.tabControlMain.Controls.Add(this.tabPageHelp);
            this.tabControlMain.Dock = DockStyle.Fill;
            this.tabControlMain.Name = "tabControlMain";
            this.tabControlMain.TabIndex = 1;

            this.tabPageFileIO.Text = "文件输入输出";
            this.tabPageFileIO.Name = "tabPageFileIO";

            // Initialize file IO controls
            InitializeFileIOControls();

            this.tabPageFormat.Text = "转换格式";
            this.tabPageFormat.Name = "tabPageFormat";
            this.tabPageFormat.Padding = new Padding(12);

            InitializeFormatTabControls();

            this.tabPageTemplate.Text = "参数模板设置";
            this.tabPageTemplate.Name = "tabPageTemplate";

            InitializeTemplateTabControls();

            this.tabPageHelp.Text = "帮助";
            this.tabPageHelp.Name = "tabPageHelp";
            this.tabPageHelp.Controls.Add(splitContainerHelp);

            // Help Split
            splitContainerHelp.Dock = DockStyle.Fill;
            splitContainerHelp.Orientation = Orientation.Horizontal;
            splitContainerHelp.SplitterDistance = 200;
            splitContainerHelp.Name = "splitContainerHelp";

            rtbHelpText.Dock = DockStyle.Fill;
            rtbHelpText.Name = "rtbHelpText";
            rtbHelpText.ReadOnly = true;
            rtbHelpText.Font = new Font("Microsoft YaHei UI", 9.5f);
            splitContainerHelp.Panel1.Controls.Add(rtbHelpText);

            btnClearLog.Text = "清空日志";
            btnClearLog.Dock = DockStyle.Bottom;
            btnClearLog.Height = 28;
            btnClearLog.Name = "btnClearLog";
            btnClearLog.Click += BtnClearLog_Click;

            txtLog.Dock = DockStyle.Fill;
            txtLog.Name = "txtLog";
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Both;
            txtLog.WordWrap = false;
            txtLog.Font = new Font("Consolas", 9f);
            txtLog.BackColor = Color.FromArgb(30, 30, 30);
            txtLog.ForeColor = Color.FromArgb(200, 200, 200);

            splitContainerHelp.Panel2.Controls.Add(txtLog);
            splitContainerHelp.Panel2.Controls.Add(btnClearLog);

            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1050, 620);
            this.Controls.Add(this.tabControlMain);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.menuStrip);
            this.MainMenuStrip = this.menuStrip;
            this.MinimumSize = new Size(850, 500);
            this.Name = "MainForm";
            this.Text = "兔子快转";
            this.Font = new Font("Microsoft YaHei UI", 9f);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormClosing += MainForm_FormClosing;

            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.panelFileToolbar.ResumeLayout(false);
            this.panelFileToolbar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.dgvFiles).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.dgvOutputFiles).EndInit();
            this.splitContainerFiles.Panel1.ResumeLayout(false);
            this.splitContainerFiles.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)this.splitContainerFiles).EndInit();
            this.splitContainerFiles.ResumeLayout(false);
            this.splitContainerTemplate.Panel1.ResumeLayout(false);
            this.splitContainerTemplate.Panel2.ResumeLayout(false);
            this.splitContainerTemplate.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.splitContainerTemplate).EndInit();
            this.splitContainerTemplate.ResumeLayout(false);
            this.splitContainerHelp.Panel1.ResumeLayout(false);
            this.splitContainerHelp.Panel2.ResumeLayout(false);
            this.splitContainerHelp.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.splitContainerHelp).EndInit();
            this.splitContainerHelp.ResumeLayout(false);
            this.tabPageFileIO.ResumeLayout(false);
            this.tabPageFormat.ResumeLayout(false);
            this.tabPageFormat.PerformLayout();
            this.tabPageTemplate.ResumeLayout(false);
            this.tabPageHelp.ResumeLayout(false);
            this.tabControlMain.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #region Tab 1 File IO Controls
        private void InitializeFileIOControls()
        {
            this.panelFileToolbar = new Panel();
            this.btnStartConvert = new Button();
            this.btnPause = new Button();
            this.btnStop = new Button();
            this.dgvFiles = new DataGridView();
            this.colFileName = new DataGridViewTextBoxColumn();
            this.colExtension = new DataGridViewTextBoxColumn();
            this.colSourcePath = new DataGridViewTextBoxColumn();
            this.colOutputPath = new DataGridViewTextBoxColumn();
            this.colStatus = new DataGridViewTextBoxColumn();
            this.colProgress = new DataGridViewTextBoxColumn();
            this.splitContainerFiles = new SplitContainer();
            this.dgvOutputFiles = new DataGridView();
            this.colOutFileName = new DataGridViewTextBoxColumn();
            this.colOutFormat = new DataGridViewTextBoxColumn();
            this.colOutPath = new DataGridViewTextBoxColumn();
            this.colOutStatus = new DataGridViewTextBoxColumn();
            this.contextMenuOutputFiles = new ContextMenu();
            this.menuOutOpenFolder = new MenuItem();
            this.menuOutProperties = new MenuItem();
            this.menuOutRemove = new MenuItem();

            // Context Menu
            this.contextMenuFiles = new ContextMenu();
            this.menuFilePreview = new MenuItem();
            this.menuFileProperties = new MenuItem();
            this.menuOpenOutputFolder = new MenuItem();
            this.menuFileRemove = new MenuItem();

            this.panelFileToolbar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.splitContainerFiles).BeginInit();
            this.splitContainerFiles.Panel1.SuspendLayout();
            this.splitContainerFiles.Panel2.SuspendLayout();
            this.splitContainerFiles.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.dgvFiles).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.dgvOutputFiles).BeginInit();

            this.tabPageFileIO.Controls.Add(this.splitContainerFiles);
            this.tabPageFileIO.Controls.Add(this.panelFileToolbar);

            this.panelFileToolbar.Dock = DockStyle.Top;
            this.panelFileToolbar.Height = 70;
            this.panelFileToolbar.Name = "panelFileToolbar";
            this.panelFileToolbar.Padding = new Padding(6);
            this.panelFileToolbar.TabIndex = 1;

            this.btnStartConvert.Text = "开始转换";
            this.btnStartConvert.Location = new Point(8, 8);
            this.btnStartConvert.Size = new Size(80, 28);
            this.btnStartConvert.Name = "btnStartConvert";
            this.btnStartConvert.TabIndex = 0;
            this.btnStartConvert.Click += BtnStartConvert_Click;

            this.btnPause.Text = "暂停";
            this.btnPause.Location = new Point(98, 8);
            this.btnPause.Size = new Size(60, 28);
            this.btnPause.Name = "btnPause";
            this.btnPause.TabIndex = 1;
            this.btnPause.Enabled = false;
            this.btnPause.Click += BtnPause_Click;

            this.btnStop.Text = "停止";
            this.btnStop.Location = new Point(168, 8);
            this.btnStop.Size = new Size(60, 28);
            this.btnStop.Name = "btnStop";
            this.btnStop.TabIndex = 2;
            this.btnStop.Enabled = false;
            this.btnStop.Click += BtnStop_Click;

            this.panelFileToolbar.Controls.AddRange(new Control[] {
                this.btnStartConvert, this.btnPause, this.btnStop
            });

            // Context Menu Setup
            this.contextMenuFiles.MenuItems.AddRange(new MenuItem[] {
                this.menuFilePreview, this.menuOpenOutputFolder, this.menuFileProperties, this.menuFileRemove
            });

            this.menuFilePreview.Text = "预览原文件";
            this.menuFilePreview.Name = "menuFilePreview";
            this.menuFilePreview.Click += MenuFilePreview_Click;

            this.menuOpenOutputFolder.Text = "打开输出文件夹";
            this.menuOpenOutputFolder.Name = "menuOpenOutputFolder";
            this.menuOpenOutputFolder.Click += MenuOpenOutputFolder_Click;

            this.menuFileRemove.Text = "移除";
            this.menuFileRemove.Name = "menuFileRemove";
            this.menuFileRemove.Click += MenuFileRemove_Click;

            this.menuFileProperties.Text = "文件属性";
            this.menuFileProperties.Name = "menuFileProperties";
            this.menuFileProperties.Click += MenuFileProperties_Click;

            this.dgvFiles.Dock = DockStyle.Fill;
            this.dgvFiles.Name = "dgvFiles";
            this.dgvFiles.TabIndex = 0;
            this.dgvFiles.StandardTab = true;
            this.dgvFiles.AllowUserToAddRows = false;
            this.dgvFiles.AllowUserToDeleteRows = false;
            this.dgvFiles.ReadOnly = true;
            this.dgvFiles.AccessibleName = "输入文件列表";
            this.dgvFiles.AccessibleDescription = "用于展示待转换源文件信息的表格";
            this.dgvFiles.AccessibleRole = AccessibleRole.Table;
            this.dgvFiles.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.dgvFiles.MultiSelect = true;
            this.dgvFiles.RowHeadersVisible = false;
            this.dgvFiles.AllowDrop = true;
            this.dgvFiles.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvFiles.Columns.AddRange(new DataGridViewColumn[] {
                this.colFileName, this.colExtension, this.colSourcePath, this.colOutputPath, this.colStatus, this.colProgress
            });
            this.dgvFiles.DragEnter += DgvFiles_DragEnter;
            this.dgvFiles.DragDrop += DgvFiles_DragDrop;
            this.dgvFiles.KeyDown += DgvFiles_KeyDown;
            this.dgvFiles.CellMouseDown += DgvFiles_CellMouseDown;
            this.dgvFiles.MouseUp += DgvFiles_MouseUp;
            this.dgvFiles.KeyUp += DgvFiles_KeyUp;

            this.colFileName.Name = "colFileName";
            this.colFileName.HeaderText = "文件名";
            this.colFileName.FillWeight = 25F;

            this.colExtension.Name = "colExtension";
            this.colExtension.HeaderText = "扩展名";
            this.colExtension.FillWeight = 8F;

            this.colSourcePath.Name = "colSourcePath";
            this.colSourcePath.HeaderText = "源路径";
            this.colSourcePath.FillWeight = 30F;

            this.colOutputPath.Name = "colOutputPath";
            this.colOutputPath.HeaderText = "输出路径";
            this.colOutputPath.FillWeight = 20F;

            this.colStatus.Name = "colStatus";
            this.colStatus.HeaderText = "状态";
            this.colStatus.FillWeight = 10F;

            this.colProgress.Name = "colProgress";
            this.colProgress.HeaderText = "进度";
            this.colProgress.FillWeight = 7F;

            this.splitContainerFiles.Dock = DockStyle.Fill;
            this.splitContainerFiles.Name = "splitContainerFiles";
            this.splitContainerFiles.Orientation = Orientation.Horizontal;
            this.splitContainerFiles.SplitterDistance = 200;
            this.splitContainerFiles.TabStop = false;

            this.splitContainerFiles.Panel1.Controls.Add(this.dgvFiles);
            this.splitContainerFiles.Panel2.Controls.Add(this.dgvOutputFiles);

            // Output Files Context Menu
            this.contextMenuOutputFiles.MenuItems.AddRange(new MenuItem[] {
                this.menuOutOpenFolder, this.menuOutProperties, this.menuOutRemove
            });
            this.menuOutOpenFolder.Text = "打开输出文件夹";
            this.menuOutOpenFolder.Name = "menuOutOpenFolder";
            this.menuOutOpenFolder.Click += MenuOutOpenFolder_Click;

            this.menuOutProperties.Text = "文件属性";
            this.menuOutProperties.Name = "menuOutProperties";
            this.menuOutProperties.Click += MenuOutProperties_Click;

            this.menuOutRemove.Text = "移除列表项";
            this.menuOutRemove.Name = "menuOutRemove";
            this.menuOutRemove.Click += MenuOutRemove_Click;

            this.dgvOutputFiles.Dock = DockStyle.Fill;
            this.dgvOutputFiles.Name = "dgvOutputFiles";
            this.dgvOutputFiles.AllowUserToAddRows = false;
            this.dgvOutputFiles.AllowUserToDeleteRows = false;
            this.dgvOutputFiles.ReadOnly = true;
            this.dgvOutputFiles.AccessibleName = "输出文件列表";
            this.dgvOutputFiles.AccessibleDescription = "用于展示已成功转换完毕文件信息的表格";
            this.dgvOutputFiles.AccessibleRole = AccessibleRole.Table;
            this.dgvOutputFiles.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.dgvOutputFiles.MultiSelect = true;
            this.dgvOutputFiles.RowHeadersVisible = false;
            this.dgvOutputFiles.StandardTab = true;
            this.dgvOutputFiles.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvOutputFiles.Columns.AddRange(new DataGridViewColumn[] {
                this.colOutFileName, this.colOutFormat, this.colOutPath, this.colOutStatus
            });
            this.dgvOutputFiles.CellMouseDown += DgvOutputFiles_CellMouseDown;
            this.dgvOutputFiles.MouseUp += DgvOutputFiles_MouseUp;
            this.dgvOutputFiles.KeyUp += DgvOutputFiles_KeyUp;

            this.colOutFileName.Name = "colOutFileName";
            this.colOutFileName.HeaderText = "输出文件名";
            this.colOutFileName.FillWeight = 25F;

            this.colOutFormat.Name = "colOutFormat";
            this.colOutFormat.HeaderText = "格式";
            this.colOutFormat.FillWeight = 10F;

            this.colOutPath.Name = "colOutPath";
            this.colOutPath.HeaderText = "路径";
            this.colOutPath.FillWeight = 45F;

            this.colOutStatus.Name = "colOutStatus";
            this.colOutStatus.HeaderText = "状态";
            this.colOutStatus.FillWeight = 20F;
        }
        #endregion

        #region Tab 2 Format Controls
        private void InitializeFormatTabControls()
        {
            this.lblExtensions = new Label();
            this.lbExtensions = new ListBox();
            this.lblTemplate = new Label();
            this.cboTemplate = new ComboBox();
            this.lblTargetFormat = new Label();
            this.cboTargetFormat = new ComboBox();
            this.lblParams = new Label();
            this.txtParams = new TextBox();
            this.lblMixedWarning = new Label();

            // Left Panel
            this.lblExtensions.Text = "当前任务扩展名:";
            this.lblExtensions.Location = new Point(15, 20);
            this.lblExtensions.Size = new Size(120, 20);
            this.lblExtensions.Name = "lblExtensions";

            this.lbExtensions.Location = new Point(15, 45);
            this.lbExtensions.Size = new Size(130, 240);
            this.lbExtensions.Name = "lbExtensions";
            this.lbExtensions.TabIndex = 0;
            this.lbExtensions.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;

            // Right Panel
            this.lblTemplate.Text = "参数模板:";
            this.lblTemplate.Location = new Point(165, 20);
            this.lblTemplate.Size = new Size(70, 20);
            this.lblTemplate.Name = "lblTemplate";
            this.lblTemplate.TextAlign = ContentAlignment.MiddleRight;

            this.cboTemplate.Location = new Point(240, 18);
            this.cboTemplate.Size = new Size(400, 22);
            this.cboTemplate.Name = "cboTemplate";
            this.cboTemplate.TabIndex = 1;
            this.cboTemplate.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboTemplate.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            this.lblTargetFormat.Text = "目标格式:";
            this.lblTargetFormat.Location = new Point(165, 55);
            this.lblTargetFormat.Size = new Size(70, 20);
            this.lblTargetFormat.Name = "lblTargetFormat";
            this.lblTargetFormat.TextAlign = ContentAlignment.MiddleRight;

            this.cboTargetFormat.Location = new Point(240, 53);
            this.cboTargetFormat.Size = new Size(200, 22);
            this.cboTargetFormat.Name = "cboTargetFormat";
            this.cboTargetFormat.TabIndex = 2;
            this.cboTargetFormat.DropDownStyle = ComboBoxStyle.DropDownList;

            this.lblParams.Text = "执行参数:";
            this.lblParams.Location = new Point(165, 90);
            this.lblParams.Size = new Size(70, 20);
            this.lblParams.Name = "lblParams";
            this.lblParams.TextAlign = ContentAlignment.MiddleRight;

            this.txtParams.Location = new Point(240, 88);
            this.txtParams.Size = new Size(400, 120);
            this.txtParams.Name = "txtParams";
            this.txtParams.TabIndex = 3;
            this.txtParams.Multiline = true;
            this.txtParams.ReadOnly = true;
            this.txtParams.BackColor = SystemColors.Control;
            this.txtParams.ScrollBars = ScrollBars.Vertical;
            this.txtParams.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            this.lblMixedWarning.Text = "";
            this.lblMixedWarning.Location = new Point(240, 340);
            this.lblMixedWarning.Size = new Size(400, 40);
            this.lblMixedWarning.Name = "lblMixedWarning";
            this.lblMixedWarning.ForeColor = Color.OrangeRed;
            this.lblMixedWarning.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            this.tabPageFormat.Controls.AddRange(new Control[] {
                this.lblExtensions, this.lbExtensions,
                this.lblTemplate, this.cboTemplate,
                this.lblTargetFormat, this.cboTargetFormat,
                this.lblParams, this.txtParams,
                this.lblMixedWarning
            });
        }
        #endregion

        #region Tab 3 Template Editor Controls
        private void InitializeTemplateTabControls()
        {
            this.splitContainerTemplate = new SplitContainer();
            this.lvTemplates = new ListView();
            this.colTemplateName = new ColumnHeader();
            this.colTemplateFormat = new ColumnHeader();
            this.colTemplateCategory = new ColumnHeader();
            this.contextMenuTemplate = new ContextMenu();
            this.menuTemplateEdit = new MenuItem();
            this.menuTemplateDelete = new MenuItem();

            // Right Panel
            this.lblTplName = new Label();
            this.txtTplName = new TextBox();
            this.lblTplFormat = new Label();
            this.cboTplFormat = new ComboBox();
            this.lblTplSourceFormat = new Label();
            this.cboTplSourceFormat = new ComboBox();
            this.panelDynamicParams = new Panel();
            this.lblTplPreview = new Label();
            this.txtTplPreview = new TextBox();
            this.btnTplSave = new Button();
            this.btnTplAddNew = new Button();

            ((System.ComponentModel.ISupportInitialize)this.splitContainerTemplate).BeginInit();
            this.splitContainerTemplate.Panel1.SuspendLayout();
            this.splitContainerTemplate.Panel2.SuspendLayout();
            this.splitContainerTemplate.SuspendLayout();

            this.tabPageTemplate.Controls.Add(this.splitContainerTemplate);

            // --- Left: ListView ---
            this.splitContainerTemplate.Dock = DockStyle.Fill;
            // The tab page's size at the default ClientSize, so that the editor's anchors are
            // measured from it.
            this.splitContainerTemplate.Size = new Size(1042, 540);
            this.splitContainerTemplate.SplitterDistance = 280;
            this.splitContainerTemplate.Name = "splitContainerTemplate";

            this.lvTemplates.Dock = DockStyle.Fill;
            this.lvTemplates.Name = "lvTemplates";
            this.lvTemplates.View = View.Details;
            this.lvTemplates.FullRowSelect = true;
            this.lvTemplates.GridLines = true;
            this.lvTemplates.Columns.AddRange(new ColumnHeader[] {
                this.colTemplateName, this.colTemplateFormat, this.colTemplateCategory
            });
            this.lvTemplates.DoubleClick += LvTemplates_DoubleClick;
            this.lvTemplates.MouseUp += LvTemplates_MouseUp;
            this.lvTemplates.KeyUp += LvTemplates_KeyUp;

            this.colTemplateName.Text = "模板名称";
            this.colTemplateName.Width = 120;

            this.colTemplateFormat.Text = "目标格式";
            this.colTemplateFormat.Width = 70;

            this.colTemplateCategory.Text = "类别";
            this.colTemplateCategory.Width = 60;

            this.contextMenuTemplate.MenuItems.AddRange(new MenuItem[] {
                this.menuTemplateEdit, this.menuTemplateDelete
            });
            this.menuTemplateEdit.Text = "编辑";
            this.menuTemplateEdit.Name = "menuTemplateEdit";
            this.menuTemplateEdit.Click += LvTemplates_DoubleClick;

            this.menuTemplateDelete.Text = "删除";
            this.menuTemplateDelete.Name = "menuTemplateDelete";
            this.menuTemplateDelete.Click += MenuTemplateDelete_Click;

            this.splitContainerTemplate.Panel1.Controls.Add(this.lvTemplates);

            // --- Right: Editor ---
            this.lblTplName.Text = "模板名称:";
            this.lblTplName.Location = new Point(10, 15);
            this.lblTplName.Size = new Size(70, 20);
            this.lblTplName.TextAlign = ContentAlignment.MiddleRight;

            this.txtTplName.Location = new Point(85, 14);
            this.txtTplName.Size = new Size(300, 22);
            this.txtTplName.Name = "txtTplName";
            this.txtTplName.TabIndex = 0;
            this.txtTplName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            this.lblTplFormat.Text = "目标格式:";
            this.lblTplFormat.Location = new Point(10, 48);
            this.lblTplFormat.Size = new Size(70, 20);
            this.lblTplFormat.TextAlign = ContentAlignment.MiddleRight;

            this.cboTplFormat.Location = new Point(85, 46);
            this.cboTplFormat.Size = new Size(150, 22);
            this.cboTplFormat.Name = "cboTplFormat";
            this.cboTplFormat.TabIndex = 1;
            this.cboTplFormat.DropDownStyle = ComboBoxStyle.DropDown;
            this.cboTplFormat.TextChanged += CboTplFormat_TextChanged;

            this.lblTplSourceFormat = new Label();
            this.cboTplSourceFormat = new ComboBox();
            this.lblTplSourceFormat.Text = "源格式:";
            this.lblTplSourceFormat.Location = new Point(240, 48);
            this.lblTplSourceFormat.Size = new Size(60, 20);
            this.lblTplSourceFormat.TextAlign = ContentAlignment.MiddleRight;

            this.cboTplSourceFormat.Location = new Point(305, 46);
            this.cboTplSourceFormat.Size = new Size(100, 22);
            this.cboTplSourceFormat.Name = "cboTplSourceFormat";
            this.cboTplSourceFormat.DropDownStyle = ComboBoxStyle.DropDown;

            this.panelDynamicParams.Location = new Point(10, 80);
            this.panelDynamicParams.Size = new Size(480, 200);
            this.panelDynamicParams.Name = "panelDynamicParams";
            this.panelDynamicParams.AutoScroll = true;
            this.panelDynamicParams.BorderStyle = BorderStyle.FixedSingle;
            this.panelDynamicParams.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            this.lblTplPreview.Text = "命令行预览:";
            this.lblTplPreview.Location = new Point(10, 290);
            this.lblTplPreview.Size = new Size(75, 20);
            this.lblTplPreview.TextAlign = ContentAlignment.MiddleRight;
            this.lblTplPreview.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

            this.txtTplPreview.Location = new Point(85, 288);
            this.txtTplPreview.Size = new Size(400, 50);
            this.txtTplPreview.Name = "txtTplPreview";
            this.txtTplPreview.Multiline = true;
            this.txtTplPreview.ReadOnly = false;
            this.txtTplPreview.ScrollBars = ScrollBars.Vertical;
            this.txtTplPreview.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            this.btnTplSave.Text = "保存模板";
            this.btnTplSave.Location = new Point(85, 348);
            this.btnTplSave.Size = new Size(90, 28);
            this.btnTplSave.Name = "btnTplSave";
            this.btnTplSave.TabIndex = 10;
            this.btnTplSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnTplSave.Click += BtnTplSave_Click;

            this.btnTplAddNew.Text = "添加为新模板";
            this.btnTplAddNew.Location = new Point(185, 348);
            this.btnTplAddNew.Size = new Size(100, 28);
            this.btnTplAddNew.Name = "btnTplAddNew";
            this.btnTplAddNew.TabIndex = 11;
            this.btnTplAddNew.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnTplAddNew.Click += BtnTplAddNew_Click;

            this.splitContainerTemplate.Panel2.Controls.AddRange(new Control[] {
                this.lblTplName, this.txtTplName,
                this.lblTplFormat, this.cboTplFormat,
                this.lblTplSourceFormat, this.cboTplSourceFormat,
                this.panelDynamicParams,
                this.lblTplPreview, this.txtTplPreview,
                this.btnTplSave, this.btnTplAddNew
            });
        }
        #endregion
        #endregion
    }
}
