/*
 * Checks the text that GetItemContentDB extracts from each file format, with OCR on or off, and
 * that the DropBoxFileDetail it fills reports success. Extract passes one MemoryStream of the
 * bytes as both the content stream and the part stream, with an item path built from the
 * extension. The file overload reads a sample from the testdata folder beside the test assembly
 * and fails with the detail's error message.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace DDCDropBox.Tests
{
    /// <summary>
    /// GetItemContentDB's branches, called as ProcessValidFile_Main calls it: the downloaded bytes
    /// as both the content stream and the part stream.
    /// </summary>
    public class ContentTests
    {
        const string Phrase = "card 4111-1111-1111-1111 is secret";

        static string Extract(string extension, byte[] content, bool ocr, out DropBoxFileDetail detail)
        {
            // Host.Start runs first, so the process has an entry program before the connector
            // runs.
            Host.Start();
            MemoryStream output = new MemoryStream(content);
            detail = new DropBoxFileDetail();
            string text = string.Empty;
            using (GetObjectData reader = new GetObjectData())
                reader.GetItemContentDB(extension, output, ref detail, ref text, "/content/item" + extension, output, ocr);
            return text;
        }

        static string Extract(string file, bool ocr = false)
        {
            DropBoxFileDetail detail;
            string text = Extract(Path.GetExtension(file), File.ReadAllBytes(Path.Combine(Host.OutDir, "testdata", file)), ocr, out detail);
            Assert.True(detail.bIsSuccess, file + ": " + detail.strErrorMessage);
            return text;
        }

        [Theory]
        [InlineData("sample.docx")]
        [InlineData("sample.xlsx")]
        [InlineData("sample.pptx")]
        [InlineData("sample.odt")]
        [InlineData("sample.pdf")]
        [InlineData("sample.xls")]
        [InlineData("sample.ppt")]
        public void EachDocumentFormatGivesItsText(string file)
        {
            Assert.Contains(Phrase, Extract(file));
        }

        [Fact]
        public void AnUpperCaseExtensionIsReadByItsFormat()
        {
            DropBoxFileDetail detail;
            // The extension is upper-case while the bytes are sample.docx, so the format is chosen
            // regardless of case.
            Assert.Contains(Phrase, Extract(".DOCX", File.ReadAllBytes(Path.Combine(Host.OutDir, "testdata", "sample.docx")), false, out detail));
        }

        [Fact]
        public void EveryWorksheetGivesItsNumbers()
        {
            MemoryStream book = new MemoryStream();
            // The workbook holds only two worksheet parts. leaveOpen keeps book usable, and the
            // archive must be disposed before ToArray, since ZipArchive writes its central
            // directory on dispose.
            using (ZipArchive zip = new ZipArchive(book, ZipArchiveMode.Create, true))
                foreach (string sheet in new[] { "1", "2" })
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet" + sheet + ".xml").Open()))
                        writer.Write("<worksheet><sheetData><row><c><v>4111" + sheet + "</v></c></row></sheetData></worksheet>");
            DropBoxFileDetail detail;
            string text = Extract(".xlsx", book.ToArray(), false, out detail);
            // Each sheet's single cell is 4111 followed by its sheet number, so finding both 41111
            // and 41112 shows that both sheets were read.
            Assert.Contains("41111", text);
            Assert.Contains("41112", text);
        }

        [Fact]
        public void XmlMhtAndPlainTextGiveTheirText()
        {
            DropBoxFileDetail detail;
            Assert.Contains(Phrase, Extract(".xml", Encoding.UTF8.GetBytes("<doc><p>" + Phrase + "</p></doc>"), false, out detail));
            Assert.Contains(Phrase, Extract(".txt", Encoding.ASCII.GetBytes(Phrase), false, out detail));
            // A MIME multipart/related message with one HTML part that holds the phrase.
            string mht = "MIME-Version: 1.0\r\nContent-Type: multipart/related; boundary=\"b\"\r\n\r\n--b\r\nContent-Type: text/html; charset=\"utf-8\"\r\n\r\n<html><body><p>" + Phrase + "</p></body></html>\r\n--b--\r\n";
            Assert.Contains(Phrase, Extract(".mht", Encoding.ASCII.GetBytes(mht), false, out detail));
            // detail here comes from the .mht call, the last one to fill it.
            Assert.True(detail.bIsSuccess, detail.strErrorMessage);
        }

        [Fact]
        public void OcrReadsTheWordsOfImagesAndOfImagesInDocuments()
        {
            Assert.Contains("HELLO WORLD", Extract("words.png", true).ToUpperInvariant());
            Assert.Contains("HELLO WORLD", Extract("words.docx", true).ToUpperInvariant());
            // With OCR off, the words in the document's image are not extracted.
            Assert.DoesNotContain("HELLO", Extract("words.docx", false).ToUpperInvariant());
        }

        [Fact]
        public void OneNoteGivesItsTextRuns()
        {
            MemoryStream one = new MemoryStream();
            one.Write(new byte[] { 0xE4, 0x52, 0x5C, 0x7B, 0x8C, 0xD8, 0xA7, 0x4D, 0x00, 0x01 }, 0, 10);
            // The phrase goes in as UTF-16 little-endian text between the fixed leading and
            // trailing bytes.
            byte[] run = Encoding.Unicode.GetBytes(Phrase);
            one.Write(run, 0, run.Length);
            one.Write(new byte[] { 0x00, 0x00, 0x07, 0x00 }, 0, 4);
            DropBoxFileDetail detail;
            Assert.Contains(Phrase, Extract(".one", one.ToArray(), false, out detail));
            Assert.True(detail.bIsSuccess, detail.strErrorMessage);
        }
    }
}
