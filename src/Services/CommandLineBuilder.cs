/*
 * Builds argument strings for ffmpeg and Pandoc from a FileItem, a ConversionTemplate and
 * AppSettings, and also builds a preview string for display. BuildFfmpegArgs takes one of two
 * routes. It either fills the template's raw command through its input-file and output-file
 * placeholders, or it assembles the input, then the template options (raw text or
 * BuildFfmpegParamsFromTemplate), then added defaults, then the quoted output path.
 * BuildPandocArgs makes the same choice between placeholders and assembly for Pandoc. BuildPreview
 * picks one of these builders by source category and runs it on paths built under C:\, or returns
 * fixed text. ContainsParam is the shared whole-token test that keeps a default from being added
 * when the user already gave it.
 */
using System;
using System.Text;
using MultiFormatConverter.Models;

namespace MultiFormatConverter.Services
{
    /// <summary>
    /// FFmpeg 命令行动态构建器
    /// </summary>
    public static class CommandLineBuilder
    {
        /// <summary>
        /// 根据文件条目与模板构建 FFmpeg 执行参数
        /// </summary>
        public static string BuildFfmpegArgs(FileItem file, ConversionTemplate template, AppSettings settings, string outputPath)
        {
            // Hardware-acceleration options are appended first so that they come before -i. An
            // empty result from GetHardwareAccelArgs adds nothing.
            var argsBuilder = new StringBuilder();

            // 1. 追加 GPU 硬件加速参数
            string hwArgs = AppSettings.GetHardwareAccelArgs(settings.HardwareAcceleration);
            if (!string.IsNullOrEmpty(hwArgs))
            {
                argsBuilder.Append(hwArgs);
                argsBuilder.Append(" ");
            }

            // 2. 核心输入路径
            string templateArgs = "";
            // The placeholder route is taken only when the raw command contains the input
            // placeholder. A raw command without it goes to the else branch and is used as plain
            // options.
            if (!string.IsNullOrEmpty(template.RawCommandLine) && template.RawCommandLine.Contains("[输入文件]"))
            {
                string rawCmd = template.RawCommandLine.Trim();
                // 清理前缀 ffmpeg
                if (rawCmd.StartsWith("ffmpeg ", StringComparison.OrdinalIgnoreCase))
                {
                    // A leading "ffmpeg " is removed because the result holds only arguments;
                    // BuildPreview, for example, adds the executable name itself.
                    rawCmd = rawCmd.Substring("ffmpeg ".Length).TrimStart();
                }

                // 清理可能预置的引号，防止变成双引号嵌套（须在插入 AMR 参数之前）
                rawCmd = rawCmd.Replace("\"[输入文件]\"", "[输入文件]");
                rawCmd = rawCmd.Replace("\"[输出文件]\"", "[输出文件]");

                // 将 AMR 推荐高质量采样参数无缝融入命令行
                if (rawCmd.Contains("amr_nb") && !rawCmd.Contains("-ar "))
                {
                    // This branch applies only when no "-ar " is present, and only the first AMR
                    // branch that matches runs. For example, "-i [in] -c:a amr_nb [out]" becomes
                    // "-i [in] -c:a amr_nb -ar 8000 -ac 1 [out]".
                    rawCmd = rawCmd.Replace("[输出文件]", "-ar 8000 -ac 1 [输出文件]");
                }
                else if (rawCmd.Contains("amr_wb") && !rawCmd.Contains("-ar "))
                {
                    rawCmd = rawCmd.Replace("[输出文件]", "-ar 16000 -ac 1 [输出文件]");
                }

                // 添加绝对路径和双引号
                rawCmd = rawCmd.Replace("[输入文件]", $"\"{file.SourcePath}\"");
                rawCmd = rawCmd.Replace("[输出文件]", $"\"{outputPath}\"");

                argsBuilder.Append(rawCmd);

                // 补充多线程参数（放在输出文件之前，否则 ffmpeg 会忽略尾随选项）
                if (settings.CpuThreadsPerTask > 0 && !ContainsParam(argsBuilder.ToString(), "-threads"))
                {
                    // ContainsParam compares whole tokens, so a template that already has
                    // "-threads 4" suppresses this step. The insertion is a text replacement in
                    // front of every occurrence of the quoted output path.
                    argsBuilder.Replace($"\"{outputPath}\"", $"-threads {settings.CpuThreadsPerTask} \"{outputPath}\"");
                }

                // This route returns early, so the -strict, -y and -f options added below never
                // appear in placeholder commands.
                return argsBuilder.ToString();
            }
            else
            {
                // Without placeholders the quoted input comes first, and the options, defaults and
                // output path are appended after it in that order.
                argsBuilder.AppendFormat("-i \"{0}\" ", file.SourcePath);

                // 3. 解析模板参数
                // A raw command without placeholders is used as the options between the fixed
                // input and the output.
                if (!string.IsNullOrEmpty(template.RawCommandLine))
                {
                    templateArgs = template.RawCommandLine.Trim();
                }
                else
                {
                    templateArgs = BuildFfmpegParamsFromTemplate(template);
                }

                // 处理直接抽取音频参数
                if (file.Category == FileCategory.Video && 
                    FormatDefinitions.GetCategory(template.TargetFormat) == FileCategory.Audio && 
                    !templateArgs.Contains("-vn"))
                {
                    // -vn drops video when a video file is converted to an audio target. The check
                    // for an existing -vn is a plain substring test.
                    templateArgs = "-vn " + templateArgs;
                }

                // Unlike the placeholder route, this tests for "-ar" without a trailing space and
                // adds "-ac 1" only when no "-ac " is present. For example, "-c:a amr_wb" becomes
                // "-c:a amr_wb -ar 16000 -ac 1".
                if (templateArgs.Contains("amr_nb") && !templateArgs.Contains("-ar"))
                {
                    templateArgs += " -ar 8000";
                    if (!templateArgs.Contains("-ac "))
                    {
                        templateArgs += " -ac 1";
                    }
                }
                else if (templateArgs.Contains("amr_wb") && !templateArgs.Contains("-ar"))
                {
                    templateArgs += " -ar 16000";
                    if (!templateArgs.Contains("-ac "))
                    {
                        templateArgs += " -ac 1";
                    }
                }
            }

            // 允许使用实验性编码器
            if (!templateArgs.Contains("-strict"))
            {
                // The test is a substring check, so a "-strict" value the template already has is
                // kept.
                templateArgs += " -strict -2";
            }

            argsBuilder.Append(templateArgs);
            argsBuilder.Append(" ");

            // 4. 补充线程限制
            if (settings.CpuThreadsPerTask > 0 && !ContainsParam(argsBuilder.ToString(), "-threads"))
            {
                // The thread count is added only when it is positive and "-threads" is not already
                // a whole token anywhere in the arguments built so far.
                argsBuilder.AppendFormat("-threads {0} ", settings.CpuThreadsPerTask);
            }

            // 全局覆盖输出文件
            if (!ContainsParam(argsBuilder.ToString(), "-y"))
            {
                // Without -y, ffmpeg asks on stdin before overwriting an existing output file.
                argsBuilder.Append("-y ");
            }

            // 苹果音频格式强制兼容，防止只能识别 ipod 容器
            if (string.Equals(template.TargetFormat, "alac", StringComparison.OrdinalIgnoreCase) &&
                !ContainsParam(argsBuilder.ToString(), "-f "))
            {
                // ContainsParam trims its parameter, so the "-f " test here and the "-f" test
                // below both look for the same whole token.
                argsBuilder.Append("-f ipod ");
            }
            // ffmpeg 不认识 .rmvb 扩展名，须指定 RealMedia 容器
            else if (string.Equals(template.TargetFormat, "rmvb", StringComparison.OrdinalIgnoreCase) &&
                !ContainsParam(argsBuilder.ToString(), "-f"))
            {
                argsBuilder.Append("-f rm ");
            }

            // 输出文件路径
            argsBuilder.AppendFormat("\"{0}\"", outputPath);

            return argsBuilder.ToString();
        }

