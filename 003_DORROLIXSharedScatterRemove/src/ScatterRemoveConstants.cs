/*
 * Holds fixed names shared by the removal components. These are the tool's own executable and its
 * runtime companion files (grouped in BundleFileNames), the manifest file name, the named-pipe
 * settings, and the registry path prefixes that ScatterBeanfunRegistry clearing is allowed to
 * touch.
 */
namespace DORROLIX.Shared.ScatterRemove
{
    public static class ScatterRemoveConstants
    {
        /// <summary>刪除工具本身之可執行檔名（非遊戲主程式）。</summary>
        public const string ExecutableFileName = "CalvaNex.exe";
        public const string ManagedDllFileName = "CalvaNex.dll";
        public const string DepsJsonFileName = "CalvaNex.deps.json";
        public const string RuntimeConfigFileName = "CalvaNex.runtimeconfig.json";
        public const string ManifestFileName = "CalvaNex.manifest.json";
        /// <summary>
        /// BundleFileNames lists the executable and its three runtime files; ManifestFileName is
        /// kept separate from it.
        /// </summary>
        public static readonly string[] BundleFileNames = new[]
        {
            ExecutableFileName,
            ManagedDllFileName,
            DepsJsonFileName,
            RuntimeConfigFileName
        };
        /// <summary>
        /// PipeName, PipeRemovedPrefix and PipeConnectTimeoutMs together configure the pipe: its
        /// name, the prefix of the message sent over it, and the connect timeout in milliseconds.
        /// </summary>
        public const string PipeName = "DownloaderPipe";
        public const string PipeRemovedPrefix = "SCATTER_REMOVED";
        public const int PipeConnectTimeoutMs = 2000;

        /// <summary>
        /// 允許清除之 Beanfun 登錄路徑前綴；manifest 指定之登錄路徑須符合其一。
        /// </summary>
        public static readonly string[] AllowedBeanfunRegistryPathPrefixes = new[]
        {
            @"Software\GachaGames\Beanfun\",
            @"Software\RuiShan\Beanfun\",
            @"Software\Beanfun\RuiShan\",
            @"Software\FasGames\Beanfun\",
            @"Software\Beanfun\FasGames\",
            @"Software\Classic_Games\Beanfun\",
            @"Software\Beanfun_Classic_Games\",
            @"Software\TalvaLin\Beanfun\",
            @"Software\Beanfun\RuiShan\",
            @"Software\Beanfun\GameLauncher\RuiShan\"
        };
    }
}
