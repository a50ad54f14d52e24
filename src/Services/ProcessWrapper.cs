/*
 * Runs one external command-line tool as a hidden child process and relays its output line by line
 * through events, while polling for exit or cancellation. StartAsync builds the start info and
 * puts the executable's folder and the application's tools folder at the front of the child's
 * PATH. It then starts the process at below-normal priority and spawns reader tasks for stderr and
 * stdout. Suspend and Resume toggle the shared _isSuspended flag, which GracefulStopAsync and
 * ForceKill check so that a frozen process is thawed before it is asked to quit or is killed.
 * Cancellation goes through GracefulStopAsync, which writes 'q' to stdin and falls back to
 * ForceKill after the timeout.
 */
#region using 引用
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MultiFormatConverter.Utils;
#endregion

namespace MultiFormatConverter.Services
{
    /// <summary>
    /// 进程包装器
    /// 管理FFmpeg/ImageMagick等外部进程的生命周期
    /// 包含stdout/stderr异步读取、暂停/恢复（NtSuspendProcess）、优雅终止、强制结束
    /// </summary>
    public class ProcessWrapper : IDisposable
    {
        #region 字段
        /// <summary>
        /// 底层进程对象
        /// </summary>
        private Process _process;
        /// <summary>
        /// 进程唯一标识（与任务Id关联）
        /// </summary>
        private readonly Guid _id;
        /// <summary>
        /// 是否已被暂停
        /// </summary>
        private bool _isSuspended;
        /// <summary>
        /// 是否已释放资源
        /// </summary>
        private bool _disposed;
        #endregion

        #region 属性
        /// <summary>
        /// 进程唯一标识
        /// </summary>
        public Guid Id { get { return _id; } }
        /// <summary>
        /// 是否处于暂停状态
        /// </summary>
        public bool IsSuspended { get { return _isSuspended; } }
        /// <summary>
        /// 进程是否仍在运行
        /// </summary>
        public bool IsRunning
        {
            get
            {
                try
                {
                    // HasExited throws when no process has been started for this object or its
                    // handle is gone, and the catch turns that into 'not running'.
                    return _process != null && !_process.HasExited;
                }
                catch
                {
                    return false;
                }
            }
        }
        #endregion

        #region 事件
        /// <summary>
        /// stderr输出行事件（FFmpeg进度信息通常在stderr）
        /// </summary>
        public event Action<string> OnStderrLine;
        /// <summary>
        /// stdout输出行事件
        /// </summary>
        public event Action<string> OnStdoutLine;
        /// <summary>
        /// 进程退出事件
        /// </summary>
        public event Action<int> OnExited;
        #endregion

        #region 构造函数
        /// <summary>
        /// 构造函数，分配唯一ID
        /// </summary>
        public ProcessWrapper()
        {
            // The Id is assigned once here and has no setter, so it is available before StartAsync
            // runs.
            _id = Guid.NewGuid();
            _isSuspended = false;
            _disposed = false;
        }
        #endregion

        #region 公开方法
        /// <summary>
        /// 启动外部进程，异步读取stderr和stdout
        /// </summary>
        /// <param name="exePath">可执行文件完整路径</param>
        /// <param name="arguments">命令行参数</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <param name="workingDirectory">工作目录（为空则使用默认）</param>
        /// <returns>退出代码（-1表示被取消终止）</returns>
        public async Task<int> StartAsync(string exePath, string arguments, CancellationToken cancellationToken, string workingDirectory = null)
        {
            // Redirecting any stream requires UseShellExecute to be false. Stdin is redirected too
            // so that GracefulStopAsync can write to it later.
            ProcessStartInfo psi = new ProcessStartInfo()
            {
                FileName = exePath,
                Arguments = arguments,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                RedirectStandardInput = true, // 重定向标准输入以便向 FFmpeg 发送 'q' 终止信号
                CreateNoWindow = true,
                // 强制使用UTF-8编码读取输出
                StandardErrorEncoding = Encoding.UTF8,
                StandardOutputEncoding = Encoding.UTF8
            };

            // A working directory that is empty or does not exist is ignored, which leaves the
            // child in the default directory rather than making Start fail.
            if (!string.IsNullOrEmpty(workingDirectory) && Directory.Exists(workingDirectory))
            {
                psi.WorkingDirectory = workingDirectory;
            }

            // 将两个目录都加入 PATH：入口目录(exePath 所在) 放最前，tools 目录放次前，
            // 以便外部进程能加载到所需的依赖 DLL。
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string toolsDir = Path.Combine(baseDir, "tools");
                // 入口程序目录（exePath 所在），可能是 tools、根目录或任意用户自定义路径
                string exeDir = Path.GetDirectoryName(exePath);

                string envKey = "PATH";
                var envVars = psi.EnvironmentVariables;
                // psi.EnvironmentVariables begins as a copy of this process's environment, so the
                // fallback to Environment only matters when PATH is absent there.
                string oldPath = envVars.ContainsKey(envKey) ? envVars[envKey] : Environment.GetEnvironmentVariable(envKey);

                // 构建新的 PATH 前缀：exeDir (若有且存在且不同于 tools) + tools
                string newPathPrefix = toolsDir;
                // Example: with the exe in X\bin and BaseDirectory X\, PATH becomes
                // X\bin;X\tools;<old PATH>. When the exe itself sits in the tools folder, only
                // tools is prepended, so the entry is not duplicated.
                if (!string.IsNullOrEmpty(exeDir) && Directory.Exists(exeDir)
                    && !string.Equals(exeDir, toolsDir, StringComparison.OrdinalIgnoreCase))
                {
                    newPathPrefix = exeDir + ";" + newPathPrefix;
                }

                // Only the child's environment is changed; this process's own PATH stays as it
                // was.
                envVars[envKey] = newPathPrefix + ";" + oldPath;
            }
            catch
            {
                // 忽略 PATH 注入失败，不影响主流程
            }