        /// <summary>
        /// Maps known parameter keys to ffmpeg options in a fixed order and skips keys that are
        /// missing or empty. Every option ends with a space, so {VideoEncoder: "libx264", CRF:
        /// "23"} gives "-c:v libx264 -crf 23 ". Values are inserted exactly as stored.
        /// </summary>
        public static string BuildFfmpegParamsFromTemplate(ConversionTemplate template)
        {
            var sb = new StringBuilder();
            var p = template.Parameters;

            if (p.TryGetValue("VideoEncoder", out string venc) && !string.IsNullOrEmpty(venc))
                sb.AppendFormat("-c:v {0} ", venc);

            if (p.TryGetValue("CRF", out string crf) && !string.IsNullOrEmpty(crf))
                sb.AppendFormat("-crf {0} ", crf);

            if (p.TryGetValue("VideoBitRate", out string vbitrate) && !string.IsNullOrEmpty(vbitrate))
                sb.AppendFormat("-b:v {0} ", vbitrate);

            if (p.TryGetValue("Preset", out string preset) && !string.IsNullOrEmpty(preset))
                sb.AppendFormat("-preset {0} ", preset);

            if (p.TryGetValue("Resolution", out string res) && !string.IsNullOrEmpty(res))
                sb.AppendFormat("-s {0} ", res);

            if (p.TryGetValue("FrameRate", out string fps) && !string.IsNullOrEmpty(fps))
                sb.AppendFormat("-r {0} ", fps);

            if (p.TryGetValue("AudioEncoder", out string aenc) && !string.IsNullOrEmpty(aenc))
                sb.AppendFormat("-c:a {0} ", aenc);

            if (p.TryGetValue("AudioBitRate", out string abitrate) && !string.IsNullOrEmpty(abitrate))
                sb.AppendFormat("-b:a {0} ", abitrate);

            if (p.TryGetValue("SampleRate", out string sr) && !string.IsNullOrEmpty(sr))
                sb.AppendFormat("-ar {0} ", sr);

            if (p.TryGetValue("Channels", out string chans) && !string.IsNullOrEmpty(chans))
                sb.AppendFormat("-ac {0} ", chans);

            if (p.TryGetValue("CompressionLevel", out string clevel) && !string.IsNullOrEmpty(clevel))
                sb.AppendFormat("-compression_level {0} ", clevel);

            if (p.TryGetValue("ImageQuality", out string iq) && !string.IsNullOrEmpty(iq))
                sb.AppendFormat("-q:v {0} ", iq);

            if (p.TryGetValue("ImageSize", out string isz) && !string.IsNullOrEmpty(isz))
                sb.AppendFormat("-s {0} ", isz);

            return sb.ToString();
        }

