/*
 * Describes one saved conversion preset. It holds the target format, a source category with an
 * optional source extension filter, either a parameter dictionary or a raw command line, a
 * built-in flag and timestamps. Clone copies every field including Id and gives the copy its own
 * dictionary.
 */
using System;
using System.Collections.Generic;

namespace MultiFormatConverter.Models
{
    /// <summary>
    /// 转换模板数据模型
    /// </summary>
    public class ConversionTemplate
    {
        /// <summary>
        /// 模板唯一ID
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 模板名称（如 "CD标准 WAV"）
        /// </summary>
        public string TemplateName { get; set; }

        /// <summary>
        /// 目标格式扩展名（如 ".wav"）
        /// </summary>
        public string TargetFormat { get; set; }

        /// <summary>
        /// 源文件分类（音频、视频等）
        /// </summary>
        public FileCategory SourceCategory { get; set; }

        /// <summary>
        /// 源格式限定（如 ".flac"，空则匹配所有同分类）
        /// </summary>
        public string SourceFormat { get; set; }

        /// <summary>
        /// 高级参数（键值对形式，用于由表单自动生成命令行）
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; }

        /// <summary>
        /// 直接命令行模式（当此字段非空时，直接使用此命令行模板）
        /// </summary>
        public string RawCommandLine { get; set; }

        /// <summary>
        /// 是否为内置常用模板（不可删除）
        /// </summary>
        public bool IsBuiltIn { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// 修改时间
        /// </summary>
        public DateTime ModifiedAt { get; set; }

        public ConversionTemplate()
        {
            // The "N" format gives 32 hex digits without hyphens.
            Id = Guid.NewGuid().ToString("N");
            TemplateName = string.Empty;
            TargetFormat = string.Empty;
            SourceCategory = FileCategory.Unknown;
            SourceFormat = string.Empty;
            // Starts as an empty dictionary. Clone iterates it, so it must not be null when Clone
            // is called.
            Parameters = new Dictionary<string, string>();
            RawCommandLine = string.Empty;
            IsBuiltIn = false;
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
        }

        /// <summary>
        /// 深拷贝
        /// </summary>
        public ConversionTemplate Clone()
        {
            // The object initializer runs the constructor first, so a new Guid and the current
            // time are created and then overwritten with this template's values.
            var clone = new ConversionTemplate
            {
                Id = this.Id,
                TemplateName = this.TemplateName,
                TargetFormat = this.TargetFormat,
                SourceCategory = this.SourceCategory,
                SourceFormat = this.SourceFormat,
                RawCommandLine = this.RawCommandLine,
                IsBuiltIn = this.IsBuiltIn,
                CreatedAt = this.CreatedAt,
                ModifiedAt = this.ModifiedAt,
                Parameters = new Dictionary<string, string>()
            };
            // Copying into a new dictionary means adding, removing or changing a parameter on the
            // clone leaves the original untouched.
            foreach (var kvp in this.Parameters)
            {
                clone.Parameters[kvp.Key] = kvp.Value;
            }
            return clone;
        }

        /// <summary>
        /// 显示用的友好名称
        /// </summary>
        public override string ToString()
        {
            // A template named "Demo" with SourceFormat ".flac" and TargetFormat ".wav" shows as
            // "Demo (.flac→.wav)". With an empty SourceFormat it shows as "Demo (.wav)".
            return $"{TemplateName} ({(string.IsNullOrEmpty(SourceFormat) ? TargetFormat : SourceFormat + "→" + TargetFormat)})";
        }
    }
}
