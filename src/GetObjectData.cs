/*
 * Turns one stored item into plain text for classification, choosing a reader by its file
 * extension. GetItemContentDB is the dispatcher. Office Open XML and OpenDocument packages are
 * opened as zip archives and their XML parts are scanned with LINQ to XML. OneNote sections go
 * through Aspose.Note, legacy binaries go through a temporary file read by
 * DDCRead.ReadFileByIFilter, PDFs go through DDCRead.GetTextFromPDF, and images go through the OCR
 * object. When m_bOCREnable is set, text recognised from embedded images is appended after the
 * extracted text. Failures are written to bIsSuccess and strErrorMessage on the DropBoxFileDetail
 * passed by ref, and several paths close the streams they were given, so callers must not reuse
 * them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using DDEngine;
using DistributionServer;
using System.Xml.Linq;
using System.Xml;
using System.IO.Compression;
using System.Linq;
using System.Xml.XPath;
using Aspose.Note;
using Aspose.Note.Saving;
using System.Reflection;
using static DAL.clsDAL;
using DAL;

namespace DDCDropBox
{
    /// <summary>
    /// Holds the readers and the OCR engine used for every item, plus the extension lists that the
    /// constructor builds once. m_bOCREnable is written by each GetItemContentDB call and read by
    /// the Parse* helpers, so calls running at the same time on one instance share that flag.
    /// </summary>
    public class GetObjectData : IDisposable
    {
        /// <summary>
        /// Reads .ppt, .xls, .xlsb and .mht items from a temporary file through ReadFileByIFilter.
        /// The .xls branch checks it for null before use.
        /// </summary>
        public DDEngine.DDCRead ObjddcRead = new DDCRead();
        /// <summary>
        /// Used both to pull embedded images out of documents through the GetImageFrom* calls and
        /// to recognise text in each image with OCRTesseract.
        /// </summary>
        public DistributionServer.OCR ObjOCR = new DistributionServer.OCR();
        /// <summary>
        /// A second DDCRead, used only by the PDF branch, which calls GetTextFromPDF on it.
        /// </summary>
        DDCRead ObjScanPDF = new DDCRead();
        /// <summary>
        /// Set once Dispose(bool) has run, so later Dispose calls do nothing.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Filled by FillImageExtention and copied into OCRImageFileExtention by the constructor.
        /// </summary>
        private System.Collections.Generic.List<string> ImageFileExtention = new List<string>();
        /// <summary>
        /// Extensions for which the parsers run OCR on embedded images. Every look-up in this class
        /// uses StringComparer.OrdinalIgnoreCase.
        /// </summary>
        private System.Collections.Generic.List<string> OCRFileExtention = new List<string>();
        /// <summary>
        /// Union of the OCR and image lists, built in the constructor with the OCR entries first.
        /// </summary>
        private System.Collections.Generic.List<string> OCRImageFileExtention = new List<string>();

        /// <summary>
        /// The only object that Dispose(bool) releases.
        /// </summary>
        System.ComponentModel.Component component = new System.ComponentModel.Component();
        /// <summary>
        /// OCR switch for the item being read, overwritten at the start of every GetItemContentDB
        /// call.
        /// </summary>
        bool m_bOCREnable = false;

        /// <summary>
        /// Builds the extension lists before any item is read.
        /// </summary>
        public GetObjectData()
        {
            FillImageExtention();
            FillOCRExtention();
            // The Fill methods replace the lists with new instances, so they must run before these
            // AddRange calls. The union is a copy taken now, and later changes to the source lists
            // do not reach it.
            OCRImageFileExtention.AddRange(OCRFileExtention);
            OCRImageFileExtention.AddRange(ImageFileExtention);
        }

        /// <summary>
        /// Entry point for one item. It picks a parser by the extension in lower case, so ".DOCX"
        /// is read as ".docx". Results come back only through the ref parameters.
        /// Failures are reported by setting bIsSuccess to false and filling strErrorMessage on
        /// ObjDropBoxFileDetail, never by throwing. MemoryStreamPart is a second copy of the item
        /// that is used only for pulling out embedded images, and several branches close it.
        /// </summary>
        public void GetItemContentDB(string strItemExtention, Stream stream, ref DropBoxFileDetail ObjDropBoxFileDetail, ref string strItemData, string ItemPath, MemoryStream MemoryStreamPart, bool bOCREnable = false)
        {
            try
            {
                // The flag is stored on the instance because the Parse* helpers read m_bOCREnable
                // instead of taking it as a parameter. A recursive call from ParseNoteFile passes
                // it on.
                m_bOCREnable = bOCREnable;
                strItemExtention = strItemExtention.ToLower();
                // Zip-packaged formats plus .xml and .one go to dedicated parsers. Every other
                // extension falls to the else branch below, which works on raw bytes, temporary
                // files or OCR.
                if (strItemExtention == ".docx" || strItemExtention == ".xlsx" || strItemExtention == ".pptx" || strItemExtention == ".odt" || strItemExtention == ".ods" || strItemExtention == ".odp" || strItemExtention == ".pptm" || strItemExtention == ".docm" || strItemExtention == ".xlsm" || strItemExtention == ".xml" || strItemExtention == ".one")
                {
                    if (strItemExtention == ".docx" || strItemExtention == ".docm")
                    {
                        if (strItemExtention.Length > 0)
                        {
                            // Passing "word/document.xml" makes ParseItemData match any entry that
                            // starts with "word/document" and ends with "xml". If a package holds
                            // both document.xml and document2.xml, the count is two and the parser
                            // falls back to document2.xml.
                            ParseItemData(stream, "word/document.xml", ref strItemData, ref ObjDropBoxFileDetail, strItemExtention, ItemPath, MemoryStreamPart);
                        }
                    }
                    else if (strItemExtention == ".xlsx" || strItemExtention == ".xlsm")
                    {
                        // Worksheet parts supply numeric cell values, and the shared-strings part
                        // supplies the text cells.
                        ParseDataForExcel(stream, "xl/sharedStrings.xml", ref strItemData, ref ObjDropBoxFileDetail, strItemExtention, ItemPath, MemoryStreamPart);
                    }
                    else if (strItemExtention == ".pptx" || strItemExtention == ".pptm")
                    {
                        if (strItemExtention.Length > 0)
                        {
                            ParsePPT(stream, ref strItemData, ref ObjDropBoxFileDetail, strItemExtention, ItemPath, MemoryStreamPart);
                        }
                    }
                    else if (strItemExtention == ".ods" || strItemExtention == ".odp" || strItemExtention == ".odt")
                    {
                        // All three OpenDocument kinds read text:p paragraphs from content.xml.
                        // ".ods" is not in OCRFileExtention, so spreadsheets get no image OCR,
                        // while .odt and .odp do.
                        ParseDataOds(stream, "content.xml", ref strItemData, ref ObjDropBoxFileDetail, strItemExtention, ItemPath, MemoryStreamPart);
                    }
                    else if (strItemExtention == ".xml")
                    {
                        // An .xml item comes back as raw text with its markup, and it gets no OCR
                        // step even though ".xml" is in OCRFileExtention.
                        ParseXmlData(stream, ref strItemData, ref ObjDropBoxFileDetail, strItemExtention);
                    }
                    else if (strItemExtention == ".one")
                    {
                        // OneNote sections. Attachments inside them loop back into this method.
                        ParseNoteFile(stream, ref strItemData, ref ObjDropBoxFileDetail, strItemExtention, ItemPath, MemoryStreamPart);
                    }
                    else
                    {
                        ParseItemData(stream, "content.xml", ref strItemData, ref ObjDropBoxFileDetail, strItemExtention, ItemPath, MemoryStreamPart);
                    }
                }
                else
                {
                    // Legacy PowerPoint is not zip-packaged, so the stream is written to disk and
                    // the file path is handed to the IFilter reader.
                    if (strItemExtention == ".ppt")
                    {
                        try
                        {
                            string strerror = string.Empty;
                            string strpath = ExecutionPath + @"\DDCModule\DRXTempFile";
                            // GetRandomFileName gives a name such as "x1y2z3a4.b5c". Dropping the
                            // dot and adding the extension gives "x1y2z3a4b5c.ppt", so items
                            // sharing the temporary folder are unlikely to collide.
                            string strfilename = System.IO.Path.GetRandomFileName().Replace(".", "") + strItemExtention;
                            // SaveStreamAsFile copies from the stream's current position and
                            // swallows its own errors, so a failed write is not reported at this
                            // point.
                            SaveStreamAsFile(strpath, stream, strfilename);
                            string strfilepath = strpath + @"\" + strfilename;

                            // Text comes back as the return value, and problems come back through
                            // strerror, which is checked further down.
                            strItemData = ObjddcRead.ReadFileByIFilter(strfilepath, ref strerror);
                            string PPTImages = string.Empty;
                            if (m_bOCREnable)
                            {
                                // OCRFileExtention is compared without regard to case.
                                if (OCRFileExtention.Contains(strItemExtention, StringComparer.OrdinalIgnoreCase))
                                {
                                    // One ErrorDetail is shared by every OCRTesseract call for
                                    // this item, so only its state after the last image is copied
                                    // into ObjDropBoxFileDetail.
                                    DistributionServer.ErrorDetail ObjErrorDetails = new DistributionServer.ErrorDetail();
                                    var ImageList = new System.Collections.Generic.List<Stream>();                                    
                                    // Images come from MemoryStreamPart, not from stream, which
                                    // SaveStreamAsFile has already read to its end.
                                    ImageList = ObjOCR.GetImageFromSlides(MemoryStreamPart);
                                    foreach (Stream ImageStream in ImageList)
                                    {
                                        PPTImages += Environment.NewLine + ObjOCR.OCRTesseract(ImageStream, ref ObjErrorDetails);
                                    }
                                    if (ObjErrorDetails.bIsSuccess == false)
                                    {
                                        ObjDropBoxFileDetail.bIsSuccess = ObjErrorDetails.bIsSuccess;
                                        ObjDropBoxFileDetail.strErrorMessage = ObjErrorDetails.strErrorMessage;
                                    }
                                }
                                // When OCR failed but some text was still extracted, the message
                                // becomes the partial-classification note and bIsSuccess stays
                                // false. For example, slide text "Q1" plus one unreadable image
                                // leaves bIsSuccess false with this message.
                                if (ObjDropBoxFileDetail.bIsSuccess == false && strItemData != "")
                                {
                                    ObjDropBoxFileDetail.strErrorMessage = "One or more content failed, File is partially classified.";
                                }
                                // In this branch MemoryStreamPart is closed only when OCR is on.
                                // With OCR off it is left open for the caller.
                                if (MemoryStreamPart != null)
                                {
                                    MemoryStreamPart.Close();
                                    MemoryStreamPart.Dispose();
                                }
                            }
                            // OCR text is always added after a newline, even when it is empty.
                            // With no images, "abc" becomes "abc" followed by Environment.NewLine.
                            strItemData = strItemData + Environment.NewLine + PPTImages;

                            // This check runs after the OCR block, so an IFilter error replaces
                            // any OCR message or partial-classification note.
                            if (!string.IsNullOrEmpty(strerror))
                            {
                                ObjDropBoxFileDetail.bIsSuccess = false;
                                ObjDropBoxFileDetail.strErrorMessage = strerror;
                            }
                            // Removes the temporary copy once reading is done.
                            if (File.Exists(strfilepath))
                            {
                                File.Delete(strfilepath);
                            }

                        }
                        catch (Exception Exp)
                        {
                            // An exception in this branch becomes the item's error text and does
                            // not reach the outer catch.
                            ObjDropBoxFileDetail.bIsSuccess = false;
                            ObjDropBoxFileDetail.strErrorMessage = Exp.Message;
                        }
                    }
                    else if (strItemExtention == ".pdf")
                    {

                        try
                        {
                            String strerror = "";
                            string ImagesOCR = "";
                            // The PDF is buffered in memory because GetTextFromPDF takes a byte
                            // array while the OCR step takes a stream.
                            MemoryStream PDFMemoryStream = new MemoryStream();
                            try
                            {
                                // Copies from stream's current position to its end. ToArray then
                                // returns every copied byte whatever the buffer's position is.
                                stream.CopyTo(PDFMemoryStream);                                                   
                                ObjScanPDF.GetTextFromPDF(PDFMemoryStream.ToArray(), ref strItemData, ref strerror, true);
                                // A text-extraction error sets a fixed message. If OCR runs
                                // afterwards and some text exists, that message is replaced by the
                                // partial-classification note.
                                if (!string.IsNullOrEmpty(strerror))
                                {
                                    ObjDropBoxFileDetail.bIsSuccess = false;
                                    ObjDropBoxFileDetail.strErrorMessage = "File can not be Processed.";
                                }
                                if (m_bOCREnable)
                                {
                                    if (OCRFileExtention.Contains(strItemExtention, StringComparer.OrdinalIgnoreCase))
                                    {
                                        DistributionServer.ErrorDetail ObjErrorDetails = new DistributionServer.ErrorDetail();
                                        var ImageList = new System.Collections.Generic.List<Stream>();
                                        // Images are pulled from the buffered copy. This branch
                                        // never touches MemoryStreamPart.
                                        ImageList = ObjOCR.GetImageFromPDF(PDFMemoryStream);
                                        foreach (Stream ImageStream in ImageList)
                                        {
                                            ImagesOCR += Environment.NewLine + ObjOCR.OCRTesseract(ImageStream, ref ObjErrorDetails);
                                        }
                                        if (ObjErrorDetails.bIsSuccess == false)
                                        {
                                            ObjDropBoxFileDetail.bIsSuccess = ObjErrorDetails.bIsSuccess;
                                            ObjDropBoxFileDetail.strErrorMessage = ObjErrorDetails.strErrorMessage;
                                        }
                                    }
                                    if (ObjDropBoxFileDetail.bIsSuccess == false && strItemData != "")
                                    {
                                        ObjDropBoxFileDetail.strErrorMessage = "One or more content failed, File is partially classified.";
                                    }
                                }

                                strItemData = strItemData + Environment.NewLine + ImagesOCR;
                            }
                            finally
                            {
                                // The buffer is disposed whether or not extraction throws, and the
                                // exception still reaches the catch below.
                                if (PDFMemoryStream != null)
                                    PDFMemoryStream.Dispose();
                            }
                        }
                        catch (Exception Exp)
                        {
                            ObjDropBoxFileDetail.bIsSuccess = false;
                            ObjDropBoxFileDetail.strErrorMessage = Exp.Message;
                        }
                    }
                    else if (strItemExtention == ".png" || strItemExtention == ".jpg" || strItemExtention == ".bmp" || strItemExtention == ".tif" || strItemExtention == ".gif" || strItemExtention == ".ico" || strItemExtention == ".tga" || strItemExtention == ".pcx" || strItemExtention == ".wbmp" || strItemExtention == ".wmf" || strItemExtention == ".jp2" || strItemExtention == ".jpc" || strItemExtention == ".pgx" || strItemExtention == ".pnm" || strItemExtention == ".ras" || strItemExtention == ".mng" || strItemExtention == ".ska" || strItemExtention == ".raw" || strItemExtention == ".psd" || strItemExtention == ".tiff" || strItemExtention == ".jpeg" || strItemExtention == ".emf" || strItemExtention == ".webp" || strItemExtention == ".heif" || strItemExtention == ".svg" || strItemExtention == ".al" || strItemExtention == ".eps" || strItemExtention == ".ppm" || strItemExtention == ".jpe" || strItemExtention == ".jif" || strItemExtention == ".heic" || strItemExtention == ".jfif" || strItemExtention == ".jfi" || strItemExtention == ".arw" || strItemExtention == ".cr2" || strItemExtention == ".nrw" || strItemExtention == ".k25" || strItemExtention == ".dib" || strItemExtention == ".ind" || strItemExtention == ".indd" || strItemExtention == ".indt" || strItemExtention == ".j2k" || strItemExtention == ".jpx" || strItemExtention == ".jpm" || strItemExtention == ".mj2" || strItemExtention == ".svgz" || strItemExtention == ".ai" || strItemExtention == ".emz" || strItemExtention == ".fpix" || strItemExtention == ".fpx" || strItemExtention == ".pict" || strItemExtention == ".pct" || strItemExtention == ".pntg" || strItemExtention == ".qtif" || strItemExtention == ".sgi" || strItemExtention == ".tpic" || strItemExtention == ".wmz" || strItemExtention == ".dds" || strItemExtention == ".apng" || strItemExtention == ".cur")
                    {
                        // With OCR off, an image yields no text and no error, and strItemData
                        // keeps the value passed in.
                        if (m_bOCREnable)
                        {
                            DistributionServer.ErrorDetail ObjErrorDetails = new DistributionServer.ErrorDetail();
                            try
                            {
                                // .bmp goes through a temporary file and the path overload of
                                // OCRTesseract. Every other image extension is recognised straight
                                // from the stream.
                                if (strItemExtention != ".bmp")
                                {
                                    strItemData = ObjOCR.OCRTesseract(stream, ref ObjErrorDetails);
                                    if (ObjErrorDetails.bIsSuccess == false)
                                    {
                                        ObjDropBoxFileDetail.bIsSuccess = ObjErrorDetails.bIsSuccess;
                                        ObjDropBoxFileDetail.strErrorMessage = "File can not be Processed.";
                                    }
                                }
                                else
                                {
                                    string strpath = ExecutionPath + @"\DDCModule\DRXTempFile";
                                    string strfilename = System.IO.Path.GetRandomFileName().Replace(".", "") + strItemExtention;
                                    SaveStreamAsFile(strpath, stream, strfilename);
                                    string strfilepath = strpath + @"\" + strfilename;

                                    // The shared detail starts as successful, so only a failure
                                    // reported by the path-based call marks the item.
                                    ObjErrorDetails.bIsSuccess = true;
                                    strItemData = ObjOCR.OCRTesseract(strfilepath, ref ObjErrorDetails);
                                    if (ObjErrorDetails.bIsSuccess == false)
                                    {
                                        ObjDropBoxFileDetail.bIsSuccess = ObjErrorDetails.bIsSuccess;
                                        ObjDropBoxFileDetail.strErrorMessage = "File can not be Processed.";

                                    }
                                    // Deletes the temporary bitmap after recognition.
                                    if (File.Exists(strfilepath))
                                    {
                                        File.Delete(strfilepath);
                                    }

                                }
                            }
                            catch (Exception)
                            {
                                // The exception text is discarded, and the item gets only the
                                // generic message.
                                ObjDropBoxFileDetail.bIsSuccess = false;
                                ObjDropBoxFileDetail.strErrorMessage = "File can not be Processed.";
                            }
                        }
                    }
                    else if (strItemExtention == ".xlsb" || strItemExtention == ".mht" || strItemExtention == ".xls")
                    {
                        // .xlsb, .mht and .xls are read by IFilter from a temporary file. This
                        // branch has no OCR step, although all three are in OCRFileExtention.
                        try
                        {
                            string strerror = string.Empty;
                            string strpath = ExecutionPath + @"\DDCModule\DRXTempFile";
                            string strfilename = System.IO.Path.GetRandomFileName().Replace(".", "") + strItemExtention;
                            SaveStreamAsFile(strpath, stream, strfilename);
                            string strfilepath = strpath + @"\" + strfilename;
                            if (ObjddcRead != null)
                            {
                                strItemData = ObjddcRead.ReadFileByIFilter(strfilepath, ref strerror);
                            }
                            // The caller's stream is disposed here, after its bytes have been
                            // copied to disk.
                            stream.Dispose();
                            // An IFilter error is reported with the generic message, not the
                            // strerror text.
                            if (!string.IsNullOrEmpty(strerror))
                            {
                                ObjDropBoxFileDetail.bIsSuccess = false;
                                ObjDropBoxFileDetail.strErrorMessage = "File can not be Processed.";
                            }
                            if (File.Exists(strfilepath))
                            {
                                File.Delete(strfilepath);
                            }

                        }
                        catch (Exception)
                        {
                            ObjDropBoxFileDetail.bIsSuccess = false;
                            ObjDropBoxFileDetail.strErrorMessage = "File can not be Processed.";
                        }
                    }
                    else if (strItemExtention == ".doc")
                    {
                        try
                        {
                            if (strItemExtention.Length < Macro.ONETIMEPROCESSFILESIZEINKB)
                            {
                                // The raw .doc bytes are decoded as text by a StreamReader, which
                                // defaults to UTF-8 and honours a byte-order mark.
                                System.IO.StreamReader reader = new System.IO.StreamReader(stream);
                                strItemData = reader.ReadToEnd();
                                string DOCImages = string.Empty;
                                // The input stream is disposed right after reading, so OCR can
                                // work only from MemoryStreamPart.
                                stream.Dispose();
                                if (m_bOCREnable)
                                {
                                    DistributionServer.ErrorDetail ObjErrorDetails = new DistributionServer.ErrorDetail();
                                    // ".doc" is in OCRFileExtention, so with OCR on this block
                                    // always runs and MemoryStreamPart is closed inside it.
                                    if (OCRFileExtention.Contains(strItemExtention, StringComparer.OrdinalIgnoreCase))
                                    {
                                        var ImageList = new System.Collections.Generic.List<Stream>();
                                        ImageList = ObjOCR.GetImageFromWords(MemoryStreamPart);
                                        foreach (Stream ImageStream in ImageList)
                                        {
                                            DOCImages += Environment.NewLine + ObjOCR.OCRTesseract(ImageStream, ref ObjErrorDetails);
                                        }
                                        ImageList = null;
                                        if (ObjErrorDetails.bIsSuccess == false)
                                        {
                                            ObjDropBoxFileDetail.bIsSuccess = ObjErrorDetails.bIsSuccess;
                                            ObjDropBoxFileDetail.strErrorMessage = ObjErrorDetails.strErrorMessage;
                                        }

                                        if (MemoryStreamPart != null)
                                        {
                                            MemoryStreamPart.Close();
                                            MemoryStreamPart.Dispose();
                                        }
                                    }
                                    if (ObjDropBoxFileDetail.bIsSuccess == false && strItemData != "")
                                    {
                                        ObjDropBoxFileDetail.strErrorMessage = "One or more content failed, File is partially classified.";
                                    }
                                }
                                strItemData = strItemData + Environment.NewLine + DOCImages;
                            }
                        }
                        catch (Exception Exp)
                        {
                            ObjDropBoxFileDetail.bIsSuccess = false;
                            ObjDropBoxFileDetail.strErrorMessage = Exp.Message;
                        }
                    }
                    else
                    {
                        // Any extension not matched above, unknown ones included, is read as plain
                        // text.
                        try
                        {
                            if (strItemExtention.Length < Macro.ONETIMEPROCESSFILESIZEINKB)
                            {
                                // Encoding.Default is the system ANSI code page on .NET Framework
                                // and UTF-8 on .NET Core, so the same bytes can decode differently
                                // between runtimes.
                                System.IO.StreamReader reader = new System.IO.StreamReader(stream, Encoding.Default);
                                strItemData = reader.ReadToEnd();
                                stream.Dispose();
                            }
                        }
                        catch (Exception Exp)
                        {
                            ObjDropBoxFileDetail.bIsSuccess = false;
                            ObjDropBoxFileDetail.strErrorMessage = Exp.Message;
                        }
                    }
                }
            }
            catch (Exception Exp)
            {
                // Catches failures thrown outside the branch-level try blocks. These include the
                // zip parsers that open their archive before their own try, and ParseNoteFile,
                // which has no try at all.
                ObjDropBoxFileDetail.bIsSuccess = false;
                ObjDropBoxFileDetail.strErrorMessage = Exp.Message;
            }
            // A full collection runs after every item, whichever branch was taken, to release the
            // buffers and image streams created above.
            GC.Collect();
        }

        /// <summary>
        /// Reads a OneNote section with Aspose.Note. Each attached file is run back through
        /// GetItemContentDB using its own extension, and its text is appended after the page text.
        /// The source stream, notestream and MemoryStreamPart are all closed before the method returns.
        /// </summary>
        public void ParseNoteFile(Stream stream, ref string strItemData, ref DropBoxFileDetail ObjErrorDetails, string FileExtention, string ItemPath, MemoryStream MemoryStreamPart)
        {
            string NoteImages = string.Empty;
            string AttachmentData = string.Empty;
            string AttachmentItemData = string.Empty;
            var notestream = new MemoryStream();
            stream.CopyTo(notestream);
            // CopyTo leaves the position at the end, so it is rewound before Aspose.Note loads the
            // document.
            notestream.Position = 0;
            Aspose.Note.Document document = new Aspose.Note.Document(notestream);
            // strItemData is overwritten here, not appended to, so any value the caller passed in
            // is lost.
            strItemData = document.GetText();
            var Attachments = document.GetChildNodes<AttachedFile>();
            // The "\n\n" separator and the attachment text are added only when at least one
            // attachment exists. With page text "P" and attachments "A" and "B", the result is
            // "P\n\n\n\nA\n\nB".
            if (Attachments.Count > 0)
            {
                foreach (var Attachment in Attachments)
                {
                    // The attachment's own extension picks the parser. GetItemContentDB
                    // lower-cases it, and a .one attachment recurses once more.
                    var AttachmentExt = Attachment.Extension;
                    // Each attachment's bytes go into a fresh MemoryStream. The branch it reaches
                    // may dispose that stream before the using block does, and a second Dispose on
                    // a MemoryStream has no effect.
                    using (Stream AttachmentStream = new MemoryStream(Attachment.Bytes))
                    {
                        // The recursive call shares ObjErrorDetails, so a failed attachment marks
                        // the whole note as failed. It also passes MemoryStreamPart along, and the handlers it
                        // reaches may close it. The OCR flag is passed on unchanged.
                        AttachmentItemData = string.Empty;
                        GetItemContentDB(AttachmentExt, AttachmentStream, ref ObjErrorDetails, ref AttachmentItemData, ItemPath, MemoryStreamPart, m_bOCREnable);
                        // AttachmentItemData is emptied before each attachment, and its text is
                        // then appended after two newlines. For example, attachments "A" and "B"
                        // produce "\n\nA\n\nB".
                        AttachmentData = AttachmentData + "\n\n" + AttachmentItemData;
                    }
                }
                    strItemData = strItemData + "\n\n" + AttachmentData;
            }
            if (m_bOCREnable)
            {
                DistributionServer.ErrorDetail ObjErrorDetails1 = new DistributionServer.ErrorDetail();
                // When called from GetItemContentDB, FileExtention is ".one", which
                // FillOCRExtention does not add. Image OCR is skipped there, but the
                // partial-classification check below still runs.
                if (OCRFileExtention.Contains(FileExtention, StringComparer.OrdinalIgnoreCase))
                {
                    var ImageList = new System.Collections.Generic.List<Stream>();
                    // Images are taken from MemoryStreamPart, not from the Aspose document loaded above.
                    ImageList = ObjOCR.GetImageFromNote(MemoryStreamPart);
                    foreach (Stream ImageStream in ImageList)
                    {
                        NoteImages += Environment.NewLine + ObjOCR.OCRTesseract(ImageStream, ref ObjErrorDetails1);
                    }
                    ImageList = null;
                    if (ObjErrorDetails1.bIsSuccess == false)
                    {
                        ObjErrorDetails.bIsSuccess = ObjErrorDetails1.bIsSuccess;
                        ObjErrorDetails.strErrorMessage = ObjErrorDetails1.strErrorMessage;
                    }
                }
                // Because ObjErrorDetails is shared with the attachment calls, a failed attachment
                // also leads to this note when OCR is on and text exists.
                if (ObjErrorDetails.bIsSuccess == false && strItemData != "")
                {
                    ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                }
            }
            // Closed whether or not OCR ran.
            if (MemoryStreamPart != null)
            {
                MemoryStreamPart.Close();
                MemoryStreamPart.Dispose();
            }
            strItemData = strItemData + Environment.NewLine + NoteImages;
            // The caller's stream is closed as well, so it cannot be read again after this method.
            stream.Close();
            stream.Dispose();
            notestream.Close();
            notestream.Dispose();
            GC.Collect();

        }

        /// <summary>
        /// Reads an .xlsx or .xlsm. Numeric values come from every worksheet entry. Text
        /// cells come from the shared-strings part named by loc, and OCR text of embedded images
        /// follows. Disposing the ZipArchive also closes the input stream, because leaveOpen is not
        /// set.
        /// </summary>
        private void ParseDataForExcel(Stream stream, string loc, ref string strReturnValue, ref DropBoxFileDetail ObjErrorDetails, string FileExtention, string ItemPath, MemoryStream MemoryStreamPart)
        {
            try
            {
                string XlImages = string.Empty;
                using (ZipArchive archive = new ZipArchive(stream))
                {
                    // Selects worksheet XML parts by path, in the order the archive lists them.
                    // The files under xl/worksheets/_rels end in .rels and are not matched.
                    var files = archive.Entries.Where(b => b.FullName.Contains("xl/worksheets") && b.FullName.EndsWith(".xml"));
                    foreach (var file in files)
                    {
                        // The stream parameter is reused for each entry, while the archive keeps
                        // its own reference to the input.
                        stream = file.Open();
                        using (var reader = new XmlTextReader(stream))
                        {
                            // With no resolver and DTDs ignored, the reader fetches no external
                            // resources and processes no DOCTYPE declarations.
                            reader.XmlResolver = null;
                            reader.DtdProcessing = DtdProcessing.Ignore;
                            var doc = XDocument.Load(reader, LoadOptions.SetBaseUri);
                            XNamespace ns = doc.Root.Name.Namespace;
                            // In SpreadsheetML a cell without a t attribute holds a number, so
                            // only those v values are taken. Shared-string indexes, booleans,
                            // errors and formula strings carry a t attribute and are left out
                            // here.
                            var entries = doc.Descendants(ns + "v").Where(x => x.Parent.Attribute("t") == null).Select(s => Environment.NewLine + s.Value);
                            // Each value already starts with a newline and the values are also
                            // joined with newlines, so they end up separated by blank lines. For
                            // example, values 1 and 2 give "\r\n1\r\n\r\n2". Each worksheet's
                            // values are added after the previous worksheet's.
                            strReturnValue += string.Join(Environment.NewLine, entries.ToArray());
                            // Each entry stream is disposed and cleared before the next worksheet
                            // is opened.
                            if (stream != null)
                            {
                                stream.Dispose();
                                stream = null;
                            }
                        }

                    }
                    //-------------------This is for not getting value inside of cell tag with t attribute-----------// 
                    files = archive.Entries.Where(b => b.FullName == loc);              //"xl/sharedStrings.xml"
                    // The shared-strings part is read only when exactly one entry has that exact
                    // name. With no match, no text cells are added.
                    if (files.Count() == 1)
                    {
                        Stream sstream = files.First().Open();
                        using (var sreader = new XmlTextReader(sstream))
                        {
                            sreader.XmlResolver = null;
                            sreader.DtdProcessing = DtdProcessing.Ignore;
                            var sdoc = XDocument.Load(sreader, LoadOptions.SetBaseUri);
                            XNamespace sns = sdoc.Root.Name.Namespace;
                            // Every t element is taken, so a rich-text string split into runs
                            // gives one line per run.
                            var sentries = sdoc.Descendants(sns + "t").Select(s => Environment.NewLine + s.Value);
                            // A single space separates the numeric block from the text block.
                            // Numbers "\r\n1" and text "\r\nName" give "\r\n1 \r\nName".
                            strReturnValue = strReturnValue + " " + String.Join(Environment.NewLine, sentries.ToArray());
                            if (sstream != null)
                            {
                                sstream.Dispose();
                                sstream = null;
                            }
                            GC.Collect();
                        }
                    }
                    if (m_bOCREnable)
                    {
                        DistributionServer.ErrorDetail ObjErrorDetails1 = new DistributionServer.ErrorDetail();
                        if (OCRFileExtention.Contains(FileExtention, StringComparer.OrdinalIgnoreCase))
                        {
                            var ImageList = new System.Collections.Generic.List<Stream>();
                            // Cell images are read from MemoryStreamPart, the separate copy of the
                            // workbook, not from the package stream.
                            ImageList = ObjOCR.GetImageFromCells(MemoryStreamPart);
                            foreach (Stream ImageStream in ImageList)
                            {
                                XlImages += Environment.NewLine + ObjOCR.OCRTesseract(ImageStream, ref ObjErrorDetails1);
                            }
                            ImageList = null;
                            if (ObjErrorDetails1.bIsSuccess == false)
                            {
                                ObjErrorDetails.bIsSuccess = ObjErrorDetails1.bIsSuccess;
                                ObjErrorDetails.strErrorMessage = ObjErrorDetails1.strErrorMessage;
                            }
                        }
                        if (ObjErrorDetails.bIsSuccess == false && strReturnValue != "")
                        {
                            ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                        }
                    }

                    // Closed whether OCR ran or not.
                    if (MemoryStreamPart != null)
                    {
                        MemoryStreamPart.Close();
                        MemoryStreamPart.Dispose();
                    }
                    // OCR text always follows a newline, so with OCR off the result ends with a
                    // trailing newline.
                    strReturnValue = strReturnValue + Environment.NewLine + XlImages;
                }
            }
            catch (Exception Exp)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = Exp.Message;
            }
            GC.Collect();
        }
        /// <summary>
        /// A variant that takes images from the input stream instead of a separate copy. Each
        /// worksheet replaces strItemData instead of adding to it, so only the last sheet read
        /// remains before the shared strings are appended.
        /// </summary>
        private void ParseDataXl(Stream stream, string loc, ref string strItemData, ref DropBoxFileDetail ObjErrorDetails, string FileExtention)
        {
            // Built before the try, so a stream that is not a valid zip throws to the caller
            // instead of setting the error fields.
            ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read);
            var files = archive.Entries.Where(b => b.FullName.Contains("xl/worksheets") && b.FullName.EndsWith(".xml"));
            string xlImages = string.Empty;
            try
            {
                foreach (var file in files)
                {
                    Stream file1 = file.Open();
                    XmlTextReader reader1 = new XmlTextReader(file1);
                    reader1.XmlResolver = null;
                    reader1.DtdProcessing = DtdProcessing.Ignore;
                    var doc = XDocument.Load(reader1, LoadOptions.SetBaseUri);
                    XNamespace ns = doc.Root.Name.Namespace;
                    var entries = doc.Descendants(ns + "v").Where(x => x.Parent.Attribute("t") == null).Select(s => Environment.NewLine + s.Value);
                    strItemData = string.Join(Environment.NewLine, entries.ToArray());
                    file1.Dispose();
                    reader1.Dispose();
                }


                archive = new ZipArchive(stream, ZipArchiveMode.Read);
                files = archive.Entries.Where(b => b.FullName == loc);              //"xl/sharedStrings.xml"
                if (files.Count() == 1)
                {
                    Stream file2 = files.First().Open();
                    XmlTextReader reader2 = new XmlTextReader(file2);
                    reader2.XmlResolver = null;
                    reader2.DtdProcessing = DtdProcessing.Ignore;
                    var doc1 = XDocument.Load(reader2, LoadOptions.SetBaseUri);
                    XNamespace ns1 = doc1.Root.Name.Namespace;
                    var entries = doc1.Descendants(ns1 + "t").Select(s => Environment.NewLine + s.Value);
                    strItemData = strItemData + " " + string.Join(Environment.NewLine, entries.ToArray());
                    file2.Dispose();
                    reader2.Dispose();
                }
                if (m_bOCREnable)
                {
                    DistributionServer.ErrorDetail ObjErrorDetails1 = new DistributionServer.ErrorDetail();
                    if (OCRFileExtention.Contains(FileExtention, StringComparer.OrdinalIgnoreCase))
                    {
                        var ImageList = new System.Collections.Generic.List<Stream>();
                        ImageList = ObjOCR.GetImageFromCells(stream);
                        foreach (Stream ImageStream in ImageList)
                        {
                            xlImages += Environment.NewLine + ObjOCR.OCRTesseract(ImageStream, ref ObjErrorDetails1);
                        }
                        ImageList = null;
                        // The OCR status is copied unconditionally here, so it replaces whatever
                        // status ObjErrorDetails held before.
                        ObjErrorDetails.bIsSuccess = ObjErrorDetails1.bIsSuccess;
                        ObjErrorDetails.strErrorMessage = ObjErrorDetails1.strErrorMessage;
                    }
                    if (ObjErrorDetails.bIsSuccess == false && strItemData != "")
                    {
                        ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                    }
                }
                strItemData = strItemData + Environment.NewLine + xlImages;
            }
            catch (Exception Exp)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = Exp.Message;
            }
            // Disposed after the try, and the catch swallows every exception, so the archive is
            // released on both paths.
            archive.Dispose();
            GC.Collect();

        }
        /// <summary>
        /// Reads a .pptx or .pptm by taking the a:t text runs from each slide part, then appends
        /// OCR text of slide images taken from MemoryStreamPart. Slide text is appended to whatever
        /// strItemData already holds.
        /// </summary>
        public void ParsePPT(Stream stream, ref string strItemData, ref DropBoxFileDetail ObjErrorDetails, string FileExtention, string ItemPath, MemoryStream MemoryStreamPart)
        {
            string PPTImages = string.Empty;
            try
            {
                ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read);
                // Matches the "ppt/slides/slideN.xml" parts in archive order, which need not be
                // slide-number order. Layouts and masters sit in other folders and are not read.
                var files = archive.Entries.Where(b => b.FullName.Contains("ppt/slides") && b.FullName.EndsWith(".xml"));
                foreach (var file in files)
                {
                    var file1 = file.Open();
                    XmlTextReader reader1 = new XmlTextReader(file1);
                    reader1.XmlResolver = null;
                    reader1.DtdProcessing = DtdProcessing.Ignore;
                    var doc = XDocument.Load(reader1, LoadOptions.SetBaseUri);
                    // The DrawingML namespace is fixed because slide text runs live there,
                    // whatever namespace the slide's root element uses.
                    XNamespace ns = "http://schemas.openxmlformats.org/drawingml/2006/main";
                    var entries = doc.Descendants(ns + "t").Select(s => Environment.NewLine + s.Value);
                    // Slides are joined with no separator beyond the newline each run already
                    // starts with.
                    strItemData = strItemData + string.Join(Environment.NewLine, entries.ToArray());
                    file1.Dispose();
                    reader1.Dispose();
                }
                if (m_bOCREnable)
                {
                    DistributionServer.ErrorDetail ObjErrorDetails1 = new DistributionServer.ErrorDetail();
                    if (OCRFileExtention.Contains(FileExtention, StringComparer.OrdinalIgnoreCase))
                    {
                        var ImageList = new System.Collections.Generic.List<Stream>();
                        ImageList = ObjOCR.GetImageFromSlides(MemoryStreamPart);
                        foreach (Stream ImageStream in ImageList)
                        {
                            PPTImages += Environment.NewLine + ObjOCR.OCRTesseract(ImageStream, ref ObjErrorDetails1);
                        }
                        ImageList = null;
                        if (ObjErrorDetails1.bIsSuccess == false)
                        {
                            ObjErrorDetails.bIsSuccess = ObjErrorDetails1.bIsSuccess;
                            ObjErrorDetails.strErrorMessage = ObjErrorDetails1.strErrorMessage;
                        }
                    }
                    if (ObjErrorDetails.bIsSuccess == false && strItemData != "")
                    {
                        ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                    }
                }
                // Closed whether OCR ran or not.
                if (MemoryStreamPart != null)
                {
                    MemoryStreamPart.Close();
                    MemoryStreamPart.Dispose();
                }
                strItemData = strItemData + Environment.NewLine + PPTImages;
                archive.Dispose();
            }
            catch (Exception Exp)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = Exp.Message;
            }
            GC.Collect();
        }
        /// <summary>
        /// Reads every text:p paragraph from the OpenDocument part named by loc, then appends OCR
        /// text of images from MemoryStreamPart when OCR is enabled. The archive is created before
        /// the try, so a bad zip throws to the caller.
        /// </summary>
        private void ParseDataOds(Stream stream, string loc, ref string strItemData, ref DropBoxFileDetail ObjErrorDetails, string FileExtention, string ItemPath, MemoryStream MemoryStreamPart)
        {
            ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read);
            string OdsImages = string.Empty;
            var files = archive.Entries.Where(b => b.FullName == loc);
            try
            {
                // When the content part is absent or appears more than once, strItemData keeps the
                // caller's value.
                if (files.Count() == 1)
                {
                    // stream now points at the content entry and is disposed after loading.
                    stream = files.First().Open();
                    XmlTextReader reader1 = new XmlTextReader(stream);
                    reader1.XmlResolver = null;
                    reader1.DtdProcessing = DtdProcessing.Ignore;
                    var doc = XDocument.Load(reader1, LoadOptions.SetBaseUri);
                    XNamespace ns = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
                    var entries = doc.Descendants(ns + "p").Select(s => Environment.NewLine + s.Value);
                    // Each value starts with a newline and the values are also joined by one, so
                    // paragraphs "A" and "B" give "\r\nA\r\n\r\nB".
                    strItemData = string.Join(Environment.NewLine, entries.ToArray());
                    stream.Dispose();
                    reader1.Dispose();
                }
                if (m_bOCREnable)
                {
                    DistributionServer.ErrorDetail ObjErrorDetails1 = new DistributionServer.ErrorDetail();
                    if (OCRFileExtention.Contains(FileExtention, StringComparer.OrdinalIgnoreCase))
                    {
                        var ImageList = new System.Collections.Generic.List<Stream>();
                        ImageList = ObjOCR.GetImageFromWords(MemoryStreamPart);
                        foreach (Stream ImageStream in ImageList)
                        {
                            OdsImages += Environment.NewLine + ObjOCR.OCRTesseract(ImageStream, ref ObjErrorDetails1);
                        }
                        ImageList = null;
                        if (ObjErrorDetails1.bIsSuccess == false)
                        {
                            ObjErrorDetails.bIsSuccess = ObjErrorDetails1.bIsSuccess;
                            ObjErrorDetails.strErrorMessage = ObjErrorDetails1.strErrorMessage;
                        }
                    }
                    if (ObjErrorDetails.bIsSuccess == false && strItemData != "")
                    {
                        ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                    }
                }
                if (MemoryStreamPart != null)
                {
                    MemoryStreamPart.Close();
                    MemoryStreamPart.Dispose();
                }
                strItemData = strItemData + Environment.NewLine + OdsImages;
            }
            catch (Exception Exp)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = Exp.Message;
            }

            GC.Collect();
            archive.Dispose();
        }

        /// <summary>
        /// Returns an .xml item as its raw decoded text, markup included, using Encoding.Default.
        /// The input stream is disposed after copying.
        /// </summary>
        private void ParseXmlData(Stream stream, ref string strItemData, ref DropBoxFileDetail ObjErrorDetails, string strItemExtention)
        {
            try
            {
                if (strItemExtention.Length < Macro.ONETIMEPROCESSFILESIZEINKB)
                {
                    var memoryStream = new MemoryStream();
                    stream.CopyTo(memoryStream);
                    strItemData = Encoding.Default.GetString(memoryStream.ToArray());
                    stream.Dispose();


                }
            }
            catch (Exception Exp)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = Exp.Message;
            }
            GC.Collect();
        }
        /// <summary>
        /// Reads every p element in the root namespace of the part named by loc. If the prefix and
        /// suffix match does not find exactly one part, it falls back to word/document2.xml. Then
        /// it appends OCR text of images pulled from MemoryStreamPart.
        /// </summary>
        private void ParseItemData(Stream stream, string loc, ref string strItemData, ref DropBoxFileDetail ObjErrorDetails, string FileExtention, string ItemPath, MemoryStream MemoryStreamPart)
        {
            ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read);
            string loc2 = "word/document2.xml";
            // Only the first and last dot-separated pieces of loc are used, so "content.xml"
            // becomes the prefix "content" and the suffix "xml".
            string[] FilePart = loc.Split('.');
            var files = archive.Entries.Where(b => b.FullName.StartsWith(FilePart.FirstOrDefault()) && b.FullName.EndsWith(FilePart.LastOrDefault()));
            string DocxImages = string.Empty;
            try
            {
                // Exactly one match is required. Zero or several matching parts go to the
                // document2.xml fallback.
                if (files.Count() == 1)
                {
                    stream = files.First().Open();
                    XmlTextReader reader = new XmlTextReader(stream);
                    reader.XmlResolver = null;
                    reader.DtdProcessing = DtdProcessing.Ignore;
                    var doc = XDocument.Load(reader, LoadOptions.SetBaseUri);
                    XNamespace ns = doc.Root.Name.Namespace;
                    // A paragraph's Value joins all its descendant text, so its runs become one
                    // line. Paragraphs inside tables are found too, because Descendants searches
                    // the whole tree.
                    var res = doc.Descendants(ns + "p").Select(s => Environment.NewLine + s.Value);
                    strItemData = String.Join(Environment.NewLine, res.ToArray());
                    stream.Dispose();
                    reader.Dispose();
                }
                else
                {
                    files = archive.Entries.Where(b => b.FullName == loc2);
                    // An error in the fallback is recorded, but the OCR step below still runs.
                    try
                    {
                        if (files.Count() == 1)
                        {
                            stream = files.First().Open();
                            XmlTextReader reader = new XmlTextReader(stream);
                            reader.XmlResolver = null;
                            reader.DtdProcessing = DtdProcessing.Ignore;
                            var doc = XDocument.Load(reader, LoadOptions.SetBaseUri);
                            XNamespace ns = doc.Root.Name.Namespace;
                            var entries1 = doc.Descendants(ns + "p").Select(s => Environment.NewLine + s.Value);
                            strItemData = string.Join(Environment.NewLine, entries1.ToArray());
                            stream.Dispose();
                            reader.Dispose();
                        }
                    }
                    catch (Exception Exp)
                    {
                        ObjErrorDetails.bIsSuccess = false;
                        ObjErrorDetails.strErrorMessage = Exp.Message;
                    }
                }
                if (m_bOCREnable)
                {
                    DistributionServer.ErrorDetail ObjErrorDetails1 = new DistributionServer.ErrorDetail();
                    if (OCRFileExtention.Contains(FileExtention, StringComparer.OrdinalIgnoreCase))
                    {
                        var ImageList = new System.Collections.Generic.List<Stream>();
                        // Rewinds the copy so that image extraction reads it from the start.
                        MemoryStreamPart.Position = 0;
                        ImageList = ObjOCR.GetImageFromWords(MemoryStreamPart);
                        foreach (Stream ImageStream in ImageList)
                        {
                            DocxImages += Environment.NewLine + ObjOCR.OCRTesseract(ImageStream, ref ObjErrorDetails1);
                        }
                        ImageList = null;
                        if (ObjErrorDetails1.bIsSuccess == false)
                        {
                            ObjErrorDetails.bIsSuccess = ObjErrorDetails1.bIsSuccess;
                            ObjErrorDetails.strErrorMessage = ObjErrorDetails1.strErrorMessage;
                        }
                        // MemoryStreamPart is closed only inside the OCR block, so with OCR off
                        // the caller's copy stays open.
                        if (MemoryStreamPart != null)
                        {
                            MemoryStreamPart.Close();
                            MemoryStreamPart.Dispose();
                        }
                    }
                    if (ObjErrorDetails.bIsSuccess == false && strItemData != "")
                    {
                        ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                    }
                }
                strItemData = strItemData + Environment.NewLine + DocxImages;
            }
            catch (Exception Exp)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = Exp.Message;
            }
            GC.Collect();
            if (archive != null)
            {
                archive.Dispose();
            }
        }
        /// <summary>
        /// Same extraction as the overload above, but without a separate image copy. Images are
        /// requested from the stream variable, and the OCR status is copied unconditionally.
        /// </summary>
        private void ParseItemData(Stream stream, string loc, ref string strItemData, ref DropBoxFileDetail ObjErrorDetails, string FileExtention)
        {
            ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read);
            string[] FilePart = loc.Split('.');
            var files = archive.Entries.Where(b => b.FullName.StartsWith(FilePart.FirstOrDefault()) && b.FullName.EndsWith(FilePart.LastOrDefault()));
            string loc2 = "word/document2.xml";
            string DocxImages = string.Empty;
            try
            {
                if (files.Count() == 1)
                {
                    stream = files.First().Open();
                    XmlTextReader reader = new XmlTextReader(stream);
                    reader.XmlResolver = null;
                    reader.DtdProcessing = DtdProcessing.Ignore;
                    var doc = XDocument.Load(reader, LoadOptions.SetBaseUri);
                    XNamespace ns = doc.Root.Name.Namespace;
                    var res = doc.Descendants(ns + "p").Select(s => Environment.NewLine + s.Value);
                    strItemData = String.Join(Environment.NewLine, res.ToArray());
                    stream.Dispose();
                    reader.Dispose();
                }
                else
                {
                    files = archive.Entries.Where(b => b.FullName == loc2);
                    try
                    {
                        if (files.Count() == 1)
                        {
                            stream = files.First().Open();
                            XmlTextReader reader = new XmlTextReader(stream);
                            reader.XmlResolver = null;
                            reader.DtdProcessing = DtdProcessing.Ignore;
                            var doc = XDocument.Load(reader, LoadOptions.SetBaseUri);
                            XNamespace ns = doc.Root.Name.Namespace;
                            var entries1 = doc.Descendants(ns + "p").Select(s => Environment.NewLine + s.Value);
                            strItemData = string.Join(Environment.NewLine, entries1.ToArray());
                            stream.Dispose();
                            reader.Dispose();
                        }
                    }
                    catch (Exception Exp)
                    {
                        ObjErrorDetails.bIsSuccess = false;
                        ObjErrorDetails.strErrorMessage = Exp.Message;
                    }
                }
                if (m_bOCREnable)
                {
                    DistributionServer.ErrorDetail ObjErrorDetails1 = new DistributionServer.ErrorDetail();
                    if (OCRFileExtention.Contains(FileExtention, StringComparer.OrdinalIgnoreCase))
                    {
                        var ImageList = new System.Collections.Generic.List<Stream>();                           
                        ImageList = ObjOCR.GetImageFromWords(stream);
                        foreach (Stream ImageStream in ImageList)
                        {
                            DocxImages += Environment.NewLine + ObjOCR.OCRTesseract(ImageStream, ref ObjErrorDetails1);
                        }
                        ImageList = null;
                        ObjErrorDetails.bIsSuccess = ObjErrorDetails1.bIsSuccess;
                        ObjErrorDetails.strErrorMessage = ObjErrorDetails1.strErrorMessage;
                    }
                    if (ObjErrorDetails.bIsSuccess == false && strItemData != "")
                    {
                        ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                    }
                }
                strItemData = strItemData + Environment.NewLine + DocxImages;
            }
            catch (Exception Exp)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = Exp.Message;
            }
            GC.Collect();
            if (archive != null)
            {
                archive.Dispose();
            }
        }
        /// <summary>
        /// Reads numbers from the first worksheet part only, because the loop breaks after one
        /// part. Then, when exactly one shared-strings part exists, its text replaces the numbers
        /// rather than being added to them. Every exception is swallowed, and nothing is recorded
        /// on ObjErrorDetails.
        /// </summary>
        private void ParseDataForExcel_a(Stream stream, ref string strfiledata, string loc, ref DropBoxFileDetail ObjErrorDetails)
        {
            // An empty loc means the standard shared-strings part.
            if (loc == "")
            {
                loc = "xl/sharedStrings.xml";
            }
            try
            {
                ZipArchive archive = new ZipArchive(stream);
                var files = archive.Entries.Where(b => b.FullName.Contains("xl/worksheets") && b.FullName.EndsWith(".xml"));
                foreach (var file in files)
                {
                    stream = file.Open();
                    using (var reader = new XmlTextReader(stream))
                    {
                        reader.XmlResolver = null;
                        reader.DtdProcessing = DtdProcessing.Ignore;
                        var doc = XDocument.Load(reader, LoadOptions.SetBaseUri);
                        XNamespace ns = doc.Root.Name.Namespace;
                        var entries = doc.Descendants(ns + "v").Where(x => x.Parent.Attribute("t") == null).Select(s => Environment.NewLine + s.Value);
                        strfiledata = string.Join(Environment.NewLine, entries.ToArray());
                        if (stream != null)
                        {
                            stream.Dispose();
                            stream = null;
                        }

                        break;
                    }

                }
                //-------------------This is for not getting value inside of cell tag with t attribute-----------// 
                files = archive.Entries.Where(b => b.FullName == loc);              //"xl/sharedStrings.xml"
                if (files.Count() == 1)
                {
                    Stream sstream = files.First().Open();
                    using (var sreader = new XmlTextReader(sstream))
                    {
                        sreader.XmlResolver = null;
                        sreader.DtdProcessing = DtdProcessing.Ignore;
                        var sdoc = XDocument.Load(sreader, LoadOptions.SetBaseUri);
                        XNamespace sns = sdoc.Root.Name.Namespace;
                        var sentries = sdoc.Descendants(sns + "t").Select(s => Environment.NewLine + s.Value);
                        strfiledata = String.Join(Environment.NewLine, sentries.ToArray());
                        if (sstream != null)
                        {
                            sstream.Dispose();
                            sstream = null;
                        }
                        GC.Collect();
                    }
                }
                // If no worksheet was found, stream still refers to the input and is disposed
                // here. Otherwise it was already set to null inside the loop.
                if (stream != null)
                {
                    stream.Dispose();
                    stream = null;
                }
            }
            catch (Exception)
            {
            }
            GC.Collect();
        }

        /// <summary>
        /// A directory derived from the entry assembly's location through GetParent and then
        /// Parent. The temporary folder DDCModule\DRXTempFile is placed under it.
        /// </summary>
        public static string ExecutionPath
        {
            get
            {
                // Get the full name (path and file name) of the executable
                // code that started this application.
                string path = Assembly.GetEntryAssembly().Location;

                // Remove trailing backslash if present

                string TempName = path.TrimEnd(new char[] { '\\' });
                // TrimEnd has already removed any trailing backslash, so the EndsWith test is
                // false and one backslash is always appended before GetParent.
                DirectoryInfo curr = Directory.GetParent(TempName.EndsWith("\\") ? TempName : TempName + "\\");
                return curr.Parent.FullName;
            }
        }
        /// <summary>
        /// Creates filePath if needed, then writes the stream from its current position into
        /// filePath\fileName, overwriting any existing file because of FileMode.Create. Exceptions
        /// are caught and dropped, so this method gives the caller no sign of failure.
        /// </summary>
        public static void SaveStreamAsFile(string filePath, Stream inputStream, string fileName)
        {
            try
            {
                DirectoryInfo info = new DirectoryInfo(filePath);
                if (!info.Exists)
                {
                    info.Create();
                }


                string path = System.IO.Path.Combine(filePath, fileName);
                using (FileStream outputFileStream = new FileStream(path, FileMode.Create))
                {
                    inputStream.CopyTo(outputFileStream);
                }
            }
            catch (Exception)
            {
            }
            GC.Collect();
        }
        /// <summary>
        /// Runs Dispose(true), stops finalization, then forces a collection and waits for pending
        /// finalizers. Any exception is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch { }
        }

        /// <summary>
        /// The disposed flag makes repeat calls no-ops. Only component is disposed, and only on the
        /// explicit path where disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    component.Dispose();
                }
                this.disposed = true;
            }

        }

        /// <summary>
        /// Builds the image list in a new List, replacing the one from the field initializer. The
        /// list mixes cases, such as ".tif" and ".TIFF", so a look-up that should match both needs
        /// a case-insensitive comparer.
        /// </summary>
        private void FillImageExtention()
        {
            try
            {
                ImageFileExtention = new List<string>();
                ImageFileExtention.Add(".png");
                ImageFileExtention.Add(".jpg");
                ImageFileExtention.Add(".bmp");
                ImageFileExtention.Add(".tif");
                ImageFileExtention.Add(".gif");
                ImageFileExtention.Add(".ico");
                ImageFileExtention.Add(".tga");
                ImageFileExtention.Add(".pcx");
                ImageFileExtention.Add(".wbmp");
                ImageFileExtention.Add(".wmf");
                ImageFileExtention.Add(".jp2");
                ImageFileExtention.Add(".jpc");
                ImageFileExtention.Add(".pgx");
                ImageFileExtention.Add(".pnm");
                ImageFileExtention.Add(".ras");
                ImageFileExtention.Add(".mng");
                ImageFileExtention.Add(".ska");
                ImageFileExtention.Add(".raw");
                ImageFileExtention.Add(".psd");
                ImageFileExtention.Add(".TIFF");
                ImageFileExtention.Add(".JPEG");
                ImageFileExtention.Add(".PCX");
                ImageFileExtention.Add(".SKA");
                ImageFileExtention.Add(".emf");
                ImageFileExtention.Add(".webp");
                ImageFileExtention.Add(".heif");
                ImageFileExtention.Add(".svg");
                ImageFileExtention.Add(".al");
                ImageFileExtention.Add(".eps");
                ImageFileExtention.Add(".jpe");
                ImageFileExtention.Add(".jif");
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Builds the list that decides whether each parser runs embedded-image OCR. ".ods", ".one"
        /// and the image extensions are not in it, so ParseDataOds skips OCR for spreadsheets and
        /// ParseNoteFile skips it for sections reached from GetItemContentDB.
        /// </summary>
        private void FillOCRExtention()
        {
            try
            {
                OCRFileExtention = new List<string>();
                OCRFileExtention.Add(".csv");
                OCRFileExtention.Add(".dot");
                OCRFileExtention.Add(".doc");
                OCRFileExtention.Add(".docx");
                OCRFileExtention.Add(".dotx");
                OCRFileExtention.Add(".dotm");
                OCRFileExtention.Add(".docm");
                OCRFileExtention.Add(".dif");
                OCRFileExtention.Add(".dbf");
                OCRFileExtention.Add(".html");
                OCRFileExtention.Add(".pot");
                OCRFileExtention.Add(".ppa");
                OCRFileExtention.Add(".ppam");
                OCRFileExtention.Add(".pps");
                OCRFileExtention.Add(".ppsm");
                OCRFileExtention.Add(".pptm");
                OCRFileExtention.Add(".potx");
                OCRFileExtention.Add(".pdf");
                OCRFileExtention.Add(".ppt");
                OCRFileExtention.Add(".pptx");
                OCRFileExtention.Add(".mht");
                OCRFileExtention.Add(".mhtml");
                OCRFileExtention.Add(".odg");
                OCRFileExtention.Add(".otg");
                OCRFileExtention.Add(".ott");
                OCRFileExtention.Add(".otp");
                OCRFileExtention.Add(".ots");
                OCRFileExtention.Add(".odt");
                OCRFileExtention.Add(".odp");
                OCRFileExtention.Add(".sxw");
                OCRFileExtention.Add(".stw");
                OCRFileExtention.Add(".uot");
                OCRFileExtention.Add(".sxi");
                OCRFileExtention.Add(".sti");
                OCRFileExtention.Add(".sxc");
                OCRFileExtention.Add(".stc");
                OCRFileExtention.Add(".xlm");
                OCRFileExtention.Add(".xml");
                OCRFileExtention.Add(".xlr");
                OCRFileExtention.Add(".xlsm");
                OCRFileExtention.Add(".xps");
                OCRFileExtention.Add(".xls");
                OCRFileExtention.Add(".xlsx");
                OCRFileExtention.Add(".xlsb");
                OCRFileExtention.Add(".tex");
                OCRFileExtention.Add(".rtf");
                OCRFileExtention.Add(".wks");
                OCRFileExtention.Add(".wps");
                OCRFileExtention.Add(".wpd");
            }
            catch (Exception)
            {
            }
        }
    }
}
