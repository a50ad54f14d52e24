/*
 * Keeps an in-memory list of conversion templates, saves it as indented JSON beside the
 * executable, and answers lookups by category, target format or Id. LoadTemplates reads the file,
 * drops stored built-ins and entries with no target format, then re-adds the fixed built-in set
 * from CreateDefaultTemplates. As a result, user templates survive between runs while built-ins
 * always come from code. AddTemplate, UpdateTemplate and DeleteTemplate only change the list, and
 * nothing reaches disk until SaveTemplates is called. Lookups treat an empty source format on
 * either side as a wildcard and compare formats case-insensitively. Errors are shown to the user
 * in message boxes rather than thrown.
 */
#region using 引用
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MultiFormatConverter.Models;
using Newtonsoft.Json;
#endregion

namespace MultiFormatConverter.Services
{
    /// <summary>
    /// 模板管理器
    /// 负责模板的CRUD、JSON持久化、按分类/格式查找适用模板
    /// </summary>
    public class TemplateManager
    {
        #region 字段与常量
        /// <summary>
        /// 模板数据文件名（存储于程序目录）
        /// </summary>
        private static readonly string TemplatesFileName = "templates.json";

        /// <summary>
        /// 当前加载的全部模板
        /// </summary>
        private List<ConversionTemplate> _templates;

        /// <summary>
        /// 模板列表对外访问
        /// </summary>
        public List<ConversionTemplate> Templates { get { return _templates; } }
        #endregion

        #region 构造函数
        /// <summary>
        /// 构造函数，初始化空模板列表
        /// </summary>
        public TemplateManager()
        {
            // The list starts empty so lookups work before LoadTemplates runs. LoadTemplates may
            // replace this instance, so a Templates reference taken earlier can point to the old
            // list.
            _templates = new List<ConversionTemplate>();
        }
        #endregion

        #region 公开方法
        /// <summary>
        /// 获取模板文件完整路径
        /// </summary>
        /// <returns>模板文件路径</returns>
        public static string GetTemplatesFilePath()
        {
            // Application.StartupPath is the folder of the running executable, so the JSON file
            // sits beside the program.
            return Path.Combine(Application.StartupPath, TemplatesFileName);
        }

        /// <summary>
        /// 从JSON文件加载所有模板
        /// 文件不存在或解析失败时使用空列表
        /// </summary>
        public void LoadTemplates()
        {
            string filePath = GetTemplatesFilePath();
            // Records a parse failure so that the save at the end of loading does not overwrite
            // the damaged file.
            bool loadFailed = false;
            if (File.Exists(filePath))
            {
                try
                {
                    string content = File.ReadAllText(filePath);
                    // A file whose JSON is just null deserializes to null, which is turned into an
                    // empty list here.
                    _templates = JsonConvert.DeserializeObject<List<ConversionTemplate>>(content) ?? new List<ConversionTemplate>();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format("加载模板失败: {0}\n将使用默认模板。", ex.Message),
                        "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // After a failed parse the file is left as it is, so the user templates in it
                    // can still be mended by hand.
                    _templates = new List<ConversionTemplate>();
                    // The flag is set only in this branch. A missing file counts as a successful
                    // load, and the file is then created by the save below.
                    loadFailed = true;
                }
            }

            // 移除已保存的内置模板以及目标格式为空的损坏模板
            _templates.RemoveAll(t => t.IsBuiltIn || string.IsNullOrWhiteSpace(t.TargetFormat));

            // 始终强制注入完整的内置高级模板（包含无损FLAC等）
            CreateDefaultTemplates();
            // The file is rewritten on every successful load, so built-ins get new timestamps
            // each start; their Ids are stable (see AddBuiltInTemplate).
            if (!loadFailed) SaveTemplates();
        }

