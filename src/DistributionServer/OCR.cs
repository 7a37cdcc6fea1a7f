using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DistributionServer
{
    /// <summary>
    /// OCR through the tesseract command line (Debian package tesseract-ocr, English data in
    /// tesseract-ocr-eng), and the images embedded in documents. The GetImageFrom* helpers never
    /// dispose the caller's stream and return one MemoryStream per image, positioned at 0, or an
    /// empty list when the container holds no image or is not a kind they can open.
    /// </summary>
    public class OCR
    {
        private const int TesseractTimeoutMs = 120000;

        // Zip folders that hold embedded pictures: OOXML (Word, Excel, PowerPoint) and ODF.
        private static readonly string[] MediaFolders = { "word/media/", "xl/media/", "ppt/media/", "Pictures/" };

        // Raster formats tesseract (leptonica) reads. Metafiles (.emf, .wmf, .svm), .svg, audio and
        // video in the media folders are skipped, because tesseract would fail on them and mark the
        // whole item as failed.
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".bmp", ".dib", ".gif", ".tif", ".tiff", ".webp", ".jp2", ".pnm", ".pbm", ".pgm", ".ppm" };

        public OCR()
        {
        }

        /// <summary>
        /// Returns the recognised text of an image stream. The stream is rewound if it can seek,
        /// copied to a temp file (tesseract reads files) and left open.
        /// </summary>
        public string OCRTesseract(Stream image, ref ErrorDetail err)
        {
            string strTempFile = Path.Combine(Path.GetTempPath(), "ddcocr_" + Guid.NewGuid().ToString("N") + ".img");
            try
            {
                if (image.CanSeek)
                {
                    image.Position = 0;
                }
                using (FileStream file = new FileStream(strTempFile, FileMode.Create))
                {
                    image.CopyTo(file);
                }
                return RunTesseract(strTempFile, ref err);
            }
            catch (Exception Exp)
            {
                err.bIsSuccess = false;
                err.strErrorMessage = "OCR failed: " + Exp.Message;
                return string.Empty;
            }
            finally
            {
                try { File.Delete(strTempFile); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Returns the recognised text of an image file. The callers build the path with Windows
        /// separators, which only this process (Mono with MONO_IOMAP) resolves, so the file is read
        /// here and handed to tesseract as a temp copy.
        /// </summary>
        public string OCRTesseract(string imageFilePath, ref ErrorDetail err)
        {
            try
            {
                using (FileStream file = File.OpenRead(imageFilePath))
                {
                    return OCRTesseract(file, ref err);
                }
            }
            catch (Exception Exp)
            {
                err.bIsSuccess = false;
                err.strErrorMessage = "OCR failed: " + Exp.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs "tesseract FILE stdout" and returns the text it prints.
        /// </summary>
        private static string RunTesseract(string strFile, ref ErrorDetail err)
        {
            ProcessStartInfo info = new ProcessStartInfo("tesseract", "\"" + strFile + "\" stdout");
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.StandardOutputEncoding = new UTF8Encoding(false);
            // Process.Start throws (Win32Exception) if tesseract is not installed; the callers
            // above turn that into err.
            using (Process process = Process.Start(info))
            {
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(TesseractTimeoutMs))
                {
                    try { process.Kill(); } catch (Exception) { }
                    err.bIsSuccess = false;
                    err.strErrorMessage = "OCR timed out after " + (TesseractTimeoutMs / 1000) + " s";
                    return string.Empty;
                }
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    err.bIsSuccess = false;
                    // A file that is no image makes tesseract read it as a list of image names and
                    // echo them, so the message is cut short.
                    string strStdErr = stderr.Result.Trim();
                    err.strErrorMessage = "OCR failed (tesseract exit code " + process.ExitCode + "): " + (strStdErr.Length > 300 ? strStdErr.Substring(0, 300) : strStdErr);
                    return string.Empty;
                }
                return stdout.Result.Trim();
            }
        }

        /// <summary>Images of a .docx/.docm (word/media) or an ODF file (Pictures).</summary>
        public List<Stream> GetImageFromWords(Stream part)
        {
            return GetImagesFromZip(part);
        }

        /// <summary>Images of an .xlsx/.xlsm (xl/media) or an ODF file (Pictures).</summary>
        public List<Stream> GetImageFromCells(Stream part)
        {
            return GetImagesFromZip(part);
        }

        /// <summary>Images of a .pptx/.pptm (ppt/media) or an ODF file (Pictures).</summary>
        public List<Stream> GetImageFromSlides(Stream part)
        {
            return GetImagesFromZip(part);
        }

        /// <summary>
        /// OneNote sections are not a zip, and their images are not read here: always empty.
        /// </summary>
        public List<Stream> GetImageFromNote(Stream part)
        {
            return new List<Stream>();
        }

        /// <summary>
        /// Images drawn on the pages of a PDF: as PNG where PdfPig can decode them, as the raw
        /// bytes for JPEG and JPEG 2000, and skipped otherwise (for example CCITT or JBIG2 scans).
        /// A stream that is not a readable PDF gives an empty list.
        /// </summary>
        public List<Stream> GetImageFromPDF(Stream pdf)
        {
            List<Stream> ImageList = new List<Stream>();
            byte[] bytes = ReadAllBytes(pdf);
            if (bytes == null || bytes.Length == 0)
            {
                return ImageList;
            }
            try
            {
                using (PdfDocument document = PdfDocument.Open(bytes))
                {
                    foreach (Page page in document.GetPages())
                    {
                        foreach (IPdfImage image in page.GetImages())
                        {
                            byte[] png;
                            if (image.TryGetPng(out png) && png != null && png.Length > 0)
                            {
                                ImageList.Add(new MemoryStream(png));
                                continue;
                            }
                            byte[] raw = image.RawMemory.ToArray();
                            if (IsJpegOrJp2(raw))
                            {
                                ImageList.Add(new MemoryStream(raw));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Not a PDF, or one PdfPig cannot open: the text pass reports that error.
            }
            return ImageList;
        }

        private static List<Stream> GetImagesFromZip(Stream part)
        {
            List<Stream> ImageList = new List<Stream>();
            byte[] bytes = ReadAllBytes(part);
            // Binary .doc/.ppt/.xls and anything else that is not a zip ("PK\3\4") has no media
            // folder to read.
            if (bytes == null || bytes.Length < 4 || bytes[0] != 'P' || bytes[1] != 'K' || bytes[2] != 3 || bytes[3] != 4)
            {
                return ImageList;
            }
            try
            {
                using (ZipArchive archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (entry.Length == 0 || !IsMedia(entry.FullName))
                        {
                            continue;
                        }
                        MemoryStream image = new MemoryStream();
                        using (Stream entryStream = entry.Open())
                        {
                            entryStream.CopyTo(image);
                        }
                        image.Position = 0;
                        ImageList.Add(image);
                    }
                }
            }
            catch (InvalidDataException)
            {
                // A damaged zip: no images rather than a failed item.
            }
            return ImageList;
        }

        private static bool IsMedia(string entryName)
        {
            bool bInFolder = false;
            foreach (string folder in MediaFolders)
            {
                if (entryName.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                {
                    bInFolder = true;
                }
            }
            string strExtension = Path.GetExtension(entryName);
            return bInFolder && Array.IndexOf(ImageExtensions, strExtension.ToLowerInvariant()) >= 0;
        }

        private static bool IsJpegOrJp2(byte[] data)
        {
            if (data.Length < 12)
            {
                return false;
            }
            bool bJpeg = data[0] == 0xFF && data[1] == 0xD8;
            bool bJp2 = data[4] == 'j' && data[5] == 'P' && data[6] == ' ' && data[7] == ' ';
            bool bJ2k = data[0] == 0xFF && data[1] == 0x4F && data[2] == 0xFF && data[3] == 0x51;
            return bJpeg || bJp2 || bJ2k;
        }

        /// <summary>
        /// The whole content of the caller's stream, whatever its position, without closing it.
        /// A MemoryStream gives its buffer even after it has been closed. null for a null or
        /// unreadable stream.
        /// </summary>
        private static byte[] ReadAllBytes(Stream stream)
        {
            if (stream == null)
            {
                return null;
            }
            MemoryStream memory = stream as MemoryStream;
            if (memory != null)
            {
                return memory.ToArray();
            }
            if (!stream.CanRead)
            {
                return null;
            }
            long lPosition = stream.CanSeek ? stream.Position : 0;
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            if (stream.CanSeek)
            {
                stream.Position = lPosition;
            }
            return copy.ToArray();
        }
    }
}
