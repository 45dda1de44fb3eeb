/*
 * Tests the remover's library pieces in process. The bundle writer copies the remover files and
 * writes a manifest, and the heal pass puts back a missing file and the product ID. The guard
 * accepts an install folder, a product ID or a registry field only when it matches the manifest's
 * rules. The uninstall registry entry is registered and removed here, the core deletes an install
 * folder at once, and the shortcut ini reader parses entries. `HoldDownloadLock` is also used by
 * `RemoverProgramTests` to make a download appear to be running.
 */
using DORROLIX.Shared.ScatterRemove;
using DORROLIX.Shared.ScatterRemove.Shortcuts;
using Microsoft.Win32;
using Xunit;

namespace DORROLIX.Shared.Tests;

public class ScatterRemoveTests
{
    [Fact]
    public void BundleWriterCopiesTheRemoverAndRecordsTheFolderInTheManifest()
    {
        var dir = TestEnvironment.LayOutInstall("BundleP");

        // Every file the bundle needs must be present after the layout.
        foreach (var file in ScatterRemoveConstants.BundleFileNames)
            Assert.True(File.Exists(Path.Combine(dir, file)), file);
        Assert.True(ScatterRemoveManifest.TryReadFromDirectory(dir, out var manifest));
        Assert.Equal("BundleP", manifest!.ProductId);
        Assert.Equal(Path.GetFullPath(dir), manifest.InstallLocation);
        // The product ID is compared without regard to case, and a trailing separator on the
        // folder does not matter.
        Assert.True(ScatterRemoveManifestGuard.IsTrusted(manifest, "bundlep", dir + Path.DirectorySeparatorChar));
        Assert.False(ScatterRemoveManifestGuard.IsTrusted(manifest, "OtherP", dir));
        // A different folder is rejected even when the product ID matches.
        Assert.False(ScatterRemoveManifestGuard.IsTrusted(manifest, "BundleP", TestEnvironment.NewFolder("elsewhere")));

        // A manifest copied from another product is replaced by the heal pass.
        new ScatterRemoveManifest { ProductId = "OtherP", InstallLocation = dir }.WriteTo(dir);
        // Removing the library forces the heal pass to copy the remover files again, as well as
        // rewrite the manifest.
        File.Delete(Path.Combine(dir, ScatterRemoveConstants.ManagedDllFileName));
        Assert.True(ScatterInstallBundleWriter.TryHealBundle(dir, new ScatterRemoveManifest { ProductId = "BundleP" }, TestEnvironment.RemoverExe));
        Assert.True(File.Exists(Path.Combine(dir, ScatterRemoveConstants.ManagedDllFileName)));
        Assert.True(ScatterRemoveManifest.TryRead(dir, out var healed));
        Assert.Equal("BundleP", healed!.ProductId);
    }

