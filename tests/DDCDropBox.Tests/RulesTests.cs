/*
 * Checks the connector's rules that need no server: how root folders are named, how active members
 * are counted, how the compliance string is parsed, where cache files land and how they are
 * wrapped, how patterns are counted, how tags are stored, and how a success record survives the
 * cache file. The cache tests share Host.CacheRoot. The assembly attribute turns off xUnit's
 * parallel runs, so these tests and the server tests never run at once.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DDCDropBox.Tests
{
    /// <summary>The connector's own rules that need no server.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Text holds two card numbers and three spellings of "secret". The discovery tests expect
        /// Card c=2 and Secret c=3 from it, and Secret c=1 once its pattern becomes case sensitive.
        /// </summary>
        const string Text = "Card 4111-1111-1111-1111 and 4000-0000-0000-0002; a Secret, a SECRET, a secret.";

        [Fact]
        public void RootFolderNameIsTheFirstSegmentOrTheRootMark()
        {
            DDCDropBoxMain main = new DDCDropBoxMain();
            // A file directly at the root (second argument true) and an empty path both give
            // "(/)". Otherwise the first path segment is used, so "/Finance/q1/a.txt" gives
            // "Finance".
            Assert.Equal("(/)", main.GetRootFolderName("/a.txt", true));
            Assert.Equal("Finance", main.GetRootFolderName("/Finance/q1/a.txt", false));
            Assert.Equal("(/)", main.GetRootFolderName("", false));
        }

        [Fact]
        public void ActiveUserCountCountsOnlyActiveMembers()
        {
            // Two members are "active" and one is "invited", and the count of 2 shows that invited
            // members are left out.
            string json = "{\"members\": [{\"profile\": {\"status\": {\".tag\": \"active\"}}}, {\"profile\": {\"status\": {\".tag\": \"invited\"}}}, {\"profile\": {\"status\": {\".tag\": \"active\"}}}]}";
            Assert.Equal(2, new DDCDropBoxMain().GetActiveUserCount(json));
        }

        [Fact]
        public void CountTempListReadsTheComplianceString()
        {
            string templates = "", count = "", mvt = "", rlt = "";
            // Each template comes back with a trailing semicolon ("PCI;Words;"), and count, mvt
            // and rlt are the inner texts of their elements.
            new DDCDropBoxMain().GetCountTempList("<crm><cps><t>PCI</t><t>Words</t></cps><mvt>230</mvt><rlt>16</rlt><count>5</count></crm>", ref templates, ref count, ref mvt, ref rlt);
            Assert.Equal(new[] { "PCI;Words;", "5", "230", "16" }, new[] { templates, count, mvt, rlt });
            // Reusing the same ref variables shows that the values are replaced, not appended. It
            // also shows that an element before crm and an unknown element inside it are ignored.
            new DDCDropBoxMain().GetCountTempList("<ps/><crm><x/><cps><t>PCI</t></cps><mvt>2</mvt><rlt>3</rlt><count>1</count></crm>", ref templates, ref count, ref mvt, ref rlt);
            Assert.Equal(new[] { "PCI;", "1", "2", "3" }, new[] { templates, count, mvt, rlt });
        }

        [Fact]
        public void CacheFilesAreWrappedInTvUnderTheProfilesFolders()
        {
            Host.Start();
            // With a profile name the file goes to CacheRoot/<profile>/Success or Failed.
            // Backslashes become slashes before the directory is taken, so the comparison works
            // with either separator.
            string success = DropBoxDbManager.LoadDropBoxSuccessDataIntoFile("<pfs><pi>1</pi></pfs>", "RulesProfile");
            string failed = DropBoxDbManager.LoadDropBoxFailedDataIntoFile("<pfs><pi>2</pi></pfs>", "RulesProfile");
            Assert.Equal(Path.Combine(Host.CacheRoot, "RulesProfile", "Success"), Path.GetDirectoryName(success.Replace('\\', '/')));
            Assert.Equal(Path.Combine(Host.CacheRoot, "RulesProfile", "Failed"), Path.GetDirectoryName(failed.Replace('\\', '/')));
            Assert.EndsWith(".DBxtmp", success);
            // The failed file holds the given XML unchanged inside a TV root element.
            Assert.Equal("<TV><pfs><pi>2</pi></pfs></TV>", File.ReadAllText(failed));
            // Without a profile name the file lands in a shared Success folder directly under
            // CacheRoot.
            string shared = DropBoxDbManager.LoadDropBoxSuccessDataIntoFile("<pfs/>");
            Assert.Equal(Path.Combine(Host.CacheRoot, "Success"), Path.GetDirectoryName(shared.Replace('\\', '/')));
        }

        [Fact]
        public void DataDiscoveryCountsEveryTemplatesPatterns()
        {
            DDEngine.ErrorDetail err = new DDEngine.ErrorDetail();
            string checksum = "", counts = "";
            using (DDEngine.DataDiscovery discovery = new DDEngine.DataDiscovery(Host.NewProfile("p", "t", "ptid:x", "")))
            {
                string tag = discovery.GetSensitiveInfo(Text, ref err, ref checksum, ref counts);
                Assert.True(err.bIsSuccess);
                // Each matched pattern gives one p element with its risk level, match count,
                // confidence and monetary value.
                Assert.Equal("<ps><p><n>Card</n><rl>5</rl><c>2</c><cn>High</cn><mv>100</mv></p><p><n>Secret</n><rl>2</rl><c>3</c><cn>Low</cn><mv>10</mv></p></ps>", tag);
                // The totals are weighted by count: count 2+3=5, mvt 100·2+10·3=230, rlt
                // 5·2+2·3=16.
                Assert.Equal("<crm><cps><t>PCI</t><t>Words</t></cps><mvt>230</mvt><rlt>16</rlt><count>5</count></crm>", checksum);
                Assert.Contains("<n>Card</n><rl>5</rl><c>2</c><cn>High</cn><mv>100</mv><t>PCI</t>", counts);

                // The pattern names become "'Card;'Secret;", each with a leading apostrophe and a
                // trailing semicolon. The compliance totals are copied into TemplateList, COUNT,
                // MVT and RLT.
                DropBoxFileDetail detail = new DDCDropBoxMain().GetDropBoxTagsCompressionfuntionForDB(new DropBoxFileDetail { strTagSting = tag, strTagCompliance = checksum });
                Assert.Equal(new[] { "'Card;'Secret;", "PCI;Words;", "5", "230", "16" }, new[] { detail.strPatternList, detail.strTemplateList, detail.COUNT, detail.MVT, detail.RLT });
            }
        }

        [Fact]
        public void DataDiscoveryFindsNothingOrReportsABadPattern()
        {
            XMLManager.Profile profile = Host.NewProfile("p", "t", "ptid:x", "");
            DDEngine.ErrorDetail err = new DDEngine.ErrorDetail();
            string checksum = "x", counts = "x";
            // No match gives an empty tag and clears checksum and counts (preset to "x"), and the
            // run still counts as a success.
            Assert.Equal("", new DDEngine.DataDiscovery(profile).GetSensitiveInfo("nothing to see", ref err, ref checksum, ref counts));
            Assert.Equal(new[] { "", "" }, new[] { checksum, counts });
            Assert.True(err.bIsSuccess);

            // The first template's pattern gets an unbalanced parenthesis and the second
            // template's pattern becomes case sensitive. Discovery carries on: it sets bIsSuccess
            // false with a message naming Card and still reports Secret, now with c=1.
            profile.Templates.TemplateList[0].Tags.TagList[0].Patterns.PatternList[0].Value = "(unclosed";
            profile.Templates.TemplateList[1].Tags.TagList[0].Patterns.PatternList[0].Type = "Case Sensitive String";
            string tag = new DDEngine.DataDiscovery(profile).GetSensitiveInfo(Text, ref err, ref checksum, ref counts);
            Assert.False(err.bIsSuccess);
            Assert.Contains("Card", err.strErrorMessage);
            Assert.Contains("<n>Secret</n><rl>2</rl><c>1</c>", tag);
        }

        [Fact]
        public void TagStringsSwapMarkupForStorageAndBack()
        {
            using (Tagging tagging = new Tagging())
            {
                Assert.Equal("*ps;*p;*n;A*/n;", tagging.GetDBxTag2("<ps><p><n>A</n>"));
                Assert.Equal("<ps><p><n>A</n>", tagging.GetDBxTag("*ps;*p;*n;A*/n;"));
                // GetTagsFromDRX returns the text between a * and the following ; here "abc".
                Assert.Equal("abc", tagging.GetTagsFromDRX("x*abc;y"));
                var patterns = new Dictionary<string, PatternElement> { { "A", new PatternElement { RiskLevel = 1, count = 2, Confidence = "c", Monetary = 3, TemplateNames = "T" } } };
                // Each dictionary key becomes the n of a p element, and its values fill rl, c, cn,
                // mv and t in that order.
                Assert.Equal("<ps><p><n>A</n><rl>1</rl><c>2</c><cn>c</cn><mv>3</mv><t>T</t></p></ps>", tagging.GetSerializeString(patterns, true));
            }
        }

        [Fact]
        public void SuccessRecordsRoundTripThroughTheCacheFile()
        {
            Host.Start();
            // m_ProfileName picks the cache folder that the record's file goes to.
            DDCDropBoxMain main = new DDCDropBoxMain { m_ProfileName = "RoundTrip" };
            DropBoxFileDetail detail = new DropBoxFileDetail
            {
                strServerName = "srv", strProfileID = 7, strLastClassifyTime = "2026-01-02 03:04:05", strFileName = "a.txt", strFilePath = "/docs/a.txt",
                strFolderName = "docs", strFolderPath = "/docs", strPatternList = "'Card;", strTemplateList = "PCI;", RLT = "10", MVT = "200", COUNT = "2",
                strTagSting = "<ps><p><n>Card</n><rl>5</rl><c>2</c><cn>High</cn><mv>100</mv></p></ps>"
            };
            // The record is left in strSuccessfileStack, which the next line writes out as a cache
            // file.
            main.SuccessReportTempfuntionForDB(detail);
            string file = DropBoxDbManager.LoadDropBoxSuccessDataIntoFile(main.strSuccessfileStack, main.m_ProfileName);

            PatternDRxTotalValue total;
            using (StreamReader reader = new StreamReader(file))
                total = (PatternDRxTotalValue)new XmlSerializer(typeof(PatternDRxTotalValue)).Deserialize(reader);
            PatternDRxCollection record = Assert.Single(total.PatternCollection);
            // The profile id comes back as the text "7", and FULLTAG holds the tag in its stored
            // star-semicolon form.
            Assert.Equal(new[] { "srv", "7", "a.txt", "/docs/a.txt", "docs", "/docs", "'Card;", "PCI;", "*ps;*p;*n;Card*/n;*rl;5*/rl;*c;2*/c;*cn;High*/cn;*mv;100*/mv;*/p;*/ps;" },
                new[] { record.ServerName, record.ProfileId, record.FileName, record.FilePath, record.FolderName, record.FolderPath, record.PatternNameList, record.TemplateList, record.FULLTAG });
            // RLT, MVT and COUNT were strings in the detail and come back as integers.
            Assert.Equal(new[] { 10, 200, 2 }, new[] { record.RLT, record.MVT, record.COUNT });
        }
    }
}
