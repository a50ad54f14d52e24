/*
 * Runs Program.Main end to end through its command-line paths. Each test checks the text that
 * RunMain or RunExe hands back, and probes the files written for their format or stream fields.
 * MixedFolder gives a test a fresh folder with one audio, one image and one Markdown file, so a
 * single batch covers all three kinds of conversion. The tests cover default templates by type,
 * one extension forced on every file, the three ways -t is resolved, bad input paths, and the
 * prompted mode entered when only a file path is passed.
 */
using System.IO;
using Xunit;
using static MultiFormatConverter.Tests.TestSupport;

namespace MultiFormatConverter.Tests
{
    /// <summary>The --cli batch and the interactive console mode through Program.Main.</summary>
    public class CliTests
    {
        private static string MixedFolder()
        {
            SaveSettings();
            string dir = NewDir();
            Tone(dir, "a.wav");
            Picture(dir, "b.png");
            Write(dir, "c.md", "# Title\n\nhello *world*\n");
            return dir;
        }

        [Fact]
        public void Batch_ConvertsAudioImageAndTextByTheirDefaultTemplates()
        {
            string dir = MixedFolder(), output = Path.Combine(dir, "out");

            string printed = RunMain("--cli", "-i", dir, "-o", output);

            // 3/3 needs each of the three files to find its own default template by extension: WAV
            // to mp3, PNG to jpg, Markdown to html.
            Assert.True(printed.Contains("所有任务已完成！(成功: 3/3)"), printed);
            Assert.Equal("mp3", Probe(Path.Combine(output, "a.mp3"), "format=format_name"));
            Assert.Equal("mjpeg", Probe(Path.Combine(output, "b.jpg"), "stream=codec_name"));
            Assert.Equal(90u, new ImageMagick.MagickImage(Path.Combine(output, "b.jpg")).Quality);   // JPEG 标准
            Assert.Contains("<em>world</em>", File.ReadAllText(Path.Combine(output, "c.html")));
        }

        [Fact]
        public void Extension_AppliesToEveryFileAndToolFailuresAreReported()
        {
            string dir = MixedFolder(), output = Path.Combine(dir, "out");

            // Here webp becomes the target for every file. Only the PNG can be written as WebP,
            // and the WAV and Markdown runs fail with their tools' exit codes, so 1 of 3 succeeds.
            string printed = RunMain("--cli", "-i", dir, "-o", output, "-t", "webp");

            Assert.Equal("webp", Probe(Path.Combine(output, "b.webp"), "stream=codec_name"));
            Assert.Contains("a.wav -> 状态: 失败 - FFmpeg 退出码:", printed);
            Assert.Contains("c.md -> 状态: 失败 - Pandoc 退出码:", printed);
            Assert.Contains("(成功: 1/3)", printed);
        }

        [Fact]
        public void Template_IsLookedUpByName_ThenExtension_ThenAdHoc()
        {
            SaveSettings();
            string dir = NewDir(), wav = Tone(dir, "a.wav");

            // The same WAV is converted into three separate folders. The lower-case name still
            // reaches the 320 kb/s MP3 template. '.FLAC' matches the FLAC template by extension
            // despite its dot and capitals. 'au' matches neither and is used as a bare target
            // format.
            RunMain("--cli", "-i", wav, "-o", Path.Combine(dir, "name"), "-t", "mp3 高质量");
            string byExtension = RunMain("--cli", "-i", wav, "-o", Path.Combine(dir, "ext"), "-t", ".FLAC");
            string adHoc = RunMain("--cli", "-i", wav, "-o", Path.Combine(dir, "adhoc"), "-t", "au");

            Assert.Equal("320000", Probe(Path.Combine(dir, "name", "a.mp3"), "stream=bit_rate"));
            Assert.Contains("已自动匹配目标格式 'flac' 的默认内置模板 'FLAC 无损'", byExtension);
            Assert.Equal("flac", Probe(Path.Combine(dir, "ext", "a.flac"), "stream=codec_name"));
            Assert.Contains("将其作为目标扩展名格式 'au' 进行自定义转换", adHoc);
            Assert.Equal("au", Probe(Path.Combine(dir, "adhoc", "a.au"), "format=format_name"));

            string video = Path.Combine(dir, "v.mp4");
            // Makes a one-second 64x48 MP4 with an mpeg4 video stream and an aac audio stream, so
            // that the RMVB template has both kinds of stream to convert.
            Tool("ffmpeg", $"-v error -y -f lavfi -i testsrc=s=64x48:d=1 -f lavfi -i sine=d=1 -c:v mpeg4 -c:a aac \"{video}\"");
            Assert.Contains("(成功: 1/1)", RunMain("--cli", "-i", video, "-o", Path.Combine(dir, "rm"), "-t", "RMVB 标准"));
            // The probe gives one line per stream, video first, so both codecs are checked in one
            // assertion.
            Assert.Equal("rv20\nac3", Probe(Path.Combine(dir, "rm", "v.rmvb"), "stream=codec_name"));
        }

        [Fact]
        public void MissingOrUnknownInput_IsReported()
        {
            SaveSettings();
            // Output is given in both cases. Only the missing -i, then a path that does not exist,
            // is reported.
            Assert.Contains("错误: 缺少输入路径", RunMain("--cli", "-o", NewDir()));
            Assert.Contains("找不到输入路径", RunMain("--cli", "-i", "/no/such/path", "-o", NewDir()));
        }

        [Fact]
        public void LoneFile_AsksOutputAndTemplateThenConverts()
        {
            SaveSettings();
            string dir = NewDir(), output = Path.Combine(dir, "out");
            Tone(dir, "a.wav");

            // The input lines answer the output-folder prompt and then the template prompt, the
            // latter with an extension. A trailing blank line follows.
            string printed = RunExe(output + "\nflac\n\n", Path.Combine(dir, "a.wav"));

            Assert.Contains("请输入输出目录", printed);
            Assert.Contains("请输入模板序号 或 目标扩展名", printed);
            Assert.Contains("[成功] " + Path.Combine(output, "a.flac"), printed);
            Assert.Contains("按任意键退出...", printed);
            Assert.Equal("flac", Probe(Path.Combine(output, "a.flac"), "stream=codec_name"));
        }
    }
}
