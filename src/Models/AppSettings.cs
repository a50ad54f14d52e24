/*
 * Holds the user's preferences and keeps them as indented JSON in settings.json in the
 * executable's folder. Load reads and deserializes that file, runs Validate to clamp out-of-range
 * counts, and falls back to constructor defaults when the file is missing, deserializes to null or
 * throws. Save runs Validate before serializing, so only clamped values reach disk. The enums are
 * the stored setting types, and two static helpers turn a hardware acceleration choice into a
 * display label and an ffmpeg argument string.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace MultiFormatConverter.Models
{
    /// <summary>
    /// 重复文件处理策略
    /// </summary>
    public enum DuplicateAction
    {
        /// <summary>跳过</summary>
        Skip,
        /// <summary>直接替换（不提示）</summary>
        ReplaceWithoutPrompt,
        /// <summary>替换但每次都提示</summary>
        ReplaceWithPrompt
    }

    /// <summary>
    /// 硬件加速类型
    /// </summary>
    public enum HardwareAccelType
    {
        /// <summary>
        /// GetHardwareAccelArgs maps None to an empty string, so no hwaccel option is added.
        /// </summary>
        None,
        NVIDIA_CUVID,
        NVIDIA_CUDA,
        Intel_QSV,
        AMD_AMF
    }

    /// <summary>
    /// 队列完成后的操作
    /// </summary>
    public enum PostAction
    {
        DoNothing,
        CloseProgram,
        Shutdown
    }

    /// <summary>
    /// 转换完成后的通知方式
    /// </summary>
    public enum CompletionNotification
    {
        None,        // 静默运行，不弹任何窗口
        Popup,       // 弹出消息框
        Sound        // 播放系统提示音
    }

    /// <summary>
    /// 应用程序设置模型
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Combined with Application.StartupPath, so both Load and Save use the file next to the
        /// executable.
        /// </summary>
        private static readonly string SettingsFileName = "settings.json";

        /// <summary>获取设置文件的完整路径</summary>
        public static string GetSettingsFilePath()
        {
            return Path.Combine(Application.StartupPath, SettingsFileName);
        }

        /// <summary>ffmpeg.exe 路径（空则自动下载）</summary>
        public string FfmpegPath { get; set; }

        /// <summary>pandoc.exe 路径（空则自动下载）</summary>
        public string PandocPath { get; set; }

        /// <summary>输出目录默认值</summary>
        public string DefaultOutputPath { get; set; }

        /// <summary>是否保留原目录结构</summary>
        public bool KeepDirectoryStructure { get; set; }

        /// <summary>重复文件处理策略</summary>
        public DuplicateAction DuplicateFileAction { get; set; }

        /// <summary>硬件加速</summary>
        public HardwareAccelType HardwareAcceleration { get; set; }

        /// <summary>最大并发进程数（1-16）</summary>
        public int MaxConcurrentProcesses { get; set; }

        /// <summary>CPU 线程数（每任务，0=自动）</summary>
        public int CpuThreadsPerTask { get; set; }

        /// <summary>队列完成后的操作</summary>
        public PostAction PostConversionAction { get; set; }

        /// <summary>转换完成后的通知方式</summary>
        public CompletionNotification CompletionNotification { get; set; }

        /// <summary>转换过程中最小化窗口到系统托盘</summary>
        public bool MinimizeToTrayDuringConversion { get; set; }

        /// <summary>单个文件转换完成时播放提示音</summary>
        public bool PlaySoundOnSingleFileComplete { get; set; }

        /// <summary>启用 PDF OCR（默认关闭）</summary>
        public bool PdfOcrEnabled { get; set; }

        /// <summary>OCR 使用原文内容排版（禁用入框）</summary>
        public bool PdfKeepLayout { get; set; }

        /// <summary>OCR 使用的语言代码（Tesseract traindata 文件名）</summary>
        public string PdfOcrLanguage { get; set; }

        /// <summary>OCR 引擎名称</summary>
        public string PdfOcrEngine { get; set; }

        /// <summary>是否导出 PDF 中的图片</summary>
        public bool PdfExportImages { get; set; }

        /// <summary>导出 PDF 图片的格式</summary>
        public string PdfExportImageFormat { get; set; }

        /// <summary>是否按页导出 PDF 文本</summary>
        public bool PdfExportPageText { get; set; }

        /// <summary>
        /// 构造函数，设置默认值
        /// </summary>
        public AppSettings()
        {
            FfmpegPath = string.Empty;
            PandocPath = string.Empty;
            // On Windows, SpecialFolder.Personal resolves to the user's Documents folder.
            DefaultOutputPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            KeepDirectoryStructure = false;
            DuplicateFileAction = DuplicateAction.ReplaceWithPrompt;
            HardwareAcceleration = HardwareAccelType.None;
            // Uses half the logical processors, but at least 1. For example, 8 processors give 4,
            // and 1 processor gives 0, which becomes 1. Validate reuses the same formula when the
            // stored value is not positive.
            MaxConcurrentProcesses = Math.Max(1, Environment.ProcessorCount / 2);
            // Zero means automatic. Validate keeps this value in the range 0 to 32.
            CpuThreadsPerTask = 0;
            PostConversionAction = PostAction.DoNothing;
            CompletionNotification = CompletionNotification.Popup;
            MinimizeToTrayDuringConversion = false;
            PlaySoundOnSingleFileComplete = false;
            PdfOcrEnabled = false;
            PdfKeepLayout = false;
            // Tesseract accepts several traineddata names joined with '+', so this string can name
            // more than one language.
            PdfOcrLanguage = "chi_sim+eng";
            PdfOcrEngine = "Tesseract";
            PdfExportImages = false;
            PdfExportImageFormat = "jpg";
            PdfExportPageText = false;
        }

        /// <summary>
        /// 从文件加载设置
        /// </summary>
        public static AppSettings Load()
        {
            string path = GetSettingsFilePath();
            if (File.Exists(path))
            {
                try
                {
                    // Newtonsoft runs the parameterless constructor first and then fills in the
                    // properties it finds in the JSON. Any property missing from an older file
                    // keeps its constructor default.
                    var settings = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(path));
                    // A file holding the JSON literal null gives a null result. That case falls
                    // through to the defaults without showing a message.
                    if (settings != null)
                    {
                        settings.Validate();
                        return settings;
                    }
                }
                catch (Exception ex)
                {
                    // Both read errors and parse errors are reported here and then swallowed. The
                    // caller still gets a usable default object.
                    MessageBox.Show($"加载设置失败: {ex.Message}\n将使用默认设置。", "错误",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            // The defaults are only kept in memory. Nothing is written until Save is called.
            return new AppSettings();
        }

        /// <summary>
        /// 保存设置到文件
        /// </summary>
        public bool Save()
        {
            try
            {
                // Validate changes this instance itself, so the caller's object is corrected along
                // with the saved JSON.
                Validate();
                // There is no enum converter, so enum properties are written as their integer
                // values. Reordering enum members would change what existing settings files mean.
                string json = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(GetSettingsFilePath(), json);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存设置失败: {ex.Message}", "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Errors are not rethrown. A false result is the caller's only sign that the file
                // was not written.
                return false;
            }
        }

        /// <summary>
        /// 验证并修正不合法的设置值
        /// </summary>
        public void Validate()
        {
            // The checks run in order: a non-positive value is first reset to the core-based
            // default, and the next check then caps it. For example, 64 logical processors give
            // 32, which is then capped to 16. The result is always between 1 and 16.
            if (MaxConcurrentProcesses <= 0)
            {
                MaxConcurrentProcesses = Math.Max(1, Environment.ProcessorCount / 2);
            }

            if (MaxConcurrentProcesses > 16)
            {
                MaxConcurrentProcesses = 16;
            }

            // CpuThreadsPerTask ends up between 0 and 32. Values of 0 or less become 0, which
            // means automatic.
            if (CpuThreadsPerTask < 0)
            {
                CpuThreadsPerTask = 0;
            }

            if (CpuThreadsPerTask > 32)
            {
                CpuThreadsPerTask = 32;
            }
        }

        /// <summary>
        /// 获取硬件加速类型的显示名称
        /// </summary>
        public static string GetHardwareAccelDisplayName(HardwareAccelType type)
        {
            // The default branch covers integers that match no enum member, such as an
            // out-of-range number read from JSON.
            switch (type)
            {
                case HardwareAccelType.None: return "无 (纯CPU)";
                case HardwareAccelType.NVIDIA_CUVID: return "NVIDIA CUVID";
                case HardwareAccelType.NVIDIA_CUDA: return "NVIDIA CUDA";
                case HardwareAccelType.Intel_QSV: return "Intel Quick Sync (QSV)";
                case HardwareAccelType.AMD_AMF: return "AMD AMF";
                default: return "未知";
            }
        }

        /// <summary>
        /// 获取硬件加速类型对应的 ffmpeg 命令行参数
        /// </summary>
        public static string GetHardwareAccelArgs(HardwareAccelType type)
        {
            switch (type)
            {
                // The returned text is meant to be inserted into an ffmpeg command line. None and
                // unmatched values give an empty string.
                case HardwareAccelType.NVIDIA_CUVID: return "-hwaccel cuvid";
                case HardwareAccelType.NVIDIA_CUDA: return "-hwaccel cuda";
                case HardwareAccelType.Intel_QSV: return "-hwaccel qsv";
                // AMD_AMF selects the d3d11va hwaccel method rather than a vendor-named one.
                case HardwareAccelType.AMD_AMF: return "-hwaccel d3d11va";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// 创建副本
        /// </summary>
        public AppSettings Clone()
        {
            // Every property is a value type, an enum or an immutable string, so this shallow copy
            // shares nothing the original can change.
            return (AppSettings)MemberwiseClone();
        }
    }
}
