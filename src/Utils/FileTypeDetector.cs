/*
 * Derives a FileItem's extension and category from a path using FormatDefinitions, and checks the
 * extension against its support list. Only the path text is inspected, and FileInfo in
 * CreateFileItem does not require the file to exist.
 */
using System;
using System.IO;
using MultiFormatConverter.Models;

namespace MultiFormatConverter.Utils
{
    /// <summary>
    /// 文件类型探测器
    /// </summary>
    public static class FileTypeDetector
    {
        /// <summary>
        /// 接收文件路径并判断其类型
        /// </summary>
        public static FileCategory Detect(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return FileCategory.Unknown;
            }

            string extension = Path.GetExtension(filePath);
            // Detect passes the extension with its dot and original case, for example ".MP4".
            // IsSupported, by contrast, passes the cleaned form "mp4".
            return FormatDefinitions.GetCategory(extension);
        }

        /// <summary>
        /// 提取无点格式的纯扩展名 (例如从 "movie.mp4" 提取 "mp4")
        /// </summary>
        public static string GetCleanExtension(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return string.Empty;
            }

            string ext = Path.GetExtension(filePath);
            if (string.IsNullOrEmpty(ext))
            {
                return string.Empty;
            }

            // A path such as "archive.tar.GZ" yields "gz". A name with no dot, or one that ends in
            // a dot, yields an empty string.
            return ext.TrimStart('.').ToLowerInvariant();
        }

        /// <summary>
        /// 检验文件是否在支持的格式白名单中
        /// </summary>
        public static bool IsSupported(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            string ext = GetCleanExtension(filePath);
            return FormatDefinitions.IsSupported(ext);
        }

        /// <summary>
        /// 构建文件条目对象
        /// </summary>
        public static FileItem CreateFileItem(string filePath)
        {
            // A new item starts in the Waiting state with zero progress and zero duration, and its
            // output path and error message are empty.
            var fileInfo = new FileInfo(filePath);
            return new FileItem
            {
                FileName = fileInfo.Name,
                Extension = GetCleanExtension(filePath),
                SourcePath = filePath,
                OutputPath = string.Empty,
                Category = Detect(filePath),
                Status = ConversionStatus.Waiting,
                Progress = 0,
                DurationSeconds = 0,
                ErrorMessage = string.Empty
            };
        }
    }
}
