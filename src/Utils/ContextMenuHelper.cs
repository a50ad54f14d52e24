/*
 * Adds and removes an Explorer right-click entry that starts this executable with the clicked
 * path. The entries are written under the current user's registry hive, so no administrator rights
 * are needed. Registration writes one key for each extension in the four FormatDefinitions lists
 * plus one key for folders, and unregistration deletes the same key names. Each key holds the menu
 * caption, an icon taken from the executable, and a "command" subkey.
 */
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;
using MultiFormatConverter.Models;

namespace MultiFormatConverter.Utils
{
    /// <summary>
    /// 系统右键菜单注册表辅助工具
    /// </summary>
    public static class ContextMenuHelper
    {
        /// <summary>
        /// This is the registry key name for every entry, so changing it leaves keys written under
        /// the old name behind when unregistering.
        /// </summary>
        private const string AppName = "RabbitConverter";
        private const string MenuText = "使用 兔子快转 转换";

        /// <summary>
        /// 在用户注册表中注册全量格式的右键菜单
        /// </summary>
        public static void RegisterContextMenu()
        {
            string appPath = Application.ExecutablePath;
            // The shell replaces %1 with the clicked file or folder path. Both that path and the
            // executable path are quoted so that paths containing spaces stay whole.
            string command = $"\"{appPath}\" \"%1\"";

            // 音频类型
            foreach (string ext in FormatDefinitions.AudioFormats)
            {
                RegisterExtension(ext, command);
            }

            // 视频类型
            foreach (string ext in FormatDefinitions.VideoFormats)
            {
                RegisterExtension(ext, command);
            }

            // 图片类型
            foreach (string ext in FormatDefinitions.ImageFormats)
            {
                RegisterExtension(ext, command);
            }

            // 文本类型
            foreach (string ext in FormatDefinitions.TextFormats)
            {
                RegisterExtension(ext, command);
            }

            // 在文件夹右键菜单挂载
            RegisterDirectory(command);
        }

        /// <summary>
        /// 解除注册右键菜单
        /// </summary>
        public static void UnregisterContextMenu()
        {
            foreach (string ext in FormatDefinitions.AudioFormats)
            {
                UnregisterExtension(ext);
            }

            foreach (string ext in FormatDefinitions.VideoFormats)
            {
                UnregisterExtension(ext);
            }

            foreach (string ext in FormatDefinitions.ImageFormats)
            {
                UnregisterExtension(ext);
            }

            foreach (string ext in FormatDefinitions.TextFormats)
            {
                UnregisterExtension(ext);
            }

            UnregisterDirectory();
        }

        private static void RegisterExtension(string extension, string command)
        {
            try
            {
                // A key under SystemFileAssociations\.ext applies the verb to that extension
                // whichever program owns the file type. A dot is prepended here, so list entries
                // are used without a leading dot.
                string registryPath = $@"Software\Classes\SystemFileAssociations\.{extension}\shell\{AppName}";
                using (var key = Registry.CurrentUser.CreateSubKey(registryPath))
                {
                    // The default value is the caption shown in the menu, and ",0" selects the
                    // first icon in the executable.
                    key.SetValue("", MenuText);
                    key.SetValue("Icon", $"\"{Application.ExecutablePath}\",0");

                    using (var subKey = key.CreateSubKey("command"))
                    {
                        subKey.SetValue("", command);
                    }
                }
            }
            catch { }
        }

        private static void UnregisterExtension(string extension)
        {
            try
            {
                string registryPath = $@"Software\Classes\SystemFileAssociations\.{extension}\shell\{AppName}";
                // Passing false for throwOnMissingSubKey makes removing an absent key a no-op, so
                // running unregistration twice does no harm.
                Registry.CurrentUser.DeleteSubKeyTree(registryPath, false);
            }
            catch { }
        }

        private static void RegisterDirectory(string command)
        {
            try
            {
                // The Directory\shell key adds the same verb to folders, and %1 then receives the
                // folder path.
                string registryPath = $@"Software\Classes\Directory\shell\{AppName}";
                using (var key = Registry.CurrentUser.CreateSubKey(registryPath))
                {
                    key.SetValue("", MenuText);
                    key.SetValue("Icon", $"\"{Application.ExecutablePath}\",0");

                    using (var subKey = key.CreateSubKey("command"))
                    {
                        subKey.SetValue("", command);
                    }
                }
            }
            catch { }
        }

        private static void UnregisterDirectory()
        {
            try
            {
                string registryPath = $@"Software\Classes\Directory\shell\{AppName}";
                Registry.CurrentUser.DeleteSubKeyTree(registryPath, false);
            }
            catch { }
        }
    }
}
