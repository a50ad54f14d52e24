/*
 * Shows a read-only text report of one file's properties in a dialog that closes on Escape. The
 * constructor builds the controls, stores the path and calls LoadProperties. LoadProperties writes
 * the basic FileInfo fields, then picks one detail section based on the category FormatDefinitions
 * returns for the extension: an external ffprobe run for video, audio and unknown files,
 * System.Drawing for images, and version resource fields for everything else. Each detail method
 * catches its own errors and returns text, so most failures end up as lines in the report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using MultiFormatConverter.Models;
using MultiFormatConverter.Services;

using System.Drawing;

namespace MultiFormatConverter
{
    public class FilePropertiesForm : Form
    {
        /// <summary>
        /// Set once in the constructor and read by LoadProperties and the media probe.
        /// </summary>
        private string _filePath;
        private System.ComponentModel.IContainer components;
        private TextBox txtProperties;

        public FilePropertiesForm(string filePath)
        {
            // Must run before LoadProperties, which writes into txtProperties; that field is null
            // until it is created here.
            InitializeComponent();
            _filePath = filePath;
            this.Text = "文件属性 - " + Path.GetFileName(filePath);
            LoadProperties();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the form even while the text box has focus, and returning true marks
            // the key as handled so it goes no further.
            if (keyData == Keys.Escape)
            {
                this.Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void LoadProperties()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            try
            {
                // FileInfo reads the disk lazily, so for a missing file the name, directory and
                // extension lines are still written before Length throws and the catch below
                // appends the error.
                FileInfo fi = new FileInfo(_filePath);
                sb.AppendLine("【基础属性】");
                sb.AppendLine($"文件名: {fi.Name}");
                sb.AppendLine($"目录: {fi.DirectoryName}");
                sb.AppendLine($"扩展名: {fi.Extension}");
                sb.AppendLine($"大小: {FormatSize(fi.Length)}");
                sb.AppendLine($"创建时间: {fi.CreationTime:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"修改时间: {fi.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"只读: {(fi.IsReadOnly ? "是" : "否")}");
                sb.AppendLine();

                FileCategory cat = FormatDefinitions.GetCategory(fi.Extension);
                // Audio and unrecognised extensions, which may still be media files, go to the probe.
                if (cat == FileCategory.Video || cat == FileCategory.Audio || cat == FileCategory.Unknown)
                {
                    sb.AppendLine(GetMediaProperties(_filePath));
                }
                else if (cat == FileCategory.Image)
                {
                    sb.AppendLine(GetImageProperties(_filePath));
                }
                else
                {
                    sb.AppendLine(GetDocumentProperties(_filePath));
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"\n读取属性时发生错误: {ex.Message}");
            }
            
            this.txtProperties.Text = sb.ToString();
            // Clearing the selection keeps the report from opening fully highlighted and leaves
            // the caret at the top.
            this.txtProperties.SelectionStart = 0;
            this.txtProperties.SelectionLength = 0;
        }

        private string FormatSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            // The loop stops at TB, so even larger sizes stay in TB. With the 0.## format, 1536
            // bytes gives "1.5 KB" and 1024 gives "1 KB".
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }

        private string GetMediaProperties(string path)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("【媒体属性 (FFprobe)】");
            var settings = AppSettings.Load();
            var ff = ToolPathResolver.ResolveFfmpeg(settings.FfmpegPath, false);
            if (string.IsNullOrEmpty(ff) || !File.Exists(ff))
            {
                return sb.AppendLine("未找到 FFprobe 工具，无法读取媒体详细信息。").ToString();
            }
            // ffprobe is expected in the same directory as the resolved ffmpeg executable, and the
            // second existence check covers the case where it is not there.
            ff = Path.Combine(Path.GetDirectoryName(ff), "ffprobe.exe");
            if (!File.Exists(ff))
            {
                return sb.AppendLine("未找到 ffprobe.exe，无法读取媒体详细信息。").ToString();
            }

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(ff);
                // The compact format prints one line per stream or format section as
                // name|key=value|key=value. The quiet level keeps log noise out, and the path is
                // quoted so spaces survive.
                psi.Arguments = $"-v quiet -show_format -show_streams -print_format compact \"{path}\"";
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.StandardOutputEncoding = System.Text.Encoding.UTF8;
                
                using (var p = Process.Start(psi))
                {
                    // Stdout is read to the end before waiting, so the child cannot block on a
                    // full pipe. The 5000 ms wait therefore only starts once the output has
                    // closed.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    // 简单解析输出
                    string[] lines = output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var line in lines)
                    {
                        // These are plain substring replacements applied in this order. Keys not
                        // listed stay as key=value, and fields keep their | separators.
                        string outLine = line.Replace("stream|", "[流] ")
                                             .Replace("format|", "[格式] ")
                                             .Replace("codec_name=", "编码器: ")
                                             .Replace("codec_long_name=", "编码器全称: ")
                                             .Replace("codec_type=", "类型: ")
                                             .Replace("width=", "宽: ")
                                             .Replace("height=", "高: ")
                                             .Replace("pix_fmt=", "像素格式: ")
                                             .Replace("r_frame_rate=", "帧率: ")
                                             .Replace("duration=", "时长(秒): ")
                                             .Replace("bit_rate=", "码率(bps): ")
                                             .Replace("sample_rate=", "采样率: ")
                                             .Replace("channels=", "声道数: ")
                                             .Replace("size=", "大小: ")
                                             .Replace("format_name=", "封装格式: ")
                                             .Replace("format_long_name=", "封装格式全称: ");
                        sb.AppendLine(outLine);
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"获取媒体属性失败: {ex.Message}");
            }
            return sb.ToString();
        }

        private string GetImageProperties(string path)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("【图像属性】");
            try
            {
                // FileShare.ReadWrite still allows opening a file another process is writing. The
                // stream must outlive the Image, which is why the usings are nested in this order.
                using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                using (Image img = Image.FromStream(fs, false, false))
                {
                    sb.AppendLine($"分辨率: {img.Width} x {img.Height}");
                    sb.AppendLine($"像素格式: {img.PixelFormat}");
                    sb.AppendLine($"水平分辨率: {img.HorizontalResolution} dpi");
                    sb.AppendLine($"垂直分辨率: {img.VerticalResolution} dpi");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"获取图像属性失败: {ex.Message}");
            }
            return sb.ToString();
        }

        private string GetDocumentProperties(string path)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("【文件版本与额外信息】");
            try
            {
                // Files without a version resource give empty fields, so each line is added only
                // when it has a value, and the section may end up as just its heading.
                FileVersionInfo vi = FileVersionInfo.GetVersionInfo(path);
                if (!string.IsNullOrEmpty(vi.FileVersion)) sb.AppendLine("文件版本: " + vi.FileVersion);
                if (!string.IsNullOrEmpty(vi.ProductVersion)) sb.AppendLine("产品版本: " + vi.ProductVersion);
                if (!string.IsNullOrEmpty(vi.FileDescription)) sb.AppendLine("描述: " + vi.FileDescription);
                if (!string.IsNullOrEmpty(vi.CompanyName)) sb.AppendLine("公司: " + vi.CompanyName);
            }
            catch
            {
                // Any failure here collapses into this single fallback line; the exception text is
                // not shown.
                sb.AppendLine("无额外可用信息。");
            }
            return sb.ToString();
        }

        protected override void Dispose(bool disposing)
        {
            // InitializeComponent never assigns components, so it stays null. The text box is
            // disposed through the form's Controls collection by base.Dispose.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The Text set here is overwritten by the constructor with a title that includes the file
        /// name.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtProperties = new TextBox();
            this.SuspendLayout();
            // 
            // txtProperties
            // 
            this.txtProperties.Dock = DockStyle.Fill;
            this.txtProperties.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.txtProperties.Location = new Point(0, 0);
            this.txtProperties.Multiline = true;
            this.txtProperties.Name = "txtProperties";
            this.txtProperties.ReadOnly = true;
            this.txtProperties.ScrollBars = ScrollBars.Both;
            this.txtProperties.Size = new Size(600, 450);
            this.txtProperties.TabIndex = 0;
            // 
            // FilePropertiesForm
            // 
            this.AutoScaleDimensions = new SizeF(8F, 19F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(600, 450);
            this.Controls.Add(this.txtProperties);
            this.Font = new Font("Microsoft YaHei UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.Margin = new Padding(4);
            this.Name = "FilePropertiesForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "文件属性";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