            // EnableRaisingEvents lets the Process report its exit, but the wait loop below still
            // polls HasExited itself.
            _process = new Process()
            {
                StartInfo = psi,
                EnableRaisingEvents = true
            };

            _process.Start();
            // 设置进程优先级，优化系统资源分配，确保系统流畅
            try
            {
                // Priority can only be set after Start, because the process must exist first. A
                // failure leaves the child at normal priority.
                _process.PriorityClass = ProcessPriorityClass.BelowNormal;
            }
            catch
            {
                // 忽略设置优先级失败的异常
            }

            // 异步读取stderr（FFmpeg进度通常走stderr）
            Task stderrTask = Task.Run(async () =>
            {
                try
                {
                    string line;
                    // ReadLineAsync returns null at end of stream, which happens once the child
                    // closes stderr, normally when it exits. Handlers run on this background task,
                    // not on the caller's thread.
                    while ((line = await _process.StandardError.ReadLineAsync()) != null)
                    {
                        if (OnStderrLine != null)
                        {
                            OnStderrLine(line);
                        }
                        // Cancellation is checked only after a line arrives, so a reader waiting
                        // on a silent stream stays until that stream closes.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // 进程被杀或管道断裂时忽略
                }
            });

            // 异步读取stdout（保留但FFmpeg -progress模式仍会写stdout）
            Task stdoutTask = Task.Run(async () =>
            {
                try
                {
                    string line;
                    // Draining stdout in parallel keeps the child from blocking on a full pipe
                    // while the other reader works on stderr.
                    while ((line = await _process.StandardOutput.ReadLineAsync()) != null)
                    {
                        if (OnStdoutLine != null)
                        {
                            OnStdoutLine(line);
                        }
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }
                    }
                }
                catch
                {
                    // 忽略
                }
            });

            // 等待进程退出或取消
            while (!_process.HasExited)
            {
                // Polled every 200 ms. On cancellation the method returns -1 without awaiting the
                // reader tasks and without raising OnExited.
                if (cancellationToken.IsCancellationRequested)
                {
                    // 取消时执行优雅终止
                    await GracefulStopAsync(5000);
                    return -1;
                }
                await Task.Delay(200);
            }

            // 等待读取任务完成
            await stderrTask;
            // Both readers are awaited after exit so that every buffered line reaches the handlers
            // before OnExited fires.
            await stdoutTask;

            // ExitCode is valid here because the loop only ends once HasExited is true.
            int exitCode = _process.ExitCode;
            if (OnExited != null)
            {
                OnExited(exitCode);
            }

            return exitCode;
        }

