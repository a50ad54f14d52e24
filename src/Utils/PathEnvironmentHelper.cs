/*
 * Appends the application's startup folder to the current user's PATH unless it is already there.
 * It then broadcasts a settings change so that running programs which listen for it can reload the
 * environment. The bool result says whether PATH was changed, and message carries text to show the
 * user.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MultiFormatConverter.Utils
{
    /// <summary>
    /// 环境变量路径管理辅助工具
    /// </summary>
    public static class PathEnvironmentHelper
    {
        private const uint HWND_BROADCAST = 0xFFFF;
        private const uint WM_SETTINGCHANGE = 0x001A;
        private const uint SMTO_ABORTIFHUNG = 0x0002;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(
            IntPtr windowHandle,
            uint Msg,
            IntPtr wParam,
            string lParam,
            uint flags,
            uint timeout,
            out IntPtr result);

        /// <summary>
        /// 尝试将当前应用程序的根目录添加到当前用户的 PATH 环境变量中
        /// </summary>
        public static bool AddToUserPath(out string message)
        {
            try
            {
                string currentDir = Application.StartupPath;
                string currentPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? "";

                // 分号分割路径
                string[] paths = currentPath.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                bool exists = false;
                foreach (var p in paths)
                {
                    // Entries are compared after trimming spaces and trailing backslashes,
                    // ignoring case, so "D:\App\" matches "d:\app".
                    if (string.Equals(p.Trim().TrimEnd('\\'), currentDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }

                if (exists)
                {
                    message = "程序所在目录已经存在于系统的 PATH 环境变量中，无需重复添加。";
                    return false;
                }

                // Trailing semicolons are removed before a single separator is added, so "A;B;"
                // becomes "A;B;" followed by the folder.
                string newPath = string.IsNullOrEmpty(currentPath) ? currentDir : currentPath.TrimEnd(';') + ";" + currentDir;
                // Setting the User target stores the value for processes started later; the PATH
                // of the running process does not change.
                Environment.SetEnvironmentVariable("PATH", newPath, EnvironmentVariableTarget.User);

                // 广播环境变量变更消息
                BroadcastSettingsChange();

                message = "成功将程序路径添加到当前用户的 PATH 环境变量中！您现在可以在任意控制台直接使用命令行调用了。";
                return true;
            }
            catch (Exception ex)
            {
                message = "添加到环境变量失败: " + ex.Message;
                return false;
            }
        }

        private static void BroadcastSettingsChange()
        {
            // SMTO_ABORTIFHUNG skips hung windows, and 5000 ms is the wait for each window. The
            // result is ignored, so a failed broadcast does not change the success already
            // reported.
            try
            {
                // 使用 SendMessageTimeout 通知所有现有进程环境变量已刷新
                SendMessageTimeout(
                    (IntPtr)HWND_BROADCAST,
                    WM_SETTINGCHANGE,
                    IntPtr.Zero,
                    "Environment",
                    SMTO_ABORTIFHUNG,
                    5000,
                    out IntPtr result);
            }
            catch { }
        }
    }
}
