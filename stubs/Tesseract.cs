// Stand-in for the Tesseract .NET wrapper (namespace Tesseract), which no registry here serves.
// Only the members ConversionEngine.ConvertPdfToDocAsync calls; recognition is handed on to
// Debian's `tesseract` command with the data folder and language it is given.
using System;
using System.IO;
using MultiFormatConverter.Stubs;

namespace Tesseract
{
    public enum EngineMode
    {
        Default
    }

    public class TesseractEngine : IDisposable
    {
        private readonly string _dataPath;
        private readonly string _language;

        public TesseractEngine(string dataPath, string language, EngineMode engineMode)
        {
            if (!Directory.Exists(dataPath))
                throw new DirectoryNotFoundException("tessdata not found: " + dataPath);
            _dataPath = dataPath;
            _language = language;
        }

        public Page Process(Pix image)
        {
            return new Page(TesseractCli.Recognize(image.Path, _language, _dataPath));
        }

        public void Dispose()
        {
        }
    }

    public class Pix : IDisposable
    {
        public string Path { get; private set; }

        public static Pix LoadFromFile(string filename)
        {
            if (!File.Exists(filename))
                throw new IOException("Failed to load image: " + filename);
            return new Pix { Path = filename };
        }

        public void Dispose()
        {
        }
    }

    public class Page : IDisposable
    {
        private readonly string _text;

        public Page(string text)
        {
            _text = text;
        }

        public string GetText()
        {
            return _text;
        }

        public void Dispose()
        {
        }
    }
}
