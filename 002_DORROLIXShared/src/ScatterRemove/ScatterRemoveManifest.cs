using System.IO;
using System.Text.Json;

namespace DORROLIX.Shared.ScatterRemove;

/// <summary>
/// 安裝目錄內 ScatterRemove 套件旁的 manifest（JSON）：記錄產品、安裝路徑、主 exe 與 Beanfun 登錄值。
/// </summary>
public sealed class ScatterRemoveManifest
{
    public string ProductId { get; set; } = string.Empty;

    /// <summary>Absolute install folder; set by the bundle writer before the file is written.</summary>
    public string? InstallLocation { get; set; }

    /// <summary>Main game exe, relative to the install folder.</summary>
    public string? GameExecutableFileName { get; set; }

    /// <summary>HKCU sub-key whose value is cleared on removal.</summary>
    public string? BeanfunRegistryPath { get; set; }

    public string? BeanfunRegistryValueName { get; set; }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string GetEmbeddedExePath(string directory) =>
        Path.Combine(directory, ScatterRemoveConstants.ExecutableFileName);

    public static string GetManifestPath(string directory) =>
        Path.Combine(directory, ScatterRemoveConstants.ManifestFileName);

    public static bool TryRead(string directory, out ScatterRemoveManifest? manifest) =>
        TryReadFromDirectory(directory, out manifest);

    /// <summary>Reads the manifest beside the bundle; a missing or unreadable file gives false.</summary>
    public static bool TryReadFromDirectory(string? directory, out ScatterRemoveManifest? manifest)
    {
        manifest = null;
        if (string.IsNullOrWhiteSpace(directory))
            return false;

        try
        {
            var path = GetManifestPath(directory);
            if (!File.Exists(path))
                return false;

            manifest = JsonSerializer.Deserialize<ScatterRemoveManifest>(File.ReadAllText(path), JsonOptions);
            return manifest != null;
        }
        catch (Exception ex)
        {
            ScatterRemoveLog.Write($"[DORROLIXScatterRemove] 無法讀取 manifest：{directory} | {ex.Message}");
            manifest = null;
            return false;
        }
    }

    public void WriteTo(string directory)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(GetManifestPath(directory), JsonSerializer.Serialize(this, JsonOptions));
    }
}
