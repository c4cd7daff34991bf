using PelroNor;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GameAgentService.Tests
{
    public class NDwebuserTests : AgentTest
    {
        private NDwebuser LoggedIn()
        {
            var wu = new NDwebuser();
            NDwebuser.baseURI = Server.BaseUri;
            wu.login(null, "operator", "secret");
            return wu;
        }

        [Fact]
        public void LoginAndAppLoginKeepTheSessionToken()
        {
            NDwebuser.baseURI = Server.BaseUri;
            var wu = new NDwebuser();
            wu.login(null, "operator", "wrong");
            Assert.Null(wu.connectResp);
            wu.applogin(null, "operator", "wrong");
            Assert.Null(wu.connectResp);

            wu.login(null, "operator", "secret");
            string session = wu.connectResp;
            Assert.NotNull(session);
            wu.applogin(null, "operator", "secret");
            Assert.NotNull(wu.connectResp);
            Assert.NotEqual(session, wu.connectResp);
        }

        [Fact]
        public void GenericCallsGoWithAndWithoutTheSession()
        {
            var wu = LoggedIn();
            Server.QueueCommand("start_game");
            dynamic get = wu.getGenericData(null, "game_agent/heartbeat", null);
            Assert.Equal("start_game", (string)get.answer[0].command);
            dynamic post = wu.postGenericData(null, "template/save_tournament_template", "{\"id\":7}");
            Assert.Equal(7, (int)post.answer[0].id);

            File.WriteAllText(Path.Combine(Server.FilesFolder, "site.json"), "{\"site\":\"S1\"}");
            dynamic plainGet = wu.getGenericDataNoConnection(null, "files", "/site.json");
            Assert.Equal("S1", (string)plainGet.site);
            dynamic plainPost = wu.postGenericDataNoConnection(null, "no/such", "{}");
            Assert.Equal("Unknown function no/such.", (string)plainPost.message);

            wu.connectResp = "unknown";
            dynamic lost = wu.postGenericData(null, "template/save_tournament_template", "{\"id\":7}");
            Assert.Equal("Invalid session.", (string)lost.message);
        }

        [Fact]
        public void SaveTournamentTemplateSendsOneMorePlayPoint()
        {
            var wu = LoggedIn();
            dynamic template = NDwebuser.convertFromJson("{\"name\":\"Friday\",\"last_play_points\":41}");
            wu.saveTournamentTemplate(null, template);
            string received = Server.Received.Last(r => r.StartsWith("template/save_tournament_template/" + wu.connectResp));
            Assert.Contains("\"last_play_points\":42", received);
        }

        [Fact]
        public void ReportIsWrittenIntoTheTextBox()
        {
            var wu = LoggedIn();
            var box = new TextBox();
            wu.getReport(box);
            Assert.Contains("report,id_tournament\r\nTournamentDevicePrize,554", box.Text);
        }

        [Fact]
        public void TextBoxGetsRequestAndResponseAndIsResetPastItsLimit()
        {
            NDwebuser.baseURI = Server.BaseUri;
            var box = new TextBox { MaxLength = 0 };
            box.AppendText(new string('x', 30001));
            new NDwebuser().login(box, "operator", "secret");
            Assert.DoesNotContain("xxx", box.Text);
            Assert.Contains(Server.BaseUri + "/web/nd/login", box.Text);
            Assert.Contains("{\"userid\":\"operator\",\"password\":\"secret\"}", box.Text);
            Assert.Contains("\"session_token\"", box.Text);

            NDwebuser.baseURI = "http://127.0.0.1:" + FreePort();
            new NDwebuser().login(box, "operator", "secret");
            Assert.Contains("/web/nd/login", box.Text.Substring(box.Text.LastIndexOf("http")));
        }

        [Fact]
        public void AvatarUploadSendsThePngFile()
        {
            var wu = LoggedIn();
            byte[] png = new byte[3000];
            new Random(5).NextBytes(png);
            File.WriteAllBytes("me.png", png);
            dynamic resp = wu.uploadPNGFile(null, "avatar-me.png", "me.png");
            Assert.Equal("ok", resp.status);
            Assert.Equal(png, File.ReadAllBytes(Path.Combine(Server.FilesFolder, "avatar-me.png")));
        }

        [Fact]
        public void GetFileDownloadsIntoTheDownloadLocation()
        {
            var wu = LoggedIn();
            string downloads = Path.Combine(Scratch, "downloads") + "/";
            Directory.CreateDirectory(downloads);
            Utilities.setRegistryEntry(@"SOFTWARE\TelbeNo", "download_location", downloads);
            File.WriteAllText(Path.Combine(Server.FilesFolder, "Cabinet_5.0.zip"), "game build");

            Assert.True(Utilities.getFile(wu, Server.BaseUri + "/files/Cabinet_5.0.zip"));
            Assert.Equal("game build", File.ReadAllText(downloads + "Cabinet_5.0.zip"));
            Assert.False(Utilities.getFile(wu, Server.BaseUri + "/files/Missing.zip"));
        }
    }
}
