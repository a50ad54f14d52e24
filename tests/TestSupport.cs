using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MultiFormatConverter;
using MultiFormatConverter.Models;
using MultiFormatConverter.Services;
using Xunit;

// Settings, templates and the console are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MultiFormatConverter.Tests
{
    /// <summary>Runs the program's own entry and tools, and makes test media in a temp folder.</summary>
    public static class TestSupport
    {
        /// <summary>The built program and its tools/ (the test host runs from elsewhere).</summary>
        public static readonly string ProgramDir = AppDomain.CurrentDomain.BaseDirectory;

        static TestSupport()
        {
            // The program looks for tools/ beside its executable (Application.StartupPath), which
            // in the test process is the test host's folder: lay the build's tools/ there too.
            string tools = Path.Combine(Application.StartupPath, "tools");
            if (!Directory.Exists(tools))
                Tool("ln", $"-sfn \"{Path.Combine(ProgramDir, "tools")}\" \"{tools}\"");
            // Every run starts from the built-in templates only.
            File.Delete(TemplateManager.GetTemplatesFilePath());
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mfc_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Program.Main with the given arguments; returns what it printed.</summary>
        public static string RunMain(params string[] args)
        {
            MethodInfo main = typeof(MainForm).Assembly.GetType("MultiFormatConverter.Program")
                .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            var output = new StringWriter();
            TextWriter saved = Console.Out;
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                main.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(saved);
            }
            return output.ToString();
        }

        /// <summary>The program's executable under Mono, as the start command runs it.</summary>
        public static string RunExe(string stdin, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(ProgramDir, "MultiFormatConverter.exe") + "\" "
                + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var p = Process.Start(psi))
            {
                p.StandardInput.Write(stdin);
                p.StandardInput.Close();
                string stdout = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return stdout;
            }
        }

        /// <summary>Runs a tool (ffmpeg, ffprobe, pandoc, …) and returns its standard output.</summary>
        public static string Tool(string name, string arguments)
        {
            var psi = new ProcessStartInfo(name, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var p = Process.Start(psi))
            {
                string stdout = p.StandardOutput.ReadToEnd();
                string stderr = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, name + " " + arguments + "\n" + stderr);
                return stdout;
            }
        }

        /// <summary>A sine tone made by ffmpeg; channels 1 or 2.</summary>
        public static string Tone(string dir, string name, double seconds = 1, int channels = 1)
        {
            string path = Path.Combine(dir, name);
            string layout = channels == 1 ? "mono" : "stereo";
            Tool("ffmpeg", $"-v error -y -f lavfi -i sine=f=440:d={seconds} -af aformat=channel_layouts={layout} \"{path}\"");
            return path;
        }

        /// <summary>A video with two audio tracks, the first aac, the second flac.</summary>
        public static string TwoTrackVideo(string dir, string name)
        {
            string path = Path.Combine(dir, name);
            Tool("ffmpeg", "-v error -y -f lavfi -i testsrc=s=64x48:d=1 -f lavfi -i sine=d=1 -f lavfi -i sine=f=880:d=1 "
                + $"-map 0 -map 1 -map 2 -c:v mpeg4 -c:a:0 aac -c:a:1 flac \"{path}\"");
            return path;
        }

        /// <summary>A test-pattern image made by ffmpeg.</summary>
        public static string Picture(string dir, string name, int width = 64, int height = 48)
        {
            string path = Path.Combine(dir, name);
            Tool("ffmpeg", $"-v error -y -f lavfi -i testsrc=s={width}x{height} -frames:v 1 \"{path}\"");
            return path;
        }

        public static string Write(string dir, string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        public static string Probe(string path, string entries)
        {
            return Tool("ffprobe", $"-v error -show_entries {entries} -of default=nw=1:nk=1 \"{path}\"").Trim();
        }

        /// <summary>Saves fresh default settings, changed by the caller, as the program's settings.json.</summary>
        public static AppSettings SaveSettings(Action<AppSettings> change = null)
        {
            var settings = new AppSettings
            {
                FfmpegPath = ToolPathResolver.ResolveFfmpeg(null, true),
                PandocPath = ToolPathResolver.ResolvePandoc(null, true)
            };
            change?.Invoke(settings);
            settings.Save();
            return settings;
        }

        /// <summary>
        /// Runs UI work on its own STA thread with a message loop, as the program does; modal
        /// boxes the work opens are answered by <paramref name="answer"/> (by default: closed).
        /// </summary>
        public static void OnUiThread(Action work, Func<Form, bool> answer = null)
        {
            Exception error = null;
            Messages.Clear();
            using (var done = new ManualResetEventSlim())
            {
                UiWork.Add(() =>
                {
                    var timer = new System.Windows.Forms.Timer { Interval = 200 };
                    timer.Tick += (s, e) =>
                    {
                        foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                        {
                            if (answer != null && answer(form)) continue;
                            if (form.GetType().Name.Contains("MessageBox")) Messages.Add(MessageText(form));
                            form.Close();
                        }
                    };
                    timer.Start();
                    try { work(); }
                    catch (Exception ex) { error = ex; }
                    finally
                    {
                        timer.Dispose();
                        foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (error != null) throw new Exception("UI thread failed", error);
        }

        /// <summary>The texts of the message boxes closed during the last OnUiThread.</summary>
        public static readonly List<string> Messages = new List<string>();

        /// <summary>Calls a button's handler, then pumps until a message box has been closed.</summary>
        public static string ClickAndWait(Form form, string handler)
        {
            int count = Messages.Count;
            Call(form, handler, form, EventArgs.Empty);
            PumpUntil(() => Messages.Count > count, 120);
            return Messages.Last();
        }

        /// <summary>One UI thread for all tests, as the program has one.</summary>
        private static readonly BlockingCollection<Action> UiWork = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var queue = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                // As Application.Run does, so that awaits in handlers come back to this thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action work in queue.GetConsumingEnumerable()) work();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return queue;
        }

        /// <summary>The text of a MessageBox (Mono's message box form keeps it in a field).</summary>
        public static string MessageText(Form box)
        {
            return box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(box))
                .FirstOrDefault(text => text != null && text != box.Text);
        }

        /// <summary>Pumps the message loop until the condition holds or the timeout passes.</summary>
        public static void PumpUntil(Func<bool> condition, int timeoutSeconds = 60)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < timeoutSeconds, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>Calls a private member (event handler, field) of a form by name.</summary>
        public static object Call(object target, string method, params object[] args)
        {
            for (Type type = target.GetType(); ; type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (info != null) return info.Invoke(target, args);
            }
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }
    }
}