    [Fact]
    public void GuardTrustsOnlyTheRecordedFolderAndAllowedRegistryValues()
    {
        var dir = TestEnvironment.NewFolder("guard");
        var manifest = new ScatterRemoveManifest { ProductId = "P", InstallLocation = dir };
        // The folder is deleted so that the path can be resolved without it existing.
        Directory.Delete(dir);

        Assert.True(ScatterRemoveManifestGuard.TryResolveTrustedInstallPath(dir, manifest, out var full));
        Assert.Equal(Path.GetFullPath(dir), full);
        // The scratch root, a parent of the recorded folder, is not trusted.
        Assert.False(ScatterRemoveManifestGuard.TryResolveTrustedInstallPath(TestEnvironment.Root, manifest, out _));

        // The key prefix matches whatever its case, but it must end in a product segment that is
        // not empty, must sit under the expected tree, and must have a value name that is not
        // blank.
        Assert.True(ScatterRemoveManifestGuard.IsBeanfunRegistryFieldTrusted(@"software\scatter\BeanfunLogin\P", "Path"));
        Assert.False(ScatterRemoveManifestGuard.IsBeanfunRegistryFieldTrusted(@"Software\Scatter\BeanfunLogin\", "Path"));
        Assert.False(ScatterRemoveManifestGuard.IsBeanfunRegistryFieldTrusted(@"Software\Microsoft\Windows\Run", "Path"));
        Assert.False(ScatterRemoveManifestGuard.IsBeanfunRegistryFieldTrusted(@"Software\Scatter\BeanfunLogin\P", " "));

        // A second ID that differs from the manifest fails the check, while a null is skipped and
        // p matches P whatever its case.
        Assert.False(ScatterRemoveManifestGuard.TryValidateProductId(manifest, "P", "Q"));
        Assert.True(ScatterRemoveManifestGuard.TryValidateProductId(manifest, null, "p"));
    }

    [Fact]
    public void UninstallEntryPointsAtTheEmbeddedRemover()
    {
        var dir = TestEnvironment.LayOutInstall("Arp/P");

        Assert.True(ScatterArpRegistry.TryRegister("Arp/P", "Game", "1.0", null, dir, "game.ico", "610074", "T9"));
        Assert.True(ScatterArpRegistry.Exists("Arp/P"));
        // The slash in the product ID becomes an underscore in the key name.
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Arp_P")!)
            Assert.Equal($"\"{Environment.ProcessPath}\" --remove-scatter \"{Path.Combine(dir, ScatterRemoveConstants.ExecutableFileName)}\" --quiet", key.GetValue("QuietUninstallString"));
        // The install folder maps back to the product ID, and the service code and channel stored
        // at registration are read back.
        Assert.Equal("Arp/P", ScatterArpRegistry.TryGetProductIdForInstallLocation(dir));
        Assert.Equal(("610074", "T9"), ScatterArpRegistry.TryGetDorrolixServiceInfo("Arp/P"));

        Assert.True(ScatterArpRegistry.TryUnregister("Arp/P"));
        Assert.False(ScatterArpRegistry.Exists("Arp/P"));
        Assert.DoesNotContain(ScatterArpRegistry.EnumerateDorrolixProducts(), e => e.ProductId == "Arp/P");
    }

    [Fact]
    public async Task CoreRemovesImmediatelyAndRefusesAnUntrustedPath()
    {
        var dir = TestEnvironment.LayOutInstall("CoreP");
        Assert.True(ScatterRemoveManifest.TryRead(dir, out var manifest));
        // Each call builds options against the same manifest, with the install folder as the
        // default location of the remover.
        ScatterRemoveOptions Options(string? commandLineId = null, string? exeDir = null) => new()
        {
            Manifest = manifest!,
            CommandLineProductId = commandLineId,
            EmbeddedExeDirectory = exeDir ?? dir,
            DeleteMode = ScatterRemoveDeleteMode.Immediate,
        };

        // A remover that sits outside the recorded install folder is refused, and the folder is
        // left alone.
        Assert.Equal(ScatterRemoveExitCode.Error, await ScatterRemoveCore.ExecuteAsync(Options(exeDir: TestEnvironment.Root)));
        Assert.True(Directory.Exists(dir));

        // The lower-case ID still matches, and Immediate mode deletes the folder before the call
        // returns, so no polling is needed.
        Assert.Equal(ScatterRemoveExitCode.Success, await ScatterRemoveCore.ExecuteAsync(Options("corep")));
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void ShortcutIniEntriesKeepTheirLinkNameWhenTheExeIsGone()
    {
        var dir = TestEnvironment.NewFolder("ini");
        File.WriteAllText(Path.Combine(dir, "game.exe"), "");
        File.WriteAllLines(Path.Combine(dir, ResourceStrings.Be()), new[]
        {
            "; comment", "orphan=1",
            "[Play]", Pair(ResourceStrings.Bt(), "Play Game"), Pair(ResourceStrings.BU(), "game.exe"), Pair(ResourceStrings.BW(), "/abs"),
            "[Gone]", Pair(ResourceStrings.Bt(), "Old Game"), Pair(ResourceStrings.BU(), "bin/old.exe"),
            "[Site]", Pair(ResourceStrings.Bs(), " " + ResourceStrings.BT().ToLowerInvariant()), Pair(ResourceStrings.Bt(), "Home"),
            Pair(ResourceStrings.e(), "https://example.test/"), Pair(ResourceStrings.Bv(), ResourceStrings.BG()),
            "[Bad]", Pair(ResourceStrings.Bs(), ResourceStrings.BT()), Pair(ResourceStrings.Bt(), "Bad"), Pair(ResourceStrings.e(), "file:///etc/passwd"),
        });
        // The comment and the pair before any section are ignored, so only the four sections
        // become entries, keyed by section name.
        var entries = ShortcutIniReader.Parse(dir).ToDictionary(e => e.Section);

        Assert.Equal(4, entries.Count);
        Assert.True(entries["Play"].IsValid);
        // A relative file name resolves against the install folder.
        Assert.Equal(Path.Combine(dir, "game.exe"), entries["Play"].ResolvedIconFullPath);
        Assert.Equal(string.Empty, entries["Play"].DesktopFolder);
        Assert.Single(entries["Play"].Warnings);
        Assert.False(entries["Gone"].IsValid);
        // Gone is invalid because its exe is missing, yet it still keeps a link name so that an
        // old shortcut can be found.
        Assert.Equal("Old Game", entries["Gone"].SanitizedLinkFileNameStem);
        // A kind value with a leading space and in lower case is still recognised.
        Assert.Equal(ShortcutKind.Web, entries["Site"].Kind);
        Assert.True(entries["Site"].IsValid);
        Assert.Equal((false, true), (entries["Site"].CreateOnDesktop, entries["Site"].CreateOnStartMenu));
        // A file link is not accepted as a web shortcut.
        Assert.False(entries["Bad"].IsValid);
        // A folder with no ini yields no entries.
        Assert.Empty(ShortcutIniReader.Parse(TestEnvironment.NewFolder("noini")));
    }

    private static string Pair(string key, string value) => key + "=" + value;

    /// <summary>Holds the product's download mutex on another thread, as a running download does.</summary>
    internal static IDisposable HoldDownloadLock(string productId)
    {
        // The mutex is taken and released on its own thread, because a mutex must be released by
        // the thread that owns it, and the test thread moves on.
        var taken = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            using var mutex = new Mutex(true, @"Global\DORROLIX_ScatterDL_Lock_" + productId);
            taken.Set();
            release.Wait();
            mutex.ReleaseMutex();
        });
        thread.Start();
        // Waiting here makes sure the mutex is held before the caller runs the remover.
        taken.Wait();
        // Dispose signals the thread and joins it, so the mutex is free before the next step.
        return new Releaser(() => { release.Set(); thread.Join(); });
    }

    private sealed class Releaser(Action release) : IDisposable
    {
        public void Dispose() => release();
    }
}
