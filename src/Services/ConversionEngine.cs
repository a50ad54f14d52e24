/*
 * Runs batches of file conversions: each file gets a template, an output path and a pipeline that
 * drives external tools (ffmpeg, pandoc, pdftoppm, pdftotext, pdfinfo) or in-process libraries
 * (Magick.NET, Tesseract, Windows OCR). StartConversionAsync resets shared counters and the
 * stopwatch, then sends every file through ConvertSingleFileAsync, either one by one or in
 * parallel behind a SemaphoreSlim. ConvertSingleFileAsync resolves the template, output location
 * and duplicate policy, dispatches to one pipeline, and turns its boolean result, the token state
 * or an exception into the file's final status. Most tool runs register their ProcessWrapper in
 * _runningProcesses while alive, and PauseAll, ResumeAll, StopAllAsync and Dispose act on that
 * dictionary. Progress, status, logs and time estimates leave the engine only through its events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MultiFormatConverter.Models;

namespace MultiFormatConverter.Services
{
    /// <summary>
    /// 转换引擎 - 管理并发转换任务
    /// </summary>
    public class ConversionEngine : IDisposable
    {
        /// <summary>
        /// Settings are read through this reference each time they are used, so if the caller
        /// mutates this same instance mid-batch, files not yet started see the change;
        /// MaxConcurrentProcesses only takes effect through RebuildSemaphore.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Source of templates for per-extension rules and for the category fallback; it is
        /// reloaded at the start of every batch.
        /// </summary>
        private readonly TemplateManager _templateManager;
        /// <summary>
        /// Limits how many files the parallel branch converts at once; not readonly because
        /// RebuildSemaphore swaps in a new instance.
        /// </summary>
        private SemaphoreSlim _semaphore;
        /// <summary>
        /// Live tool processes keyed by ProcessWrapper.Id; each pipeline adds its wrapper before
        /// starting and removes it in a finally, so pause, resume, stop and dispose only reach
        /// processes that are running now.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ProcessWrapper> _runningProcesses;
        /// <summary>
        /// Set for the duration of StartConversionAsync and cleared in its finally; StopAllAsync
        /// also clears it and checks it to decide whether there is anything to stop.
        /// </summary>
        private bool _isConverting;
        /// <summary>
        /// Read by StopAllAsync to resume suspended processes before stopping them; the per-file
        /// conversion path does not consult it.
        /// </summary>
        private bool _isPaused;
        private bool _disposed;
        /// <summary>
        /// Measures batch wall time for the estimate; PauseAll stops it and ResumeAll restarts it,
        /// so paused time is not counted.
        /// </summary>
        private Stopwatch _totalStopwatch;
        /// <summary>
        /// Incremented with Interlocked because parallel tasks finish on different threads;
        /// together with _totalCount it drives overall progress and the time estimate.
        /// </summary>
        private int _completedCount;
        private int _totalCount;

        /// <summary>是否正在转换</summary>
        public bool IsConverting => _isConverting;
        /// <summary>是否已暂停</summary>
        public bool IsPaused => _isPaused;

        // 事件
        /// <summary>文件状态变更事件</summary>
        public event Action<FileItem, string> OnFileStatusChanged;
        /// <summary>文件进度变更事件</summary>
        public event Action<FileItem, int> OnFileProgressChanged;
        /// <summary>整体进度变更事件</summary>
        public event Action<int, int> OnOverallProgressChanged;
        /// <summary>状态文本变更事件</summary>
        public event Action<string> OnStatusTextChanged;
        /// <summary>日志输出事件</summary>
        public event Action<string> OnLogOutput;
        /// <summary>时间估算变更事件（已用时间，预计剩余时间）</summary>
        public event Action<TimeSpan, TimeSpan> OnTimeEstimateChanged;

        /// <summary>
        /// Settings are required (null throws), and the semaphore is built right away so a batch
        /// can start without a separate setup call.
        /// </summary>
        public ConversionEngine(AppSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _templateManager = new TemplateManager();
            _runningProcesses = new ConcurrentDictionary<Guid, ProcessWrapper>();
            _totalStopwatch = new Stopwatch();
            RebuildSemaphore();
        }

        /// <summary>
        /// 重建信号量（设置变更后调用）
        /// </summary>
        public void RebuildSemaphore()
        {
            // Clamped so a zero or negative setting still gives one slot: MaxConcurrentProcesses =
            // 0 yields a semaphore of 1, while 4 yields four concurrent files. Initial and maximum
            // counts are equal, so every slot starts free. ConvertWithSemaphoreAsync reads the
            // field both when waiting and when releasing, so replace it only between batches.
            int count = Math.Max(1, _settings.MaxConcurrentProcesses);
            _semaphore = new SemaphoreSlim(count, count);
        }

        /// <summary>
        /// 开始批量转换
        /// </summary>
        public async Task StartConversionAsync(List<FileItem> files, ConversionTemplate globalTemplate,
            Dictionary<string, string> extensionRules, string outputBasePath, CancellationTokenSource cts)
        {
            // Null or empty input returns at once, leaving flags, counters and events untouched.
            if (files == null || files.Count == 0) return;

            // 加载模板
            _templateManager.LoadTemplates();

            // Flags and counters are reset before any event fires, so handlers see a fresh batch
            // of 0 out of files.Count.
            _isConverting = true;
            _isPaused = false;
            _completedCount = 0;
            _totalCount = files.Count;
            // Restart clears elapsed time left over from a previous batch.
            _totalStopwatch.Restart();

            RaiseStatusText("开始转换...");
            // An initial 0/total lets the UI reset its bar before the first file completes.
            RaiseOverallProgress(0, _totalCount);

            // The finally clears _isConverting and _isPaused even if a file task throws out of the
            // batch.
            try
            {
                // Above 1 the parallel branch runs, and its real width is the semaphore built at
                // the last RebuildSemaphore call; at 1 or less, files run strictly in list order.
                if (_settings.MaxConcurrentProcesses > 1)
                {
                    // 并行转换
                    var tasks = files.Select(f => ConvertWithSemaphoreAsync(
                        f, globalTemplate, extensionRules, outputBasePath, cts));
                    // Task.WhenAll enumerates the lazy Select once and starts one task per file
                    // immediately; the semaphore, not the enumeration, limits how many do real
                    // work at the same time.
                    await Task.WhenAll(tasks);
                }
                else
                {
                    // 串行转换
                    foreach (var file in files)
                    {
                        // Checked only between files; a file that is already running stops through
                        // its token instead.
                        if (cts.IsCancellationRequested) break;
                        await ConvertSingleFileAsync(file, globalTemplate, extensionRules, outputBasePath, cts.Token);
                        // Counted whether the file succeeded, failed, was skipped or was
                        // cancelled, so overall progress counts handled files rather than
                        // successes.
                        Interlocked.Increment(ref _completedCount);
                        RaiseOverallProgress(_completedCount, _totalCount);
                        UpdateTimeEstimate();
                    }
                }

                // The outcome text comes from the token state, so a batch cancelled after its last
                // file finished still reports cancelled.
                if (cts.IsCancellationRequested)
                    RaiseStatusText("转换已取消");
                else
                    RaiseStatusText("转换已完成");
            }
            finally
            {
                // Stopping here freezes Elapsed at the batch's final duration.
                _totalStopwatch.Stop();
                _isConverting = false;
                _isPaused = false;
            }
        }

        /// <summary>
        /// 带信号量控制的单文件转换
        /// </summary>
        private async Task ConvertWithSemaphoreAsync(FileItem file, ConversionTemplate globalTemplate,
            Dictionary<string, string> extensionRules, string outputBasePath, CancellationTokenSource cts)
        {
            // Waits for a free slot; a cancelled token ends the wait with
            // OperationCanceledException before the try, so no slot is released that was not taken
            // and this file is not counted.
            await _semaphore.WaitAsync(cts.Token);
            try
            {
                // Cancellation may arrive between getting the slot and starting; the file then
                // keeps its prior status but is still counted in the finally.
                if (cts.IsCancellationRequested) return;
                await ConvertSingleFileAsync(file, globalTemplate, extensionRules, outputBasePath, cts.Token);
            }
            finally
            {
                // Released before the progress events so the next waiting file can start while
                // handlers run.
                _semaphore.Release();
                Interlocked.Increment(ref _completedCount);
                // Same bookkeeping as the serial branch, done in the finally so failures and early
                // returns are counted too.
                RaiseOverallProgress(_completedCount, _totalCount);
                UpdateTimeEstimate();
            }
        }

        /// <summary>
        /// 转换单个文件
        /// </summary>
        private async Task ConvertSingleFileAsync(FileItem file, ConversionTemplate globalTemplate,
            Dictionary<string, string> extensionRules, string outputBasePath, CancellationToken ct)
        {
            // Templates are resolved in this order: per-extension rule, then the batch's global
            // template, then the first loaded template whose SourceCategory matches the file.
            // Example: with a rule "mp4" → some id, a file with Extension "MP4" is looked up as
            // "mp4"; if that id is unknown, the null from GetTemplateById falls through to the
            // global template.
            ConversionTemplate currentTemplate = null;
            // Lowercased, so rule keys match only if they are stored in lowercase; a null
            // Extension becomes "" and can still match an "" key.
            var ext = file.Extension?.ToLowerInvariant() ?? "";

            if (extensionRules != null && extensionRules.TryGetValue(ext, out var tid))
            {
                currentTemplate = _templateManager.GetTemplateById(tid);
            }

            if (currentTemplate == null)
            {
                currentTemplate = globalTemplate;
            }

            if (currentTemplate == null)
            {
                // The category fallback runs only when neither a rule nor the global template
                // applied; FirstOrDefault takes the first match in the manager's list order.
                currentTemplate = _templateManager.Templates.FirstOrDefault(t => t.SourceCategory == file.Category);
                if (currentTemplate == null)
                {
                    // With no template the file is marked failed and returns without running any
                    // tool; the caller still counts it as handled.
                    file.Status = ConversionStatus.Failed;
                    file.Progress = 0;
                    file.ErrorMessage = "未找到适用的模板";
                    RaiseFileStatus(file, file.GetStatusText());
                    RaiseLog($"[{DateTime.Now:HH:mm:ss}] 转换跳过: {file.FileName} - 未找到适用于 {file.Category} 的模板");
                    return;
                }
            }

            // Converting status and 0 progress are published before any tool runs, so the UI shows
            // the file as active even during probing.
            file.Status = ConversionStatus.Converting;
            file.Progress = 0;
            RaiseFileStatus(file, file.GetStatusText());
            RaiseStatusText($"正在转换: {file.FileName}");

            // 计算输出路径
            string outputDir = outputBasePath;
            // Only the immediate parent folder name is kept, not the full relative tree. Example:
            // source D:\media\live\a.mp4 with base E:\out writes into E:\out\live; for D:\a.mp4
            // the parent is "D:\", whose GetFileName is "", so Combine returns the base itself.
            if (_settings.KeepDirectoryStructure)
            {
                var srcDir = Path.GetDirectoryName(file.SourcePath);
                if (!string.IsNullOrEmpty(srcDir))
                {
                    var dirName = Path.GetFileName(srcDir);
                    outputDir = Path.Combine(outputBasePath, dirName);
                }
            }
            // CreateDirectory does nothing when the folder exists, and it runs before the
            // duplicate checks, so even a skipped file can leave an empty folder behind.
            Directory.CreateDirectory(outputDir);

            // The default name is the source base name plus the template's TargetFormat, e.g.
            // song.flac with TargetFormat "mp3" gives song.mp3; the extract and split modes below
            // replace it.
            var outputFileName = Path.GetFileNameWithoutExtension(file.FileName) + "." + currentTemplate.TargetFormat;
            var outputPath = Path.Combine(outputDir, outputFileName);

            // 音轨提取模式特殊处理：预探测 & 自定义规则应用
            bool isExtractMode = FormatDefinitions.IsExtractAudioTag(currentTemplate.TargetFormat);
            // TargetFormat doubles as a mode tag: these two checks decide whether the file is
            // handled as track extraction or channel splitting instead of a normal format
            // conversion.
            bool isSplitChannelsMode = FormatDefinitions.IsSplitChannelsTag(currentTemplate.TargetFormat);
            List<string> detectedCodecs = null;
            ExtractionConfig extConfig = null;

            if (isExtractMode)
            {
                // Per-file custom rules come from a static dictionary on MainForm keyed by full
                // source path; a miss leaves extConfig null and the defaults below apply.
                MainForm.CustomExtractionRules.TryGetValue(file.SourcePath, out extConfig);

                // 需要探测所有音轨以展示状态
                RaiseStatusText($"正在获取音轨信息: {file.FileName}");
                // Probing is required in this mode: the codec list supplies each track's output
                // extension, and its count appears in the log.
                detectedCodecs = await AudioProber.ProbeAllAudioCodecsAsync(_settings.FfmpegPath, file.SourcePath);
                if (detectedCodecs == null || detectedCodecs.Count == 0)
                {
                    file.Status = ConversionStatus.Failed;
                    file.ErrorMessage = "无法探测到音频轨道，文件可能不包含音频流。";
                    RaiseFileStatus(file, file.GetStatusText());
                    RaiseLog($"[{DateTime.Now:HH:mm:ss}] 探测失败: {file.FileName} - 未找到音频流");
                    return;
                }

                // 如果没有自定义规则，默认提取第0轨
                if (extConfig == null || extConfig.SelectedTrackIndices == null || extConfig.SelectedTrackIndices.Count == 0)
                {
                    // Default: extract only the first audio track under the source base name, e.g.
                    // movie.mkv → movie plus the extension for that track's codec.
                    extConfig = new ExtractionConfig
                    {
                        SelectedTrackIndices = new List<int> { 0 },
                        NamingPattern = "{filename}.{ext}"
                    };
                }

                // Only the first selected track names the file shown in the UI;
                // ExtractAudioStreamsAsync recomputes a name for every track. An index past the
                // probed list is passed to the extension lookup as "unknown".
                int primaryIdx = extConfig.SelectedTrackIndices[0];
                string detectedExt = AudioProber.GetExtensionForCodec(primaryIdx < detectedCodecs.Count ? detectedCodecs[primaryIdx] : "unknown");

                // 更新最终显示用的输出文件名
                outputFileName = extConfig.NamingPattern
                    .Replace("{filename}", Path.GetFileNameWithoutExtension(file.FileName))
                    .Replace("{track}", primaryIdx.ToString())
                    .Replace("{ext}", detectedExt);
                // This outputPath serves only for display and the success log; the extract
                // pipeline builds its own output paths.
                outputPath = Path.Combine(outputDir, outputFileName);

                RaiseLog($"[{DateTime.Now:HH:mm:ss}] 音轨确认: {file.FileName} → 共有 {detectedCodecs.Count} 条轨道，将提取其中的 {extConfig.SelectedTrackIndices.Count} 条");
            }

            // Set before the split-mode block, which overwrites it with its own naming.
            file.OutputPath = outputPath;

            // 声道分离模式特殊处理
            int totalChannels = 0;
            if (isSplitChannelsMode)
            {
                // Split mode reads the same rule dictionary, treating SelectedTrackIndices as
                // 0-based channel numbers.
                MainForm.CustomExtractionRules.TryGetValue(file.SourcePath, out extConfig);

                // 需要探测声道数以展示状态
                RaiseStatusText($"正在获取声道信息: {file.FileName}");
                totalChannels = await AudioProber.GetAudioChannelCountAsync(_settings.FfmpegPath, file.SourcePath);
                // Zero channels, returned when probing fails, and one channel both fail, since a
                // mono source has nothing to split.
                if (totalChannels <= 1)
                {
                    file.Status = ConversionStatus.Failed;
                    file.ErrorMessage = "该音频不是多声道，无法分离声道。";
                    RaiseFileStatus(file, file.GetStatusText());
                    RaiseLog($"[{DateTime.Now:HH:mm:ss}] 声道分离失败: {file.FileName} - 仅检测到 {totalChannels} 个声道");
                    return;
                }

                // 如果没有自定义规则，默认提取全部声道
                if (extConfig == null || extConfig.SelectedTrackIndices == null || extConfig.SelectedTrackIndices.Count == 0)
                {
                    // The default selects every channel: 6 channels give indices 0..5 and the
                    // files movie_ch1.wav … movie_ch6.wav.
                    var defaultChannels = new List<int>();
                    for (int i = 0; i < totalChannels; i++) defaultChannels.Add(i);
                    extConfig = new ExtractionConfig
                    {
                        SelectedTrackIndices = defaultChannels,
                        NamingPattern = "{filename}_ch{channel}.{ext}"
                    };
                }

                // 因为我们这里使用的是合并并行输出 (多条 -map)，UI 可能没有明确显示 OutputPath
                int primaryCh = extConfig.SelectedTrackIndices[0];
                // {channel} is 1-based in file names while indices are 0-based, so index 0 becomes
                // "ch1"; {ext} is always wav to match the pcm_s16le output.
                outputFileName = extConfig.NamingPattern
                    .Replace("{filename}", Path.GetFileNameWithoutExtension(file.FileName))
                    .Replace("{channel}", (primaryCh + 1).ToString())
                    .Replace("{ext}", "wav");
                outputPath = Path.Combine(outputDir, outputFileName);
                file.OutputPath = outputPath;

                RaiseLog($"[{DateTime.Now:HH:mm:ss}] 准备分离声道: {file.FileName} → 共 {totalChannels} 个声道，将分离其中 {extConfig.SelectedTrackIndices.Count} 个");
            }

            // 处理重名文件
            if (File.Exists(outputPath) && !isExtractMode && !isSplitChannelsMode)
            {
                // Duplicate handling applies only to single-output conversions; the extract and
                // split commands pass -y for each output and overwrite. Values other than the two
                // handled cases leave the switch and convert onto the existing path.
                switch (_settings.DuplicateFileAction)
                {
                    case DuplicateAction.Skip:
                        // Skipped files are not logged as failures and still count toward overall
                        // progress.
                        file.Status = ConversionStatus.Skipped;
                        RaiseFileStatus(file, file.GetStatusText());
                        RaiseLog($"[{DateTime.Now:HH:mm:ss}] 已跳过: {file.FileName} (文件已存在)");
                        return;
                    case DuplicateAction.ReplaceWithPrompt:
                        // 需要通知UI线程弹出确认
                        bool replace = false;
                        // The prompt needs a live form to marshal onto the UI thread, and Invoke
                        // blocks this task until the user answers. If no form is active, replace
                        // stays false and the file is skipped.
                        System.Windows.Forms.Form mainForm = System.Windows.Forms.Form.ActiveForm;
                        if (mainForm != null && !mainForm.IsDisposed)
                        {
                            replace = (System.Windows.Forms.DialogResult)mainForm.Invoke(new Func<System.Windows.Forms.DialogResult>(() =>
                                System.Windows.Forms.MessageBox.Show($"文件 '{outputFileName}' 已存在。是否替换？", "文件已存在",
                                    System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question))) == System.Windows.Forms.DialogResult.Yes;
                        }
                        // Declining writes nothing to the log, unlike the Skip setting.
                        if (!replace)
                        {
                            file.Status = ConversionStatus.Skipped;
                            RaiseFileStatus(file, file.GetStatusText());
                            return;
                        }
                        break;
                }
            }

            // Exceptions from any pipeline land in the catch blocks below, so one file's failure
            // does not end the batch.
            try
            {
                bool success;

                // 若模板命令以 pandoc 开头，则一律走文本管线；以 ffmpeg 开头则走音视频管线
                bool isTextCmd = file.Category == FileCategory.Text;
                // The template's raw command overrides the category: a command starting with
                // "pandoc" forces the text pipeline, and one starting with "ffmpeg" forces ffmpeg
                // even for images. Leading whitespace is ignored and the prefix match ignores
                // case, e.g. "  FFmpeg -i ..." counts as ffmpeg.
                bool isImageCmdOverride = false;
                if (currentTemplate != null && !string.IsNullOrWhiteSpace(currentTemplate.RawCommandLine))
                {
                    string rawCmd = currentTemplate.RawCommandLine.TrimStart();
                    if (rawCmd.StartsWith("pandoc", StringComparison.OrdinalIgnoreCase))
                    {
                        isTextCmd = true;
                        isImageCmdOverride = false;
                    }
                    else if (rawCmd.StartsWith("ffmpeg", StringComparison.OrdinalIgnoreCase))
                    {
                        isTextCmd = false;
                        isImageCmdOverride = true; // 特殊的音视频解析
                    }
                }

                // Dispatch order: the mode tags come first, then any pdf source goes to the PDF
                // path whatever the template command, then text, then Magick.NET for images
                // without an ffmpeg override, and ffmpeg for everything else.
                if (isExtractMode)
                {
                    // 提取音轨模式：提取内嵌的多条音频流
                    success = await ExtractAudioStreamsAsync(file, outputDir, detectedCodecs, extConfig, ct);
                }
                else if (isSplitChannelsMode)
                {
                    // 声道分离模式：使用 pan 滤镜并行输出
                    success = await SplitAudioChannelsAsync(file, outputDir, extConfig, ct);
                }
                else if (file.Extension.Equals("pdf", StringComparison.OrdinalIgnoreCase))
                {
                    success = await ConvertPdfToDocAsync(file, currentTemplate, outputPath, ct);
                }
                else if (isTextCmd)
                {
                    success = await ConvertWithPandocAsync(file, currentTemplate, outputPath, ct);
                }
                else if (file.Category == FileCategory.Image && !isImageCmdOverride)
                {
                    success = await ConvertImageWithMagickNetAsync(file, currentTemplate, outputPath, ct);
                }
                else
                {
                    success = await ConvertWithFfmpegAsync(file, currentTemplate, outputPath, ct);
                }

                // Cancellation is checked before success because tools stopped by cancellation
                // return false without an error message, and such files must not be reported as
                // failures.
                if (ct.IsCancellationRequested)
                {
                    file.Status = ConversionStatus.Cancelled;
                    RaiseFileStatus(file, file.GetStatusText());
                    return;
                }

                if (success)
                {
                    file.Status = ConversionStatus.Completed;
                    // 100 is set only here; ParseFfmpegProgress caps at 99, so a bar never reads
                    // full before the tool's exit confirms success.
                    file.Progress = 100;
                    RaiseFileProgress(file, 100);
                    RaiseLog($"[{DateTime.Now:HH:mm:ss}] 转换成功: {file.FileName} → {outputFileName}");
                }
                else
                {
                    file.Status = ConversionStatus.Failed;
                    // The failure text is the ErrorMessage set by the pipeline that returned
                    // false.
                    RaiseLog($"[{DateTime.Now:HH:mm:ss}] 转换失败: {file.FileName} - {file.ErrorMessage}");
                }
            }
            catch (OperationCanceledException)
            {
                // Catches token-aware waits such as Task.Delay, Task.Run and
                // ThrowIfCancellationRequested inside the pipelines.
                file.Status = ConversionStatus.Cancelled;
            }
            catch (Exception ex)
            {
                file.Status = ConversionStatus.Failed;
                file.ErrorMessage = ex.Message;
                RaiseLog($"[{DateTime.Now:HH:mm:ss}] 异常: {file.FileName} - {ex.Message}");
            }

            // One final status event for every path that reaches the end; the early returns above
            // raise their own.
            RaiseFileStatus(file, file.GetStatusText());
        }

        /// <summary>
        /// 使用 FFmpeg 转换文件 - 双向推送进度监听
        /// </summary>
        private async Task<bool> ConvertWithFfmpegAsync(FileItem file, ConversionTemplate template,
            string outputPath, CancellationToken ct)
        {
            // A missing binary gives a readable message here instead of an exception at process
            // start.
            if (!ToolPathResolver.IsToolAvailable(_settings.FfmpegPath))
            {
                file.ErrorMessage = "FFmpeg 未找到";
                return false;
            }

            // 尝试获取时长，以便进度更新
            await GetMediaDurationAsync(file, ct);

            // The source folder becomes the working directory, so relative paths in the command
            // resolve against the input's folder; any path error leaves it null.
            string workingDir = null;
            try
            {
                if (!string.IsNullOrEmpty(file.SourcePath))
                {
                    workingDir = Path.GetDirectoryName(file.SourcePath);
                }
            }
            catch { }

            // The arguments come entirely from CommandLineBuilder with the current settings and
            // are logged verbatim before the run.
            var args = CommandLineBuilder.BuildFfmpegArgs(file, template, _settings, outputPath);
            RaiseLog($"[{DateTime.Now:HH:mm:ss}] 执行: ffmpeg {args}");

            using (var wrapper = new ProcessWrapper())
            {
                // Registering before the start lets PauseAll and StopAllAsync reach this process
                // as soon as it exists.
                _runningProcesses.TryAdd(wrapper.Id, wrapper);
                // ffmpeg writes its progress lines to stderr, so each line feeds both the progress
                // parser and the log.
                wrapper.OnStderrLine += line =>
                {
                    ParseFfmpegProgress(file, line);

                    // 每行输出都推送到界面日志
                    RaiseLog(line);
                };

                try
                {
                    int exitCode = await wrapper.StartAsync(_settings.FfmpegPath, args, ct, workingDir);

                    // 降级逻辑：硬件加速转换失败（退出码非 0）时，以纯 CPU 模式重试一次
                    if (exitCode != 0 && !ct.IsCancellationRequested && _settings.HardwareAcceleration != HardwareAccelType.None)
                    {
                        // The fallback runs once, only on a non-zero exit not caused by
                        // cancellation and only when hardware acceleration is enabled; the same
                        // wrapper is reused for the CPU run, which keeps its registration and
                        // stderr handler.
                        RaiseLog($"[{DateTime.Now:HH:mm:ss}] 警告: 硬件加速转换失败。正在尝试纯 CPU 模式...");

                        // 克隆一份设置，强行剥除硬件加速参数
                        var fallbackSettings = _settings.Clone();
                        fallbackSettings.HardwareAcceleration = HardwareAccelType.None;

                        var fallbackArgs = CommandLineBuilder.BuildFfmpegArgs(file, template, fallbackSettings, outputPath);
                        exitCode = await wrapper.StartAsync(_settings.FfmpegPath, fallbackArgs, ct, workingDir);
                    }

                    // A cancelled run returns false without setting ErrorMessage, and
                    // ConvertSingleFileAsync then reports Cancelled.
                    if (exitCode != 0 && !ct.IsCancellationRequested)
                    {
                        file.ErrorMessage = $"FFmpeg 退出码: {exitCode}";
                        return false;
                    }
                    return exitCode == 0;
                }
                finally
                {
                    // Removed in the finally so a failed or cancelled run does not stay visible to
                    // pause and stop.
                    _runningProcesses.TryRemove(wrapper.Id, out _);
                }
            }
        }

        /// <summary>
        /// 提前读取媒体文件总时长
        /// </summary>
        private async Task GetMediaDurationAsync(FileItem file, CancellationToken ct)
        {
            // Without ffmpeg the duration keeps its current value; if that is zero, progress
            // parsing is skipped.
            if (!ToolPathResolver.IsToolAvailable(_settings.FfmpegPath)) return;

            try
            {
                // Runs ffmpeg with only an input, so it prints stream information, including
                // "Duration:", to stderr and exits. Only stderr is redirected, and the process is
                // not registered, so pause and stop do not reach it.
                var psi = new ProcessStartInfo
                {
                    FileName = _settings.FfmpegPath,
                    Arguments = $"-i \"{file.SourcePath}\"",
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                // FFmpeg 不带输出文件时会返回 1，但会收集所有信息流打印到 stderr
                using (var proc = new Process { StartInfo = psi })
                {
                    proc.Start();
                    // ReadToEndAsync returns once ffmpeg closes stderr; the delay and Kill below
                    // handle a process still alive after that.
                    string stderr = await proc.StandardError.ReadToEndAsync();

                    if (!proc.HasExited)
                    {
                        // Task.Delay with the token throws on cancellation; that lands in the
                        // catch, which resets the duration to 0.
                        await Task.Delay(3000, ct);
                        if (!proc.HasExited) proc.Kill();
                    }

                    // Parsing example: "Duration: 00:03:25.48, start: 0.000000" → start index just
                    // past "Duration: ", end at the first comma, substring "00:03:25.48" → 205.48
                    // seconds. When TryParse fails, as on a value like "N/A", the duration is left
                    // unchanged.
                    int dIdx = stderr.IndexOf("Duration:", StringComparison.OrdinalIgnoreCase);
                    if (dIdx >= 0)
                    {
                        int start = dIdx + "Duration: ".Length;
                        int end = stderr.IndexOf(",", start);
                        if (end > start)
                        {
                            var durStr = stderr.Substring(start, end - start).Trim();
                            if (TimeSpan.TryParse(durStr, out var ts))
                            {
                                file.DurationSeconds = ts.TotalSeconds;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any exception, including a failed start, sets the duration to 0, which turns
                // progress parsing off for this file.
                file.DurationSeconds = 0; // 失败默认 0
            }
        }

        /// <summary>
        /// 解析 FFmpeg 的 stderr 流并获取 time= 推送至 FileItem UI
        /// </summary>
        private void ParseFfmpegProgress(FileItem file, string line)
        {
            // Without a positive duration no percentage can be computed, so lines are ignored.
            if (string.IsNullOrEmpty(line) || file.DurationSeconds <= 0) return;

            try
            {
                // 查找 time=
                int timeIdx = line.IndexOf("time=", StringComparison.OrdinalIgnoreCase);
                if (timeIdx >= 0)
                {
                    // Takes the text after "time=" up to the next space, e.g. "frame=120 fps=30
                    // time=00:01:00.00 bitrate=..." → "00:01:00.00".
                    string substring = line.Substring(timeIdx + "time=".Length).Split(' ')[0];
                    if (TimeSpan.TryParse(substring, out var ts))
                    {
                        double currentSec = ts.TotalSeconds;
                        // Example: 60 s of a 240 s file → 25. The clamp to 0..99 keeps overshoot
                        // from showing 100 before success.
                        int percent = (int)((currentSec / file.DurationSeconds) * 100);

                        percent = Math.Max(0, Math.Min(99, percent));

                        file.Progress = percent;
                        RaiseFileProgress(file, percent);
                    }
                }
            }
            catch
            {
                // 吞噬异常
            }
        }

        /// <summary>
        /// 提取音频流模式：将内嵌在视频容器中的一条或多条音频按 OriginalCodec 的后缀单独导出
        /// </summary>
        private async Task<bool> ExtractAudioStreamsAsync(FileItem file, string outputDir, List<string> allCodecs, ExtractionConfig config, CancellationToken ct)
        {
            // Same availability check and duration probe as the plain ffmpeg path, so extraction
            // also reports progress.
            if (!ToolPathResolver.IsToolAvailable(_settings.FfmpegPath))
            {
                file.ErrorMessage = "FFmpeg 未找到";
                return false;
            }

            // 获取时长以更新进度
            await GetMediaDurationAsync(file, ct);

            string workingDir = null;
            try
            {
                if (!string.IsNullOrEmpty(file.SourcePath))
                {
                    workingDir = Path.GetDirectoryName(file.SourcePath);
                }
            }
            catch { }

            // One ffmpeg run writes every selected track: the input is read once and each -map
            // produces its own output file.
            var baseName = Path.GetFileNameWithoutExtension(file.FileName);
            var argsBuilder = new StringBuilder();

            // 视频或音频源
            argsBuilder.Append($"-i \"{file.SourcePath}\" -vn ");

            // Example: tracks [0, 2] with pattern "{filename}_{track}.{ext}" on movie.mkv add the
            // blocks "-map 0:a:0 -c:a copy -y "<dir>\movie_0.<ext>"" and "-map 0:a:2 ...". "0:a:N"
            // selects the N-th audio stream of the input, and "-c:a copy" writes it without
            // re-encoding, which is why the extension follows the probed codec.
            for (int i = 0; i < config.SelectedTrackIndices.Count; i++)
            {
                int trackIdx = config.SelectedTrackIndices[i];

                // An index beyond the probed list gets an empty codec string here, while the
                // display name in ConvertSingleFileAsync uses "unknown".
                string detectedExt = AudioProber.GetExtensionForCodec(trackIdx < allCodecs.Count ? allCodecs[trackIdx] : "");

                var customName = config.NamingPattern
                    .Replace("{filename}", baseName)
                    .Replace("{track}", trackIdx.ToString())
                    .Replace("{ext}", detectedExt);
                var outputPath = Path.Combine(outputDir, customName);

                argsBuilder.Append($"-map 0:a:{trackIdx} -c:a copy -y \"{outputPath}\" ");
            }

            // TrimEnd removes the trailing space left by the last block.
            var args = argsBuilder.ToString().TrimEnd();
            RaiseLog($"[{DateTime.Now:HH:mm:ss}] 执行 (多流提取): ffmpeg {args}");

            using (var wrapper = new ProcessWrapper())
            {
                _runningProcesses.TryAdd(wrapper.Id, wrapper);
                // Same registration and stderr handling as ConvertWithFfmpegAsync; progress uses
                // the source duration because all outputs advance together.
                wrapper.OnStderrLine += line =>
                {
                    ParseFfmpegProgress(file, line);
                    RaiseLog(line);
                };

                try
                {
                    // No hardware fallback here: the command contains only stream copies.
                    int exitCode = await wrapper.StartAsync(_settings.FfmpegPath, args, ct, workingDir);
                    if (exitCode != 0 && !ct.IsCancellationRequested)
                    {
                        file.ErrorMessage = $"FFmpeg 提取失败，退出码: {exitCode}";
                        return false;
                    }
                    return exitCode == 0;
                }
                finally
                {
                    _runningProcesses.TryRemove(wrapper.Id, out _);
                }
            }
        }

        /// <summary>
        /// 声道分离模式：使用 pan 滤镜将多声道音频拆分为独立的单声道 WAV 文件
        /// </summary>
        private async Task<bool> SplitAudioChannelsAsync(FileItem file, string outputDir, ExtractionConfig config, CancellationToken ct)
        {
            if (!ToolPathResolver.IsToolAvailable(_settings.FfmpegPath))
            {
                file.ErrorMessage = "FFmpeg 未找到";
                return false;
            }

            // 获取时长以更新进度
            await GetMediaDurationAsync(file, ct);

            string workingDir = null;
            try
            {
                if (!string.IsNullOrEmpty(file.SourcePath))
                {
                    workingDir = Path.GetDirectoryName(file.SourcePath);
                }
            }
            catch { }

            var baseName = Path.GetFileNameWithoutExtension(file.FileName);
            var argsBuilder = new StringBuilder();

            // Split builds one filter graph with a pan filter per channel; each filter yields a
            // labelled mono stream that is mapped to its own WAV output.
            argsBuilder.Append($"-i \"{file.SourcePath}\" ");

            var filterComplex = new StringBuilder();
            var mapArgs = new StringBuilder();

            // Example: channels [0, 1] on movie.wav with the default pattern give the graph
            // "[0:a]pan=mono|c0=c0[ch0];[0:a]pan=mono|c0=c1[ch1]" and the outputs "-map "[ch0]"
            // -c:a pcm_s16le -y "<dir>\movie_ch1.wav"" and likewise ch1 → movie_ch2.wav. Labels
            // use the 0-based index and names the 1-based one.
            for (int i = 0; i < config.SelectedTrackIndices.Count; i++)
            {
                int channelIdx = config.SelectedTrackIndices[i];

                // channelIdx 为从 0 开始的声道编号
                filterComplex.Append($"[0:a]pan=mono|c0=c{channelIdx}[ch{channelIdx}];");

                var customName = config.NamingPattern
                    .Replace("{filename}", baseName)
                    .Replace("{channel}", (channelIdx + 1).ToString())
                    .Replace("{ext}", "wav");

                var outputPath = Path.Combine(outputDir, customName);
                mapArgs.Append($"-map \"[ch{channelIdx}]\" -c:a pcm_s16le -y \"{outputPath}\" ");
            }

            // TrimEnd(';') removes the separator after the last filter, and the whole graph is
            // quoted so it reaches ffmpeg as a single argument.
            argsBuilder.Append($"-filter_complex \"{filterComplex.ToString().TrimEnd(';')}\" {mapArgs.ToString().TrimEnd()}");

            var args = argsBuilder.ToString();
            RaiseLog($"[{DateTime.Now:HH:mm:ss}] 执行 (声道分离): ffmpeg {args}");

            using (var wrapper = new ProcessWrapper())
            {
                _runningProcesses.TryAdd(wrapper.Id, wrapper);
                wrapper.OnStderrLine += line =>
                {
                    ParseFfmpegProgress(file, line);
                    RaiseLog(line);
                };

                try
                {
                    int exitCode = await wrapper.StartAsync(_settings.FfmpegPath, args, ct, workingDir);
                    if (exitCode != 0 && !ct.IsCancellationRequested)
                    {
                        file.ErrorMessage = $"FFmpeg 分离失败，退出码: {exitCode}";
                        return false;
                    }
                    return exitCode == 0;
                }
                finally
                {
                    _runningProcesses.TryRemove(wrapper.Id, out _);
                }
            }
        }

        /// <summary>
        /// 使用 Pandoc 转换文件
        /// </summary>
        private async Task<bool> ConvertWithPandocAsync(FileItem file, ConversionTemplate template,
            string outputPath, CancellationToken ct)
        {
            // Pandoc availability is checked against its own configured path.
            if (!ToolPathResolver.IsToolAvailable(_settings.PandocPath))
            {
                file.ErrorMessage = "Pandoc 未找到";
                return false;
            }

            string workingDir = null;
            try
            {
                if (!string.IsNullOrEmpty(file.SourcePath))
                {
                    workingDir = Path.GetDirectoryName(file.SourcePath);
                }
            }
            catch { }

            // Defaults to the source file; for txt and md inputs it is replaced below by a
            // temporary UTF-8 copy.
            string actualInputPath = file.SourcePath;
            bool isTempFile = false;

            // Pandoc 对非 UTF-8 的文本文件（如 GBK txt/md）会直接报错
            if (!string.IsNullOrEmpty(file.Extension))
            {
                // Only txt and md are re-encoded; other text formats go to pandoc unchanged.
                if (file.Extension.Equals("txt", StringComparison.OrdinalIgnoreCase) ||
                    file.Extension.Equals("md", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        byte[] data = File.ReadAllBytes(file.SourcePath);

                        string text;
                        try
                        {
                            // 第二参数为 true 表示严格模式(strict)。遇到 GBK 等非 UTF-8 字节序列会抛出异常。
                            text = new UTF8Encoding(false, true).GetString(data);
                        }
                        catch
                        {
                            // Fallback decoding uses whatever Encoding.Default is on the running
                            // platform, so a GBK file reads correctly only when that default
                            // matches it.
                            text = Encoding.Default.GetString(data);
                        }

                        // The temporary copy keeps the original extension and is written as UTF-8
                        // without a BOM; a GUID name keeps parallel files from clashing.
                        actualInputPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + file.Extension);
                        File.WriteAllText(actualInputPath, text, new UTF8Encoding(false));
                        isTempFile = true;
                    }
                    catch (Exception ex)
                    {
                        // A read or write failure falls back to the original file rather than
                        // failing the conversion.
                        RaiseLog($"[{DateTime.Now:HH:mm:ss}] 文本编码转换失败: {ex.Message}，将使用原文件继续");
                    }
                }
            }

            // The builder gets both the output path and the possibly replaced input path.
            var args = CommandLineBuilder.BuildPandocArgs(file, template, outputPath, actualInputPath);
            RaiseLog($"[{DateTime.Now:HH:mm:ss}] 执行: pandoc {args}");

            using (var wrapper = new ProcessWrapper())
            {
                _runningProcesses.TryAdd(wrapper.Id, wrapper);
                // Pandoc's stderr lines are only logged, as there is no progress to parse.
                wrapper.OnStderrLine += line =>
                {
                    RaiseLog(line);
                };

                try
                {
                    int exitCode = await wrapper.StartAsync(_settings.PandocPath, args, ct, workingDir);
                    if (exitCode != 0 && !ct.IsCancellationRequested)
                    {
                        file.ErrorMessage = $"Pandoc 退出码: {exitCode}";
                        return false;
                    }
                    return exitCode == 0;
                }
                finally
                {
                    _runningProcesses.TryRemove(wrapper.Id, out _);
                    // The temporary copy is removed after the run whatever the outcome; a delete
                    // failure is ignored.
                    if (isTempFile && File.Exists(actualInputPath))
                    {
                        try { File.Delete(actualInputPath); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Applies a template's ImageSize and ImageQuality to an image before it is written.
        /// </summary>
        internal static void ApplyImageTemplate(ImageMagick.IMagickImage<byte> image, ConversionTemplate template)
        {
            // 应用预设参数 (调整尺寸)
            if (template.Parameters.TryGetValue("ImageSize", out var sizeStr) && !string.IsNullOrEmpty(sizeStr))
            {
                // ImageSize is "WIDTHxHEIGHT", e.g. "800x600"; anything else, such as "800" or
                // "800X600" with a capital X, is ignored. With IgnoreAspectRatio false the image
                // is fitted inside the box, so 1600x900 resized to 800x600 becomes 800x450.
                var parts = sizeStr.Split('x');
                if (parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h))
                {
                    var geometry = new ImageMagick.MagickGeometry((uint)w, (uint)h);
                    // 保持纵横比
                    geometry.IgnoreAspectRatio = false;
                    image.Resize(geometry);
                }
            }

            // 应用质量参数 (支持有损压缩如 WebP, JPG)
            if (template.Parameters.TryGetValue("ImageQuality", out var qualityStr) && !string.IsNullOrEmpty(qualityStr))
            {
                // Quality is clamped to 1..100, so "150" → 100 and "0" → 1; non-numeric text
                // leaves the image's quality unchanged.
                if (int.TryParse(qualityStr, out int quality))
                {
                    int q = Math.Max(1, Math.Min(100, quality));
                    image.Quality = (uint)q;
                }
            }
        }

        /// <summary>
        /// 使用 Magick.NET 强效图像转换 (支持 HEIC/HEIF, WebP, AVIF 等前沿格式)
        /// </summary>
        private async Task<bool> ConvertImageWithMagickNetAsync(FileItem file, ConversionTemplate template,
            string outputPath, CancellationToken ct)
        {
            // Task.Run moves decoding and encoding off the calling thread. If the token is already
            // cancelled when the task would start, the await throws OperationCanceledException to
            // the caller. A cancellation seen inside is caught below and returns false, which
            // ConvertSingleFileAsync still reports as Cancelled because it checks the token first.
            return await Task.Run(() =>
            {
                try
                {
                    ct.ThrowIfCancellationRequested();

                    using (var image = new ImageMagick.MagickImage(file.SourcePath))
                    {
                        ApplyImageTemplate(image, template);

                        ct.ThrowIfCancellationRequested();

                        // Magick.NET 支持按扩展名直接输出
                        image.Write(outputPath);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // Any error, including an unsupported format, becomes the file's error message
                    // instead of propagating.
                    file.ErrorMessage = "Magick.NET 转换失败: " + ex.Message;
                    return false;
                }
            }, ct);
        }

        #region 暂停/恢复/停止

        /// <summary>
        /// 暂停所有转换
        /// </summary>
        public void PauseAll()
        {
            // Only processes registered in _runningProcesses are suspended; Magick.NET, OCR and
            // the duration probe run outside them and keep going. Stopping the stopwatch keeps
            // paused time out of the estimate.
            _isPaused = true;
            foreach (var kvp in _runningProcesses)
            {
                kvp.Value.Suspend();
            }
            _totalStopwatch.Stop();
            RaiseStatusText("已暂停");
        }

        /// <summary>
        /// 恢复所有转换
        /// </summary>
        public void ResumeAll()
        {
            // Resumes every registered process and restarts the stopwatch, so elapsed time
            // continues from where it paused.
            _isPaused = false;
            foreach (var kvp in _runningProcesses)
            {
                kvp.Value.Resume();
            }
            _totalStopwatch.Start();
            RaiseStatusText("转换中...");
        }

        /// <summary>
        /// 停止所有转换
        /// </summary>
        public async Task<bool> StopAllAsync(CancellationTokenSource cts)
        {
            // Outside a batch there is nothing to stop, which the caller sees as success.
            if (!_isConverting) return true;

            // 弹出确认
            System.Windows.Forms.Form mainForm = System.Windows.Forms.Form.ActiveForm;
            // The prompt is marshalled to the UI thread through the active form; if none is active
            // the stop goes ahead without asking. A No answer returns false and leaves the batch
            // running.
            if (mainForm != null && !mainForm.IsDisposed)
            {
                var result = (System.Windows.Forms.DialogResult)mainForm.Invoke(new Func<System.Windows.Forms.DialogResult>(() =>
                    System.Windows.Forms.MessageBox.Show("转换正在进行，确定要停止吗？", "确认停止",
                        System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning)));
                if (result != System.Windows.Forms.DialogResult.Yes)
                    return false;
            }

            // 1. 取消所有Token
            if (cts != null) cts.Cancel();

            // 2. 如果暂停状态先恢复 (否则无法优雅退出)
            if (_isPaused)
            {
                // Suspended processes are resumed first because a suspended process cannot respond
                // to a graceful stop request.
                foreach (var kvp in _runningProcesses)
                    kvp.Value.Resume();
            }

            // 3. 优雅停止所有进程
            var stopTasks = new List<Task>();
            // ToArray takes a snapshot because pipelines remove their wrappers as their processes
            // end. Each wrapper gets up to 3000 ms to exit, and all the waits run at the same
            // time.
            foreach (var kvp in _runningProcesses.ToArray())
            {
                stopTasks.Add(kvp.Value.GracefulStopAsync(3000));
            }
            await Task.WhenAll(stopTasks);

            // 4. 清理
            foreach (var kvp in _runningProcesses.ToArray())
            {
                // Anything still registered after the graceful phase is killed outright.
                kvp.Value.ForceKill();
            }

            // Cleared here as well as in the finally of StartConversionAsync, so the UI sees the
            // stopped state before the batch task unwinds.
            _isConverting = false;
            _isPaused = false;
            RaiseStatusText("转换已停止");
            return true;
        }

        #endregion

        #region 事件触发

        /// <summary>
        /// 更新时间估算
        /// </summary>
        private void UpdateTimeEstimate()
        {
            // No estimate until at least one file is done, which also avoids dividing by zero.
            if (_completedCount <= 0 || _totalCount <= 0) return;
            var elapsed = _totalStopwatch.Elapsed;
            // Example: 60 s elapsed with 3 of 10 files done → 20 s per file, 7 left → 140 s
            // remaining. Every file counts the same, whatever its size.
            double avgPerFile = elapsed.TotalSeconds / _completedCount;
            int remaining = _totalCount - _completedCount;
            var remainEstimate = TimeSpan.FromSeconds(avgPerFile * remaining);
            OnTimeEstimateChanged?.Invoke(elapsed, remainEstimate);
        }

        /// <summary>
        /// Null-conditional invocation lets the engine run with no subscribers.
        /// </summary>
        private void RaiseFileStatus(FileItem file, string statusText) => OnFileStatusChanged?.Invoke(file, statusText);
        private void RaiseFileProgress(FileItem file, int progress) => OnFileProgressChanged?.Invoke(file, progress);
        private void RaiseOverallProgress(int completed, int total) => OnOverallProgressChanged?.Invoke(completed, total);
        private void RaiseStatusText(string text) => OnStatusTextChanged?.Invoke(text);
        private void RaiseLog(string line) => OnLogOutput?.Invoke(line);

        // --- Windows 10 原生 OCR 隔离调用方法 ---
        private async Task<string> RunWindows10OcrAsync(string imgFile, string tesseractLangCode)
        {
            // The JPG copy sits next to the page image under a suffixed name and is deleted in the
            // finally.
            string jpgPath = imgFile + "_w10.jpg";

            try
            {
                // 1. Magick.NET 将任何格式转成高清 JPG（微软的 OCR 对纯 JPG 识别最稳）
                using (var im = new ImageMagick.MagickImage(imgFile))
                {
                    // Any input format is re-encoded as JPG before recognition.
                    im.Format = ImageMagick.MagickFormat.Jpg;
                    im.Write(jpgPath);
                }

                // 2. 映射语言
                string winLang = "zh-Hans-CN";
                // The Tesseract-style code is mapped: "chi_tra" anywhere → zh-Hant-TW; "eng"
                // without "chi" → en-US; everything else, including the default "chi_sim+eng", →
                // zh-Hans-CN. Example: "eng+fra" → en-US.
                if (tesseractLangCode.Contains("chi_tra")) winLang = "zh-Hant-TW";
                else if (tesseractLangCode.Contains("eng") && !tesseractLangCode.Contains("chi")) winLang = "en-US";

                var lang = new Windows.Globalization.Language(winLang);
                // When the mapped language has no installed recognizer, the first installed one is
                // used; with none installed, a warning string is returned as the page text.
                if (!Windows.Media.Ocr.OcrEngine.IsLanguageSupported(lang))
                {
                    if (Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages.Count > 0)
                        lang = Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages[0];
                    else
                        return "[警告: 系统未安装任何 Windows 10 OCR 语言包，请在系统设置中下载]";
                }

                var engine = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(lang);
                // Failures come back as bracketed text rather than exceptions, so they end up in
                // the merged output for that page.
                if (engine == null) return "[OCR 引擎初始化失败]";

                // GetFileFromPathAsync needs an absolute path, hence GetFullPath.
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(jpgPath));
                using (var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read))
                {
                    var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
                    var bitmap = await decoder.GetSoftwareBitmapAsync();
                    var result = await engine.RecognizeAsync(bitmap);
                    return result.Text;
                }
            }
            catch (Exception ex)
            {
                return "[Windows 10 OCR 发生了错误: " + ex.Message + "]";
            }
            finally
            {
                // The delete in the finally also runs on the early returns above.
                if (File.Exists(jpgPath)) File.Delete(jpgPath);
            }
        }

        /// <summary>
        /// Produces a text file in a private temporary folder, either by OCR of rendered pages or
        /// by direct text extraction, then copies it as the result for a TXT target or has pandoc
        /// turn it into the target format. The temporary folder is deleted on every exit path.
        /// </summary>
        public async Task<bool> ConvertPdfToDocAsync(FileItem file, ConversionTemplate template, string outputPath, CancellationToken ct)
        {
            string sourcePath = file.SourcePath;
            bool enableOcr = _settings.PdfOcrEnabled;
            bool keepLayout = _settings.PdfKeepLayout;
            string lang = _settings.PdfOcrLanguage;
            string ocrEngineType = _settings.PdfOcrEngine;
            // An empty language setting falls back to "chi_sim+eng", which serves both Tesseract
            // and the choice of Windows OCR language.
            if (string.IsNullOrEmpty(lang)) lang = "chi_sim+eng";

            RaiseLog($"[{DateTime.Now:HH:mm:ss}] 开始处理 PDF: {file.FileName} (OCR={enableOcr}, 引擎={ocrEngineType})");

            string basePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TempConvert");
            // A GUID-named folder per call keeps parallel PDF conversions from sharing page
            // images.
            string tempDir = Path.Combine(basePath, "PdfOcr_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);

            try
            {
                string txtFile = Path.Combine(tempDir, "consolidated.txt");

                if (enableOcr)
                {
                    // OCR needs pdftoppm to render pages.
                    string pdftoppmPath = ToolPathResolver.ResolvePdftoppm(null, true);
                    if (string.IsNullOrEmpty(pdftoppmPath) || !File.Exists(pdftoppmPath))
                    {
                        file.ErrorMessage = "未找到 pdftoppm.exe 工具，无法截取 PDF。";
                        return false;
                    }

                    string tessDataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "tessdata");
                    // The engine setting is compared exactly: only "Tesseract" requires tessdata
                    // here and only "Windows10" uses Windows OCR later; any other value runs
                    // Tesseract without this check.
                    if (ocrEngineType == "Tesseract" && !Directory.Exists(tessDataPath))
                    {
                        file.ErrorMessage = "选择了 Tesseract 引擎，但未找到 tools\\tessdata 文件夹，请配置。";
                        return false;
                    }

                    var mergedTextBuilder = new StringBuilder();
                    int pageNum = 1;

                    RaiseLog($"[{DateTime.Now:HH:mm:ss}] 启动页面流水线提取...");

                    // 尝试先获取总页数 (使用 pdfinfo)
                    int totalPages = 0;
                    // The page count is optional: it only bounds the loop and sharpens progress.
                    // The pdfinfo wrapper is not registered, so pause and stop do not reach it.
                    try
                    {
                        string pdfinfoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "pdfinfo.exe");
                        if (File.Exists(pdfinfoPath))
                        {
                            using (var wrapper = new ProcessWrapper())
                            {
                                wrapper.OnStdoutLine += line =>
                                {
                                    // pdfinfo prints a line like "Pages:          12"; the text
                                    // after the six characters of "Pages:" is trimmed and parsed,
                                    // giving 12.
                                    if (line != null && line.StartsWith("Pages:") && int.TryParse(line.Substring(6).Trim(), out int p))
                                    {
                                        totalPages = p;
                                    }
                                };
                                await wrapper.StartAsync(pdfinfoPath, $"\"{sourcePath}\"", ct, null);
                            }
                        }

                        if (totalPages > 0)
                        {
                            RaiseLog($"[{DateTime.Now:HH:mm:ss}] 获取到 PDF 总页数: {totalPages}");
                        }
                        else
                        {
                            RaiseLog($"[{DateTime.Now:HH:mm:ss}] 获取 PDF 页数失败，将自动推断");
                        }
                    }
                    catch (Exception ex)
                    {
                        RaiseLog($"[{DateTime.Now:HH:mm:ss}] 获取 PDF 页数异常，将自动推断: {ex.Message}");
                    }

                    // 逐页处理
                    while (true)
                    {
                        // Checked before each page, so a stop ends the loop between pages and the
                        // temporary folder is still removed.
                        ct.ThrowIfCancellationRequested();

                        // With a known count the loop ends after the last page; with an unknown
                        // count it ends when pdftoppm produces no image.
                        if (totalPages > 0 && pageNum > totalPages)
                            break; // 已达到总页数上限

                        if (totalPages > 0)
                        {
                            RaiseStatusText($"正在提取第 {pageNum}/{totalPages} 页图片...");
                            // Progress examples: page 3 of 12 → 25. Without a count it is
                            // pageNum*5 modulo 100, so page 4 → 20 and page 20 → 0, which shows
                            // activity rather than a real percentage.
                            file.Progress = (int)((pageNum * 100.0) / totalPages);
                        }
                        else
                        {
                            RaiseStatusText($"正在提取第 {pageNum} 页图片...");
                            file.Progress = (pageNum * 5) % 100;
                        }
                        RaiseFileProgress(file, file.Progress);

                        // Windows OCR gets 150 dpi renders and Tesseract 300 dpi.
                        string imgPrefix = Path.Combine(tempDir, "page");
                        // 分辨率
                        int dpi = ocrEngineType == "Windows10" ? 150 : 300;
                        
                        // PNG by default; JPEG only when page images are exported in jpg or jpeg
                        // format, so the exported copies have that format. OCR reads the same file
                        // either way.
                        string exportFormatArg = "-png";
                        string imgExt = "png";
                        if (_settings.PdfExportImages && !string.IsNullOrEmpty(_settings.PdfExportImageFormat))
                        {
                            if (_settings.PdfExportImageFormat.ToLower() == "jpg" || _settings.PdfExportImageFormat.ToLower() == "jpeg")
                            {
                                exportFormatArg = "-jpeg";
                                imgExt = "jpg";
                            }
                        }

                        // Example for page 3 at 300 dpi: "-png -f 3 -l 3 -r 300 "<pdf>"
                        // "<temp>\page"" renders only page 3; pdftoppm appends the page number to
                        // the prefix, which the pattern below matches.
                        string pargs = $"{exportFormatArg} -f {pageNum} -l {pageNum} -r {dpi} \"{sourcePath}\" \"{imgPrefix}\"";

                        using (var wrapper = new ProcessWrapper())
                        {
                            _runningProcesses.TryAdd(wrapper.Id, wrapper);
                            try
                            {
                                // The exit code is ignored; whether an image file appears decides
                                // whether the page exists.
                                await wrapper.StartAsync(pdftoppmPath, pargs, ct, null);
                            }
                            finally
                            {
                                _runningProcesses.TryRemove(wrapper.Id, out _);
                            }
                        }

                        // The previous page's image is deleted at the end of each pass, so the
                        // pattern finds the current page and its first match is used.
                        string[] imgFiles = Directory.GetFiles(tempDir, $"page-*.{imgExt}");
                        if (imgFiles.Length == 0)
                        {
                            // 没有更多页面输出，说明提取结束
                            break;
                        }

                        string imgFile = imgFiles[0];
                        string pageText = "";

                        if (totalPages > 0)
                        {
                            RaiseStatusText($"正在对第 {pageNum}/{totalPages} 页进行文字识别 ({ocrEngineType})...");
                        }
                        else
                        {
                            RaiseStatusText($"正在对第 {pageNum} 页进行文字识别 ({ocrEngineType})...");
                        }

                        if (ocrEngineType == "Windows10")
                        {
                            pageText = await RunWindows10OcrAsync(imgFile, lang);
                        }
                        else
                        {
                            try
                            {
                                // A new Tesseract engine is built and disposed for every page; a
                                // recognition error leaves that page's text empty and the loop
                                // goes on.
                                using (var engine = new Tesseract.TesseractEngine(tessDataPath, lang, Tesseract.EngineMode.Default))
                                using (var img = Tesseract.Pix.LoadFromFile(imgFile))
                                using (var page = engine.Process(img))
                                {
                                    pageText = page.GetText();
                                }
                            }
                            catch (Exception ex)
                            {
                                RaiseLog($"Tesseract OCR 识别失败(第 {pageNum} 页): {ex.Message}");
                            }
                        }

                        // Every page gets a header line, even when its text is empty, so page
                        // numbers stay aligned in the merged file.
                        mergedTextBuilder.AppendLine($"--- 第 {pageNum} 页 ---");
                        mergedTextBuilder.AppendLine(pageText);

                        // Per-page exports go beside the final output in "<name>_images" and
                        // "<name>_texts", so report.docx gets report_images and report_texts.
                        // Files are numbered with three digits, e.g. page 7 → page_007.png and
                        // page_007.txt, overwriting earlier copies.
                        string outputDir = Path.GetDirectoryName(outputPath);
                        string baseName = Path.GetFileNameWithoutExtension(outputPath);
                        string imagesDir = Path.Combine(outputDir, baseName + "_images");
                        string textsDir = Path.Combine(outputDir, baseName + "_texts");

                        if (_settings.PdfExportImages && !Directory.Exists(imagesDir)) Directory.CreateDirectory(imagesDir);
                        if (_settings.PdfExportPageText && !Directory.Exists(textsDir)) Directory.CreateDirectory(textsDir);

                        if (_settings.PdfExportImages)
                        {
                            try
                            {
                                string pageImageDest = Path.Combine(imagesDir, string.Format("page_{0:D3}.{1}", pageNum, imgExt));
                                File.Copy(imgFile, pageImageDest, true);
                            }
                            catch (Exception ex) { RaiseLog($"导出图片失败(第 {pageNum} 页): {ex.Message}"); }
                        }

                        if (_settings.PdfExportPageText)
                        {
                            try
                            {
                                string pageTextDest = Path.Combine(textsDir, string.Format("page_{0:D3}.txt", pageNum));
                                File.WriteAllText(pageTextDest, pageText, Encoding.UTF8);
                            }
                            catch (Exception ex) { RaiseLog($"导出文本失败(第 {pageNum} 页): {ex.Message}"); }
                        }

                        // Deleting the rendered page keeps the next pass from picking it up again.
                        if (File.Exists(imgFile)) File.Delete(imgFile);
                        pageNum++;
                    }

                    // A pageNum still at 1 means the first render produced nothing.
                    if (pageNum == 1)
                    {
                        file.ErrorMessage = "无法读取任何页面，PDF可能损坏或已被加密。";
                        return false;
                    }

                    // The merged text goes to consolidated.txt in the temporary folder, which is
                    // the input for the output step below.
                    File.WriteAllText(txtFile, mergedTextBuilder.ToString(), Encoding.UTF8);
                    RaiseLog($"[{DateTime.Now:HH:mm:ss}] 全文识别完毕，总共处理了 {pageNum - 1} 页。");
                }
                else
                {
                    // Without OCR, pdftotext extracts the embedded text layer directly; -layout is
                    // added only when PdfKeepLayout is set.
                    string pdftotextPath = ToolPathResolver.ResolvePdftotext(null, true);
                    if (string.IsNullOrEmpty(pdftotextPath) || !File.Exists(pdftotextPath))
                    {
                        file.ErrorMessage = "未找到 pdftotext.exe，请确保其存在于 tools/ 目录中。";
                        return false;
                    }

                    RaiseStatusText("正在从 PDF 中极极速提取数字文本...");
                    txtFile = Path.Combine(tempDir, "extracted.txt");
                    // When layout is off, the argument string begins with a space, which does not
                    // affect the arguments.
                    string layoutArg = keepLayout ? "-layout" : "";
                    string pargs = $"{layoutArg} \"{sourcePath}\" \"{txtFile}\"";

                    using (var wrapper = new ProcessWrapper())
                    {
                        _runningProcesses.TryAdd(wrapper.Id, wrapper);
                        wrapper.OnStderrLine += line => { if (!string.IsNullOrWhiteSpace(line)) RaiseLog($"[pdftotext 输出] {line}"); };

                        try
                        {
                            int exitCode = await wrapper.StartAsync(pdftotextPath, pargs, ct, null);
                            // Unlike the ffmpeg paths, a non-zero exit here sets ErrorMessage even
                            // after cancellation; ConvertSingleFileAsync still reports Cancelled
                            // because it checks the token first.
                            if (exitCode != 0)
                            {
                                file.ErrorMessage = $"pdftotext 提取文本失败 (退出码: {exitCode})";
                                return false;
                            }
                        }
                        finally
                        {
                            _runningProcesses.TryRemove(wrapper.Id, out _);
                        }
                    }
                }

                // 输出格式校验
                string format = template.TargetFormat.ToLowerInvariant();

                // The target format decides the last step; a TXT target copies the extracted text
                // over outputPath, replacing any existing file.
                if (format == "txt")
                {
                    // 如果用户选择 TXT，提取的 txt 已经是结果，直接复制即可
                    if (File.Exists(txtFile))
                    {
                        File.Copy(txtFile, outputPath, true);
                        return true;
                    }
                    else
                    {
                        file.ErrorMessage = "提取到的文本文件不存在";
                        return false;
                    }
                }
                else
                {
                    // 尝试使用 Pandoc 从文本重新生成排版
                    if (!ToolPathResolver.IsToolAvailable(_settings.PandocPath))
                    {
                        // Without pandoc the text is still saved beside the intended output with a
                        // .txt extension (report.docx → report.txt), but the file is reported as
                        // failed with this explanation.
                        file.ErrorMessage = "Pandoc 未找到，无法将提取的文本转换为其他文本文档格式。已将 TXT 文件保存到输出路径。";
                        string txtOutputPath = Path.ChangeExtension(outputPath, ".txt");
                        File.Copy(txtFile, txtOutputPath, true);
                        return false;
                    }

                    RaiseStatusText("正在生成最终的排版文档...");
                    string outputFormat = FormatDefinitions.GetPandocOutputFormat(format);
                    // The extracted plain text is handed to pandoc as Markdown input and written
                    // in the format mapped from the target.
                    string pandocArgs = $"-f markdown -t {outputFormat} \"{txtFile}\" -o \"{outputPath}\"";

                    using (var wrapper = new ProcessWrapper())
                    {
                        _runningProcesses.TryAdd(wrapper.Id, wrapper);
                        wrapper.OnStderrLine += line => { if (!string.IsNullOrWhiteSpace(line)) RaiseLog($"[pandoc 输出] {line}"); };

                        try
                        {
                            int exitCode = await wrapper.StartAsync(_settings.PandocPath, pandocArgs, ct, null);
                            if (exitCode != 0)
                            {
                                file.ErrorMessage = $"Pandoc 生成文档失败 (退出码: {exitCode})";
                                return false;
                            }
                        }
                        finally
                        {
                            _runningProcesses.TryRemove(wrapper.Id, out _);
                        }
                    }
                }

                // Reached by both the OCR and pdftotext branches after a successful copy or pandoc
                // run.
                return true;
            }
            finally
            {
                // 清理临时目录
                try
                {
                    // The recursive delete removes page images and text files; failures such as a
                    // locked file are ignored.
                    if (Directory.Exists(tempDir))
                        Directory.Delete(tempDir, true);
                }
                catch { }
            }
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // The flag makes repeated Dispose calls harmless.
            if (_disposed) return;
            _disposed = true;

            // Disposes any wrappers still registered; running conversions are not cancelled
            // through their tokens here.
            foreach (var kvp in _runningProcesses)
            {
                kvp.Value.Dispose();
            }
            _runningProcesses.Clear();
            _semaphore?.Dispose();
        }

        #endregion
    }
}
