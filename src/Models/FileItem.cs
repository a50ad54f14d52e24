/*
 * Tracks one queued file: its name and extension, source and output paths, category, conversion
 * status, progress, media duration and error text. The constructor starts every item in Waiting
 * with empty strings and zeros, so no field is null. GetStatusText turns the status into a Chinese
 * label and includes the percentage only while the file is converting.
 */
using System;

namespace MultiFormatConverter.Models
{
    /// <summary>
    /// 转换任务状态
    /// </summary>
    public enum ConversionStatus
    {
        Waiting,
        Converting,
        Completed,
        Failed,
        Paused,
        Cancelled,
        Skipped
    }

    /// <summary>
    /// 文件列表项数据模型
    /// </summary>
    public class FileItem
    {
        /// <summary>
        /// 文件名（仅文件名，不含路径）
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// 文件扩展名（如 .mp3, .mp4, .jpg, .md）
        /// </summary>
        public string Extension { get; set; }

        /// <summary>
        /// 源文件完整路径
        /// </summary>
        public string SourcePath { get; set; }

        /// <summary>
        /// 输出文件完整路径
        /// </summary>
        public string OutputPath { get; set; }

        /// <summary>
        /// 文件分类
        /// </summary>
        public FileCategory Category { get; set; }

        /// <summary>
        /// 转换状态
        /// </summary>
        public ConversionStatus Status { get; set; }

        /// <summary>
        /// 转换进度百分比 (0-100)
        /// </summary>
        public int Progress { get; set; }

        /// <summary>
        /// 媒体文件总时长（秒）
        /// </summary>
        public double DurationSeconds { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// 创建新的文件项
        /// </summary>
        public FileItem()
        {
            FileName = string.Empty;
            Extension = string.Empty;
            SourcePath = string.Empty;
            OutputPath = string.Empty;
            Category = FileCategory.Unknown;
            // New items always start in Waiting, with no progress and no error.
            Status = ConversionStatus.Waiting;
            Progress = 0;
            DurationSeconds = 0;
            ErrorMessage = string.Empty;
        }

        /// <summary>
        /// 获取状态的中文显示文本
        /// </summary>
        public string GetStatusText()
        {
            switch (Status)
            {
                case ConversionStatus.Waiting: return "等待中";
                // Progress is shown exactly as stored, with no range check. A value of 42 gives
                // "转换中(42%)".
                case ConversionStatus.Converting: return $"转换中({Progress}%)";
                case ConversionStatus.Completed: return "已完成";
                case ConversionStatus.Failed: return "失败";
                case ConversionStatus.Paused: return "已暂停";
                case ConversionStatus.Cancelled: return "已取消";
                case ConversionStatus.Skipped: return "已跳过";
                // Only reached for integers that match no ConversionStatus member.
                default: return "未知";
            }
        }
    }
}
