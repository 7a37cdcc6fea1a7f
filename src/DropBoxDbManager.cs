/*
 * Writes interim Dropbox result text into uniquely named files in a cache folder beside the
 * running program. Files go into Success or Failed subfolders, and into a per-profile folder when
 * a profile name is given. Each writer builds its folder path from ExecutionPath, creates the
 * folder if needed, wraps the content in a TV element and returns the full file path, or null if
 * any step throws. The constructor only keeps a connection string and machine credentials; the
 * static writers share no state with it.
 */
using System;
using System.Linq;
using Dropbox.Api;
using Dropbox.Api.Files;

using DAL;
using System.Data.SqlClient;
using DDCDropBox;
using System.IO;
using DDEngine;
using DistributionServer;
using Newtonsoft.Json.Linq;
using XMLManager;

namespace DDCDropBox
{
    public class DropBoxDbManager
    {
        #region Constructor
        /// <summary>
        /// Stores the arguments as given, with no validation.
        /// </summary>
        public DropBoxDbManager(string centralizedSqlConnectionString, string computerUserName, string computerPassword)
        {
            _centralizedConnectionString = centralizedSqlConnectionString;

            _computerUserName = computerUserName;
            _computerPassword = computerPassword;
        }
        #endregion

        #region Private Properties
        private string _centralizedConnectionString { get; set; }

        private string _computerUserName { get; set; }
        private string _computerPassword { get; set; }
        #endregion // Private Properties


        #region Public Method

        public static string LoadDropBoxSuccessDataIntoFile(string interimFileContent, string ProfileName = "", string extension = ".DBxtmp")
        {
            // GetRandomFileName gives an 8.3 name such as "abcdefgh.ijk"; removing the dot and
            // adding the default extension gives "abcdefghijk.DBxtmp".
            string strFileName = System.IO.Path.GetRandomFileName().Replace(".", "") + extension;

            try
            {
                string sUserFolderPath = "";
                // An empty profile puts files directly in DropBoxCache\Success. Otherwise the
                // profile name becomes a subfolder, which is placed under TempFileServer when the
                // program path contains the platform's DDCModule folder.
                if (ProfileName == "")
                    sUserFolderPath = ExecutionPath + "\\DDCModule\\DropBoxCache\\Success\\";
                else
                {
                    sUserFolderPath = ExecutionPath + "\\DDCModule\\DropBoxCache\\" + ProfileName + "\\Success\\";
                    if (ExecutionPath.Contains("Sysazo Data Security Platform\\DDCModule"))
                    {
                        sUserFolderPath = ExecutionPath + "\\DDCModule\\DropBoxCache\\TempFileServer\\" + ProfileName + "\\Success\\";
                    }
                }

                if (!System.IO.Directory.Exists(sUserFolderPath))
                {
                    System.IO.Directory.CreateDirectory(sUserFolderPath);
                }


                // WriteAllText replaces any existing file of that name, and the content goes
                // inside the TV element without escaping.
                System.IO.File.WriteAllText(sUserFolderPath + strFileName, "<TV>" + interimFileContent + "</TV>");

                return sUserFolderPath + strFileName;
            }
            catch
            {
                // Any exception from building the path, creating the folder or writing the file
                // ends here, so callers must check for null.
                return null;
            }
        }

        public static string LoadDropBoxFailedDataIntoFile(string interimFileContent, string ProfileName = "", string extension = ".DBxtmp")
        {
            // Works like LoadDropBoxSuccessDataIntoFile but writes to Failed folders instead of
            // Success.
            string strFileName = System.IO.Path.GetRandomFileName().Replace(".", "") + extension;

            try
            {
                string sUserFolderPath = "";
                if (ProfileName == "")
                    sUserFolderPath = ExecutionPath + "\\DDCModule\\DropBoxCache\\Failed\\";
                else
                {
                    sUserFolderPath = ExecutionPath + "\\DDCModule\\DropBoxCache\\" + ProfileName + "\\Failed\\";
                    if (ExecutionPath.Contains("Sysazo Data Security Platform\\DDCModule"))
                    {
                        sUserFolderPath = ExecutionPath + "\\DDCModule\\DropBoxCache\\TempFileServer\\" + ProfileName + "\\Failed\\";
                    }
                }

                if (!System.IO.Directory.Exists(sUserFolderPath))
                {
                    System.IO.Directory.CreateDirectory(sUserFolderPath);
                }


                System.IO.File.WriteAllText(sUserFolderPath + strFileName, "<TV>" + interimFileContent + "</TV>");

                return sUserFolderPath + strFileName;
            }
            catch
            {
                return null;
            }
        }

        public static string ExecutionPath
        {
            get
            {
                // For "C:\App\bin\app.exe", adding a trailing backslash makes GetParent return
                // "C:\App\bin\app.exe" itself, and its Parent is "C:\App\bin", so this returns the
                // folder that holds the entry assembly.
                string sourceLocation = System.Reflection.Assembly.GetEntryAssembly().Location;
                string fileName = sourceLocation.TrimEnd('\\');
                var assemblyPathInfo = System.IO.Directory.GetParent(fileName.EndsWith("\\") ? fileName : fileName + "\\");
                return assemblyPathInfo.Parent.FullName;
            }
        }
        #endregion // Public Method
    }
}
