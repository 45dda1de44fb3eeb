/*
 * Holds the names shared by the remover tool and the downloader: the files that make up the
 * remover bundle, the manifest name, the pipe settings, and the registry path prefixes the remover
 * may touch.
 */
namespace DORROLIX.Shared.ScatterRemove;

/// <summary>
/// Scatter 移除工具與 DORROLIX 下載器共用常數。
/// </summary>
public static class ScatterRemoveConstants
{
    public const string ExecutableFileName = "DORROLIXScatterRemove.exe";
    public const string ManagedDllFileName = "DORROLIXScatterRemove.dll";
    public const string DepsJsonFileName = "DORROLIXScatterRemove.deps.json";
    public const string RuntimeConfigFileName = "DORROLIXScatterRemove.runtimeconfig.json";
    public const string ManifestFileName = "DORROLIXScatterRemove.manifest.json";

    /// <summary>The shared library that the tool references.</summary>
    public const string SharedDllFileName = "DORROLIX.Shared.dll";

    /// <summary>
    /// The app host, managed dll, deps and runtimeconfig files that a framework-dependent .NET app
    /// needs to start, plus the shared library. The manifest is written separately rather than
    /// copied.
    /// </summary>
    public static readonly string[] BundleFileNames =
    [
        ExecutableFileName,
        ManagedDllFileName,
        DepsJsonFileName,
        RuntimeConfigFileName,
        SharedDllFileName,
    ];

    public const string PipeName = "DownloaderPipe";
    public const string PipeRemovedPrefix = "SCATTER_REMOVED";
    public const int PipeConnectTimeoutMs = 2000;

    /// <summary>
    /// Each prefix ends in a backslash so it matches only whole key names. Each key appears under
    /// both the Scatter and the Scatter Games roots.
    /// </summary>
    public static readonly string[] AllowedBeanfunRegistryPathPrefixes =
    [
        @"Software\Scatter\BeanfunDeviceSecretRoot\",
        @"Software\Scatter Games\BeanfunDeviceSecretRoot\",
        @"Software\Scatter\BeanfunLauncher\",
        @"Software\Scatter\BeanfunLogin\",
        @"Software\Scatter Games\BeanfunLauncher\",
        @"Software\Scatter Games\BeanfunLogin\",
        @"Software\Scatter\BeanfunMacRecordStarter\",
        @"Software\Scatter\BeanfunOriginalGameFileOutput\",
        @"Software\Scatter Games\BeanfunMacRecordStarter\",
        @"Software\Scatter Games\BeanfunOriginalGameFileOutput\",
    ];
}