        /// <summary>
        /// 根据文件条目与模板构建 Pandoc 执行参数 (包含输入格式、输出格式和 PDF 引擎配置)
        /// </summary>
        public static string BuildPandocArgs(FileItem file, ConversionTemplate template, string outputPath, string actualInputPath = null)
        {
            var argsBuilder = new StringBuilder();

            // When actualInputPath is given it replaces the item's SourcePath in the command. The
            // input format below is still taken from file.Extension.
            string inputPath = string.IsNullOrEmpty(actualInputPath) ? file.SourcePath : actualInputPath;

            // 如果模板包含自定义命令
            if (!string.IsNullOrEmpty(template.RawCommandLine))
            {
                // A raw command with the input placeholder is returned on its own. A raw command
                // without it is placed between the quoted input path and "-o" followed by the
                // quoted output path.
                if (template.RawCommandLine.Contains("[输入文件]"))
                {
                    string rawCmd = template.RawCommandLine.Trim();
                    if (rawCmd.StartsWith("pandoc ", StringComparison.OrdinalIgnoreCase))
                    {
                        rawCmd = rawCmd.Substring("pandoc ".Length).TrimStart();
                    }

                    // 清理可能预置的引号，防止变成双引号嵌套
                    rawCmd = rawCmd.Replace("\"[输入文件]\"", "[输入文件]");
                    rawCmd = rawCmd.Replace("\"[输出文件]\"", "[输出文件]");

                    // 添加绝对路径和双引号
                    rawCmd = rawCmd.Replace("[输入文件]", $"\"{inputPath}\"");
                    rawCmd = rawCmd.Replace("[输出文件]", $"\"{outputPath}\"");

                    // No -f or -t options, metadata or template parameters are added to a raw
                    // command.
                    return rawCmd;
                }
                else
                {
                    argsBuilder.AppendFormat("\"{0}\" ", inputPath);
                    argsBuilder.Append(template.RawCommandLine.Trim());
                    argsBuilder.Append(" ");
                    argsBuilder.AppendFormat("-o \"{0}\"", outputPath);
                    return argsBuilder.ToString();
                }
            }

            // 标准 Pandoc 命令构造
            argsBuilder.AppendFormat("\"{0}\" ", inputPath);

            // 输入格式
            string inputFormat = FormatDefinitions.GetPandocInputFormat(file.Extension);
            // The Pandoc reader name comes from the source extension through FormatDefinitions.
            argsBuilder.AppendFormat("-f {0} ", inputFormat);

            // 输出格式
            string outputFormat = FormatDefinitions.GetPandocOutputFormat(template.TargetFormat);
            argsBuilder.AppendFormat("-t {0} ", outputFormat);

            // 电子书与HTML元数据补全
            if (template.TargetFormat.Equals("epub", StringComparison.OrdinalIgnoreCase) ||
                template.TargetFormat.Equals("html", StringComparison.OrdinalIgnoreCase))
            {
                // The title is the item's FileName without its extension, so "report.md" gives
                // title="report". This holds even when actualInputPath points elsewhere.
                argsBuilder.AppendFormat("--metadata title=\"{0}\" ", System.IO.Path.GetFileNameWithoutExtension(file.FileName));
            }

            // 解析模板附加参数 (Parameters)
            var parameters = template.Parameters;

            if (parameters.TryGetValue("PdfEngine", out string pdfEngine) && !string.IsNullOrEmpty(pdfEngine))
            {
                argsBuilder.AppendFormat("--pdf-engine={0} ", pdfEngine);
            }

            // Flags count as set only for the exact lower-case string "true"; values such as
            // "True" or "1" are ignored.
            if (parameters.TryGetValue("IncludeToc", out string toc) && toc == "true")
            {
                argsBuilder.Append("--toc ");
            }

            if (parameters.TryGetValue("NumberSections", out string numSec) && numSec == "true")
            {
                argsBuilder.Append("--number-sections ");
            }

            if (parameters.TryGetValue("CssPath", out string cssPath) && !string.IsNullOrEmpty(cssPath))
            {
                argsBuilder.AppendFormat("--css=\"{0}\" ", cssPath);
            }

            if (parameters.TryGetValue("Standalone", out string standalone) && standalone == "true")
            {
                // Here -s is Pandoc's standalone flag, not ffmpeg's frame-size option.
                argsBuilder.Append("-s ");
            }

            // 追加输出文件
            argsBuilder.AppendFormat("-o \"{0}\"", outputPath);

            return argsBuilder.ToString();
        }

