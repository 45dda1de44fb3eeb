/*
 * Runs the built remover as a separate process against install folders laid out by
 * `TestEnvironment.LayOutInstall`, then checks the side effects. These are the uninstall registry
 * entry, a desktop link listed in the install's ini file, the registry value the manifest names,
 * and a one-line notice sent over a named pipe. It also checks the exit codes for refusals, the
 * switch that removes every registered product, and command-line parsing. The install folder is
 * deleted after the remover exits, so the tests poll for it to disappear.
 */
using System.Diagnostics;
using System.IO.Pipes;
using DORROLIX.Shared.ScatterRemove;
using Launcher;
using Microsoft.Win32;
using Strings;
using Xunit;

namespace DORROLIX.Shared.Tests;

/// <summary>The remover program (part 003), run from install folders laid out by the installer.</summary>
public class RemoverProgramTests
{
    /// <summary>
    /// The uninstall key tree is cleared in the auto-switch test so that only the products it
    /// registers are found.
    /// </summary>
    private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    [Fact]
    public void RemovesTheInstallItSitsIn()
    {
        var dir = TestEnvironment.LayOutInstall("RemoveP", "game");
        Assert.True(ScatterArpRegistry.TryRegister("RemoveP", "Game", "1.0", null, dir, "game.ico", "610074", "T9"));
        // This key and value name match what LayOutInstall records in the manifest, and the extra
        // Keep value shows that only the recorded value is removed.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Scatter\BeanfunLauncher\RemoveP"))
        {
            key.SetValue("Path", Path.Combine(dir, "game"));
            key.SetValue("Keep", "1");
        }

        File.WriteAllLines(Path.Combine(dir, ResourceStrings.Be()), new[]
        {
            "[Site]", ResourceStrings.Bs() + "=" + ResourceStrings.BT(), ResourceStrings.Bt() + "=Remove Home",
            ResourceStrings.e() + "=https://example.test/remove",
        });
        // The link name and its URL, with a trailing slash added, match the ini section, so the
        // remover treats this desktop link as its own and deletes it.
        var link = Path.Combine(TestEnvironment.Desktop, "Remove Home" + StringPool.GetString115());
        File.WriteAllText(link, StringPool.GetString117() + "https://example.test/remove/\n");
        // The pipe server must exist before the remover starts so that it can connect, and the
        // task reads the single notice line.
        using var pipe = new NamedPipeServerStream(ScatterRemoveConstants.PipeName, PipeDirection.In);
        var notice = Task.Run(() =>
        {
            pipe.WaitForConnection();
            return new StreamReader(pipe).ReadLine();
        });

        var exit = TestEnvironment.RunRemover(ScatterRemoveManifest.GetEmbeddedExePath(dir), StringPool.GetString9(), StringPool.GetString11() + "RemoveP");

        // Zero is a successful run, and each check below inspects what that run removed.
        Assert.Equal(0, exit);
        Assert.False(ScatterArpRegistry.Exists("RemoveP"));
        Assert.False(File.Exists(link));
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Scatter\BeanfunLauncher\RemoveP")!)
        {
            Assert.Null(key.GetValue("Path"));
            Assert.Equal("1", key.GetValue("Keep"));
        }

        Assert.True(notice.Wait(5000));
        // The notice carries the product ID and the quiet flag, and here the flag is true.
        Assert.True(DownloaderPipeNotify.TryParseScatterRemovedMessage(notice.Result, out var productId, out var quiet));
        Assert.Equal(("RemoveP", true), (productId, quiet));
        // The folder goes away after the remover exits, so it is polled rather than checked once.
        Assert.True(TestEnvironment.WaitUntilGone(dir));
    }

    [Fact]
    public void RefusesWhileTheGameRunsADownloadHoldsTheProductOrTheIdDiffers()
    {
        var dir = TestEnvironment.LayOutInstall("BlockP", "game");
        var exe = ScatterRemoveManifest.GetEmbeddedExePath(dir);
        // The sleep utility is copied under the manifest's game file name, so a process with that
        // name runs for 60 seconds while the remover is tried.
        File.Copy("/bin/sleep", Path.Combine(dir, "game"));

        using (var game = System.Diagnostics.Process.Start(Path.Combine(dir, "game"), "60"))
        {
            try
            {
                Assert.Equal((int)ScatterRemoveExitCode.BlockedByRunningGame, TestEnvironment.RunRemover(exe, StringPool.GetString9()));
            }
            finally
            {
                // Killing in finally stops the sleeper from outliving a failed assertion.
                game.Kill();
            }
        }

        // The lock is released when the using block ends, so it covers only this one run.
        using (ScatterRemoveTests.HoldDownloadLock("BlockP"))
            Assert.Equal((int)ScatterRemoveExitCode.BlockedByActiveDownload, TestEnvironment.RunRemover(exe, StringPool.GetString10()));

        // A product ID that differs from the manifest is refused before anything is deleted.
        Assert.Equal((int)ScatterRemoveExitCode.ManifestMismatch, TestEnvironment.RunRemover(exe, StringPool.GetString12() + "OtherP"));
        // None of the three refusals removed the remover itself.
        Assert.True(File.Exists(exe));
    }

    [Fact]
    public void AutoSwitchRemovesEveryRegisteredProduct()
    {
        Registry.CurrentUser.DeleteSubKeyTree(Uninstall, false);
        var own = TestEnvironment.LayOutInstall("AutoOwnP");
        var bare = TestEnvironment.LayOutInstall("AutoBareP");
        Assert.True(ScatterArpRegistry.TryRegister("AutoOwnP", null, null, null, own, "own.ico", null, null));
        Assert.True(ScatterArpRegistry.TryRegister("AutoBareP", null, null, null, bare, null, null, null));
        // Without a remover of its own, the product is removed in process.
        File.Delete(ScatterRemoveManifest.GetEmbeddedExePath(bare));

        // The remover built for the tests is run directly, not a copy inside an install folder,
        // and it removes both registered products.
        Assert.Equal(0, TestEnvironment.RunRemover(TestEnvironment.RemoverExe, StringPool.GetString8(), StringPool.GetString9()));

        Assert.Empty(ScatterArpRegistry.EnumerateDorrolixProducts());
        Assert.True(TestEnvironment.WaitUntilGone(own));
        Assert.True(TestEnvironment.WaitUntilGone(bare));
    }

    [Fact]
    public void CommandLineTakesTheLastProductIdAndIgnoresUnknownArguments()
    {
        // The last product ID wins and has its quotes stripped, and the blank and unknown
        // arguments are skipped without error.
        var options = CommandLine.Parse(new[] { StringPool.GetString11() + "A", " ", "--unknown", StringPool.GetString14() + "\"B\"", StringPool.GetString10() });
        Assert.Equal("B", options.CommandLineProductId);
        Assert.True(options.Quiet);
        Assert.False(options.ScatterRemove);

        // An argument whose value is only spaces leaves the earlier ID A in place.
        var empty = CommandLine.Parse(new[] { StringPool.GetString11() + "A", StringPool.GetString13() + "  ", StringPool.GetString8() });
        Assert.Equal("A", empty.CommandLineProductId);
        Assert.True(empty.ScatterRemove);
    }
}
