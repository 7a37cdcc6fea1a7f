/*
 * Runs the DDCDropBoxMain Dropbox scan end to end against the DropboxStandIn server that the
 * "servers" collection shares, then reads back what the scan left. Classify runs one scan of a
 * folder and loads its success and failed report stacks into cache files. ReadCache reads each
 * file and deletes it, Record picks one file's report out of that text, and Tags reads the tag
 * values stored on a file. The other tests call the template, member, tagging and download methods
 * directly, on Chilkat connections from GetConnection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Dropbox.Api;
using Xunit;
using XMLManager;

namespace DDCDropBox.Tests
{
    /// <summary>
    /// The Dropbox jobs, begun behind the licence check with a Rest from GetConnection, as
    /// StartDropBoxClassification runs them once Chilkat is unlocked.
    /// </summary>
    [Collection("servers")]
    public class ClassificationTests
    {
        const string Token = DropboxStandIn.Token;
        readonly DropboxStandIn dropbox;

        public ClassificationTests(DropboxStandIn dropbox)
        {
            this.dropbox = dropbox;
        }

        /// <summary>
        /// Every profile uses the shared token and the LAS_Tags template id, with an empty database
        /// connection; mode and masks set only the file mask.
        /// </summary>
        static Profile NewProfile(string name, string mode = "All", params string[] masks)
        {
            return Host.NewProfile(name, Token, DropboxStandIn.TemplateId, "", mode, masks);
        }

        /// <summary>
        /// StartDropBoxClassification's part after the licence check: the parallel scan of the
        /// profile's folders, then the remaining report records written to cache files.
        /// </summary>
        static DDCDropBoxMain Classify(Profile profile, string folder, out string success, out string failed, bool stopFirst = false)
        {
            DDCDropBoxMain main = new DDCDropBoxMain { m_ProfileName = profile.Name, strTemplateID = profile.Dataset.TemplateId };
            // Stopping before the scan begins is what StoppingEndsTheScanWithItsMessage relies on
            // for its stop message.
            if (stopFirst)
                main.StopDropBoxClassification();
            // The scan gets only the given folder and the first share folder's server name, and
            // the DataDiscovery is disposed before the report stacks are loaded.
            using (DDEngine.DataDiscovery discovery = new DDEngine.DataDiscovery(profile))
                main.ClassificationStartWithParallelTasking(main.GetConnection(Token), profile.Dataset.Sharefolders[0].Server, true, profile, discovery, new List<string> { folder }, Token);
            // The loaders return the path of the cache file they wrote. An empty report reads as
            // <TV></TV>, as the rescans below assert.
            success = ReadCache(DropBoxDbManager.LoadDropBoxSuccessDataIntoFile(main.strSuccessfileStack, main.m_ProfileName));
            failed = ReadCache(DropBoxDbManager.LoadDropBoxFailedDataIntoFile(main.strFailedfileStack, main.m_ProfileName));
            return main;
        }

        static string ReadCache(string file)
        {
            string text = File.ReadAllText(file);
            // Deleting the file keeps a later Classify in the same test from reading an earlier
            // run's records.
            File.Delete(file);
            return text;
        }

        static string Record(string cache, string path)
        {
            // The part before <fp> cannot cross a </pfs>, so the match stays inside the one record
            // that holds this exact escaped path, and the group stops before the closing tag.
            // Without RegexOptions.Singleline a dot does not match a line break, so a record
            // spread over lines is not found and null comes back, just as for an unreported file.
            Match match = Regex.Match(cache, "<pfs>((?:(?!</pfs>).)*<fp>" + Regex.Escape(path) + "</fp>.*?)</pfs>");
            return match.Success ? match.Groups[1].Value : null;
        }

        static Dictionary<string, string> Tags(string path)
        {
            // Reads as the team admin through the LAS_Tags template; the tests expect an empty
            // dictionary for an untagged file.
            DropBoxFileDetail detail = new DropBoxFileDetail { strFilePath = path, strTemplateID = DropboxStandIn.TemplateId, strUserTeamMemberID = DropboxStandIn.Admin };
            DDCDropBoxMain main = new DDCDropBoxMain();
            return main.GetTagFromFile(main.GetConnection(Token), detail, Token);
        }

        [Fact]
        public void ClassifyingAFolderTreeTagsAndReportsEachFileOnce()
        {
            // Six entries sit in one folder while the fixture lists two entries a page, so
            // zeta.txt's record shows that later pages are read; sub/deep.txt checks descent into
            // a subfolder.
            dropbox.Write("/classify/card.txt", "Card 4111-1111-1111-1111 is secret.");
            dropbox.Write("/classify/notes.log", "A secret in a log file.");
            dropbox.Write("/classify/plain.txt", "Nothing to report.");
            dropbox.Write("/classify/sub/deep.txt", "Another SECRET, deeper down.");
            dropbox.Write("/classify/tool.exe", "MZ secret");
            dropbox.Write("/classify/zeta.txt", "secret on the third page");
            // Exclude Selected with *.log keeps notes.log out of both reports, while tool.exe is
            // taken and then fails as an unsupported type.
            Profile profile = NewProfile("Classify", "Exclude Selected", "*.log");

            string success, failed;
            Classify(profile, "/classify", out success, out failed);

            Assert.Contains("<fop>/classify</fop>", Record(success, "/classify/card.txt"));
            // The expected 7 and 110 equal the sums of RiskLevel (5 + 2) and MonetaryValue (100 +
            // 10) of the Card and Secret patterns in Host.NewProfile, both of which occur in
            // card.txt.
            Assert.Contains("<pnl>'Card;'Secret;</pnl><tnl>PCI;Words;</tnl><rlt>7</rlt><mvt>110</mvt><count>2</count>", Record(success, "/classify/card.txt"));
            Assert.Contains("<fop>/classify/sub</fop>", Record(success, "/classify/sub/deep.txt"));
            Assert.Contains("<fop>/classify</fop>", Record(success, "/classify/zeta.txt"));
            Assert.Null(Record(success, "/classify/plain.txt"));
            Assert.Null(Record(success, "/classify/notes.log"));
            Assert.Null(Record(failed, "/classify/notes.log"));
            Assert.Contains("<em>File type is not supported.</em>", Record(failed, "/classify/tool.exe"));

            Dictionary<string, string> tags = Tags("/classify/card.txt");
            // SysazoTag1 repeats the 7, SysazoTag2 equals the profile's ProfileChecksum of 3, and
            // SysazoTag4 lists the count, the 110 and the 7.
            Assert.Equal(new[] { "7", "3", "<2><110><7>" }, new[] { tags["SysazoTag1"], tags["SysazoTag2"], tags["SysazoTag4"] });
            Assert.Empty(Tags("/classify/plain.txt"));

            // A rescan of unchanged files reports no success, while tool.exe is listed as failed
            // again.
            Classify(profile, "/classify", out success, out failed);
            Assert.Equal("<TV></TV>", success);
            Assert.NotNull(Record(failed, "/classify/tool.exe"));
        }

        [Fact]
        public void IncludeMasksTakeOnlyTheListedTypesInAnyForm()
        {
            dropbox.Write("/include/a.txt", "secret");
            dropbox.Write("/include/b.csv", "secret");
            dropbox.Write("/include/c.exe", "secret");
            dropbox.Write("/include/d.md", "secret");

            string success, failed;
            // The masks *.txt, exe and .md each select their type. *.c?v does not select b.csv,
            // which appears in neither report, and c.exe is taken but fails.
            Classify(NewProfile("Include", "Include Selected", "*.txt", "exe", ".md", "*.c?v"), "/include", out success, out failed);

            Assert.NotNull(Record(success, "/include/a.txt"));
            Assert.NotNull(Record(success, "/include/d.md"));
            Assert.Null(Record(success, "/include/b.csv"));
            Assert.Null(Record(failed, "/include/b.csv"));
            Assert.NotNull(Record(failed, "/include/c.exe"));
        }

        [Fact]
        public void ChangedFilesAndARaisedProfileChecksumAreClassifiedAgain()
        {
            dropbox.Write("/modified/a.txt", "secret");
            Profile profile = NewProfile("Modified");
            string success, failed;
            Classify(profile, "/modified", out success, out failed);
            Assert.NotNull(Record(success, "/modified/a.txt"));

            Classify(profile, "/modified", out success, out failed);
            Assert.Null(Record(success, "/modified/a.txt"));

            // A file whose write time under Root moves an hour ahead is classified again.
            File.SetLastWriteTimeUtc(dropbox.Root + "/modified/a.txt", DateTime.UtcNow.AddHours(1));
            Classify(profile, "/modified", out success, out failed);
            Assert.NotNull(Record(success, "/modified/a.txt"));

            // Raising ProfileChecksum from 3 to 4 brings back the unchanged file. a.txt holds only
            // "secret", so its record counts 1, and SysazoTag2 now reads 4.
            profile.ProfileChecksum = 4;
            Classify(profile, "/modified", out success, out failed);
            Assert.Contains("<count>1</count>", Record(success, "/modified/a.txt"));
            Assert.Equal("4", Tags("/modified/a.txt")["SysazoTag2"]);
        }

        [Fact]
        public void StoppingEndsTheScanWithItsMessage()
        {
            dropbox.Write("/stop/a.txt", "secret");
            string success, failed;
            DDCDropBoxMain main = Classify(NewProfile("Stop"), "/stop", out success, out failed, stopFirst: true);

            Assert.Equal("Last scan stopped before completion", main.strErrorString);
            Assert.Equal("<TV></TV>", success);
            Assert.Empty(Tags("/stop/a.txt"));
        }

        [Fact]
        public void TheTagTemplateAndTheActiveUsersComeFromTheTeam()
        {
            DDCDropBoxMain main = new DDCDropBoxMain();
            Assert.Equal(DropboxStandIn.TemplateId, main.GetTemplateIDForClassification(main.GetConnection(Token), Token));

            Chilkat.Rest rest = main.GetConnection(Token);
            // The fixture's member list has two active members and one suspended, hence 2.
            Assert.Equal(2, main.GetActiveUserCount(rest.FullRequestString("POST", "/2/team/members/list", "{}")));
            Assert.Equal(DropboxStandIn.Admin, main.GetUserTeamMemberID(rest, Token));
        }

        [Fact]
        public void TaggingFindsItsTemplateAmongTheUsersAndTheTeams()
        {
            DDCDropBoxMain main = new DDCDropBoxMain();
            using (Tagging tagging = new Tagging())
            {
                Chilkat.Rest rest = main.GetConnection(Token);
                rest.AddHeader("Dropbox-API-Select-User", DropboxStandIn.Admin);
                string id = tagging.CreateNewTemplate(rest, Token);
                Assert.StartsWith("ptid:", id);
                // The lookup runs on a connection from another GetConnection call, which also gets
                // the admin header, and must find the template just created.
                rest = main.GetConnection(Token);
                rest.AddHeader("Dropbox-API-Select-User", DropboxStandIn.Admin);
                Assert.Equal(id, tagging.GetTemplateIDFromDropbox(rest, Token));
                // With only the token, the lookup yields the fixture's team template "LAS Tag".
                Assert.Equal(DropboxStandIn.TagTemplateId, tagging.GetTemplateIDFromDropbox(Token));
            }
        }

        [Fact]
        public void APaperDocumentIsClassifiedByItsExportedText()
        {
            // The text holds a card number but not "secret", so only the Card pattern appears, and
            // the failed report stays empty.
            dropbox.Write("/paper/plan.paper", "Plan: pay with card 4111-1111-1111-1111.");
            string success, failed;
            Classify(NewProfile("Paper"), "/paper", out success, out failed);

            Assert.Contains("<pnl>'Card;</pnl>", Record(success, "/paper/plan.paper"));
            Assert.Equal("<TV></TV>", failed);
            Assert.NotEmpty(Tags("/paper/plan.paper"));
        }

        [Fact]
        public void TagsWrittenToAFileAreReadBack()
        {
            dropbox.Write("/tagged/a.txt", "x");
            DropBoxFileDetail detail = new DropBoxFileDetail { strFilePath = "/tagged/a.txt", strTemplateID = DropboxStandIn.TemplateId, strUserTeamMemberID = DropboxStandIn.Admin };
            DDCDropBoxMain main = new DDCDropBoxMain();
            using (Tagging tagging = new Tagging())
            {
                Assert.True(tagging.TagIntoFile(main.GetConnection(Token), detail, "1", "2", "3", "4", Token));
                // The second call overwrites all four values, so Tagging reads 6 and the later
                // read sees only the second set.
                Assert.True(tagging.TagIntoFile(main.GetConnection(Token), detail, "5", "6", "7", "<1><2><3>", Token));
                Assert.Equal("6", tagging.GetTagFromFile(main.GetConnection(Token), detail, Token)["SysazoTag2"]);
            }
            Dictionary<string, string> tags = main.GetTagFromFile(main.GetConnection(Token), detail, Token);
            Assert.Equal(new[] { "5", "6", "7", "<1><2><3>" }, new[] { tags["SysazoTag1"], tags["SysazoTag2"], tags["SysazoTag3"], tags["SysazoTag4"] });
        }

        [Fact]
        public async System.Threading.Tasks.Task OneFileIsReadByEachDownloadPath()
        {
            dropbox.Write("/one/card.txt", "Card 4111-1111-1111-1111");
            DDCDropBoxMain main = new DDCDropBoxMain();

            using (Stream stream = main.GetFileStream(main.GetConnection(Token), Token, "/one/card.txt", DropboxStandIn.Admin))
                Assert.Equal("Card 4111-1111-1111-1111", new StreamReader(stream).ReadToEnd());
            Assert.Null(main.GetFileStream(main.GetConnection(Token), Token, "/one/missing.txt", DropboxStandIn.Admin));

            // This overload goes through a DropboxClient rather than a Chilkat connection; the
            // text is trimmed before the comparison.
            Tuple<string, DropBoxFileDetail> result = await main.ProcessDropBoxFile(new DropboxClient(Token), "/one/card.txt", Token);
            Assert.Equal("Card 4111-1111-1111-1111", result.Item1.Trim());
            Assert.True(result.Item2.bIsSuccess);

            // The overload taking a bool writes the file's text and size to the console, so
            // standard output is captured and then restored in finally even if the call throws.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            string error = "";
            Console.SetOut(output);
            try
            {
                main.ProcessDropBoxFile(true, null, null, "/one/card.txt", Token, ref error);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Equal("", error);
            Assert.Contains("Card 4111-1111-1111-1111", output.ToString());
            // The content is 24 ASCII characters, "Card " plus the 19-character number, hence size
            // = 24.
            Assert.Contains("size = 24", output.ToString());
        }
    }
}
