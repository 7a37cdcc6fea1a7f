/*
 * Appends a line holding the local time and the message to DropBoxLog_<profile>.txt in a Logs
 * folder beside the running assembly, creating the folder first if needed; any failure is silently
 * swallowed.
 */
using System;

using System.IO;
using System.Reflection;

namespace DDCDropBox
{
    public class Logs
    {
        public void LogFile(string strLogs, string m_ProfileName = "")
        {
            try
            {
                string pathToExe = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                pathToExe = pathToExe.TrimEnd('\\');
                string strLogPath = pathToExe + "\\Logs";
                if (!Directory.Exists(strLogPath))
                    Directory.CreateDirectory(strLogPath);
                // An empty profile name gives DropBoxLog_.txt.
                File.AppendAllText(strLogPath + "\\DropBoxLog_" + m_ProfileName + ".txt", DateTime.Now.ToString() + "   " + strLogs + Environment.NewLine);
            }
            catch { }
        }
    }
}
