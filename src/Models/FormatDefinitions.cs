/*
 * Central table of known file extensions by category. The static constructor builds a
 * case-insensitive map from extension to category out of the four input arrays. GetCategory looks
 * extensions up in that map after stripping leading dots. The other helpers build on the category:
 * output choices, the file-dialog filter, Pandoc format names, and whether ffmpeg or Pandoc
 * handles a file. Two tag strings stand for extra output choices (extract audio, split channels)
 * rather than real extensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MultiFormatConverter.Models
{
    /// <summary>
    /// 支持的文件格式类型
    /// </summary>
    public enum FileCategory
    {
        Audio,
        Video,
        Image,
        Text,
        Unknown
    }

    /// <summary>
    /// 格式定义与类型映射
    /// </summary>
    public static class FormatDefinitions
    {
        /// <summary>
        /// 支持的音频格式扩展名
        /// </summary>
        public static readonly string[] AudioFormats = new string[]
        {
            "mp3", "wav", "flac", "m4a", "ogg", "wma", "aac", "aiff",
            "alac", "opus", "amr", "mka", "ac3", "eac3", "ape", "dts"
        };

        /// <summary>
        /// 支持的视频格式扩展名
        /// </summary>
        public static readonly string[] VideoFormats = new string[]
        {
            "mp4", "avi", "mov", "mkv", "flv", "wmv", "webm", "mpeg",
            "m4v", "ts", "vob", "m2ts", "mts", "rm", "rmvb"
        };

        /// <summary>
        /// 支持的图片格式扩展名
        /// </summary>
        public static readonly string[] ImageFormats = new string[]
        {
            "jpg", "jpeg", "png", "bmp", "gif", "tiff", "tif",
            "webp", "ico", "heic", "heif", "avif", "tga", "dds"
        };

        /// <summary>
        /// 支持的文本格式扩展名（Pandoc 支持）
        /// </summary>
        public static readonly string[] TextFormats = new string[]
        {
            "md", "txt", "htm", "pdf", "biblatex", "bibtex", "bits", "commonmark", "commonmark_x",
            "creole", "csljson", "csv", "docbook", "docx", "dokuwiki", "endnotexml",
            "epub", "fb2", "gfm", "haddock", "html", "ipynb", "jats", "jira",
            "json", "latex", "man", "markdown", "markdown_github", "markdown_mmd",
            "markdown_phpextra", "markdown_strict", "mediawiki", "muse", "native",
            "odt", "opml", "org", "ris", "rst", "rtf", "t2t", "textile",
            "tikiwiki", "tsv", "twiki", "typst", "vimwiki"
        };

        /// <summary>
        /// 文本输出格式（全部 Pandoc 支持的输出格式）
        /// </summary>
        public static readonly string[] TextOutputFormats = new string[]
        {
            "md", "txt", "htm", "asciidoc", "asciidoc_legacy", "asciidoctor", "beamer",
            "biblatex", "bibtex", "chunkedhtml", "commonmark", "commonmark_x",
            "context", "csljson", "docbook", "docbook4", "docbook5", "docx",
            "dokuwiki", "dzslides", "epub", "epub2", "epub3", "fb2", "gfm",
            "haddock", "html", "html4", "html5", "icml", "ipynb", "jats",
            "jats_archiving", "jats_articleauthoring", "jats_publishing", "jira",
            "json", "latex", "man", "markdown", "markdown_github", "markdown_mmd",
            "markdown_phpextra", "markdown_strict", "markua", "mediawiki", "ms",
            "muse", "native", "odt", "opendocument", "opml", "org", "pdf",
            "plain", "pptx", "revealjs", "rst", "rtf", "s5", "slideous", "slidy",
            "tei", "texinfo", "textile", "typst", "xwiki", "zimwiki"
        };

        /// <summary>
        /// 特殊输出格式标记 - 从视频提取音频
        /// </summary>
        public const string ExtractAudioTag = "_extract";

        /// <summary>
        /// 特殊输出格式标记 - 多声道音频（5.1/7.1）拆分为独立单声道文件
        /// </summary>
        public const string SplitChannelsTag = "_split_channels";

        /// <summary>
        /// 所有支持的文件扩展名到分类的映射
        /// </summary>
        private static readonly Dictionary<string, FileCategory> ExtensionMap = new Dictionary<string, FileCategory>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Static field initializers run in textual order before this body, so the arrays are
        /// filled before the loops read them. If an extension appeared in more than one array, the
        /// later loop would win: Text over Image over Video over Audio.
        /// </summary>
        static FormatDefinitions()
        {
            foreach (string ext in AudioFormats) ExtensionMap[ext] = FileCategory.Audio;
            foreach (string ext in VideoFormats) ExtensionMap[ext] = FileCategory.Video;
            foreach (string ext in ImageFormats) ExtensionMap[ext] = FileCategory.Image;
            foreach (string ext in TextFormats) ExtensionMap[ext] = FileCategory.Text;
        }

        /// <summary>
        /// 根据扩展名获取文件分类
        /// </summary>
        public static FileCategory GetCategory(string extension)
        {
            // Both null and "" give Unknown.
            if (string.IsNullOrEmpty(extension))
                return FileCategory.Unknown;

            // TrimStart removes every leading dot. For example, ".MP3", "mp3" and "..mp3" all
            // become "mp3" before the lookup.
            string ext = extension.TrimStart('.').ToLowerInvariant();
            FileCategory category;
            if (ExtensionMap.TryGetValue(ext, out category))
                return category;

            // An unlisted extension such as ".xyz" lands here. It is still usable, because
            // IsSupported and UsesFfmpeg accept Unknown.
            return FileCategory.Unknown;
        }

        /// <summary>
        /// 检查是否为特殊输出标记（从视频提取音频）
        /// </summary>
        public static bool IsExtractAudioTag(string format)
        {
            // The comparison ignores case and tolerates null. "_EXTRACT" matches, and null gives
            // false.
            return !string.IsNullOrEmpty(format) && format.Equals(ExtractAudioTag, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 检查是否为多声道拆分标记（5.1/7.1 → 独立单声道）
        /// </summary>
        public static bool IsSplitChannelsTag(string format)
        {
            return !string.IsNullOrEmpty(format) && format.Equals(SplitChannelsTag, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 检查扩展名是否被支持
        /// </summary>
        public static bool IsSupported(string extension)
        {
            // Only null or empty input is rejected. Any other text, such as "xyz", returns true
            // without checking the format arrays.
            if (string.IsNullOrEmpty(extension))
                return false;
            // 任何非空扩展名均视为可转换（类型在运行时动态推断）
            return true;
        }

        /// <summary>
        /// 获取指定分类的兼容的输出格式列表
        /// </summary>
        public static string[] GetCompatibleOutputFormats(FileCategory inputCategory)
        {
            switch (inputCategory)
            {
                case FileCategory.Audio:
                    // Audio inputs can target any audio format or the channel-split tag.
                    return AudioFormats.Concat(new[] { SplitChannelsTag }).ToArray();
                case FileCategory.Video:
                    // Video inputs can target video formats, then audio formats, then both tags,
                    // in that order.
                    return VideoFormats.Concat(AudioFormats).Concat(new[] { ExtractAudioTag, SplitChannelsTag }).ToArray();
                case FileCategory.Image:
                    // Image inputs can target any image format, plus "pdf" as an extra output.
                    return ImageFormats.Concat(new[] { "pdf" }).ToArray();
                case FileCategory.Text:
                    // This returns the shared static array itself, not a copy. Writing into the
                    // result changes it for every later caller. The other branches build new
                    // arrays.
                    return TextOutputFormats;
                case FileCategory.Unknown:
                    // 动态推断类型的扩展名可以转成任何支持的输出格式
                    return VideoFormats.Concat(AudioFormats).Concat(ImageFormats).Concat(TextOutputFormats)
                        .Concat(new[] { ExtractAudioTag, SplitChannelsTag }).Distinct().ToArray();
                default:
                    // Only reached by integers that match no FileCategory member.
                    return new string[0];
            }
        }

        /// <summary>
        /// 根据分类获取该分类支持的输入格式列表
        /// </summary>
        public static string[] GetInputFormats(FileCategory category)
        {
            switch (category)
            {
                // These branches return the shared static arrays, not copies.
                case FileCategory.Audio: return AudioFormats;
                case FileCategory.Video: return VideoFormats;
                case FileCategory.Image: return ImageFormats;
                case FileCategory.Text: return TextFormats;
                default: return new string[0];
            }
        }

        /// <summary>
        /// 获取所有支持的输入扩展名
        /// </summary>
        public static string[] GetAllSupportedExtensions()
        {
            // Only the input arrays are used, so output-only names such as "pptx" are not
            // included.
            return AudioFormats
                .Concat(VideoFormats)
                .Concat(ImageFormats)
                .Concat(TextFormats)
                .ToArray();
        }

        /// <summary>
        /// 构建文件对话框的过滤字符串
        /// </summary>
        public static string BuildFileDialogFilter()
        {
            // WinForms filters are label|pattern pairs joined by '|', with several patterns
            // separated by ';'. For example, the audio entry becomes "音频文件|*.mp3;*.wav;...". This
            // combined entry comes first, so a dialog with the default FilterIndex of 1 selects
            // it.
            var allItem = string.Format("所有明确支持的格式|{0}", string.Join(";", GetAllSupportedExtensions().Select(e => "*." + e)));
            var audioItem = string.Format("音频文件|{0}", string.Join(";", AudioFormats.Select(e => "*." + e)));
            var videoItem = string.Format("视频文件|{0}", string.Join(";", VideoFormats.Select(e => "*." + e)));
            var imageItem = string.Format("图片文件|{0}", string.Join(";", ImageFormats.Select(e => "*." + e)));
            var textItem = string.Format("文本文件|{0}", string.Join(";", TextFormats.Select(e => "*." + e)));
            // Six label|pattern pairs, ending with a catch-all so unlisted extensions can still be
            // chosen.
            return string.Join("|",
                allItem,
                audioItem,
                videoItem,
                imageItem,
                textItem,
                "所有文件 (*.*)|*.*");
        }

        /// <summary>
        /// 获取 Pandoc 输入格式名称（某些格式名与扩展名不同）
        /// </summary>
        public static string GetPandocInputFormat(string extension)
        {
            // The extension must not be null. Both md and txt are read as markdown, and tex and
            // wiki get Pandoc reader names even though GetCategory puts them in Unknown. Any other
            // value passes through unchanged, so "docx" stays "docx".
            string ext = extension.TrimStart('.').ToLowerInvariant();
            switch (ext)
            {
                case "md": return "markdown";
                case "htm": return "html";
                case "txt": return "markdown";
                case "tex": return "latex";
                case "wiki": return "mediawiki";
                default: return ext;
            }
        }

        /// <summary>
        /// 获取 Pandoc 输出格式名称
        /// </summary>
        public static string GetPandocOutputFormat(string extension)
        {
            // This differs from the input mapping only for txt, which is written with Pandoc's
            // plain writer.
            string ext = extension.TrimStart('.').ToLowerInvariant();
            switch (ext)
            {
                case "md": return "markdown";
                case "htm": return "html";
                case "txt": return "plain";
                case "tex": return "latex";
                case "wiki": return "mediawiki";
                default: return ext;
            }
        }

        /// <summary>
        /// 获取分类的中文显示名称
        /// </summary>
        public static string GetCategoryDisplayName(FileCategory category)
        {
            switch (category)
            {
                case FileCategory.Audio: return "音频";
                case FileCategory.Video: return "视频";
                case FileCategory.Image: return "图片";
                case FileCategory.Text: return "文本";
                // Unknown lands here, as do integers that match no member.
                default: return "未知 (动态推断)";
            }
        }

        /// <summary>
        /// 检查某扩展名是否使用 ffmpeg 引擎转换（含音频/视频/图片）
        /// </summary>
        public static bool UsesFfmpeg(string extension)
        {
            // Together with UsesPandoc, this covers every category with no overlap, so exactly one
            // engine is chosen for any extension. Null, unlisted extensions and Unknown all go to
            // ffmpeg, while "pdf" counts as Text and goes to Pandoc.
            FileCategory cat = GetCategory(extension);
            return cat == FileCategory.Audio
                || cat == FileCategory.Video
                || cat == FileCategory.Image
                || cat == FileCategory.Unknown; // 动态推断类型也可走 ffmpeg
        }

        /// <summary>
        /// 检查某扩展名是否使用 Pandoc 引擎转换
        /// </summary>
        public static bool UsesPandoc(string extension)
        {
            return GetCategory(extension) == FileCategory.Text;
        }
    }
}
