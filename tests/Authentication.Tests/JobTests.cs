/*
 * Runs Authentication.exe end to end, once per test, through AuthRun. Each test puts answers into
 * the run's data folder with Serve, optionally installs the game and its registry value, then
 * calls Run with a launch link. It then checks what the run left behind: the .args files written
 * by started programs (Args), the local service's request log (Requests), the LOGS folder (Log),
 * the registry, and the titles of windows closed during the run (Windows). Dispose deletes the
 * run's folder.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Authentication.Tests
{
    /// <summary>The launch-link jobs: Authentication.exe started with a link against the service stand-in.</summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own temp folder, its
        /// own copied program and a registry key name derived from that folder.
        /// </summary>
        private readonly AuthRun _run = new AuthRun();

        public void Dispose() => _run.Dispose();

        [Fact]
        public void NoLink_LogsCleansLeftoverPatchFilesAndExitsQuietly()
        {
            // A file named bf beside the exe before a start with no link; the test expects the
            // program to delete it.
            File.WriteAllText(Path.Combine(_run.App, "bf"), "left over by a patch");
            Assert.Equal(0, _run.Run());
            Assert.False(File.Exists(Path.Combine(_run.App, "bf")));
            Assert.NotEmpty(_run.Log);
            // An empty request log shows that a start with no link contacts no service at all.
            Assert.Equal("", _run.Requests);
        }

        [Fact]
        public void UpdateOnServer_HandsTheLinkToThePatcherAndReportsTheInstall()
        {
            // A CheckVersion answer carrying a version and a patch URL sends the link to Z instead
            // of towards the game.
            _run.Serve("CheckVersion.ashx", "{\"Version\":\"9.9.9.9\",\"PatchFileURL\":\"http://patch.example/p.zip\"}");
            // The appended value contains a space, so Z receiving the whole link as one argument
            // shows it was quoted (see QuoteArgument in RuleTests).
            var link = AuthRun.StartLink + "?x=a b";
            _run.Run(link);
            Assert.Equal(new[] { "9.9.9.9", link, "http://patch.example/p.zip" }, _run.Args("Z"));
            Assert.Contains("GET /install.report?sn=sn1&rtn_str=ae&", _run.Requests);
            // No GameInfo request shows the run stops after handing off to Z.
            Assert.DoesNotContain("GameInfo", _run.Requests);
        }

        [Fact]
        public void StartGame_Installed_FetchesAndDecryptsTheOtpAndStartsTheGameWithTheTemplate()
        {
            // Registers the game path under the key named by the ar value of the served
            // GameInfo.ini, so the program finds the game installed.
            _run.InstallGame();
            _run.Serve("login_otp.php", "ae;{des:k3y!k3y!:otp-1}");
            _run.Run(AuthRun.StartLink);
            // The arguments follow the aq template -u %s -t %s with Bc=Value1 filling both slots:
            // bf gives acct and the decrypted des token gives otp-1.
            Assert.Equal(new[] { "-u", "acct", "-t", "otp-1" }, _run.Args(_run.Game));
            Assert.Contains("GET /service.asmx/GetMessagesEx_T9?r=", _run.Requests);
            Assert.Contains("GET /install.report?sn=sn1&rtn_str=ae&", _run.Requests);
            // Query values mirror the link: aD sn1, bE w, be s, bF p, BS game, Bs tw, bf acct, bG
            // ct.
            Assert.Contains("GET /login/login_otp.php?sn=sn1&a=w&m=s&pppp=p&service=game&region=tw&sa=acct&ct=ct&", _run.Requests);
        }

        [Fact]
        public void StartGame_LaunchTicket_PostsTheTicketForTheOtp()
        {
            _run.InstallGame();
            // This link carries BZ and no bE, be or bF, and the answer is served under the .post
            // name for the POST this link causes.
            _run.Serve("login_otp.php.post", "{\"bC\":1,\"bc\":\"{des:t1ck3t!!:otp-2}\"}");
            _run.Run("brivoliogames://launch?c=j?ad=TW?aD=sn1?BS=game?Bs=tw?BZ=ticket-1?bf=acct");
            Assert.Equal(new[] { "-u", "acct", "-t", "otp-2" }, _run.Args(_run.Game));
            // The ticket travels in the JSON body after aD, not in the query.
            Assert.Contains("POST /login/login_otp.php\n  {\"aD\":\"sn1\",\"BZ\":\"ticket-1\",", _run.Requests);
        }

        [Fact]
        public void StartGame_NotInstalled_StartsTheDownloader()
        {
            File.Delete(Path.Combine(_run.Data, "install.report")); // a failed report is only swallowed
            _run.Run(AuthRun.StartLink);
            // With no InstallGame the key is absent, and Bq receives ad, BS and Bs joined by
            // pipes.
            Assert.Equal(new[] { "TW|game|tw" }, _run.Args("Bq"));
            // The report here uses rtn_str=bh, whereas the runs that start the game or hand off to
            // Z use ae.
            Assert.Contains("GET /install.report?sn=sn1&rtn_str=bh&", _run.Requests);
        }

        [Fact]
        public void SelectGamePath_WritesTheChosenExeToTheRegistryKeyOfGameInfo()
        {
            // Installs and then deletes the key, so the game file exists but is not registered;
            // the file dialog is answered with its path.
            _run.InstallGame();
            Registry.CurrentUser.DeleteSubKeyTree(_run.RegistryKey);
            _run.DialogAnswer = _run.Game;
            _run.Run("brivoliogames://launch?c=H?ad=TW?BS=game?Bs=tw");
            using (var key = Registry.CurrentUser.OpenSubKey(_run.RegistryKey))
                Assert.Equal(_run.Game, key?.GetValue("Path"));
            // CloseWindows records a title at every sighting, so Distinct leaves the dialog first
            // and then box S.
            Assert.Equal(new[] { "message Bt", "S" }, _run.Windows.Distinct());
        }

        [Fact]
        public void SelectGamePath_DownloaderForm_StartsTheDownloader()
        {
            _run.Run("brivoliogames://launch?c=I?ad=TW?BS=game?Bs=tw");
            Assert.Equal(new[] { "TW|game|tw" }, _run.Args("Bq"));
        }

        [Fact]
        public void LaunchDownloader06007_DirectLaunch_ReportsAndPassesThePipeStringWithoutUpdateCheck()
        {
            // %7C decodes to |, and the G value follows ad, giving TW;Production|game|tw|false.
            _run.Run("brivoliogames://launch?c=F?ad=TW;Production?aD=sn1?G=game%7Ctw%7Cfalse");
            Assert.Equal(new[] { "TW;Production|game|tw|false" }, _run.Args("Bq"));
            // StartsWith: the report is the first request, and no version check follows it.
            Assert.StartsWith("GET /install.report?sn=sn1&rtn_str=ae&", _run.Requests);
            Assert.DoesNotContain("CheckVersion", _run.Requests);
        }

        [Fact]
        public void StartGame06009_SignsInThroughLoginServiceAndStartsTheGameWithUserAndToken()
        {
            _run.InstallGame();
            // ResultCode 1 succeeds; UserID and LoginToken become the -u and -t arguments.
            _run.Serve("SetToken.post", "{\"ResultCode\":1,\"ResultData\":{\"UserID\":\"user-1\",\"LoginToken\":\"token-1\"}}");
            _run.Run("brivoliogames://launch?c=f?ad=TW?aD=sn1?G=game%7Ctw?bE=jwt-1");
            Assert.Equal(new[] { "-u", "user-1", "-t", "token-1" }, _run.Args(_run.Game));
            // The bE value is posted as AuthToken.
            Assert.Contains("POST /SetToken\n  {\"AuthToken\":\"jwt-1\"}", _run.Requests);
        }

        [Fact]
        public void StartGame06009_RefusedSignIn_ShowsTheMessageAndStartsNothing()
        {
            _run.InstallGame();
            _run.Serve("SetToken.post", "{\"ResultCode\":0,\"ResultMessage\":\"refused\"}");
            _run.Run("brivoliogames://launch?c=f?ad=TW?aD=sn1?G=game%7Ctw?bE=jwt-1");
            // Args polls up to 100 times, 100 ms apart, before returning null, so this waits about
            // ten seconds.
            Assert.Null(_run.Args(_run.Game));
            Assert.Equal(new[] { "S" }, _run.Windows.Distinct());
        }

        [Fact]
        public void StartGame06009_NotInstalled_StartsTheDownloader()
        {
            // Without InstallGame no SetToken post happens; ad TW plus G game|tw gives TW|game|tw.
            _run.Run("brivoliogames://launch?c=f?ad=TW?aD=sn1?G=game%7Ctw?bE=jwt-1");
            Assert.Equal(new[] { "TW|game|tw" }, _run.Args("Bq"));
            Assert.DoesNotContain("SetToken", _run.Requests);
        }

        [Fact]
        public void EncryptedG_IsDecodedIntoLinkArguments()
        {
            // G: the offset digit, then the hex text with the eight-character key inserted after offset + 1.
            var cipher = AuthRun.DesHex("0123abcd", "BS=game&Bs=tw;end");
            _run.InstallGame();
            _run.Serve("login_otp.php", "ae;{des:k3y!k3y!:otp-3}");
            // Worked case: offset digit 3 places the key after 3 + 1 = 4 cipher characters, so G
            // is "3" + cipher[0..4] + key + the rest.
            _run.Run("brivoliogames://launch?c=j?ad=TW?aD=sn1?G=3" + cipher.Substring(0, 4) + "0123abcd" + cipher.Substring(4) + "?bE=w?be=s?bF=p?bf=acct?bG=ct");
            // Service game and region tw reach the GameInfo request only through the encrypted G.
            Assert.Contains("GameInfo.ini?service=game&region=tw&", _run.Requests);
            Assert.Equal(new[] { "-u", "acct", "-t", "otp-3" }, _run.Args(_run.Game));
        }

        [Fact]
        public void UnknownCommand_RunsNothing()
        {
            _run.Run("brivoliogames://launch?c=zzz?ad=TW?aD=sn1?BS=game?Bs=tw");
            // An unknown c value still causes the version check, and that is the only request
            // made.
            Assert.Equal("GET /generic_handlers/CheckVersion.ashx\n", _run.Requests);
            Assert.Null(_run.Args("Bq"));
        }

        [Fact]
        public void BadLink_IsLogged()
        {
            // A link that cannot be read still exits with 0; the exception shows up only in the
            // log.
            Assert.Equal(0, _run.Run("not-a-link"));
            Assert.Contains("System.Exception", _run.Log);
        }
    }
}
