// Stand-in for the Windows Runtime OCR API (Windows.Globalization, Windows.Media.Ocr,
// Windows.Storage, Windows.Graphics.Imaging), which exists only on Windows. Only the members
// ConversionEngine.RunWindows10OcrAsync calls; recognition is handed on to Debian's `tesseract`
// command, the language tag mapped to Tesseract's (zh-Hans → chi_sim, zh-Hant → chi_tra, en → eng).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MultiFormatConverter.Stubs;

namespace Windows.Globalization
{
    public class Language
    {
        public string LanguageTag { get; private set; }

        public Language(string languageTag)
        {
            LanguageTag = languageTag;
        }

        /// <summary>Tesseract's name for this language, or null when there is none.</summary>
        internal string TesseractCode
        {
            get
            {
                if (LanguageTag.StartsWith("zh-Hans", StringComparison.OrdinalIgnoreCase)) return "chi_sim";
                if (LanguageTag.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase)) return "chi_tra";
                if (LanguageTag.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return "eng";
                return null;
            }
        }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Globalization;
    using Windows.Graphics.Imaging;

    public class OcrEngine
    {
        private static readonly Language[] KnownLanguages =
        {
            new Language("zh-Hans-CN"), new Language("zh-Hant-TW"), new Language("en-US")
        };

        private readonly Language _language;

        private OcrEngine(Language language)
        {
            _language = language;
        }

        /// <summary>The known languages whose Tesseract data is installed.</summary>
        public static IReadOnlyList<Language> AvailableRecognizerLanguages
        {
            // Windows lists the OCR language packs installed on the system. This stub offers at
            // most the three KnownLanguages whose data tesseract --list-langs reports, and it
            // starts tesseract again on every read.
            get
            {
                var installed = TesseractCli.InstalledLanguages();
                return KnownLanguages.Where(l => installed.Contains(l.TesseractCode)).ToList();
            }
        }

        public static bool IsLanguageSupported(Language language)
        {
            return language.TesseractCode != null && TesseractCli.InstalledLanguages().Contains(language.TesseractCode);
        }

        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            return IsLanguageSupported(language) ? new OcrEngine(language) : null;
        }

        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            return Task.Run(() => new OcrResult(TesseractCli.Recognize("stdin", _language.TesseractCode, null, bitmap.EncodedImage)));
        }
    }

    public class OcrResult
    {
        public string Text { get; private set; }

        internal OcrResult(string text)
        {
            Text = text;
        }
    }
}

namespace Windows.Storage
{
    public enum FileAccessMode
    {
        Read,
        ReadWrite
    }

    public class StorageFile
    {
        public string Path { get; private set; }

        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("The system cannot find the file specified.", path);
            return Task.FromResult(new StorageFile { Path = path });
        }

        /// <summary>
        /// accessMode is ignored and the file is always opened read-only, unlike Windows, where
        /// ReadWrite gives a writable stream.
        /// </summary>
        public Task<Streams.IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        {
            return Task.FromResult<Streams.IRandomAccessStream>(new Streams.FileRandomAccessStream(File.OpenRead(Path)));
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
        Stream AsStream();
    }

    internal class FileRandomAccessStream : IRandomAccessStream
    {
        private readonly Stream _stream;

        public FileRandomAccessStream(Stream stream)
        {
            _stream = stream;
        }

        public Stream AsStream()
        {
            return _stream;
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}

namespace Windows.Graphics.Imaging
{
    using Windows.Storage.Streams;

    public class BitmapDecoder
    {
        private readonly byte[] _data;

        private BitmapDecoder(byte[] data)
        {
            _data = data;
        }

        /// <summary>
        /// This only copies the bytes and checks nothing. Windows fails here when the data is not a
        /// decodable image.
        /// </summary>
        public static async Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            using (var buffer = new MemoryStream())
            {
                await stream.AsStream().CopyToAsync(buffer);
                return new BitmapDecoder(buffer.ToArray());
            }
        }

        public Task<SoftwareBitmap> GetSoftwareBitmapAsync()
        {
            return Task.FromResult(new SoftwareBitmap(_data));
        }
    }

    /// <summary>Holds the image as read from the file; tesseract decodes it.</summary>
    public class SoftwareBitmap
    {
        internal byte[] EncodedImage { get; private set; }

        internal SoftwareBitmap(byte[] encodedImage)
        {
            EncodedImage = encodedImage;
        }
    }
}
