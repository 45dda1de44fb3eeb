/*
 * Sets up one scratch folder per test process under the temp path, with a registry root, a home
 * folder holding Desktop and data, and install folders. The module initializer points the
 * environment variables used for these at that folder before any test runs, and child remover
 * processes inherit them. The helpers create uniquely named folders, lay out an install with a
 * manifest, run a remover and wait for it, and poll until a folder is deleted. Parallel test runs
 * are disabled because the tests share these folders, the registry root and the process
 * environment.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using DORROLIX.Shared.ScatterRemove;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DORROLIX.Shared.Tests;

/// <summary>One scratch folder per run: registry stand-in, home (desktop) and install folders.</summary>
internal static class TestEnvironment
{
    /// <summary>
    /// The process ID keeps two test runs at the same time from sharing a folder.
    /// </summary>
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "dorrolix-shared-tests-" + Environment.ProcessId);

    internal static string RepoRoot => Metadata("RepoRoot");

    /// <summary>
    /// The path points at the remover project's build output for the same configuration as the
    /// tests.
    /// </summary>
    internal static string RemoverExe => Path.GetFullPath(Path.Combine(RepoRoot, "003_DORROLIXSharedScatterRemove", "bin",
        Metadata("Configuration"), "net10.0", ScatterRemoveConstants.ExecutableFileName));

    internal static string Desktop => Path.Combine(Root, "home", "Desktop");

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Desktop);
        Directory.CreateDirectory(Path.Combine(Root, "home", "data"));
        // These are set at module load, so later code in this process and every child process
        // started with this environment see them.
        Environment.SetEnvironmentVariable("DORROLIX_REGISTRY_ROOT", Path.Combine(Root, "registry"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "home", "data"));
    }

    internal static string NewFolder(string name)
    {
        // Eight hex characters of a new GUID keep repeated names, such as ini, from clashing.
        var dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>An install folder laid out by the installer's bundle writer.</summary>
    internal static string LayOutInstall(string productId, string? gameExecutable = null)
    {
        // The manifest records the product ID, an optional game file name, and a registry path and
        // value name built from the product ID, and the writer adds the remover files.
        var dir = NewFolder(productId);
        var manifest = new ScatterRemoveManifest
        {
            ProductId = productId,
            GameExecutableFileName = gameExecutable,
            BeanfunRegistryPath = @"Software\Scatter\BeanfunLauncher\" + productId,
            BeanfunRegistryValueName = "Path",
        };
        Assert.True(ScatterInstallBundleWriter.TryWrite(dir, manifest, RemoverExe));
        return dir;
    }

    /// <summary>Runs an installed remover the way its users do, with the cmd.exe stand-in on PATH.</summary>
    internal static int RunRemover(string exe, params string[] args)
    {
        var info = new ProcessStartInfo(exe) { UseShellExecute = false };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        // The stub hosts folder is put first on PATH so that its programs are found before the
        // system's.
        info.Environment["PATH"] = Path.Combine(RepoRoot, "stubs", "hosts") + Path.PathSeparator +
                                   Environment.GetEnvironmentVariable("PATH");
        using var process = System.Diagnostics.Process.Start(info)!;
        // A remover that runs longer than 60 seconds fails the test, instead of hanging it.
        Assert.True(process.WaitForExit(60_000));
        return process.ExitCode;
    }

    internal static bool WaitUntilGone(string path, int timeoutMs = 15_000)
    {
        var watch = Stopwatch.StartNew();
        // The folder is checked every 200 ms until it is gone or the timeout passes, and the
        // result is a final existence check.
        while (Directory.Exists(path) && watch.ElapsedMilliseconds < timeoutMs)
            Thread.Sleep(200);
        return !Directory.Exists(path);
    }

    private static string Metadata(string key) =>
        typeof(TestEnvironment).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;
}
