/*
 * Exercises the PDF tools window and the command-line path against small PDFs that the tests build
 * themselves. MakePdf writes a minimal PDF by hand, and TwoPagePdf fixes its content as APPLE and
 * ZEBRA on page one and MOUNTAIN on page two. Extract drives the extraction tab on the UI thread:
 * it fills the input, output and format fields, lets an optional setup delegate such as Ocr change
 * more controls, clicks start and returns the message that the click produced. Each test calls
 * SaveSettings first and works in a fresh NewDir directory. It then checks output files, message
 * strings or pdfinfo output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using MultiFormatConverter.Models;
using Xunit;
using static MultiFormatConverter.Tests.TestSupport;

namespace MultiFormatConverter.Tests
{
    /// <summary>The PDF tools window (ExtendedFeaturesForm) and PDFs through the CLI.</summary>
    public class PdfToolsTests
    {
        /// <summary>
        /// Writes a PDF whose pages carry the given words as real Helvetica text, one word every
        /// 270 points along a line, large enough to be recognised when rendered.
        /// </summary>
        private static string MakePdf(string dir, string name, params string[][] pages)
        {
            // Objects are numbered from 1 by their position in this list: 1 is the catalog, 2 the
            // page tree and 3 the shared font. Page i is object 4 + 2i and its content stream is 5
            // + 2i, so with two pages Kids reads "4 0 R 6 0 R".
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + pages.Length + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            for (int i = 0; i < pages.Length; i++)
            {
                // Each word gets its own 40-point text block, moved 270 points right per word. On
                // page one APPLE starts at x=40 and ZEBRA at x=310, both at y=120 on a 612 by 260
                // page.
                string text = string.Concat(pages[i].Select((word, w) => $"BT /F1 40 Tf {40 + 270 * w} 120 Td ({word}) Tj ET\n"));
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 260] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + 2 * i} 0 R >>");
                // The stream length is text.Length, which equals its byte count because the file
                // is written as ASCII below.
                objects.Add($"<< /Length {text.Length} >>\nstream\n{text}endstream");
            }
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                // The offset is taken before the object is appended, so it points at the object's
                // "n 0 obj" header. String length equals byte position because all the content is
                // ASCII.
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            // The cross-reference table starts where the last object ends, and startxref in the
            // trailer must point here.
            int xref = pdf.Length;
            // Entry 0 is the required free-list head, so the table holds objects.Count + 1
            // entries, which matches /Size in the trailer.
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            // D10 pads each offset to the ten digits an xref entry needs; for example, offset 9
            // becomes 0000000009.
            foreach (int offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
            return path;
        }

        /// <summary>
        /// Output names such as a.txt, a.docx, a_images and a_texts all derive from the name
        /// "a.pdf".
        /// </summary>
        private static string TwoPagePdf(string dir) => MakePdf(dir, "a.pdf", new[] { "APPLE", "ZEBRA" }, new[] { "MOUNTAIN" });

        /// <summary>Sets up the 提取 tab as given, starts it and waits; returns the closing message.</summary>
        private static string Extract(string pdf, string output, string format, Action<ExtendedFeaturesForm> setUp = null)
        {
            string message = null;
            OnUiThread(() =>
            {
                // A new window is built for every call from the stored settings, so repeated calls
                // in one test do not share control state.
                using (var form = new ExtendedFeaturesForm(AppSettings.Load()))
                {
                    form.Show();
                    Field<TextBox>(form, "txtInputPdfPath").Text = pdf;
                    Field<TextBox>(form, "txtExtractOutputPath").Text = output;
                    Field<ComboBox>(form, "cboTargetFormat").SelectedItem = format;
                    // setUp runs after the defaults are filled in, so it can override them or set
                    // extra controls such as the keep-layout box.
                    setUp?.Invoke(form);
                    // The message is captured inside the UI-thread lambda and returned only after
                    // OnUiThread finishes.
                    message = ClickAndWait(form, "BtnStartExtract_Click");
                }
            });
            return message;
        }

        /// <summary>
        /// engine is an index into cboOcrEngine; the Tesseract test uses 0 and the Windows-engine
        /// test uses 1. export turns page-image and page-text export on or off together.
        /// </summary>
        private static Action<ExtendedFeaturesForm> Ocr(int engine, bool export = false) => form =>
        {
            Field<CheckBox>(form, "chkExtractOcr").Checked = true;
            Field<ComboBox>(form, "cboOcrEngine").SelectedIndex = engine;
            Field<TextBox>(form, "txtExtractOcrLang").Text = "eng";
            Field<CheckBox>(form, "chkExportImages").Checked = export;
            Field<ComboBox>(form, "cboImageFormat").SelectedItem = "png";
            Field<CheckBox>(form, "chkExportPageText").Checked = export;
        };

        [Fact]
        public void MakePdf_WritesImagesInListOrder_AndAsksForImagesWhenEmpty()
        {
            SaveSettings();
            string dir = NewDir(), output = Path.Combine(dir, "out.pdf");
            // The three images share a height of 40 and have widths 40, 50 and 60, so each page's
            // width shows which image landed on it.
            string[] images = { Picture(dir, "a.png", 40, 40), Picture(dir, "b.png", 50, 40), Picture(dir, "c.png", 60, 40) };
            OnUiThread(() =>
            {
                using (var form = new ExtendedFeaturesForm(AppSettings.Load()))
                {
                    form.Show();
                    // With the list still empty, the click returns only a prompt to add images.
                    Assert.Equal("请先添加图片文件。", ClickAndWait(form, "BtnGeneratePdf_Click"));
                    var list = Field<ListBox>(form, "lstImages");
                    list.Items.AddRange(images);
                    list.SelectedIndex = 0;
                    // Moving index 0 down swaps a and b.
                    Call(form, "BtnMoveDown_Click", form, EventArgs.Empty);   // b a c
                    list.SelectedIndex = 2;
                    Call(form, "BtnMoveUp_Click", form, EventArgs.Empty);     // b c a
                    Field<TextBox>(form, "txtOutputPdfPath").Text = output;
                    Assert.Equal("多页 PDF 制作成功！", ClickAndWait(form, "BtnGeneratePdf_Click"));
                }
            });

            // -f 1 -l 3 makes pdfinfo print a size line for each of the three pages.
            string info = Tool("pdfinfo", $"-f 1 -l 3 \"{output}\"");
            // Each reported width is 72 times the image width in pixels; for example, 50 gives
            // 3600.
            Assert.Contains("Pages:           3", info);
            // Widths 50, 60, 40 in the order b, c, a.
            Assert.Matches(@"Page    1 size:\s+3600 x[\s\S]*Page    2 size:\s+4320 x[\s\S]*Page    3 size:\s+2880 x", info);
        }

        [Fact]
        public void ChoosingPdf_ShowsSizeAndPageCount()
        {
            SaveSettings();
            string pdf = TwoPagePdf(NewDir());
            string info = null;
            OnUiThread(() =>
            {
                using (var form = new ExtendedFeaturesForm(AppSettings.Load()))
                {
                    form.Show();
                    // LoadPdfInfoAsync is called through reflection. The Task it returns is polled
                    // with PumpUntil, and the label is read only after the task completes.
                    var task = (System.Threading.Tasks.Task)Call(form, "LoadPdfInfoAsync", pdf);
                    PumpUntil(() => task.IsCompleted);
                    info = Field<Label>(form, "lblPdfInfo").Text;
                }
            });
            // The generated file is a few hundred bytes, so its size rounds to 0.00 MB. The count
            // matches the two pages that MakePdf wrote.
            Assert.Equal("文件大小: 0.00 MB  |  总页数: 2 页", info);
        }

        [Fact]
        public void Text_WithoutOcr_IsReadByPdftotext_KeepingLayoutWhenAsked()
        {
            SaveSettings();
            string dir = NewDir();
            string pdf = TwoPagePdf(dir);

            Assert.StartsWith("PDF 提取与转换成功！", Extract(pdf, dir, "txt"));
            string plain = File.ReadAllText(Path.Combine(dir, "a.txt"));
            // The second run writes to the same a.txt, so the plain result must be read before
            // this call.
            Extract(pdf, dir, "txt", form => Field<CheckBox>(form, "chkExtractKeepLayout").Checked = true);
            string layout = File.ReadAllText(Path.Combine(dir, "a.txt"));

            Assert.Contains("MOUNTAIN", plain);
            // Without layout, the two words on one line come out on separate lines. With layout
            // kept, they stay on one line with spaces that stand for their 270-point gap.
            Assert.Matches(@"APPLE\s*\n\s*ZEBRA", plain);
            Assert.Matches(@"APPLE +ZEBRA", layout);
        }

        [Fact]
        public void Docx_IsMadeByPandocFromTheText()
        {
            SaveSettings();
            string dir = NewDir();

            Extract(TwoPagePdf(dir), dir, "docx");

            // A .docx file is a zip archive, and its body text lives in word/document.xml.
            using (var docx = ZipFile.OpenRead(Path.Combine(dir, "a.docx")))
            using (var reader = new StreamReader(docx.GetEntry("word/document.xml").Open()))
                Assert.Contains("MOUNTAIN", reader.ReadToEnd());
        }

        [Fact]
        public void Ocr_Tesseract_MarksPages_AndExportsImagesAndTexts()
        {
            SaveSettings();
            string dir = NewDir();

            Extract(TwoPagePdf(dir), dir, "txt", Ocr(0, export: true));

            string text = File.ReadAllText(Path.Combine(dir, "a.txt"));
            // With OCR on, each page's text follows a "--- 第 n 页 ---" marker, in page order.
            Assert.Matches(@"--- 第 1 页 ---\s+APPLE\s+ZEBRA\s+--- 第 2 页 ---\s+MOUNTAIN", text);
            // Exported files go into folders named after the PDF plus _images and _texts. Pages
            // are numbered with three digits.
            Assert.True(File.Exists(Path.Combine(dir, "a_images", "page_002.png")));
            Assert.Contains("MOUNTAIN", File.ReadAllText(Path.Combine(dir, "a_texts", "page_002.txt")));
        }

        [Fact]
        public void Ocr_WindowsEngine_RecognisesTheWords()
        {
            SaveSettings();
            string dir = NewDir();

            Extract(TwoPagePdf(dir), dir, "txt", Ocr(1));

            // The Windows engine is expected to give the same page-marked layout as Tesseract.
            Assert.Matches(@"--- 第 1 页 ---\s+APPLE\s+ZEBRA\s+--- 第 2 页 ---\s+MOUNTAIN", File.ReadAllText(Path.Combine(dir, "a.txt")));
        }

        [Fact]
        public void NotAPdf_FailsWithTheToolsMessage()
        {
            SaveSettings();
            string dir = NewDir();
            // This is a plain text file with a .pdf extension, so pdftotext rejects it.
            string fake = Write(dir, "fake.pdf", "just text");

            // The failure message passes on the tool's name and its exit code.
            Assert.Equal("提取失败: pdftotext 提取文本失败 (退出码: 1)", Extract(fake, dir, "txt"));
        }

        [Fact]
        public void Cli_PdfToTxt()
        {
            SaveSettings();
            string dir = NewDir(), output = Path.Combine(dir, "out");

            // The output directory "out" does not exist yet, and the text file is expected inside
            // it as a.txt.
            RunMain("--cli", "-i", TwoPagePdf(dir), "-o", output, "-t", "txt");

            Assert.Contains("MOUNTAIN", File.ReadAllText(Path.Combine(output, "a.txt")));
        }
    }
}
