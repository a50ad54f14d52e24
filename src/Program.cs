/*
 * Entry point that picks among three launch modes: the window when there are no arguments,
 * headless conversion when "--cli" is present, and a console prompt for any other arguments. The
 * prompt only gathers choices and then rebuilds them into the same "-i/-o/-t" argument list that
 * the headless path parses, so both command-line routes share one conversion routine. Before any
 * mode starts, every launch installs error logging and makes sure an "rc" command alias exists. In
 * headless mode the settings can hide the console behind a tray icon while the work runs on a pool
 * thread and the main thread pumps messages.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Drawing;
using MultiFormatConverter.Models;
using MultiFormatConverter.Services;
using MultiFormatConverter.Utils;

namespace MultiFormatConverter
{
    /// <summary>
    /// Holds no state of its own; the only state shared across methods is the settings object
    /// loaded once per headless run.
    /// </summary>
    static class Program
    {
        [DllImport("kernel32.dll")]
        static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        static extern bool FreeConsole();

        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Standard ShowWindow commands: 0 hides the window and 5 shows it in its current size and
        /// position.
        /// </summary>
        const int SW_HIDE = 0;
        const int SW_SHOW = 5;

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // error.log is a relative path, so it is written to the current working directory,
            // which may differ from the executable's folder.
            Application.ThreadException += (sender, e) =>
            {
                File.AppendAllText("error.log", string.Format("[{0}] UI Thread Exception: {1}\n", DateTime.Now, e.Exception));
                MessageBox.Show("程序发生异常: " + e.Exception.Message + "\n详细信息已记录到 error.log", "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            };

            // This handler only logs; it does not show a dialog, because the process may be
            // terminating when it runs.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                File.AppendAllText("error.log", string.Format("[{0}] Unhandled Exception: {1}\n", DateTime.Now, e.ExceptionObject));
            };

            // This must run before the first window is created, or WinForms throws; it routes
            // UI-thread exceptions to the ThreadException handler above.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            // Runs on every launch, including the plain windowed one.
            SetupRcCommandAlias();

            // The window is reached only when args is null or empty; any argument at all selects
            // one of the console modes.
            if (args != null && args.Length != 0)
            {
                // Headless mode does not allocate a console, so it writes only to a console it
                // already inherited.
                if (args.Contains("--cli"))
                {
                    RunHeadlessModeWrapper(args).GetAwaiter().GetResult();
                    return;
                }

                // Interactive mode needs a console to prompt in, so it allocates one and keeps it
                // open until a key press, even if conversion throws.
                AllocConsole();
                try
                {
                    RunInteractiveMode(args).GetAwaiter().GetResult();
                }
                finally
                {
                    Console.WriteLine("按任意键退出...");
                    Console.ReadKey();
                    FreeConsole();
                }
                return;
            }

            Application.Run(new MainForm(args));
        }

        /// <summary>
        /// Writes "rc.cmd" next to the executable, forwarding all arguments through %*, and adds
        /// that folder to the user PATH so "rc" can be typed from any new shell. The file is
        /// written only when absent, so an existing rc.cmd keeps whatever path it already holds.
        /// Any failure, such as a read-only install folder, is swallowed.
        /// </summary>
        private static void SetupRcCommandAlias()
        {
            try
            {
                string exePath = Application.ExecutablePath;
                string exeDir = Path.GetDirectoryName(exePath);
                string cmdPath = Path.Combine(exeDir, "rc.cmd");
                if (!File.Exists(cmdPath))
                {
                    File.WriteAllText(cmdPath, "@echo off\r\n\"" + exePath + "\" %*");
                }

                string userPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User);
                // Entries are compared case-insensitively and without trailing slashes, so
                // "C:\App\" matches "C:\App". If the user PATH variable does not exist at all
                // (null), nothing is added.
                if (userPath != null && !userPath.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Any(p => string.Equals(p.TrimEnd('\\', '/'), exeDir.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)))
                {
                    // Trailing semicolons are trimmed first, so "a;b;" becomes "a;b;C:\App" rather
                    // than getting an empty entry.
                    string newPath = userPath.TrimEnd(';') + ";" + exeDir;
                    Environment.SetEnvironmentVariable("PATH", newPath, EnvironmentVariableTarget.User);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Assumes args[0] is the input path; the caller only reaches here with at least one
        /// argument.
        /// </summary>
        private static async Task RunInteractiveMode(string[] args)
        {
            Console.WriteLine("========================================");
            Console.WriteLine("       RabbitConverter 交互式转换       ");
            Console.WriteLine("========================================");

            string inputPath = args[0];
            Console.WriteLine("已接收输入: " + inputPath);

            Console.Write("\n请输入输出目录 (直接回车使用默认配置): ");
            // ReadLine returns null at end of input; the ?. keeps that as null, which is then
            // treated like an empty answer.
            string outputDir = Console.ReadLine()?.Trim();

            var templateManager = new TemplateManager();
            templateManager.LoadTemplates();
            List<ConversionTemplate> templates = templateManager.Templates;

            Console.WriteLine("\n可选模板:");
            for (int index = 0; index < templates.Count; index++)
            {
                Console.WriteLine(string.Format("  [{0}] {1} (目标: {2})", index + 1, templates[index].TemplateName, templates[index].TargetFormat));
            }
            Console.WriteLine("  [输入文本] 您可以直接输入目标扩展名 (如 mp4, png)");

            Console.Write("\n请输入模板序号 或 目标扩展名 (直接回车保持文件默认规则): ");
            string choice = Console.ReadLine()?.Trim();
            string templateArg = null;
            if (!string.IsNullOrEmpty(choice))
            {
                int number;
                // A number is taken as a template only inside 1..Count; with 3 templates, "2"
                // picks templates[1]'s name, while "0", "7" or "mp4" is passed on unchanged as a
                // name or extension.
                if (int.TryParse(choice, out number) && number >= 1 && number <= templates.Count)
                {
                    templateArg = templates[number - 1].TemplateName;
                }
                else
                {
                    templateArg = choice;
                }
            }

            Console.WriteLine("\n准备转换...");
            var cliArgs = new List<string> { "--cli", "-i", inputPath };
            if (!string.IsNullOrEmpty(outputDir))
            {
                cliArgs.Add("-o");
                cliArgs.Add(outputDir);
            }
            if (!string.IsNullOrEmpty(templateArg))
            {
                cliArgs.Add("-t");
                cliArgs.Add(templateArg);
            }

            // The answers become ordinary CLI flags: for example input "a.mov", output left blank
            // and choice "mp4" gives "--cli -i a.mov -t mp4".
            await RunHeadlessModeWrapper(cliArgs.ToArray());
        }

        /// <summary>
        /// The conversion always runs on a pool thread. When the console is hidden, this thread
        /// instead polls for completion while pumping window messages, which is what lets the tray
        /// icon receive its double-click.
        /// </summary>
        private static async Task RunHeadlessModeWrapper(string[] args)
        {
            AppSettings settings = AppSettings.Load();
            bool minimizeToTray = settings.MinimizeToTrayDuringConversion;
            // Returns IntPtr.Zero when the process has no console, in which case the tray path is
            // skipped.
            IntPtr consoleHwnd = GetConsoleWindow();
            NotifyIcon trayIcon = null;
            bool isHidden = false;

            if (minimizeToTray && consoleHwnd != IntPtr.Zero)
            {
                try
                {
                    trayIcon = new NotifyIcon();
                    // Falls back to the generic application icon if the executable's own icon
                    // cannot be extracted.
                    try
                    {
                        trayIcon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                    }
                    catch
                    {
                        trayIcon.Icon = SystemIcons.Application;
                    }
                    trayIcon.Text = "RabbitCV 命令行后台转换中 (双击恢复控制台)";
                    trayIcon.Visible = true;
                    // Double-clicking restores the console early; the polling loop keeps running
                    // until the conversion finishes either way.
                    trayIcon.DoubleClick += (s, e) =>
                    {
                        ShowWindow(consoleHwnd, SW_SHOW);
                        isHidden = false;
                        if (trayIcon != null)
                        {
                            trayIcon.Visible = false;
                        }
                    };
                    ShowWindow(consoleHwnd, SW_HIDE);
                    isHidden = true;
                }
                catch
                {
                    if (isHidden)
                    {
                        ShowWindow(consoleHwnd, SW_SHOW);
                    }
                    isHidden = false;
                }
            }

            Task conversionTask = Task.Run(async () =>
            {
                await ExecuteHeadlessConversion(args, settings);
            });

            if (minimizeToTray & isHidden && consoleHwnd != IntPtr.Zero)
            {
                // Application.DoEvents delivers the tray icon's messages; the 50 ms sleep keeps
                // this wait from spinning a core.
                while (!conversionTask.IsCompleted)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                if (trayIcon != null)
                {
                    trayIcon.Visible = false;
                    trayIcon.Dispose();
                }
                ShowWindow(consoleHwnd, SW_SHOW);
                // Awaited so an error from the conversion is raised here as on the plain path.
                await conversionTask;
            }
            else
            {
                await conversionTask;
            }
        }

        /// <summary>
        /// Flags are read in pairs: a flag with no following value is ignored, a repeated flag
        /// keeps its last value, and other tokens such as "--cli" are skipped.
        /// </summary>
        private static async Task ExecuteHeadlessConversion(string[] args, AppSettings settings)
        {
            Console.WriteLine("RabbitConverter 命令行模式已启动...");

            string inputPath = null;
            string outputPath = null;
            string templateName = null;

            for (int index = 0; index < args.Length; index++)
            {
                if (args[index] == "-i" && index + 1 < args.Length)
                {
                    inputPath = args[++index];
                }
                else if (args[index] == "-o" && index + 1 < args.Length)
                {
                    outputPath = args[++index];
                }
                else if (args[index] == "-t" && index + 1 < args.Length)
                {
                    templateName = args[++index];
                }
            }

            if (string.IsNullOrEmpty(inputPath))
            {
                Console.WriteLine("错误: 缺少输入路径。请使用 -i 指定输入文件或文件夹。");
                return;
            }

            bool settingsChanged = false;
            // A tool is looked up only when its configured path is empty or no longer exists. The
            // settings are saved only if a lookup found an existing file, so a failed lookup
            // leaves the stored value untouched.
            if (string.IsNullOrEmpty(settings.FfmpegPath) || !File.Exists(settings.FfmpegPath))
            {
                string ffmpegPath = ToolPathResolver.ResolveFfmpeg(settings.FfmpegPath, true);
                if (!string.IsNullOrEmpty(ffmpegPath) && File.Exists(ffmpegPath))
                {
                    settings.FfmpegPath = ffmpegPath;
                    settingsChanged = true;
                }
            }
            if (string.IsNullOrEmpty(settings.PandocPath) || !File.Exists(settings.PandocPath))
            {
                string pandocPath = ToolPathResolver.ResolvePandoc(settings.PandocPath, true);
                if (!string.IsNullOrEmpty(pandocPath) && File.Exists(pandocPath))
                {
                    settings.PandocPath = pandocPath;
                    settingsChanged = true;
                }
            }
            if (settingsChanged)
            {
                settings.Save();
            }

            // An explicit -o wins; otherwise the saved default output folder is used, and with
            // neither the run stops.
            if (string.IsNullOrEmpty(outputPath))
            {
                outputPath = settings.DefaultOutputPath;
            }
            if (string.IsNullOrEmpty(outputPath))
            {
                Console.WriteLine("错误: 缺少输出路径且未配置默认路径。请使用 -o 指定输出文件夹。");
                return;
            }

            var templateManager = new TemplateManager();
            templateManager.LoadTemplates();
            ConversionTemplate template = null;

            // Without -t the template stays null and is passed to the engine as null. For example,
            // "-t .MP4" is first checked as the audio-extraction tag, then as a template name
            // (case-insensitive), and finally treated as the extension "mp4".
            if (!string.IsNullOrEmpty(templateName))
            {
                // The audio-extraction tag is matched after stripping leading dots and
                // lowercasing, so ".TAG" and "tag" are treated alike.
                if (FormatDefinitions.IsExtractAudioTag(templateName.TrimStart('.').ToLowerInvariant()))
                {
                    template = templateManager.GetDefaultTemplateForFormat(FormatDefinitions.ExtractAudioTag, null);
                    if (template == null)
                    {
                        template = new ConversionTemplate
                        {
                            Id = Guid.NewGuid().ToString(),
                            TemplateName = "提取原始音频 (无损)",
                            TargetFormat = FormatDefinitions.ExtractAudioTag,
                            SourceCategory = FileCategory.Video
                        };
                    }
                    Console.WriteLine("模式: 无损提取原始音频 (将自动探测编解码器并确定输出格式)");
                }
                else
                {
                    // Name lookup uses the original -t text, before any dot trimming or
                    // lowercasing.
                    template = templateManager.Templates.FirstOrDefault(t => string.Equals(t.TemplateName, templateName, StringComparison.OrdinalIgnoreCase));
                    if (template == null)
                    {
                        string targetExt = templateName.TrimStart('.').ToLowerInvariant();
                        template = templateManager.GetDefaultTemplateForFormat(targetExt, null);
                        if (template == null)
                        {
                            // A temporary template is built for an extension with no default
                            // template; an unrecognised extension is given the Text category.
                            template = new ConversionTemplate
                            {
                                Id = Guid.NewGuid().ToString(),
                                TemplateName = "CustomExt",
                                TargetFormat = targetExt,
                                SourceCategory = FormatDefinitions.GetCategory(targetExt) == FileCategory.Unknown ? FileCategory.Text : FormatDefinitions.GetCategory(targetExt)
                            };
                            Console.WriteLine("提示: 未找到名为 '" + templateName + "' 的预设模板，将其作为目标扩展名格式 '" + targetExt + "' 进行自定义转换。");
                        }
                        else
                        {
                            Console.WriteLine("提示: 未找到名为 '" + templateName + "' 的预设模板，已自动匹配目标格式 '" + targetExt + "' 的默认内置模板 '" + template.TemplateName + "'。");
                        }
                    }
                }
            }

            var filesToConvert = new List<FileItem>();
            // A single file that is not a supported type leaves the list empty, which is reported
            // below as nothing to convert.
            if (File.Exists(inputPath))
            {
                if (FileTypeDetector.IsSupported(inputPath))
                {
                    filesToConvert.Add(FileTypeDetector.CreateFileItem(inputPath));
                }
            }
            else if (Directory.Exists(inputPath))
            {
                try
                {
                    // Subfolders are searched too. An access error stops the scan at that point,
                    // but the files already collected are still converted.
                    foreach (string filePath in Directory.EnumerateFiles(inputPath, "*.*", SearchOption.AllDirectories))
                    {
                        if (FileTypeDetector.IsSupported(filePath))
                        {
                            filesToConvert.Add(FileTypeDetector.CreateFileItem(filePath));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("扫描多层级目录时出现部分权限错误: " + ex.Message);
                }
            }
            else
            {
                Console.WriteLine("错误: 找不到输入路径 '" + inputPath + "'");
                return;
            }

            if (filesToConvert.Count == 0)
            {
                Console.WriteLine("没有找到需要转换的受支持文件（如输入了不支持的格式扩展名）。");
                return;
            }

            var engine = new ConversionEngine(settings);
            engine.OnLogOutput += log => Console.WriteLine(log);
            // A completed file plays the single-file sound only when that setting is on; a failed
            // file always plays the error sound. Sound files that are missing are skipped
            // silently.
            engine.OnFileStatusChanged += (file, status) =>
            {
                string reason = file.Status == ConversionStatus.Failed && !string.IsNullOrEmpty(file.ErrorMessage) ? " (原因: " + file.ErrorMessage + ")" : "";
                Console.WriteLine("[" + file.FileName + "] " + status + reason);
                if (file.Status == ConversionStatus.Completed && settings.PlaySoundOnSingleFileComplete)
                {
                    PlaySoundFile("single_complete.wav");
                    return;
                }
                if (file.Status == ConversionStatus.Failed)
                {
                    PlaySoundFile("error.wav");
                }
            };
            engine.OnFileProgressChanged += (file, progress) => { };

            Console.WriteLine(string.Format("开始转换 {0} 个文件，输出目录: {1}", filesToConvert.Count, outputPath));

            using (var cts = new CancellationTokenSource())
            {
                var extensionRules = new Dictionary<string, string>();
                // The extension-rules map is passed empty, and the token source is created here
                // and disposed once the batch finishes.
                await engine.StartConversionAsync(filesToConvert, template, extensionRules, outputPath, cts);
            }

            Console.WriteLine("\n================ 输出文件列表 ================");
            int successCount = 0;
            // The summary reads each item's Status after the engine has finished, so it reflects
            // final results rather than the event stream.
            foreach (FileItem item in filesToConvert)
            {
                if (item.Status == ConversionStatus.Completed)
                {
                    Console.WriteLine("[成功] " + item.OutputPath);
                    successCount++;
                }
                else if (item.Status == ConversionStatus.Skipped)
                {
                    // Skipped items are reported as already existing, with their output path.
                    Console.WriteLine("[跳过] " + item.OutputPath + " (已存在)");
                }
                else
                {
                    Console.WriteLine("[失败] 源文件: " + item.FileName + " -> 状态: " + item.GetStatusText() + (string.IsNullOrEmpty(item.ErrorMessage) ? "" : " - " + item.ErrorMessage));
                }
            }
            Console.WriteLine("==============================================");
            Console.WriteLine(string.Format("所有任务已完成！(成功: {0}/{1})", successCount, filesToConvert.Count));

            // The completion sound plays if either a post-conversion action or a completion
            // notification is configured.
            if (settings.PostConversionAction != PostAction.DoNothing || settings.CompletionNotification != CompletionNotification.None)
            {
                PlaySoundFile("all_complete.wav");
            }
        }

        /// <summary>
        /// Looks for the file in a "sounds" folder under the startup directory; a missing file or
        /// any playback error is ignored so that sound never interrupts a conversion.
        /// </summary>
        private static void PlaySoundFile(string fileName)
        {
            try
            {
                string soundPath = Path.Combine(Application.StartupPath, "sounds", fileName);
                if (File.Exists(soundPath))
                {
                    using (var player = new SoundPlayer(soundPath))
                    {
                        player.Play();
                    }
                }
            }
            catch
            {
            }
        }
    }
}
