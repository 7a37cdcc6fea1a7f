/*
 * Calls each licence-gated entry point and checks its refusal value: false, null, an empty string
 * or zero. The class takes no fixture, but its "servers" collection starts the Dropbox server, so
 * a refusal here cannot come from a missing server.
 */
using System.Collections.Generic;
using Xunit;

namespace DDCDropBox.Tests
{
    /// <summary>
    /// Chilkat's unlock is a licence check that the stand-in always refuses: every entry point
    /// behind it stops there, with the Dropbox stand-in up and reachable.
    /// </summary>
    [Collection("servers")]
    public class LicenceTests
    {
        const string Token = DropboxStandIn.Token;

        [Fact]
        public void EachLicenceGatedEntryPointRefuses()
        {
            DDCDropBoxMain main = new DDCDropBoxMain();
            string error = "";
            bool valid = false;
            Assert.False(main.UnBlockApi());
            Assert.False(new Tagging().UnBlockApi());
            Assert.False(new DropBoxREDEClassification().UnBlockApi_ForREAndDE());
            Assert.False(main.ValidateDropBoxApp(Token, ref error));
            Assert.Null(main.ConnectDropBoxApp(Token));
            Assert.Equal("", main.ValidateAndGetTemplateIDForClassification(Token, ref valid, ref error));
            main.ValidateAndConnectDropBoxApp(Token, ref valid, ref error);
            Assert.False(valid);
            Assert.Equal("", main.GetUsersDetail(Token));
            Assert.Equal(0, main.GetUsersCount(Token));

            Chilkat.Rest rest = main.GetConnection(Token);
            Assert.Equal("", main.CreateNewTemplate(rest, Token));
            // A direct request still lists only the two templates written by DropboxStandIn, so
            // the refused CreateNewTemplate added none.
            string templates = rest.FullRequestString("POST", "/2/file_properties/templates/list_for_team", "{}");
            Assert.Equal("{\"template_ids\": [\"" + DropboxStandIn.TemplateId + "\", \"" + DropboxStandIn.TagTemplateId + "\"]}", templates);
        }
    }
}
