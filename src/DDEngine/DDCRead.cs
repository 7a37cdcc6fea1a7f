using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace DDEngine
{
    /// <summary>
    /// Text extraction for the formats the connector cannot parse in memory. PDF text comes from
    /// PdfPig. The formats that once went through the Windows IFilter host (.ppt, .xls, .xlsb,
    /// .mht) are converted to PDF by LibreOffice (Debian packages libreoffice-core with
    /// libreoffice-writer, -calc and -impress) and then read like any other PDF.
    /// </summary>
    public class DDCRead
    {
        // A conversion that runs longer than this is killed (with every process it started) and
        // reported as failed.
        private const int SofficeTimeoutSeconds = 180;

        public DDCRead()
        {
        }

        /// <summary>
        /// Puts the text of every page, pages separated by a newline, into strText. On failure
        /// strText is empty and strError holds the reason. bFlag is accepted for the callers' sake
        /// and has no effect.
        /// </summary>
        public void GetTextFromPDF(byte[] pdfBytes, ref string strText, ref string strError, bool bFlag)
        {
            strText = string.Empty;
            try
            {
                StringBuilder sb = new StringBuilder();
                using (PdfDocument document = PdfDocument.Open(pdfBytes))
                {
                    foreach (Page page in document.GetPages())
                    {
                        if (sb.Length > 0)
                        {
                            sb.Append(Environment.NewLine);
                        }
                        sb.Append(ContentOrderTextExtractor.GetText(page));
                    }
                }
                strText = sb.ToString();
            }
            catch (Exception Exp)
            {
                strError = "PDF text extraction failed: " + Exp.Message;
            }
        }

        /// <summary>
        /// Returns the text of a .ppt, .xls, .xlsb or .mht file. The file is copied into a private
        /// temp folder, converted there to PDF by "soffice --headless --convert-to pdf" with its own
        /// LibreOffice profile (so parallel conversions do not hand their work to each other), and
        /// the PDF's text is returned. On failure strError is set and "" is returned. The temp
        /// folder is always removed; the input file is left alone.
        /// </summary>
        public string ReadFileByIFilter(string filePath, ref string strError)
        {
            string strWorkDir = Path.Combine(Path.GetTempPath(), "ddcread_" + Guid.NewGuid().ToString("N"));
            try
            {
                string strSource = filePath;
                if (!File.Exists(strSource))
                {
                    strError = "File not found: " + filePath;
                    return string.Empty;
                }
                string strOutDir = Path.Combine(strWorkDir, "out");
                Directory.CreateDirectory(strOutDir);
                // LibreOffice picks its import filter from the content and the extension, so the
                // copy keeps the original extension under a plain name.
                string strExtension = Path.GetExtension(strSource).ToLowerInvariant();
                string strInput = Path.Combine(strWorkDir, "input" + strExtension);
                string strInFilter = string.Empty;
                string strHtml = (strExtension == ".mht" || strExtension == ".mhtml") ? GetHtmlFromMht(File.ReadAllBytes(strSource)) : null;
                if (strHtml != null)
                {
                    // LibreOffice does not read MHTML (it would import the raw MIME text), so the
                    // page's HTML part is handed over as an .html file instead, loaded by Writer:
                    // Writer/Web's own PDF export drops text in headless mode.
                    strInput = Path.Combine(strWorkDir, "input.html");
                    strInFilter = " \"--infilter=HTML (StarWriter)\"";
                    File.WriteAllText(strInput, strHtml, new UTF8Encoding(true));
                }
                else
                {
                    File.Copy(strSource, strInput);
                }
                string strProfile = new Uri(Path.Combine(strWorkDir, "profile")).AbsoluteUri;

                // coreutils timeout puts soffice in its own process group and kills the whole
                // group (oosplash and soffice.bin) when the limit is reached.
                string strArgs = "-k 10 " + SofficeTimeoutSeconds + " soffice --headless --norestore --nolockcheck --nologo"
                    + " \"-env:UserInstallation=" + strProfile + "\"" + strInFilter + " --convert-to pdf --outdir \"" + strOutDir + "\" \"" + strInput + "\"";
                string strOutput;
                int iExitCode = Run("timeout", strArgs, (SofficeTimeoutSeconds + 30) * 1000, out strOutput);
                string strPdf = Path.Combine(strOutDir, "input.pdf");
                if (iExitCode == 124 || iExitCode == 137 || iExitCode == -1)
                {
                    strError = "LibreOffice conversion timed out after " + SofficeTimeoutSeconds + " s: " + filePath;
                    return string.Empty;
                }
                // soffice exits with 0 even when it could not load the file, so the PDF itself is
                // the only reliable sign of success.
                if (iExitCode != 0 || !File.Exists(strPdf) || new FileInfo(strPdf).Length == 0)
                {
                    strError = "LibreOffice conversion failed (exit code " + iExitCode + "): " + strOutput.Trim();
                    return string.Empty;
                }
                string strText = string.Empty;
                GetTextFromPDF(File.ReadAllBytes(strPdf), ref strText, ref strError, true);
                return strText;
            }
            catch (Exception Exp)
            {
                // For example soffice or timeout not installed (Win32Exception), or a disk error.
                strError = "LibreOffice conversion failed: " + Exp.Message;
                return string.Empty;
            }
            finally
            {
                try
                {
                    if (Directory.Exists(strWorkDir))
                    {
                        Directory.Delete(strWorkDir, true);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The decoded text/html part of an MHTML file (quoted-printable, base64 or plain, in the
        /// part's charset), with its own charset declarations removed because it is written back
        /// as UTF-8. null if there is no such part.
        /// </summary>
        private static string GetHtmlFromMht(byte[] mht)
        {
            Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
            string strAll = latin1.GetString(mht);
            Match boundary = Regex.Match(strAll, "boundary=\"?([^\";\r\n]+)", RegexOptions.IgnoreCase);
            string[] parts = boundary.Success ? strAll.Split(new[] { "--" + boundary.Groups[1].Value }, StringSplitOptions.None) : new[] { strAll };
            foreach (string part in parts)
            {
                Match split = Regex.Match(part, "\r?\n\r?\n");
                if (!split.Success)
                {
                    continue;
                }
                string strHeaders = part.Substring(0, split.Index);
                string strBody = part.Substring(split.Index + split.Length);
                if (!Regex.IsMatch(strHeaders, "Content-Type:\\s*text/html", RegexOptions.IgnoreCase))
                {
                    continue;
                }
                byte[] body;
                if (Regex.IsMatch(strHeaders, "Content-Transfer-Encoding:\\s*base64", RegexOptions.IgnoreCase))
                {
                    body = Convert.FromBase64String(Regex.Replace(strBody, "[^A-Za-z0-9+/=]", ""));
                }
                else if (Regex.IsMatch(strHeaders, "Content-Transfer-Encoding:\\s*quoted-printable", RegexOptions.IgnoreCase))
                {
                    strBody = Regex.Replace(strBody, "=\r?\n", "");
                    MemoryStream decoded = new MemoryStream();
                    for (int i = 0; i < strBody.Length; i++)
                    {
                        if (strBody[i] == '=' && i + 2 < strBody.Length && Uri.IsHexDigit(strBody[i + 1]) && Uri.IsHexDigit(strBody[i + 2]))
                        {
                            decoded.WriteByte(Convert.ToByte(strBody.Substring(i + 1, 2), 16));
                            i += 2;
                        }
                        else
                        {
                            decoded.WriteByte((byte)strBody[i]);
                        }
                    }
                    body = decoded.ToArray();
                }
                else
                {
                    body = latin1.GetBytes(strBody);
                }
                Match charset = Regex.Match(strHeaders, "charset=\"?([\\w.:-]+)", RegexOptions.IgnoreCase);
                Encoding encoding = Encoding.UTF8;
                try
                {
                    if (charset.Success)
                    {
                        encoding = Encoding.GetEncoding(charset.Groups[1].Value);
                    }
                }
                catch (ArgumentException)
                {
                }
                return Regex.Replace(encoding.GetString(body), "<meta[^>]*charset[^>]*>", "", RegexOptions.IgnoreCase);
            }
            return null;
        }

        /// <summary>
        /// Runs a program and returns its exit code, or -1 if it had to be killed after timeoutMs.
        /// strOutput gets stdout and stderr together.
        /// </summary>
        private static int Run(string fileName, string arguments, int timeoutMs, out string strOutput)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeoutMs))
                {
                    try { process.Kill(); } catch (Exception) { }
                    strOutput = string.Empty;
                    return -1;
                }
                process.WaitForExit();
                strOutput = stdout.Result + stderr.Result;
                return process.ExitCode;
            }
        }
    }
}
