/*
 * Sets up the Dropbox server that the tests in the "servers" collection share: a file tree under
 * Root, a state file beside it with the two property templates and three team members, and the
 * python server started on both. ServersCollection makes xUnit build one instance for the whole
 * collection and dispose it after the last test, which stops the server. Tests add files through
 * Write while the server runs.
 */
using System;
using System.IO;
using Xunit;

namespace DDCDropBox.Tests
{
    /// <summary>
    /// The Dropbox stand-in on a small team folder, two entries a listing page, with the
    /// connector's "LAS_Tags" template already there (creating it goes through the licence check)
    /// and Tagging's "LAS Tag" as a team template.
    /// </summary>
    public sealed class DropboxStandIn : IDisposable
    {
        public const string Token = "test-token";
        public const string TemplateId = "ptid:lastags";
        public const string TagTemplateId = "ptid:lastag";
        public const string Admin = "dbmid:admin";
        public readonly string Root;
        readonly StandIn server;

        public DropboxStandIn()
        {
            Host.Start();
            // Root is a folder named team inside a new temporary folder, so each run starts from
            // its own files.
            Root = Path.Combine(Host.NewFolder("dropbox"), "team");
            Write("/docs/card.txt", "Card 4111-1111-1111-1111 is secret.");
            Write("/docs/plain.txt", "Nothing to report.");
            Write("/docs/notes.log", "A secret in a log file.");
            Write("/docs/tool.exe", "MZ secret");
            Write("/docs/sub/deep.txt", "Another SECRET, deeper down.");
            Write("/docs/sub/more.txt", "4000-0000-0000-0002");
            Write("/root.txt", "secret at the root");
            string fields = "";
            // Builds the four string fields SysazoTag1 to SysazoTag4, with a comma before every
            // field but the first.
            for (int i = 1; i <= 4; i++)
                fields += (i > 1 ? ", " : "") + "{\"name\": \"SysazoTag" + i + "\", \"description\": \"\", \"type\": \"string\"}";
            // The state file sits beside Root, named after it with .state.json. Two of its three
            // members are active, which GetActiveUserCount's expected 2 rests on.
            File.WriteAllText(Root + ".state.json", "{\"templates\": {\"" + TemplateId + "\": {\"name\": \"LAS_Tags\", \"description\": \"\", \"fields\": [" + fields + "]}, " +
                "\"" + TagTemplateId + "\": {\"name\": \"LAS Tag\", \"description\": \"\", \"fields\": [{\"name\": \"Sysazo Policy\", \"description\": \"\", \"type\": \"string\"}]}}, " +
                "\"properties\": {}, \"members\": [" +
                "{\"team_member_id\": \"" + Admin + "\", \"email\": \"admin@example.com\", \"role\": \"team_admin\", \"status\": \"active\"}, " +
                "{\"team_member_id\": \"dbmid:ann\", \"email\": \"ann@example.com\", \"status\": \"active\"}, " +
                "{\"team_member_id\": \"dbmid:bob\", \"email\": \"bob@example.com\", \"status\": \"suspended\"}]}");
            server = new StandIn("dropbox_server.py", "--root \"" + Root + "\" --token " + Token + " --page-size 2");
            // DROPBOX_API_URL is set for the whole test process to the server's free port.
            Environment.SetEnvironmentVariable("DROPBOX_API_URL", "http://127.0.0.1:" + server.Port);
        }

        public void Write(string path, string text)
        {
            string file = Root + path;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    /// <summary>The tests that talk to the stand-in servers share one of each.</summary>
    [CollectionDefinition("servers")]
    public class ServersCollection : ICollectionFixture<DropboxStandIn>, ICollectionFixture<SqlStandIn>
    {
    }
}
