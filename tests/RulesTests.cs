/*
 * Checks the conversion rules directly against services and models, mostly without a window. The
 * checks cover the ffmpeg and pandoc argument builders, format categories, the codec-to-extension
 * map, settings clamping, template lookup and ffmpeg progress parsing. Two end-to-end CLI runs
 * also cover the duplicate-file rule and the retry on CPU after hardware acceleration fails. The
 * Wav and Mkv items and the Template helper give the builder tests fixed inputs whose paths appear
 * word for word in the expected strings. The broken-templates test writes to the real templates
 * file path and deletes it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MultiFormatConverter.Models;
using MultiFormatConverter.Services;
using Xunit;
using static MultiFormatConverter.Tests.TestSupport;

namespace MultiFormatConverter.Tests
{
    /// <summary>The rules the conversions rest on.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Shared read-only fixtures; no test here changes their properties.
        /// </summary>
        private static readonly FileItem Wav = new FileItem { SourcePath = "/in/a.wav", Extension = "wav", FileName = "a.wav", Category = FileCategory.Audio };
        private static readonly FileItem Mkv = new FileItem { SourcePath = "/in/v.mkv", Extension = "mkv", FileName = "v.mkv", Category = FileCategory.Video };

        /// <summary>
        /// raw defaults to empty and parameters to a new empty dictionary, so the builders never
        /// receive null for either.
        /// </summary>
        private static ConversionTemplate Template(string target, string raw = "", Dictionary<string, string> parameters = null) =>
            new ConversionTemplate { TargetFormat = target, RawCommandLine = raw, Parameters = parameters ?? new Dictionary<string, string>() };

        [Fact]
        public void FfmpegArgs_RawCommandAmrAlacVideoToAudioThreadsAndHardware()
        {
            var settings = new AppSettings { CpuThreadsPerTask = 2 };
            // In a raw command, a leading "ffmpeg" word is dropped and the placeholders become
            // quoted paths. AMR narrowband adds -ar 8000 -ac 1, and CpuThreadsPerTask 2 adds
            // -threads 2.
            Assert.Equal("-i \"/in/a.wav\" -c:a amr_nb -ar 8000 -ac 1 -threads 2 \"/out/a.amr\"",
                CommandLineBuilder.BuildFfmpegArgs(Wav, Template("amr", "ffmpeg -i \"[输入文件]\" -c:a amr_nb [输出文件]"), settings, "/out/a.amr"));
            // Placeholders that are already quoted in the raw command still come out quoted
            // exactly once. Default settings add no -threads.
            Assert.Equal("-i \"/in/a.wav\" -c:a amr_nb -ar 8000 -ac 1 \"/out/a.amr\"",
                CommandLineBuilder.BuildFfmpegArgs(Wav, Template("amr", "-i [输入文件] -c:a amr_nb \"[输出文件]\""), new AppSettings(), "/out/a.amr"));
            // A raw line without the input placeholder is used only as codec options, wrapped with
            // the input, -strict -2 and -y. amr_wb gets 16000 Hz mono.
            Assert.Equal("-i \"/in/a.wav\" -c:a amr_wb -ar 16000 -ac 1 -strict -2 -threads 2 -y \"/out/a.amr\"",
                CommandLineBuilder.BuildFfmpegArgs(Wav, Template("amr", "-c:a amr_wb"), settings, "/out/a.amr"));
            // Without a raw command, the AudioEncoder parameter selects the codec, and alac adds
            // the ipod muxer.
            Assert.Equal("-i \"/in/a.wav\" -c:a alac  -strict -2 -y -f ipod \"/out/a.m4a\"",
                CommandLineBuilder.BuildFfmpegArgs(Wav, Template("alac", parameters: new Dictionary<string, string> { { "AudioEncoder", "alac" } }), new AppSettings(), "/out/a.m4a"));
            // A video source with an audio target adds -vn. CUDA puts -hwaccel cuda before -i.
            Assert.Equal("-hwaccel cuda -i \"/in/v.mkv\" -vn -c:a flac -strict -2 -y \"/out/v.flac\"",
                CommandLineBuilder.BuildFfmpegArgs(Mkv, Template("flac", "-c:a flac"), new AppSettings { HardwareAcceleration = HardwareAccelType.NVIDIA_CUDA }, "/out/v.flac"));
        }

        [Fact]
        public void PandocArgs_FormatsTitleOptionsAndRawCommand()
        {
            var md = new FileItem { SourcePath = "/in/c.md", Extension = "md", FileName = "c.md", Category = FileCategory.Text };
            var options = new Dictionary<string, string> { { "IncludeToc", "true" }, { "Standalone", "true" } };
            // When a fourth argument is given, pandoc reads that path, while the title still comes
            // from the source name "c". IncludeToc maps to --toc and Standalone to -s.
            Assert.Equal("\"/tmp/u.md\" -f markdown -t html --metadata title=\"c\" --toc -s -o \"/out/c.html\"",
                CommandLineBuilder.BuildPandocArgs(md, Template("html", parameters: options), "/out/c.html", "/tmp/u.md"));
            // A txt target is written with pandoc's plain writer.
            Assert.Equal("\"/in/c.md\" -f markdown -t plain -o \"/out/c.txt\"",
                CommandLineBuilder.BuildPandocArgs(md, Template("txt"), "/out/c.txt"));
            // A raw pandoc command loses its leading program name and gets quoted placeholders,
            // with no -f or -t added.
            Assert.Equal("-s \"/in/c.md\" -o \"/out/c.docx\"",
                CommandLineBuilder.BuildPandocArgs(md, Template("docx", "pandoc -s \"[输入文件]\" -o [输出文件]"), "/out/c.docx"));
        }

        [Fact]
        public void TemplatesFile_ThatFailsToParse_IsLeftAsItIs()
        {
            string path = TemplateManager.GetTemplatesFilePath();
            string broken = "[{\"TemplateName\": \"mine\", \"TargetFormat\": \"mp3\"}, {\"TemplateName\": ]";
            File.WriteAllText(path, broken);
            try
            {
                OnUiThread(() => new TemplateManager().LoadTemplates());
                Assert.StartsWith("加载模板失败", Assert.Single(Messages));
                // A parse failure shows one message and leaves the file byte for byte as it was,
                // rather than rewriting it.
                Assert.Equal(broken, File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void FormatDefinitions_CategoriesAndCompatibleOutputs()
        {
            // Extension lookup ignores case and a leading dot.
            Assert.Equal(FileCategory.Audio, FormatDefinitions.GetCategory(".MP3"));
            Assert.Equal(FileCategory.Video, FormatDefinitions.GetCategory("mkv"));
            Assert.Equal(FileCategory.Image, FormatDefinitions.GetCategory("png"));
            Assert.Equal(FileCategory.Text, FormatDefinitions.GetCategory("md"));
            Assert.Equal(FileCategory.Unknown, FormatDefinitions.GetCategory("xyz"));
            // Underscore-prefixed entries are special outputs: splitting channels is offered for
            // audio, and extraction only for video.
            Assert.Contains("_split_channels", FormatDefinitions.GetCompatibleOutputFormats(FileCategory.Audio));
            Assert.DoesNotContain("_extract", FormatDefinitions.GetCompatibleOutputFormats(FileCategory.Audio));
            Assert.Contains("_extract", FormatDefinitions.GetCompatibleOutputFormats(FileCategory.Video));
            Assert.Contains("mp3", FormatDefinitions.GetCompatibleOutputFormats(FileCategory.Video));
            Assert.Contains("pdf", FormatDefinitions.GetCompatibleOutputFormats(FileCategory.Image));
        }

        [Fact]
        public void AudioProber_CodecToExtension()
        {
            Assert.Equal("m4a", AudioProber.GetExtensionForCodec("aac"));
            Assert.Equal("wav", AudioProber.GetExtensionForCodec("pcm_s24le"));
            // Codec matching ignores case, and both an unknown codec and null fall back to mka.
            Assert.Equal("dts", AudioProber.GetExtensionForCodec("DCA"));
            Assert.Equal("mka", AudioProber.GetExtensionForCodec("unknown"));
            Assert.Equal("mka", AudioProber.GetExtensionForCodec(null));
        }

        [Fact]
        public void AppSettings_ValidateClampsNumbers()
        {
            // Values above range are cut to 16 processes and 32 threads. Below range, concurrency
            // becomes half the processor count with a minimum of 1, so 8 cores give 4, and threads
            // become 0.
            var high = new AppSettings { MaxConcurrentProcesses = 40, CpuThreadsPerTask = 99 };
            high.Validate();
            var low = new AppSettings { MaxConcurrentProcesses = 0, CpuThreadsPerTask = -3 };
            low.Validate();
            Assert.Equal(16, high.MaxConcurrentProcesses);
            Assert.Equal(32, high.CpuThreadsPerTask);
            Assert.Equal(Math.Max(1, Environment.ProcessorCount / 2), low.MaxConcurrentProcesses);
            Assert.Equal(0, low.CpuThreadsPerTask);
        }

        [Fact]
        public void TemplateManager_DefaultForFormatAndPlaceholderIds()
        {
            var manager = new TemplateManager();
            manager.LoadTemplates();
            // Format lookup ignores case.
            Assert.Equal("MP3 标准", manager.GetDefaultTemplateForFormat("MP3").TemplateName);
            Assert.Null(manager.GetDefaultTemplateForFormat("xyz"));
            var placeholder = manager.GetTemplateById("default_ogg");
            Assert.Equal("ogg", placeholder.TargetFormat);
            Assert.Equal(FileCategory.Audio, placeholder.SourceCategory);
            Assert.Null(manager.GetTemplateById("no-such-id"));
        }

        [Fact]
        public void FfmpegProgress_IsTimeOverDuration_CappedAt99()
        {
            var engine = new ConversionEngine(new AppSettings());
            // The parser is private, so it is reached through reflection.
            MethodInfo parse = typeof(ConversionEngine).GetMethod("ParseFfmpegProgress", BindingFlags.Instance | BindingFlags.NonPublic);
            var file = new FileItem { DurationSeconds = 180 };
            // 45 s out of 180 s gives 25 percent.
            parse.Invoke(engine, new object[] { file, "size=1kB time=00:00:45.00 bitrate=1k" });
            Assert.Equal(25, file.Progress);
            // 240 s out of 180 s would give 133 percent, but progress is capped at 99.
            parse.Invoke(engine, new object[] { file, "size=1kB time=00:04:00.00 bitrate=1k" });
            Assert.Equal(99, file.Progress);
            // A line whose time cannot be parsed leaves the previous progress unchanged.
            parse.Invoke(engine, new object[] { file, "time=N/A" });
            Assert.Equal(99, file.Progress);
        }

        [Fact]
        public void DuplicateRule_ReplaceWithoutPromptOrSkip()
        {
            string dir = NewDir(), output = Path.Combine(dir, "out"), wav = Tone(dir, "a.wav");
            Directory.CreateDirectory(output);
            // A text file already sits where the wav's mp3 output will go.
            string target = Write(output, "a.mp3", "old");

            SaveSettings(s => s.DuplicateFileAction = DuplicateAction.Skip);
            // With no -t, the wav goes to a.mp3. Skip reports the target as skipped and leaves the
            // old content.
            Assert.Contains("[跳过] " + target, RunMain("--cli", "-i", wav, "-o", output));
            Assert.Equal("old", File.ReadAllText(target));
            SaveSettings(s => s.DuplicateFileAction = DuplicateAction.ReplaceWithoutPrompt);
            Assert.Contains("[成功] " + target, RunMain("--cli", "-i", wav, "-o", output));
            // Probe now reads a real mp3, so the file was replaced without a prompt.
            Assert.Equal("mp3", Probe(target, "format=format_name"));
        }

        [Fact]
        public void HardwareAccelerationFailure_IsRetriedOnCpu()
        {
            SaveSettings(s => s.HardwareAcceleration = HardwareAccelType.NVIDIA_CUDA);
            string dir = NewDir(), output = Path.Combine(dir, "out"), video = Path.Combine(dir, "v.mp4");
            // This makes a one-second 64x48 test pattern in mpeg4 for the CUDA attempt to work on.
            Tool("ffmpeg", $"-v error -y -f lavfi -i testsrc=s=64x48:d=1 -c:v mpeg4 \"{video}\"");

            string printed = RunMain("--cli", "-i", video, "-o", output, "-t", "mkv");

            Assert.Contains("警告: 硬件加速转换失败。正在尝试纯 CPU 模式...", printed);
            // The mkv's first stream is h264, produced by the CPU retry after the warning.
            Assert.Equal("h264", Probe(Path.Combine(output, "v.mkv"), "stream=codec_name").Split('\n')[0]);
        }
    }
}