        /// <summary>
        /// 暂停当前进程（微秒级冻结所有线程）
        /// NtSuspendProcess冻结所有线程，CPU占用瞬间归零
        /// </summary>
        /// <returns>是否成功暂停</returns>
        public bool Suspend()
        {
            // Returns false without calling the native API when there is no live process or it is
            // already suspended, so repeated calls do not nest.
            if (_process == null || _process.HasExited || _isSuspended)
            {
                return false;
            }

            try
            {
                // _isSuspended only changes when the native call reports success, which keeps the
                // flag in step with the process.
                bool result = NativeProcessApi.SuspendProcess(_process.Handle);
                if (result)
                {
                    _isSuspended = true;
                }
                return result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 恢复已暂停的进程
        /// NtResumeProcess快速解冻，从精确状态继续运行
        /// </summary>
        /// <returns>是否成功恢复</returns>
        public bool Resume()
        {
            // This mirrors Suspend: only a live process marked as suspended is resumed, and the
            // flag clears only on success.
            if (_process == null || _process.HasExited || !_isSuspended)
            {
                return false;
            }

            try
            {
                bool result = NativeProcessApi.ResumeProcess(_process.Handle);
                if (result)
                {
                    _isSuspended = false;
                }
                return result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 优雅终止进程
        /// 向stdin写入'q'命令请求FFmpeg正常退出，
        /// 等待指定超时后如果未退出则调用ForceKill强制结束
        /// </summary>
        /// <param name="timeoutMs">等待超时毫秒数（默认5000）</param>
        public async Task GracefulStopAsync(int timeoutMs = 5000)
        {
            if (_process == null || _process.HasExited)
            {
                return;
            }

            // 如果进程被暂停，先恢复
            if (_isSuspended)
            {
                // A frozen process cannot read stdin, so it is resumed before 'q' is sent. If the
                // resume fails, the timeout below still ends in ForceKill.
                Resume();
            }

            // 尝试向stdin写入q退出信号（FFmpeg支持）
            try
            {
                if (!_process.HasExited)
                {
                    // FFmpeg treats 'q' on stdin as a request to finish the output and exit. A
                    // tool that ignores it is killed once the timeout passes.
                    _process.StandardInput.WriteLine("q");
                    _process.StandardInput.Flush();
                }
            }
            catch
            {
                // stdin可能已关闭
            }

            // 等待进程退出
            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 100 ms, so with the default 5000 ms the process gets about 50 checks
            // before being killed.
            while (!_process.HasExited && sw.ElapsedMilliseconds < timeoutMs)
            {
                await Task.Delay(100);
            }

            // 超时后强制杀进程
            if (!_process.HasExited)
            {
                ForceKill();
            }
        }

        /// <summary>
        /// 强制结束进程及其子进程
        /// 先用NtResumeProcess确保进程不处于冻结状态（否则无法响应杀死信号），
        /// 然后使用taskkill /T /F杀进程树
        /// </summary>
        public void ForceKill()
        {
            if (_process == null || _process.HasExited)
            {
                return;
            }

            // 先解冻进程，确保可以接收杀死信号
            if (_isSuspended)
            {
                try
                {
                    // The result of this resume is not checked; the flag is cleared at the end
                    // either way.
                    NativeProcessApi.ResumeProcess(_process.Handle);
                }
                catch
                {
                    // 忽略解冻失败
                }
            }

            // 使用taskkill结束进程树（比Process.Kill更可靠地清理子进程）
            try
            {
                using (Process taskKill = new Process())
                {
                    // /T ends the whole tree of child processes and /F forces termination, using
                    // the wrapped process's PID.
                    taskKill.StartInfo = new ProcessStartInfo()
                    {
                        FileName = "taskkill",
                        Arguments = string.Format("/PID {0} /T /F", _process.Id),
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    taskKill.Start();
                    // Waits up to 3 s for taskkill. Its exit code is not read, so Process.Kill
                    // only runs when starting or waiting on taskkill throws.
                    taskKill.WaitForExit(3000);
                }
            }
            catch
            {
                // 降级使用Process.Kill
                try
                {
                    _process.Kill();
                }
                catch
                {
                    // 忽略，进程可能已被其他方式结束
                }
            }

            // Cleared unconditionally, since after a kill attempt the process is no longer treated
            // as frozen.
            _isSuspended = false;
        }
        #endregion

        #region 资源释放
        /// <summary>
        /// 释放资源，关闭进程
        /// </summary>
        public void Dispose()
        {
            // The _disposed flag turns repeated Dispose calls into no-ops.
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            try
            {
                if (_process != null)
                {
                    if (!_process.HasExited)
                    {
                        // A child that is still running is killed before its handle is released,
                        // so disposing the wrapper also ends the tool it started.
                        ForceKill();
                    }
                    _process.Close();
                    _process.Dispose();
                    // With _process null, IsRunning reports false, and Suspend, Resume,
                    // GracefulStopAsync and ForceKill all return early.
                    _process = null;
                }
            }
            catch
            {
                // 释放时忽略所有异常
            }
        }
        #endregion
    }
}