        /// <summary>
        /// 保存当前所有模板到JSON文件
        /// </summary>
        /// <returns>是否保存成功</returns>
        public bool SaveTemplates()
        {
            try
            {
                // The whole list is written, built-ins included. The stored built-ins are
                // discarded again on the next load and replaced from code.
                string content = JsonConvert.SerializeObject(_templates, Formatting.Indented);
                // WriteAllText replaces the file completely. Any failure shows a message box and
                // returns false.
                File.WriteAllText(GetTemplatesFilePath(), content);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("保存模板失败: {0}", ex.Message),
                    "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// 添加新模板
        /// </summary>
        /// <param name="template">模板实例</param>
        public void AddTemplate(ConversionTemplate template)
        {
            // Any Id the caller set is replaced by a fresh Guid in 'N' form (32 hex digits, no
            // hyphens), so user Ids cannot clash with the 'builtin_' or 'default_' prefixes.
            template.Id = Guid.NewGuid().ToString("N");
            template.CreatedAt = DateTime.Now;
            template.ModifiedAt = DateTime.Now;
            _templates.Add(template);
        }

        /// <summary>
        /// 更新指定Id的模板
        /// </summary>
        /// <param name="template">更新后的模板实例</param>
        public void UpdateTemplate(ConversionTemplate template)
        {
            // Matching is by Id only, and an unknown Id is silently ignored. The passed instance
            // replaces the stored object rather than having its fields copied in.
            int idx = _templates.FindIndex(t => t.Id == template.Id);
            if (idx >= 0)
            {
                template.ModifiedAt = DateTime.Now;
                _templates[idx] = template;
            }
        }

        /// <summary>
        /// 删除指定Id的模板
        /// 内置模板不可删除
        /// </summary>
        /// <param name="id">模板Id</param>
        /// <returns>是否删除成功</returns>
        public bool DeleteTemplate(string id)
        {
            // A null or unknown Id finds nothing and returns false without showing any message.
            ConversionTemplate target = _templates.FirstOrDefault(t => t.Id == id);
            if (target != null)
            {
                // Built-ins are refused here, and LoadTemplates would re-add them on the next
                // start anyway.
                if (target.IsBuiltIn)
                {
                    MessageBox.Show("内置模板不可删除。",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                _templates.Remove(target);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 获取适用于指定文件类别的模板列表
        /// </summary>
        /// <param name="category">文件分类</param>
        /// <param name="sourceFormat">源格式（可选，用于精准匹配）</param>
        /// <returns>适用模板列表</returns>
        public List<ConversionTemplate> GetTemplatesByCategory(FileCategory category, string sourceFormat = null)
        {
            // Example: with sourceFormat 'MKV', templates whose SourceFormat is 'mkv' or empty
            // match, while one with 'avi' does not. Passing a null sourceFormat returns every
            // template in the category.
            return _templates.Where(t => t.SourceCategory == category
                && (string.IsNullOrEmpty(t.SourceFormat) || string.IsNullOrEmpty(sourceFormat)
                    || t.SourceFormat.Equals(sourceFormat, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        /// <summary>
        /// 获取指定目标格式的内置默认模板（用户未选择模板时使用）
        /// </summary>
        /// <param name="targetFormat">目标格式</param>
        /// <param name="sourceFormat">源格式（可选，用于精准匹配）</param>
        /// <returns>匹配的模板，未找到返回null</returns>
        public ConversionTemplate GetDefaultTemplateForFormat(string targetFormat, string sourceFormat = null)
        {
            // 优先匹配内置模板
            var template = _templates.FirstOrDefault(t =>
                t.TargetFormat.Equals(targetFormat, StringComparison.OrdinalIgnoreCase)
                && t.IsBuiltIn
                && (string.IsNullOrEmpty(t.SourceFormat) || string.IsNullOrEmpty(sourceFormat)
                    || t.SourceFormat.Equals(sourceFormat, StringComparison.OrdinalIgnoreCase)));

            // 如果没找到，回退到任意匹配的模板（含用户模板）
            if (template == null)
            {
                // Reached only when no built-in matches. This second pass drops the IsBuiltIn
                // condition, so user templates are also considered, in list order.
                template = _templates.FirstOrDefault(t =>
                    t.TargetFormat.Equals(targetFormat, StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrEmpty(t.SourceFormat) || string.IsNullOrEmpty(sourceFormat)
                        || t.SourceFormat.Equals(sourceFormat, StringComparison.OrdinalIgnoreCase)));
            }

            // Null when no template has that target format together with a compatible source
            // format.
            return template;
        }

        /// <summary>
        /// 根据Id获取模板
        /// </summary>
        /// <param name="id">模板Id</param>
        /// <returns>匹配的模板，未找到返回null</returns>
        public ConversionTemplate GetTemplateById(string id)
        {
            // A stored template with this Id always wins; the synthesized fallback below applies
            // only when none exists.
            ConversionTemplate t = _templates.FirstOrDefault(tmpl => tmpl.Id == id);

            // Fallback: If not found in stored templates, but it is a requested default ID,
            // synthesize it dynamically in memory.
            if (t == null && id != null && id.StartsWith("default_"))
            {
                // Example: 'default_mp3' gives target format 'mp3' and the name '默认 MP3'. The
                // synthesized template is never added to the list, so each call builds a new
                // instance and SaveTemplates does not store it.
                string targetFormat = id.Substring("default_".Length);
                // A format whose category comes back Unknown falls back to Text. The template
                // carries no parameters and an empty command line.
                t = new ConversionTemplate
                {
                    Id = id,
                    TemplateName = "默认 " + targetFormat.ToUpperInvariant(),
                    TargetFormat = targetFormat,
                    SourceCategory = FormatDefinitions.GetCategory(targetFormat) == FileCategory.Unknown ? FileCategory.Text : FormatDefinitions.GetCategory(targetFormat),
                    Parameters = new Dictionary<string, string>(),
                    RawCommandLine = string.Empty,
                    IsBuiltIn = true
                };
            }
            return t;
        }
        #endregion

        #region 默认模板创建
        /// <summary>
        /// 创建内置默认模板
        /// 覆盖视频、音频、图片、文档四类常用场景
        /// </summary>
        private void CreateDefaultTemplates()
        {
            // 音频模板
            AddBuiltInTemplate("MP3 标准", "mp3", FileCategory.Audio, new Dictionary<string, string>
            {
                { "AudioEncoder", "libmp3lame" }, { "AudioBitRate", "192k" }, { "SampleRate", "44100" }
            }, "-c:a libmp3lame -b:a 192k -ar 44100");

            // This is a second built-in for 'mp3'. The built-in pass of
            // GetDefaultTemplateForFormat returns the earlier 'MP3 标准', so this one is used only
            // when picked explicitly.
            AddBuiltInTemplate("MP3 高质量", "mp3", FileCategory.Audio, new Dictionary<string, string>
            {
                { "AudioEncoder", "libmp3lame" }, { "AudioBitRate", "320k" }, { "SampleRate", "44100" }
            }, "-c:a libmp3lame -b:a 320k -ar 44100");

            AddBuiltInTemplate("WAV 无损", "wav", FileCategory.Audio, new Dictionary<string, string>
            {
                { "AudioEncoder", "pcm_s16le" }, { "SampleRate", "44100" }, { "Channels", "2" }
            }, "-c:a pcm_s16le -ar 44100 -ac 2");

            // Parameters and RawCommandLine are separate values. Here the raw line carries
            // -compression_level 5, which has no entry in Parameters.
            AddBuiltInTemplate("FLAC 无损", "flac", FileCategory.Audio, new Dictionary<string, string>
            {
                { "AudioEncoder", "flac" }, { "SampleRate", "44100" }
            }, "-c:a flac -compression_level 5 -ar 44100");

            AddBuiltInTemplate("AAC 标准", "m4a", FileCategory.Audio, new Dictionary<string, string>
            {
                { "AudioEncoder", "aac" }, { "AudioBitRate", "192k" }, { "SampleRate", "44100" }
            }, "-c:a aac -b:a 192k -ar 44100");

            AddBuiltInTemplate("OGG Vorbis", "ogg", FileCategory.Audio, new Dictionary<string, string>
            {
                { "AudioEncoder", "libvorbis" }, { "AudioBitRate", "192k" }, { "SampleRate", "44100" }
            }, "-c:a libvorbis -q:a 4 -ar 44100");

            AddBuiltInTemplate("Opus 标准", "opus", FileCategory.Audio, new Dictionary<string, string>
            {
                { "AudioEncoder", "libopus" }, { "AudioBitRate", "128k" }
            }, "-c:a libopus -b:a 128k -vbr on");

            AddBuiltInTemplate("WMA 标准", "wma", FileCategory.Audio, new Dictionary<string, string>
            {
                { "AudioEncoder", "wmav2" }, { "AudioBitRate", "192k" }, { "SampleRate", "44100" }
            }, "-c:a wmav2 -b:a 192k -ar 44100");

            AddBuiltInTemplate("AIFF 无损", "aiff", FileCategory.Audio, new Dictionary<string, string>
            {
                { "AudioEncoder", "pcm_s16be" }, { "SampleRate", "44100" }
            }, "-c:a pcm_s16be -ar 44100");

            AddBuiltInTemplate("ALAC 无损", "alac", FileCategory.Audio, new Dictionary<string, string>
            {
                { "AudioEncoder", "alac" }, { "SampleRate", "44100" }
            }, "-c:a alac -ar 44100");

            AddBuiltInTemplate("APE 无损", "ape", FileCategory.Audio, new Dictionary<string, string>
            {
                { "AudioEncoder", "ape" }, { "SampleRate", "44100" }
            }, "-c:a ape -ar 44100");

            // 视频模板
            AddBuiltInTemplate("MP4 720p", "mp4", FileCategory.Video, new Dictionary<string, string>
            {
                { "VideoEncoder", "libx264" }, { "CRF", "23" }, { "Preset", "medium" },
                { "Resolution", "1280x720" }, { "AudioEncoder", "aac" }, { "AudioBitRate", "128k" }
            }, "-c:v libx264 -crf 23 -preset medium -s 1280x720 -c:a aac -b:a 128k");

            // As with MP3, the earlier 'MP4 720p' is the default for 'mp4', so this template is
            // only used when chosen by Id or from the list.
            AddBuiltInTemplate("MP4 1080p", "mp4", FileCategory.Video, new Dictionary<string, string>
            {
                { "VideoEncoder", "libx264" }, { "CRF", "20" }, { "Preset", "slow" },
                { "Resolution", "1920x1080" }, { "AudioEncoder", "aac" }, { "AudioBitRate", "192k" }
            }, "-c:v libx264 -crf 20 -preset slow -s 1920x1080 -c:a aac -b:a 192k");

            AddBuiltInTemplate("MKV 高质量", "mkv", FileCategory.Video, new Dictionary<string, string>
            {
                { "VideoEncoder", "libx264" }, { "CRF", "18" }, { "Preset", "slow" },
                { "Resolution", "1920x1080" }, { "AudioEncoder", "libopus" }, { "AudioBitRate", "192k" }
            }, "-c:v libx264 -crf 18 -preset slow -s 1920x1080 -c:a libopus -b:a 192k");

            AddBuiltInTemplate("WebM VP9", "webm", FileCategory.Video, new Dictionary<string, string>
            {
                { "VideoEncoder", "libvpx-vp9" }, { "CRF", "30" }, { "VideoBitRate", "1M" },
                { "AudioEncoder", "libopus" }, { "AudioBitRate", "128k" }
            }, "-c:v libvpx-vp9 -crf 30 -b:v 1M -c:a libopus -b:a 128k");

            AddBuiltInTemplate("AVI 兼容", "avi", FileCategory.Video, new Dictionary<string, string>
            {
                { "VideoEncoder", "mpeg4" }, { "CRF", "5" }, { "AudioEncoder", "libmp3lame" }, { "AudioBitRate", "128k" }
            }, "-c:v mpeg4 -q:v 5 -c:a libmp3lame -b:a 128k");

            AddBuiltInTemplate("MOV ProRes", "mov", FileCategory.Video, new Dictionary<string, string>
            {
                { "VideoEncoder", "libx264" }, { "CRF", "18" }, { "AudioEncoder", "aac" }, { "AudioBitRate", "192k" }
            }, "-c:v libx264 -crf 18 -c:a aac -b:a 192k");

            AddBuiltInTemplate("WMV 标准", "wmv", FileCategory.Video, new Dictionary<string, string>
            {
                { "VideoEncoder", "wmv2" }, { "VideoBitRate", "1500k" },
                { "AudioEncoder", "wmav2" }, { "AudioBitRate", "128k" }
            }, "-c:v wmv2 -b:v 1500k -c:a wmav2 -b:a 128k");

            AddBuiltInTemplate("FLV 标准", "flv", FileCategory.Video, new Dictionary<string, string>
            {
                { "VideoEncoder", "flv" }, { "VideoBitRate", "800k" },
                { "AudioEncoder", "libmp3lame" }, { "AudioBitRate", "128k" }, { "SampleRate", "44100" }
            }, "-c:v flv -b:v 800k -c:a libmp3lame -b:a 128k -ar 44100");

            AddBuiltInTemplate("RM 标准", "rm", FileCategory.Video, new Dictionary<string, string>
            {
                { "VideoEncoder", "rv20" }, { "VideoBitRate", "800k" },
                { "AudioEncoder", "ac3" }, { "AudioBitRate", "128k" }
            }, "-c:v rv20 -b:v 800k -c:a ac3 -b:a 128k");

            AddBuiltInTemplate("RMVB 标准", "rmvb", FileCategory.Video, new Dictionary<string, string>
            {
                { "VideoEncoder", "rv20" }, { "VideoBitRate", "1000k" },
                { "AudioEncoder", "ac3" }, { "AudioBitRate", "128k" }
            }, "-c:v rv20 -b:v 1000k -c:a ac3 -b:a 128k");

            // 图片模板
            AddBuiltInTemplate("JPEG 标准", "jpg", FileCategory.Image, new Dictionary<string, string>
            {
                { "ImageQuality", "90" }
            }, "-q:v 2");

            // Templates with an empty dictionary and an empty raw command line add no options of
            // their own.
            AddBuiltInTemplate("PNG 无损", "png", FileCategory.Image, new Dictionary<string, string>(),
                string.Empty);

            AddBuiltInTemplate("BMP 无压缩", "bmp", FileCategory.Image, new Dictionary<string, string>(),
                string.Empty);

            AddBuiltInTemplate("WebP 标准", "webp", FileCategory.Image, new Dictionary<string, string>
            {
                { "ImageQuality", "80" }
            }, "-quality 80");

            AddBuiltInTemplate("GIF 动图", "gif", FileCategory.Image, new Dictionary<string, string>(),
                string.Empty);

            AddBuiltInTemplate("TIFF 无损", "tiff", FileCategory.Image, new Dictionary<string, string>(),
                string.Empty);

            // 文档模板 (使用 Pandoc 转换)
            AddBuiltInTemplate("HTML 网页", "html", FileCategory.Text, new Dictionary<string, string>
            {
                { "Standalone", "true" }
            }, "-t html -s");

            // --pdf-engine makes Pandoc render PDF through wkhtmltopdf, so that program must also
            // be reachable for this template to work.
            AddBuiltInTemplate("PDF 文档", "pdf", FileCategory.Text, new Dictionary<string, string>
            {
                { "PdfEngine", "wkhtmltopdf" },
                { "Standalone", "true" }
            }, "-t pdf --pdf-engine=wkhtmltopdf -s");

            AddBuiltInTemplate("DOCX 文档", "docx", FileCategory.Text, new Dictionary<string, string>
            {
                { "Standalone", "true" }
            }, "-t docx -s");

            // --toc asks Pandoc to add a table of contents, matching the IncludeToc parameter.
            AddBuiltInTemplate("EPUB 电子书", "epub", FileCategory.Text, new Dictionary<string, string>
            {
                { "IncludeToc", "true" }
            }, "-t epub --toc");

            AddBuiltInTemplate("Markdown 文本", "md", FileCategory.Text, new Dictionary<string, string>(),
                "-t markdown");

            // 功能性场景模板
            AddBuiltInTemplate("提取原始音频 (无损)", FormatDefinitions.ExtractAudioTag, FileCategory.Video, new Dictionary<string, string>(),
                "");

            // These two functional templates use tag values from FormatDefinitions as TargetFormat
            // instead of file extensions, with no parameters and an empty command line.
            AddBuiltInTemplate("分离多声道 (单声道 WAV)", FormatDefinitions.SplitChannelsTag, FileCategory.Audio, new Dictionary<string, string>(),
                "");
        }

        /// <summary>
        /// 添加单个内置模板并标记为内置
        /// </summary>
        private void AddBuiltInTemplate(string name, string format, FileCategory category, Dictionary<string, string> parameters, string rawCmd)
        {
            // The Id is derived from the built-in's name, so it stays the same from one load to
            // the next and stored references (per-extension rules) keep resolving.
            _templates.Add(new ConversionTemplate
            {
                Id = "builtin_" + name,
                TemplateName = name,
                TargetFormat = format,
                SourceCategory = category,
                Parameters = parameters,
                RawCommandLine = rawCmd,
                IsBuiltIn = true,
                CreatedAt = DateTime.Now,
                ModifiedAt = DateTime.Now
            });
        }
        #endregion
    }
}
