/*
 * Shows a fixed-size dialog with one checkable row per audio track, or per row the protected
 * constructor is handed, all checked at first, and an editable naming pattern. The public
 * constructor builds each row from the track index, the codec's display name and its extension,
 * using AudioProber. Only the OK handler sets SelectedIndices and NamingPattern. Cancel closes
 * through CancelButton and leaves them as an empty list and null, so callers must read
 * DialogResult first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MultiFormatConverter.Services;

namespace MultiFormatConverter
{
    /// <summary>
    /// 多音轨文件的音轨选择对话框。MainForm 在 OK 后读取 SelectedIndices（从 0 开始）和
    /// NamingPattern，交给 ConversionEngine.ExtractAudioStreamsAsync。
    /// </summary>
    public class MultiTrackSelectForm : Form
    {
        private Label lblFile;
        private CheckedListBox clbItems;
        private Label lblPattern;
        private TextBox txtPattern;
        private Button btnOK;
        private Button btnCancel;
        private Panel panelBottom;
        private Panel panelButtons;

        /// <summary>勾选的音轨（或声道）序号，从 0 开始</summary>
        public List<int> SelectedIndices { get; private set; } = new List<int>();

        /// <summary>输出文件命名规则</summary>
        public string NamingPattern { get; private set; }

        public MultiTrackSelectForm(string fileName, List<string> codecs)
            : this(fileName, codecs.Select((codec, i) => string.Format("音轨 {0}: {1} → .{2}",
                i, AudioProber.GetCodecDisplayName(codec), AudioProber.GetExtensionForCodec(codec))),
                "{filename}_track{track}.{ext}", "选择要提取的音轨")
        {
        }

        /// <summary>
        /// 每个条目一行，初始全部勾选。命名规则可用的占位符由调用方的预设决定。
        /// </summary>
        protected MultiTrackSelectForm(string fileName, IEnumerable<string> rows, string defaultPattern, string title)
        {
            InitializeComponent();
            this.Text = title;
            this.lblFile.Text = "文件: " + fileName;
            foreach (var row in rows)
            {
                // Rows are added in source order and never reordered, so a row's position is also
                // its zero-based track or channel number.
                this.clbItems.Items.Add(row, true);
            }
            this.txtPattern.Text = defaultPattern;
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            // CheckedIndices gives row positions in ascending order. For example, unchecking row 0
            // of three gives [1, 2].
            SelectedIndices = this.clbItems.CheckedIndices.Cast<int>().ToList();
            // Surrounding spaces are dropped, so a pattern of only spaces is passed on as an empty
            // string.
            NamingPattern = this.txtPattern.Text.Trim();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void InitializeComponent()
        {
            this.lblFile = new Label();
            this.clbItems = new CheckedListBox();
            this.lblPattern = new Label();
            this.txtPattern = new TextBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.panelBottom = new Panel();
            this.panelButtons = new Panel();
            this.panelBottom.SuspendLayout();
            this.SuspendLayout();

            // lblFile
            this.lblFile.Dock = DockStyle.Top;
            this.lblFile.Height = 30;
            this.lblFile.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // clbItems
            this.clbItems.Dock = DockStyle.Fill;
            this.clbItems.CheckOnClick = true;

            // lblPattern
            this.lblPattern.Dock = DockStyle.Top;
            this.lblPattern.Height = 24;
            this.lblPattern.Text = "命名规则:";

            // txtPattern
            this.txtPattern.Dock = DockStyle.Top;

            // btnOK
            this.btnOK.Dock = DockStyle.Right;
            this.btnOK.Width = 90;
            this.btnOK.Text = "确定";
            this.btnOK.Click += new EventHandler(this.BtnOK_Click);

            // btnCancel
            this.btnCancel.Dock = DockStyle.Right;
            this.btnCancel.Width = 90;
            this.btnCancel.Text = "取消";
            this.btnCancel.DialogResult = DialogResult.Cancel;

            // panelButtons
            this.panelButtons.Controls.Add(this.btnOK);
            this.panelButtons.Controls.Add(this.btnCancel);
            this.panelButtons.Dock = DockStyle.Bottom;
            this.panelButtons.Height = 30;

            // panelBottom
            this.panelBottom.Controls.Add(this.txtPattern);
            this.panelBottom.Controls.Add(this.lblPattern);
            this.panelBottom.Controls.Add(this.panelButtons);
            this.panelBottom.Dock = DockStyle.Bottom;
            this.panelBottom.Height = 100;
            this.panelBottom.Padding = new Padding(10);

            // MultiTrackSelectForm
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7f, 17f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(480, 340);
            this.Controls.Add(this.clbItems);
            this.Controls.Add(this.lblFile);
            this.Controls.Add(this.panelBottom);
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9f);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MultiTrackSelectForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.panelBottom.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
