/*
 * Shows a read-only preview of a text file, capped in size, and reports whether the user confirmed
 * or asked to undo. The constructor builds the controls and then loads the file into the text box.
 * The caller reads DialogResult together with IsUndo after the dialog closes.
 */
using System;
using System.Windows.Forms;

namespace MultiFormatConverter
{
    public class TextPreviewForm : Form
    {
        private System.ComponentModel.IContainer components;
        private TextBox txtPreview;
        private Button btnConfirm;
        private Button btnUndo;
        private Label lblInfo;
        private Panel panelBottom;

        /// <summary>
        /// Set to true only by the undo button. Closing the window any other way also yields Cancel
        /// but leaves this false, so callers must check this flag to tell an undo apart from a
        /// plain close.
        /// </summary>
        public bool IsUndo { get; private set; } = false;

        public TextPreviewForm(string filePath)
        {
            InitializeComponent();
            LoadPreview(filePath);
        }

        private void LoadPreview(string filePath)
        {
            try
            {
                if (!System.IO.File.Exists(filePath))
                {
                    txtPreview.Text = "文件不存在。";
                    return;
                }

                const int maxLines = 1000;
                const long maxBytes = 1024 * 1024; // 1MB

                var sb = new System.Text.StringBuilder();
                int lineCount = 0;
                long totalBytes = 0;

                // To avoid loading extremely large files into a multiline TextBox (causing UI freeze),
                // we read line-by-line up to 1000 lines or 1MB.
                using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                using (var sr = new System.IO.StreamReader(fs, System.Text.Encoding.UTF8))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // The limits are checked only when another line has been read, so the
                        // truncation notice appears only if content remains. Bytes exclude line
                        // breaks and are counted after appending, so the last shown line may cross
                        // 1MB.
                        if (lineCount >= maxLines || totalBytes >= maxBytes)
                        {
                            sb.AppendLine("\n... [内容过长，仅展示前 1000 行/1MB 进行预览] ...");
                            break;
                        }

                        sb.AppendLine(line);
                        lineCount++;
                        totalBytes += System.Text.Encoding.UTF8.GetByteCount(line);
                    }
                }

                txtPreview.Text = sb.ToString();

                // The size label is set only on this success path. A missing file or an exception
                // leaves it blank.
                var info = new System.IO.FileInfo(filePath);
                lblInfo.Text = "文件大小: " + FormatSize(info.Length);
            }
            catch (Exception ex)
            {
                txtPreview.Text = "预览加载失败: " + ex.Message;
            }
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or TB is reached, then formats with up
        /// to two decimals. For example, 1536 becomes 1.5 KB and 0 becomes 0 B.
        /// </summary>
        private string FormatSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return string.Format("{0:0.##} {1}", len, sizes[order]);
        }

        private void BtnConfirm_Click(object sender, EventArgs e)
        {
            IsUndo = false;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void BtnUndo_Click(object sender, EventArgs e)
        {
            IsUndo = true;
            DialogResult = DialogResult.Cancel;
            Close();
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
        /// Docking runs from the last-added control backward. panelBottom therefore takes the
        /// bottom strip before txtPreview fills the rest, and btnConfirm sits at the far right with
        /// btnUndo to its left.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtPreview = new TextBox();
            this.btnConfirm = new Button();
            this.btnUndo = new Button();
            this.lblInfo = new Label();
            this.panelBottom = new Panel();
            this.panelBottom.SuspendLayout();
            this.SuspendLayout();

            // panelBottom
            this.panelBottom.Controls.Add(this.lblInfo);
            this.panelBottom.Controls.Add(this.btnUndo);
            this.panelBottom.Controls.Add(this.btnConfirm);
            this.panelBottom.Dock = DockStyle.Bottom;
            this.panelBottom.Height = 50;
            this.panelBottom.Padding = new Padding(10);

            // lblInfo
            this.lblInfo.Dock = DockStyle.Fill;
            this.lblInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblInfo.ForeColor = System.Drawing.Color.DimGray;

            // btnConfirm
            this.btnConfirm.Dock = DockStyle.Right;
            this.btnConfirm.Width = 100;
            this.btnConfirm.Text = "确认并关闭";
            this.btnConfirm.Click += new EventHandler(this.BtnConfirm_Click);

            // btnUndo
            this.btnUndo.Dock = DockStyle.Right;
            this.btnUndo.Width = 100;
            this.btnUndo.Text = "撤销操作";
            this.btnUndo.ForeColor = System.Drawing.Color.Red;
            this.btnUndo.Click += new EventHandler(this.BtnUndo_Click);

            // txtPreview
            this.txtPreview.Dock = DockStyle.Fill;
            this.txtPreview.Multiline = true;
            this.txtPreview.ScrollBars = ScrollBars.Both;
            this.txtPreview.ReadOnly = true;
            this.txtPreview.Font = new System.Drawing.Font("Consolas", 10f);
            this.txtPreview.BackColor = System.Drawing.SystemColors.Window;

            // TextPreviewForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(7f, 17f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(600, 450);
            this.Controls.Add(this.txtPreview);
            this.Controls.Add(this.panelBottom);
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9f);
            this.Name = "TextPreviewForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "合并预览";
            this.panelBottom.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
