// Stand-in for the Windows registry on the net10.0 build off Windows, where the real one is not
// available. Only the members that the code calls. Each key is a folder under the root that
// DORROLIX_REGISTRY_ROOT names (default: LocalApplicationData/DORROLIX.Registry); its values are
// kept in a JSON file in that folder. Names match ignoring case, as in the real registry.
#nullable enable
using System.Text.Json;

namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey CurrentUser = new(Path.Combine(RootFolder(), "HKEY_CURRENT_USER"), true);
    public static readonly RegistryKey LocalMachine = new(Path.Combine(RootFolder(), "HKEY_LOCAL_MACHINE"), true);

    private static string RootFolder()
    {
        var root = Environment.GetEnvironmentVariable("DORROLIX_REGISTRY_ROOT");
        return string.IsNullOrWhiteSpace(root)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORROLIX.Registry")
            : root;
    }
}

internal sealed class RegistryKey : IDisposable
{
    private const string ValuesFileName = ".values.json";
    private readonly string _folder;
    private readonly bool _writable;

    internal RegistryKey(string folder, bool writable)
    {
        _folder = folder;
        _writable = writable;
    }

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var folder = Resolve(name, create: false);
        return folder == null ? null : new RegistryKey(folder, writable);
    }

    public RegistryKey CreateSubKey(string name)
    {
        EnsureWritable();
        return new RegistryKey(Resolve(name, create: true)!, true);
    }

    public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
    {
        EnsureWritable();
        var folder = Resolve(name, create: false);
        if (folder == null)
        {
            if (throwOnMissingSubKey)
                throw new ArgumentException("Subkey does not exist: " + name);
            return;
        }

        Directory.Delete(folder, true);
    }

    public string[] GetSubKeyNames() =>
        Directory.Exists(_folder)
            ? Directory.GetDirectories(_folder).Select(Path.GetFileName).OfType<string>().ToArray()
            : Array.Empty<string>();

    public object? GetValue(string? name)
    {
        if (!ReadValues().TryGetValue(name ?? string.Empty, out var value))
            return null;
        return value.ValueKind == JsonValueKind.Number ? value.GetInt32() : value.GetString();
    }

    public void SetValue(string? name, object? value) => SetValue(name, value, RegistryValueKind.Unknown);

    /// <summary>
    /// This stub ignores valueKind: an int is stored as a number and any other value as its
    /// ToString text, while the real SetValue writes the given kind and, for Unknown, stores byte[]
    /// as binary and string[] as multi-string.
    /// </summary>
    public void SetValue(string? name, object? value, RegistryValueKind valueKind)
    {
        EnsureWritable();
        if (value == null)
            throw new ArgumentNullException(nameof(value));
        var values = ReadValues();
        values[name ?? string.Empty] = value is int number
            ? JsonSerializer.SerializeToElement(number)
            : JsonSerializer.SerializeToElement(value.ToString());
        WriteValues(values);
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        EnsureWritable();
        var values = ReadValues();
        if (!values.Remove(name))
        {
            if (throwOnMissingValue)
                throw new ArgumentException("Value does not exist: " + name);
            return;
        }

        WriteValues(values);
    }

    /// <summary>
    /// The body is empty, so a disposed key in this stub stays usable, while a real disposed
    /// RegistryKey throws ObjectDisposedException when it is used again.
    /// </summary>
    public void Dispose()
    {
    }

    private void EnsureWritable()
    {
        if (!_writable)
            throw new UnauthorizedAccessException("Cannot write to the registry key.");
    }

    /// <summary>Walks the backslash-separated path, matching each folder name ignoring case.</summary>
    private string? Resolve(string name, bool create)
    {
        var folder = _folder;
        foreach (var segment in name.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var match = Directory.Exists(folder)
                ? Directory.GetDirectories(folder).FirstOrDefault(d =>
                    string.Equals(Path.GetFileName(d), segment, StringComparison.OrdinalIgnoreCase))
                : null;
            if (match == null && !create)
                return null;
            folder = match ?? Path.Combine(folder, segment);
        }

        if (create)
            Directory.CreateDirectory(folder);
        return folder;
    }

    private Dictionary<string, JsonElement> ReadValues()
    {
        var path = Path.Combine(_folder, ValuesFileName);
        var values = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path))
            : null;
        return new Dictionary<string, JsonElement>(values ?? new(), StringComparer.OrdinalIgnoreCase);
    }

    private void WriteValues(Dictionary<string, JsonElement> values)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, ValuesFileName), JsonSerializer.Serialize(values));
    }
}
