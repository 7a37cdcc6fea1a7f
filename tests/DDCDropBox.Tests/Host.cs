using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using XMLManager;

namespace DDCDropBox.Tests
{
    /// <summary>
    /// The platform's part in the tests: the entry program (the connector places its report cache
    /// in the entry program's folder), the stand-in servers, and the profiles it hands over.
    /// </summary>
    public static class Host
    {
        public static void Main()
        {
        }

        /// <summary>
        /// Makes this test program the process's entry program, as the platform's program is.
        /// </summary>
        public static void Start()
        {
            // The connector's report loaders each keep a pool thread for their whole life.
            ThreadPool.SetMinThreads(32, 32);
            if (Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(Host).Assembly.Location);
        }

        public static string OutDir => Path.GetDirectoryName(typeof(Host).Assembly.Location);

        /// <summary>The report cache under DropBoxDbManager.ExecutionPath, the entry program's folder.</summary>
        public static string CacheRoot => Path.Combine(OutDir, "DDCModule", "DropBoxCache");

        public static string Repo
        {
            get
            {
                string dir = OutDir;
                while (!Directory.Exists(Path.Combine(dir, "stubs")))
                    dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string NewFolder(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "ddcdropbox-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A Dropbox profile with two templates: "PCI" (card numbers by a regular expression) and
        /// "Words" (the word "secret" in any case).
        /// </summary>
        public static Profile NewProfile(string name, string token, string templateId, string dbConnection, string mode = "All", params string[] masks)
        {
            return new Profile
            {
                ProfileID = 7,
                Name = name,
                Description = "test profile",
                AgentHost = "localhost",
                Checksum = "1",
                ProfileChecksum = 3,
                DBConnectionString = dbConnection,
                Dataset = new Dataset
                {
                    Component = "Dropbox",
                    Username = token,
                    TemplateId = templateId,
                    Sharefolders = new List<Sharefolder> { new Sharefolder { Server = "team.example", FolderPath = "All" } }
                },
                FileMask = new FileMask { Mode = mode, OCREnabled = 0, Masks = new Masks { FileTypes = new List<string>(masks) } },
                Templates = new XMLManager.Templates
                {
                    TemplateList = new List<Template>
                    {
                        NewTemplate("PCI", new Pattern { Name = "Card", Type = "Regular Expression", Value = @"\b4\d{3}-\d{4}-\d{4}-\d{4}\b", RiskLevel = 5, Confidence = "High", MonetaryValue = 100 }),
                        NewTemplate("Words", new Pattern { Name = "Secret", Type = "String", Value = "secret", RiskLevel = 2, Confidence = "Low", MonetaryValue = 10 })
                    }
                }
            };
        }

        static Template NewTemplate(string name, Pattern pattern)
        {
            return new Template { Name = name, Tags = new Tags { TagList = new List<Tag> { new Tag { Patterns = new Patterns { PatternList = new List<Pattern> { pattern } } } } } };
        }
    }

    /// <summary>
    /// One of the python stand-in servers in stubs/, started on a free port of this machine.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        readonly Process process;
        public readonly int Port = Host.FreePort();

        public StandIn(string script, string arguments)
        {
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Host.Repo, "stubs", script) + "\" --port " + Port + " " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            string log = Path.Combine(Path.GetTempPath(), "ddcdropbox-tests", script + ".log");
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { lock (process) File.AppendAllText(log, e.Data + Environment.NewLine); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        return;
                }
                catch (SocketException)
                {
                    if (process.HasExited)
                        break;
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException(script + " did not start");
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit(5000);
        }
    }
}