        /// <summary>
        /// 检查字符串是否包含某个参数 (忽略大小写)
        /// </summary>
        private static bool ContainsParam(string args, string param)
        {
            // Splits on spaces and tabs and compares whole tokens without regard to case. So
            // "-threads" matches "-THREADS 4" but not "-threads:v", and a quoted path containing
            // spaces is split into tokens as well.
            if (string.IsNullOrEmpty(args)) return false;
            string token = param.Trim();
            foreach (string part in args.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(part, token, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// 为主界面预览生成简化的预览命令
        /// </summary>
        public static string BuildPreview(ConversionTemplate template, AppSettings settings, bool isForMainTab = false)
        {
            // Extract-audio targets return a fixed description, and none of the template's options
            // are used.
            if (FormatDefinitions.IsExtractAudioTag(template.TargetFormat))
            {
                return "ffmpeg -i [输入文件] -vn -c:a copy [输出文件] (无损提取, 自动探测格式)";
            }

            // Builds a FileItem and an output path under C:\, named from the template's source and
            // target formats with "ext" used when the source format is empty. These are passed to
            // the real builders so the preview shows the options a conversion would get.
            if (isForMainTab)
            {
                // 使用模拟文件用于生成格式化预览
                var dummyFile = new FileItem
                {
                    SourcePath = "C:\\dummy_input." + (string.IsNullOrEmpty(template.SourceFormat) ? "ext" : template.SourceFormat),
                    Extension = string.IsNullOrEmpty(template.SourceFormat) ? "ext" : template.SourceFormat,
                    Category = template.SourceCategory
                };
                string dummyOutput = "C:\\dummy_output." + template.TargetFormat;

                if (template.SourceCategory == FileCategory.Text)
                {
                    return BuildPandocArgs(dummyFile, template, dummyOutput);
                }
                else if (template.SourceCategory == FileCategory.Image)
                {
                    // Images are handled inside the program by Magick.NET, so only a text summary
                    // of size, quality and format is returned.
                    var sb = new StringBuilder("[Magick.NET 内部处理]");
                    var p = template.Parameters;
                    if (p.TryGetValue("ImageSize", out string isz) && !string.IsNullOrEmpty(isz))
                        sb.AppendFormat(" 尺寸缩放至: {0}", isz);
                    if (p.TryGetValue("ImageQuality", out string iq) && !string.IsNullOrEmpty(iq))
                        sb.AppendFormat(" 质量调整为: {0}%", iq);
                    sb.AppendFormat(" 输出格式: {0}", template.TargetFormat);
                    return sb.ToString();
                }
                else
                {
                    // Raw commands with placeholders are handled here rather than in
                    // BuildFfmpegArgs. The preview therefore shows the template text with only the
                    // paths filled in: no hardware, thread or AMR additions, and no removal of
                    // quotes around the placeholders.
                    if (!string.IsNullOrEmpty(template.RawCommandLine) && template.RawCommandLine.Contains("[输入文件]"))
                    {
                        string rawCmd = template.RawCommandLine.Trim();
                        rawCmd = rawCmd.Replace("[输入文件]", "\"" + dummyFile.SourcePath + "\"");
                        rawCmd = rawCmd.Replace("[输出文件]", "\"" + dummyOutput + "\"");
                        return rawCmd.StartsWith("ffmpeg ", StringComparison.OrdinalIgnoreCase) ? rawCmd : "ffmpeg " + rawCmd;
                    }

                    // Any other audio or video template goes through the full builder, including
                    // hardware options taken from settings.
                    string args = BuildFfmpegArgs(dummyFile, template, settings, dummyOutput);
                    return "ffmpeg " + args;
                }
            }

            // Outside the main tab, a raw command is shown exactly as written, with its
            // placeholders unfilled.
            if (!string.IsNullOrEmpty(template.RawCommandLine))
            {
                return template.RawCommandLine;
            }

            if (template.SourceCategory == FileCategory.Text)
            {
                // This preview always shows -s, whatever the template's Standalone parameter says.
                return $"pandoc -f {FormatDefinitions.GetPandocInputFormat(template.SourceFormat)} -t {FormatDefinitions.GetPandocOutputFormat(template.TargetFormat)} -s \"[输入文件]\" -o \"[输出文件]\"";
            }

            if (template.SourceCategory == FileCategory.Image)
            {
                return "[Magick.NET 内部处理]";
            }

            // The generic preview uses only the template parameters and the thread count. The -vn,
            // AMR, -strict and -f additions that BuildFfmpegArgs can make do not appear here.
            var argsBuilder = new StringBuilder("ffmpeg -i \"[输入文件]\" ");
            string ffmpegParams = BuildFfmpegParamsFromTemplate(template);
            argsBuilder.Append(ffmpegParams);

            if (settings.CpuThreadsPerTask > 0 && !ContainsParam(ffmpegParams, "-threads"))
            {
                argsBuilder.AppendFormat(" -threads {0}", settings.CpuThreadsPerTask);
            }
            argsBuilder.Append(" -y \"[输出文件]\"");

            return argsBuilder.ToString();
        }
    }
}
