/*
 * Calls Authentication's parsing and lookup helpers directly in the test process instead of
 * starting the exe, using AuthRun only for its temp folder, registry key name and game file.
 * GameInfo writes a one-section ini file in UTF-16 and opens it for service game and region tw,
 * which ResultParser and InstallLocator then read. QuoteArgument is private, so it is reached by
 * reflection.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using DORROLIX.Shared.Logging;
using Microsoft.Win32;
using Xunit;

namespace Authentication.Tests
{
    /// <summary>The rules the jobs rest on, in process.</summary>
    public class RuleTests : IDisposable
    {
        private readonly AuthRun _run = new AuthRun();

        public void Dispose() => _run.Dispose();

        /// <summary>
        /// Logging is configured once, in the static constructor, before any test calls into the
        /// program.
        /// </summary>
        static RuleTests() => AppLogger.Configure("Authentication.Tests");

        /// <summary>A game info file as HttpHelper.DownloadToFile saves it: UTF-16.</summary>
        private IniSectionReader GameInfo(string values)
        {
            var path = Path.Combine(_run.Root, "GameInfo.ini");
            File.WriteAllText(path, "[gameptw]\r\n" + values, Encoding.Unicode);
            return new IniSectionReader(path, "game", "tw");
        }

        [Theory]
        [InlineData("Value1", "-u %s -t %s", " -u first -t second")]
        [InlineData("9", "-u %s", " -u first")]
        [InlineData("Value8", "-t %s", " -t second")]
        public void FormatTemplate_FillsTheArgumentsOfTheMode(string modeText, string template, string expected)
        {
            // Worked cases: Bc Value1 fills both %s, 9 fills only the first, Value8 only the
            // second; the result keeps the space left after the game_aX_ program name.
            var info = GameInfo("aq=game_aX_ " + template + "\r\nBc=" + modeText + "\r\n");
            Assert.True(ResultParser.TryGetLaunchMode(info, out var mode));
            Assert.Equal(expected, ResultParser.FormatTemplate(info, mode, "first", "second"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("Value2")]
        public void TryGetLaunchMode_RefusesABlankOrUnknownMode(string modeText)
        {
            // An empty Bc or Value2 makes TryGetLaunchMode return false.
            Assert.False(ResultParser.TryGetLaunchMode(GameInfo("Bc=" + modeText + "\r\n"), out _));
        }

        [Fact]
        public void InstallLocator_PrefersTheCurrentUserOverTheMachineAndCutsThePathAfterTheMarker()
        {
            var info = GameInfo("aq=game_aX_ %s\r\nar=" + _run.RegistryKey + "\r\naU=Path\r\n");
            var machineGame = Path.Combine(_run.Root, "machine", "game_aX_");
            Directory.CreateDirectory(Path.GetDirectoryName(machineGame));
            File.WriteAllText(machineGame, "");
            _run.InstallGame();
            // The machine value has " -x" after the path; the expected result shows that text cut
            // off.
            using (var key = Registry.LocalMachine.CreateSubKey(_run.RegistryKey))
                key.SetValue("Path", machineGame + " -x");

            // Lookup order: CurrentUser first, LocalMachine once the user key is deleted, and
            // false once both are gone.
            Assert.True(InstallLocator.TryLocateInstall(info, "game", out var path));
            Assert.Equal(_run.Game, path);
            Registry.CurrentUser.DeleteSubKeyTree(_run.RegistryKey);
            Assert.True(InstallLocator.TryLocateInstall(info, "game", out path));
            Assert.Equal(machineGame, path);
            Registry.LocalMachine.DeleteSubKeyTree(_run.RegistryKey);
            Assert.False(InstallLocator.TryLocateInstall(info, "game", out _));
        }

        /// <summary>
        /// Cases: a value without spaces stays bare, a space or an empty value gets quotes, inner
        /// quotes get a backslash, and backslashes double only before a quote or the closing quote,
        /// so C:\my dir\ ends in two backslashes.
        /// </summary>
        [Theory]
        [InlineData("brivoliogames://launch?c=j", "brivoliogames://launch?c=j")]
        [InlineData("a b", "\"a b\"")]
        [InlineData("", "\"\"")]
        [InlineData("say \"hi\"", "\"say \\\"hi\\\"\"")]
        [InlineData(@"C:\my dir\", "\"C:\\my dir\\\\\"")]
        [InlineData(@"a\\""b c", "\"a\\\\\\\\\\\"b c\"")]
        public void QuoteArgument_QuotesThePatcherArgumentByWindowsRules(string value, string expected)
        {
            // QuoteArgument is private and static on Authentication.Program, found through the
            // assembly that holds PayloadCodec.
            var quote = typeof(PayloadCodec).Assembly.GetType("Authentication.Program").GetMethod("QuoteArgument", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(expected, quote.Invoke(null, new object[] { value }));
        }
    }
}
