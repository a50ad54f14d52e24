/*
 * Finds the audio codecs and channel count of a media file by running ffprobe from the folder that
 * holds the given ffmpeg executable. When ffprobe finds no codec names, it falls back to reading
 * the stream list that ffmpeg prints to stderr when run with only "-i". ProbeAllAudioCodecsAsync
 * returns one lower-case codec name per audio stream, in the order they are listed, and
 * ProbeAudioCodecAsync returns the first of them. GetAudioChannelCountAsync asks ffprobe for the
 * channel count of the first audio stream. GetExtensionForCodec and GetCodecDisplayName are plain
 * lookups that turn such a codec name into an output extension or a label. The probes swallow
 * every exception and return an empty list, null or 2 instead of throwing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Collections.Generic;

namespace MultiFormatConverter.Services
{
    public static class AudioProber
    {
        /// <summary>
        /// 使用 ffprobe 或 ffmpeg 精准探测输入音频流编码器类型列表
        /// (按优先级从高到低返回)
        /// </summary>
        public static async Task<List<string>> ProbeAllAudioCodecsAsync(string ffmpegPath, string inputFile)
        {
            // The list comes back empty when either path is missing, when neither tool yields a
            // codec name, or when an exception is thrown, and callers cannot tell these cases
            // apart.
            var codecs = new List<string>();
            if (string.IsNullOrEmpty(ffmpegPath) || string.IsNullOrEmpty(inputFile))
            {
                return codecs;
            }

            try
            {
                // ffprobe.exe is looked for only in the same folder as ffmpegPath and is never
                // searched for on PATH.
                string ffprobePath = Path.Combine(Path.GetDirectoryName(ffmpegPath), "ffprobe.exe");
                if (File.Exists(ffprobePath))
                {
                    // "-select_streams a" limits the output to audio streams, and "csv=p=0" prints
                    // only the codec_name value, one line per stream. For example, a file with two
                    // audio tracks prints "aac" and then "ac3".
                    var psi = new ProcessStartInfo
                    {
                        FileName = ffprobePath,
                        Arguments = $"-v error -select_streams a -show_entries stream=codec_name -of csv=p=0 \"{inputFile}\"",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };

                    using (var proc = new Process { StartInfo = psi })
                    {
                        proc.Start();
                        // Both redirected pipes are read to the end before the exit check. The
                        // stderr text is read only to empty the pipe and is then thrown away.
                        string stdout = await proc.StandardOutput.ReadToEndAsync();
                        await proc.StandardError.ReadToEndAsync();
                        // If the process still has not exited after its pipes close, the code
                        // waits a fixed 5 seconds and kills the process if it is still running.
                        if (!proc.HasExited)
                        {
                            await Task.Delay(5000);
                            if (!proc.HasExited)
                            {
                                proc.Kill();
                            }
                        }

                        // A non-zero exit code or blank output does not return here. Control drops
                        // through to the ffmpeg fallback below with the list still empty.
                        if (proc.ExitCode == 0 && !string.IsNullOrWhiteSpace(stdout))
                        {
                            // 解析多行输出，兼容多音轨
                            string[] lines = stdout.Trim().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string line in lines)
                            {
                                // Every line becomes one entry and duplicates are kept, so two AAC
                                // tracks give ["aac", "aac"].
                                codecs.Add(line.Trim().ToLowerInvariant());
                            }

                            if (codecs.Count > 0) return codecs;
                        }
                    }
                }

                // 没有 ffprobe，使用 ffmpeg 输出解析
                var psi2 = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = $"-i \"{inputFile}\"",
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };

                // This fallback runs both when ffprobe.exe is absent and when it ran but gave no
                // codec names. The exit code of ffmpeg is not checked here; only its stderr text
                // is used.
                using (var proc = new Process { StartInfo = psi2 })
                {
                    proc.Start();
                    // stdout stays empty until exit, so stderr is read while it drains; a long
                    // stream listing would otherwise fill the stderr pipe and stall ffmpeg.
                    var stdoutTask = proc.StandardOutput.ReadToEndAsync();
                    string stderr = await proc.StandardError.ReadToEndAsync();
                    await stdoutTask;
                    // The grace period before the kill is 3 seconds here, shorter than the 5
                    // seconds given to ffprobe.
                    if (!proc.HasExited)
                    {
                        await Task.Delay(3000);
                        if (!proc.HasExited)
                        {
                            proc.Kill();
                        }
                    }

                    if (!string.IsNullOrEmpty(stderr))
                    {
                        string[] lines = stderr.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string line in lines)
                        {
                            // A matching line looks like "Stream #0:1(eng): Audio: aac (LC), 48000
                            // Hz, stereo, fltp". Both markers must appear on the same line, so
                            // metadata lines that merely mention "Audio" are skipped.
                            int audioIdx = line.IndexOf("Audio:", StringComparison.OrdinalIgnoreCase);
                            int streamIdx = line.IndexOf("Stream #", StringComparison.OrdinalIgnoreCase);
                            if (audioIdx >= 0 && streamIdx >= 0)
                            {
                                // Adding 6 skips the six characters of "Audio:". Splitting on
                                // comma, space and "(" leaves the codec as the first token, so the
                                // example line yields "aac".
                                string rest = line.Substring(audioIdx + 6).Trim();
                                string[] parts = rest.Split(new[] { ',', ' ', '(' }, StringSplitOptions.RemoveEmptyEntries);
                                string codec = parts[0].Trim().ToLowerInvariant();
                                if (!string.IsNullOrEmpty(codec))
                                {
                                    codecs.Add(codec);
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            return codecs;
        }

        /// <summary>
        /// 使用 ffprobe 或 ffmpeg 精准探测输入音频流编码器类型
        /// </summary>
        public static async Task<string> ProbeAudioCodecAsync(string ffmpegPath, string inputFile)
        {
            // The first entry belongs to the first audio stream that the tools listed. The result
            // is null when no stream was found or when probing failed.
            var codecs = await ProbeAllAudioCodecsAsync(ffmpegPath, inputFile);
            return codecs != null && codecs.Count > 0 ? codecs[0] : null;
        }

        /// <summary>
        /// 使用 ffprobe 精确探测音频第一流的通道数量 (单/立体/多声道)
        /// </summary>
        public static async Task<int> GetAudioChannelCountAsync(string ffmpegPath, string inputFile)
        {
            // Missing paths return the stereo default of 2 without starting any process.
            if (string.IsNullOrEmpty(ffmpegPath) || string.IsNullOrEmpty(inputFile))
            {
                return 2; // 默认返回立体声
            }

            try
            {
                string ffprobePath = Path.Combine(Path.GetDirectoryName(ffmpegPath), "ffprobe.exe");
                if (File.Exists(ffprobePath))
                {
                    // "a:0" selects only the first audio stream. "noprint_wrappers=1:nokey=1"
                    // prints the bare number, for example "6" for 5.1 audio, which int.TryParse
                    // reads directly.
                    var psi = new ProcessStartInfo
                    {
                        FileName = ffprobePath,
                        Arguments = $"-v error -select_streams a:0 -show_entries stream=channels -of default=noprint_wrappers=1:nokey=1 \"{inputFile}\"",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };

                    using (var proc = new Process { StartInfo = psi })
                    {
                        proc.Start();
                        string stdout = await proc.StandardOutput.ReadToEndAsync();
                        await proc.StandardError.ReadToEndAsync();
                        if (!proc.HasExited)
                        {
                            await Task.Delay(5000);
                            if (!proc.HasExited)
                            {
                                proc.Kill();
                            }
                        }

                        if (proc.ExitCode == 0 && !string.IsNullOrWhiteSpace(stdout))
                        {
                            // Zero, negative or non-numeric output, a non-zero exit code, a
                            // missing ffprobe.exe or any exception all fall through to 2. There is
                            // no ffmpeg fallback for the channel count.
                            if (int.TryParse(stdout.Trim(), out int channels) && channels > 0)
                            {
                                return channels;
                            }
                        }
                    }
                }
            }
            catch { }

            return 2; // 默认返回立体声
        }

        /// <summary>
        /// 根据音频编解码器名称推断出对应的理想保底扩展名
        /// </summary>
        public static string GetExtensionForCodec(string codecName)
        {
            // A null or empty name, and any name not matched below, maps to "mka", the Matroska
            // audio container.
            if (string.IsNullOrEmpty(codecName))
            {
                return "mka"; // 默认保底万能容器
            }

            // The name is trimmed and lower-cased first, so " AAC " maps to "m4a". The tests run
            // top to bottom and the first match wins.
            string name = codecName.Trim().ToLowerInvariant();

            if (name == "aac" || name == "aac_latm") return "m4a";
            if (name == "mp3" || name == "mp3float") return "mp3";
            if (name == "flac") return "flac";
            if (name == "vorbis") return "ogg";
            if (name == "opus") return "opus";
            // Any name with the pcm_ prefix maps to wav, for example pcm_s16le or pcm_f32le.
            if (name.StartsWith("pcm_")) return "wav";
            if (name == "ac3") return "ac3";
            if (name == "eac3") return "eac3";
            if (name == "dts" || name == "dca") return "dts";
            if (name == "wmav1" || name == "wmav2" || name == "wmavoice" || name == "wmapro" || name == "wmalossless") return "wma";
            if (name == "alac") return "m4a";
            if (name == "truehd") return "truehd";
            if (name == "amr_nb" || name == "amrnb" || name == "amr_wb" || name == "amrwb") return "amr";
            if (name == "adpcm_ima_qt" || name == "pcm_alaw" || name == "pcm_mulaw") return "wav";
            if (name == "mpc7" || name == "mpc8" || name == "musepack7" || name == "musepack8") return "mpc";
            if (name == "ape") return "ape";
            if (name == "wavpack") return "wv";
            if (name == "tak") return "tak";
            if (name == "mp2" || name == "mp2float") return "mp2";
            if (name == "mp1" || name == "mp1float") return "mp1";

            // 兜底万能保底方案
            return "mka";
        }

        /// <summary>
        /// 获得音频编解码器的可视化显示名称
        /// </summary>
        public static string GetCodecDisplayName(string codecName)
        {
            // An empty name gets the fixed "unknown" label and is not passed through the switch.
            if (string.IsNullOrEmpty(codecName))
            {
                return "未知";
            }

            string name = codecName.Trim().ToLowerInvariant();

            // Matching uses the trimmed, lower-cased name, so "AAC" and "aac" get the same label.
            switch (name)
            {
                case "aac":
                    return "AAC";
                case "aac_latm":
                    return "AAC-LATM";
                case "mp3":
                case "mp3float":
                    return "MP3";
                case "flac":
                    return "FLAC (无损)";
                case "vorbis":
                    return "Vorbis";
                case "opus":
                    return "Opus";
                case "ac3":
                    return "AC-3 (Dolby Digital)";
                case "eac3":
                    return "E-AC-3 (Dolby Digital Plus)";
                case "dca":
                case "dts":
                    return "DTS";
                case "truehd":
                    return "Dolby TrueHD";
                case "alac":
                    return "ALAC (Apple 无损)";
                case "wmav2":
                    return "WMA v2";
                case "wmapro":
                    return "WMA Pro";
                case "wmalossless":
                    return "WMA Lossless";
                default:
                    // Names with no case of their own fall to the default. A pcm_ name keeps its
                    // full form in brackets, any name starting with "amr" becomes "AMR", and
                    // everything else is upper-cased, so "wavpack" becomes "WAVPACK".
                    if (name.StartsWith("pcm_")) return $"PCM ({name})";
                    if (name.StartsWith("amr")) return "AMR";
                    return name.ToUpperInvariant();
            }
        }
    }
}
