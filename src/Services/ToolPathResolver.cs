/*
 * Locates an external tool's executable by checking, in order, a saved path, the tools subfolder,
 * the application folder, each PATH entry, and finally an open-file dialog. The four public
 * Resolve methods differ only in file name and dialog text, and all of them call ResolveToolPath.
 * The first existing file wins. An empty string means nothing was found or the dialog was
 * cancelled, and headless callers get that empty string instead of a dialog. IsToolAvailable tests
 * a path the same way the first step does.
 */
#region using 引用
using System;
using System.IO;
using System.Windows.Forms;
#endregion

namespace MultiFormatConverter.Services
{
    /// <summary>
    /// 外部工具路径解析器
    /// 提供统一的工具定位逻辑：保存路径 → tools子目录 → exe目录 → PATH 环境变量 → 文件对话框回退
    /// </summary>
    public static class ToolPathResolver
    {
        /// <summary>
        /// 解析 FFmpeg 可执行文件路径
        /// </summary>
        /// <param name="savedPath">配置中保存的路径</param>
        /// <param name="headless">是否无界面模式（无界面时不弹文件对话框）</param>
        public static string ResolveFfmpeg(string savedPath = null, bool headless = false)
        {
            return ResolveToolPath("ffmpeg.exe", "FFmpeg可执行文件|ffmpeg.exe|所有文件|*.*", "未找到FFmpeg，请选择ffmpeg.exe的位置", savedPath, headless);
        }

        /// <summary>
        /// 解析 Pandoc 可执行文件路径
        /// </summary>
        /// <param name="savedPath">配置中保存的路径</param>
        /// <param name="headless">是否无界面模式</param>
        public static string ResolvePandoc(string savedPath = null, bool headless = false)
        {
            return ResolveToolPath("pandoc.exe", "Pandoc可执行文件|pandoc.exe|所有文件|*.*", "未找到Pandoc，请选择pandoc.exe的位置（文本格式转换需要此工具）", savedPath, headless);
        }

        /// <summary>
        /// 解析 pdftoppm 可执行文件路径（PDF渲染为图片，OCR输入图片化需要）
        /// </summary>
        /// <param name="savedPath">配置中保存的路径</param>
        /// <param name="headless">是否无界面模式</param>
        public static string ResolvePdftoppm(string savedPath = null, bool headless = false)
        {
            return ResolveToolPath("pdftoppm.exe", "pdftoppm可执行文件|pdftoppm.exe|所有文件|*.*", "未找到pdftoppm，请选择pdftoppm.exe的位置（PDF-OCR需要此工具）", savedPath, headless);
        }

        /// <summary>
        /// 解析 pdftotext 可执行文件路径（纯文本型PDF文本提取）
        /// </summary>
        /// <param name="savedPath">配置中保存的路径</param>
        /// <param name="headless">是否无界面模式</param>
        public static string ResolvePdftotext(string savedPath = null, bool headless = false)
        {
            return ResolveToolPath("pdftotext.exe", "pdftotext可执行文件|pdftotext.exe|所有文件|*.*", "未找到pdftotext，请选择pdftotext.exe的位置（PDF转文本需要此工具）", savedPath, headless);
        }

        /// <summary>
        /// 通用工具路径解析逻辑
        /// 查找优先级：已保存路径 → tools子目录 → exe所在目录 → PATH环境变量 → 文件对话框
        /// </summary>
        private static string ResolveToolPath(string exeName, string dialogFilter, string dialogTitle, string savedPath, bool headless = false)
        {
            // 1. 检查已保存的路径是否存在
            if (!string.IsNullOrEmpty(savedPath) && File.Exists(savedPath))
            {
                // A saved path that no longer exists is skipped, so a moved tool is found again
                // through the search below.
                return savedPath;
            }

            // 2. 检查应用程序目录下的tools子目录
            string toolsExe = Path.Combine(Application.StartupPath, "tools", exeName);
            if (File.Exists(toolsExe))
            {
                return toolsExe;
            }

            // 3. 检查应用程序同级目录
            string appExe = Path.Combine(Application.StartupPath, exeName);
            if (File.Exists(appExe))
            {
                return appExe;
            }

            // 4. 检查环境变量PATH
            string pathEnv = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrEmpty(pathEnv))
            {
                // PATH is split on ';', the Windows separator. Blank entries are skipped and each
                // entry is trimmed before the file name is appended.
                string[] paths = pathEnv.Split(';');
                foreach (string dir in paths)
                {
                    if (!string.IsNullOrWhiteSpace(dir))
                    {
                        // Path.Combine throws on entries containing invalid path characters, and
                        // such entries are skipped instead of ending the search.
                        try
                        {
                            string candidate = Path.Combine(dir.Trim(), exeName);
                            if (File.Exists(candidate))
                            {
                                return candidate;
                            }
                        }
                        catch
                        {
                            // 路径格式错误时忽略
                        }
                    }
                }
            }

            // 5. 无界面模式下不弹文件对话框，直接返回空串由调用方处理
            if (headless)
            {
                return string.Empty;
            }

            // 6. 以上都未找到，弹出文件选择对话框
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = dialogFilter;
                dlg.Title = dialogTitle;
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // Nothing here stores the picked path. Unless a caller saves it and passes it
                    // back as savedPath, the search and the dialog run again next time.
                    return dlg.FileName;
                }
            }

            // Reached when the dialog is cancelled or closed without a choice.
            return string.Empty;
        }

        /// <summary>
        /// 验证工具是否可用（文件存在且可访问）
        /// </summary>
        /// <param name="toolPath">工具路径</param>
        /// <returns>是否可用</returns>
        public static bool IsToolAvailable(string toolPath)
        {
            // Checks only that the file exists; the tool is not started or otherwise tested.
            return !string.IsNullOrEmpty(toolPath) && File.Exists(toolPath);
        }
    }
}
