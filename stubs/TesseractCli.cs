// Stand-in helper shared by the two OCR stand-ins in stubs/ (Tesseract.cs, WindowsOcr.cs):
// runs Debian's `tesseract` command, which does the real recognition.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MultiFormatConverter.Stubs
{
    internal static class TesseractCli
    {
        /// <summary>Runs tesseract with the arguments; image bytes, when given, go in on stdin.</summary>
        public static string Run(string arguments, byte[] stdin = null)
        {
            var psi = new ProcessStartInfo("tesseract", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = stdin != null,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (var proc = Process.Start(psi))
            {
                Task<string> stderr = proc.StandardError.ReadToEndAsync();
                if (stdin != null)
                {
                    proc.StandardInput.BaseStream.Write(stdin, 0, stdin.Length);
                    proc.StandardInput.Close();
                }
                string text = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                if (proc.ExitCode != 0)
                    throw new IOException("tesseract exit code " + proc.ExitCode + ": " + stderr.Result.Trim());
                return text;
            }
        }

        /// <summary>Recognises an image file (or "stdin") in the given language.</summary>
        public static string Recognize(string image, string language, string tessdataDir = null, byte[] stdin = null)
        {
            string dataArg = tessdataDir == null ? "" : " --tessdata-dir \"" + tessdataDir + "\"";
            return Run("\"" + image + "\" stdout -l " + language + dataArg, stdin);
        }

        /// <summary>The languages whose data is installed in tesseract's default data folder.</summary>
        public static List<string> InstalledLanguages()
        {
            // The first line names the folder; each further line is one language.
            return Run("--list-langs").Split('\n').Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        }
    }
}
