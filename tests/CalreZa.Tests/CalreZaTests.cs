/*
 * Exercises the downloader's non-UI services against an in-process HttpListener on a free loopback
 * port, whose URL goes into the service URL environment variable. Each test registers answers by
 * path with Answer. ServeAsync returns 200 with the stored bytes for a known path and 404 for
 * anything else. The static constructor points logs and the registry root at a scratch folder
 * keyed by process id and starts logging once. LoadCatalogueAsync replays the loading screen's two
 * fetches and is the usual first step. Tests run one at a time because they share environment
 * variables and AppState.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using App;
using Bootstrap;
using CalreZa.Models;
using Core;
using DORROLIX.Shared.ScatterRemove;
using Localization;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalreZa.Tests;

/// <summary>
/// The downloader's jobs that touch no WPF type, against a local HTTP listener that stands in for
/// the catalogue, product and file servers (DORROLIX_SERVICE_URL points the program at it).
/// </summary>
public sealed class CalreZaTests : IDisposable
{
    /// <summary>
    /// One scratch root per test process, shared by every test; NewFolder makes uniquely suffixed
    /// folders inside it.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "calreza-tests-" + Environment.ProcessId);
    private readonly HttpListener listener = new();
    /// <summary>
    /// Answers are keyed by URL path, ignoring case; each test instance has its own dictionary.
    /// </summary>
    private readonly Dictionary<string, byte[]> answers = new(StringComparer.OrdinalIgnoreCase);
    private readonly string baseUrl;

    static CalreZaTests()
    {
        // Logs and the registry stand-in under a scratch folder; logging starts as the program's start does.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        Environment.SetEnvironmentVariable("DORROLIX_REGISTRY_ROOT", Path.Combine(Root, "registry"));
        Logger.InitializeSession([]);
    }

    public CalreZaTests()
    {
        // Binding port 0 lets the system pick a free port, which is released so HttpListener can
        // take the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        baseUrl = $"http://127.0.0.1:{port}/";
        // Set per instance, so the code under test reaches this instance's listener.
        Environment.SetEnvironmentVariable("DORROLIX_SERVICE_URL", baseUrl);
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        // The serving loop runs in the background without being awaited and ends when Dispose
        // closes the listener.
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => listener.Close();

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Once the listener is closed, GetContextAsync throws and the loop returns quietly.
            try { context = await listener.GetContextAsync(); } catch { return; }
            // Only the path is looked up, so query strings such as ?r= do not change the answer.
            bool known = answers.TryGetValue(context.Request.Url!.AbsolutePath, out byte[]? body);
            context.Response.StatusCode = known ? 200 : 404;
            if (known)
                await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Takes a full URL or a bare path, reducing a URL to its path so it meets the lookup in
    /// ServeAsync; a second call for the same path replaces the first answer.
    /// </summary>
    private void Answer(string urlOrPath, string text) => answers[Uri.TryCreate(urlOrPath, UriKind.Absolute, out Uri? u) ? u.AbsolutePath : urlOrPath] = Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// Six hex characters of a new Guid keep folders from different tests apart under the shared
    /// root.
    /// </summary>
    private static string NewFolder(string name) => Directory.CreateDirectory(Path.Combine(Root, name + Guid.NewGuid().ToString("N")[..6])).FullName;

    /// <summary>
    /// Uppercase hex of the SHA-256 of the UTF-8 text, the form the manifests below carry.
    /// </summary>
    private static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>Bencode of strings, numbers, lists and (sorted) dictionaries.</summary>
    private static string Bencode(object value) => value switch
    {
        string s => Encoding.UTF8.GetByteCount(s) + ":" + s,
        long n => "i" + n + "e",
        object[] list => "l" + string.Concat(list.Select(Bencode)) + "e",
        SortedDictionary<string, object> d => "d" + string.Concat(d.Select(p => Bencode(p.Key) + Bencode(p.Value))) + "e",
        _ => throw new ArgumentException(value.GetType().Name),
    };

    /// <summary>
    /// One torrent file entry: its length, plus its path parts as a list, in an ordinal
    /// SortedDictionary so Bencode writes the keys in sorted order.
    /// </summary>
    private static SortedDictionary<string, object> File(long length, params string[] path) => new(StringComparer.Ordinal) { ["length"] = length, ["path"] = path.Cast<object>().ToArray() };

    /// <summary>The catalogue and a product's data, as the loading screen fetches them.</summary>
    private async Task<(ProductList Catalogue, ProductData Data)> LoadCatalogueAsync()
    {
        // Start-up arguments from the string table give CreateWebStartParams the region the
        // DownloadService is built with.
        AppState.StartupArguments = StringTable.LocalizedText79();
        var service = new DownloadService(WebStartLauncher.CreateWebStartParams().Region);
        // One product, P1, whose infoData URL points back at this listener's /data/P1.
        Answer(StringTable.LocalizedText78(), "{\"products\":[{\"seq\":1,\"productId\":\"P1\",\"productFolderName\":\"Game1\",\"hdSpace\":2048,"
            + "\"infoData\":\"" + baseUrl + "data/P1\",\"serviceCode\":\"610000\",\"serviceRegion\":\"T9\"}]}");
        // baseUrl has no trailing slash; the single file is 5 bytes with the hash of hello;
        // executionPath begins with the product folder Game1.
        Answer("/data/P1", "{\"productName\":\"Game One\",\"productId\":\"P1\",\"version\":\"1.2\",\"baseUrl\":\"" + baseUrl + "files\","
            + "\"executionPath\":\"Game1/bin/game.exe\",\"files\":[{\"path\":\"Data\\\\a b.pak\",\"sizeInBytes\":5,\"sha256\":\"" + Sha256("hello") + "\"}]}");

        // GetProductList returns the list, or null with a message that then becomes the assertion
        // text.
        var (catalogue, message) = service.GetProductList();
        Assert.True(catalogue != null, message);
        return (catalogue!, await service.GetProductDataAsync(catalogue!.Products[0]));
    }

    [Fact]
    public async Task Catalogue_and_product_data_load_from_the_service()
    {
        var (catalogue, data) = await LoadCatalogueAsync();

        ProductInfo info = Assert.Single(catalogue.Products);
        Assert.Equal(("P1", "Game1", 2048L, "610000", "T9"), (info.ProductId, info.ProductFolderName, info.HdSpace, info.ServiceCode, info.ServiceRegion));
        // baseUrl fills only through the case-insensitive read, and gains its trailing separator.
        Assert.Equal(baseUrl + "files/", data.BaseUrl);
        // Plain JSON deserialisation also adds the slash, so the slash comes from ProductData
        // itself and not from the service.
        Assert.Equal(baseUrl + "files/", System.Text.Json.JsonSerializer.Deserialize<ProductData>("{\"baseUrl\":\"" + baseUrl + "files\"}")!.BaseUrl);
        // Worked case: Game1/bin/game.exe loses its leading Game1/ segment.
        Assert.Equal("bin/game.exe", data.ExecutionFileName);
        Assert.Equal(Sha256("hello"), Assert.Single(data.Files!).Sha256);
    }

    [Fact]
    public async Task Torrent_lists_files_and_their_download_urls()
    {
        var (_, data) = await LoadCatalogueAsync();
        // Two files of 5 and 3 bytes; pieces holds 20 characters, the length of one SHA-1 hash.
        var info = new SortedDictionary<string, object>(StringComparer.Ordinal)
        {
            ["files"] = new object[] { File(5, "Data", "a b.pak"), File(3, "bin", "game.exe") },
            ["name"] = "Game1",
            ["piece length"] = 16384L,
            ["pieces"] = new string('x', 20),
        };
        // The torrent is the info dictionary wrapped in an outer dictionary; Answer keeps only the
        // path of TorrentUrl.
        Answer(data.TorrentUrl, "d4:info" + Bencode(info) + "e");

        var torrent = await new DownloadService().DownloadTorrentAsync(data.TorrentUrl, data.TorrentFileName);

        // 8 = 5 + 3.
        Assert.Equal(8, torrent.TotalSize);
        // The info hash is the SHA-1 of the bencoded info dictionary exactly as written, in
        // uppercase hex.
        Assert.Equal(Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Bencode(info)))), torrent.OriginalInfoHash);
        // Path parts are joined with /; the set is sorted here because it has no fixed order.
        Assert.Equal(new[] { "Data/a b.pak", "bin/game.exe" }, FileVerifier.GetTorrentPathSet(torrent.Files!).Order(StringComparer.Ordinal));
        // The space is percent-encoded in the URL but kept as it is in the local path, which uses
        // the platform separator.
        Assert.Equal(data.BaseUrl + "Data/a%20b.pak", TorrentPathHelper.BuildUrlPath(data.BaseUrl, torrent.Files![0]));
        Assert.Equal(Path.Combine("Data", "a b.pak"), TorrentPathHelper.GetFullPath(torrent.Files[0]));
    }

    [Fact]
    public void Download_cache_is_kept_for_the_same_torrent_and_cleared_for_another()
    {
        string folder = NewFolder("cache");
        var service = new DownloadService();

        // An empty folder gives null; after a file appears the same hash keeps it, and a new hash
        // deletes it and records HASH2 in the P1 file.
        Assert.Null(service.ValidateCachedFile("P1", folder, "HASH1", true));
        System.IO.File.WriteAllText(Path.Combine(folder, "part.bin"), "xy");

        TempFileInfo? kept = service.ValidateCachedFile("P1", folder, "HASH1", true);
        Assert.Equal("part.bin", Assert.Single(kept!.FileList!).Name);

        service.ValidateCachedFile("P1", folder, "HASH2", true);
        Assert.False(System.IO.File.Exists(Path.Combine(folder, "part.bin")));
        Assert.Equal("HASH2", System.IO.File.ReadAllText(Path.Combine(folder, "P1" + StringTable.LocalizedText84())));
    }

    [Fact]
    public async Task An_interrupted_download_is_not_taken_as_complete_and_a_server_ignoring_the_range_replaces_it()
    {
        string path = Path.Combine(NewFolder("resume"), "a.pak");
        // Three of the five bytes are present; despite the manifest's modification time,
        // MarkCompletedDownloads leaves the item incomplete.
        System.IO.File.WriteAllText(path, "hel");
        var data = new ProductData { Files = [new FileManifestEntry { Path = "a.pak", SizeInBytes = 5, MtimeMs = 1_000_000_000_000 }] };
        var item = new DownloadFileInfo { FileName = "a.pak", FileSize = 5, FileUrl = baseUrl + "files/a.pak", FileSavePath = path };

        FileVerifier.MarkCompletedDownloads(data, [item]);
        Assert.False(item.Completed);
        Answer("/files/a.pak", "hello");
        // The listener sends the whole file whatever range is asked, and the result is hello, not
        // the partial bytes with more added.
        await new DownloadService().DownloadFileAsync(item, (_, _, _, _, _) => { });

        Assert.Equal(("hello", true), (System.IO.File.ReadAllText(path), item.Completed));
    }

    [Fact]
    public void Write_errors_tell_a_full_disk_from_a_file_in_use_and_a_crashed_downloader_lock_is_taken_over()
    {
        // 0x80070020 wraps the Windows sharing-violation error and 0x80070070 the disk-full error.
        var sharing = new IOException("x", unchecked((int)0x80070020));
        var full = new IOException("x", unchecked((int)0x80070070));
        Assert.Equal((false, true), (DownloadService.IsDiskFullException(sharing), DownloadService.IsFileInUseException(sharing)));
        Assert.Equal((true, false), (DownloadService.IsDiskFullException(full), DownloadService.IsFileInUseException(full)));

        // A handle held elsewhere keeps the lock alive while the downloader holding it ends without releasing it.
        using var elsewhere = new Mutex(false, StringTable.LocalizedText94() + "P-crashed");
        // The thread ends without Release, leaving the mutex abandoned, yet the later TryAcquire
        // on the test thread still succeeds.
        var crashed = new Thread(() => SingleInstance.TryAcquire("P-crashed"));
        crashed.Start();
        crashed.Join();
        Assert.True(SingleInstance.TryAcquire("P-crashed"));
        SingleInstance.Release();
    }

    [Fact]
    public void Verification_lists_foreign_missing_and_damaged_files()
    {
        string game = NewFolder("game");
        Directory.CreateDirectory(Path.Combine(game, "Data"));
        System.IO.File.WriteAllText(Path.Combine(game, "Data", "good.pak"), "good");
        System.IO.File.WriteAllText(Path.Combine(game, "Data", "bad.pak"), "tampered");
        var data = new ProductData
        {
            Files = new[] { "Data/good.pak", "Data/bad.pak", "Data/missing.pak", "old.pak" }
                .Select(p => new FileManifestEntry { Path = p, Sha256 = Sha256(p.EndsWith("good.pak") ? "good" : "bad") })
                .ToList(),
        };
        // A case-insensitive set of torrent paths that leaves out old.pak.
        var inTorrent = new HashSet<string>(["Data/good.pak", "Data/bad.pak", "Data/missing.pak"], StringComparer.OrdinalIgnoreCase);

        var found = FileVerifier.FindDamagedFiles(game, data, inTorrent).ToDictionary(i => i.GetName(), i => i.GetPriority());

        // Damaged gets High, missing gets Normal and outside the torrent gets Low; good.pak is not
        // listed.
        Assert.Equal(3, found.Count);
        Assert.Equal(ItemPriority.High, found["Data/bad.pak"]);
        Assert.Equal(ItemPriority.Normal, found["Data/missing.pak"]);
        Assert.Equal(ItemPriority.Low, found["old.pak"]);
    }

    [Fact]
    public void Settings_are_saved_encrypted_and_read_back()
    {
        // The single ConfigProvider is used through IDownloadNotifier: Notify writes
        // AppState.Config to its file and Start reads it back.
        IDownloadNotifier store = ConfigProvider.GetInstance();
        AppState.Config = new AppConfig { FileSavePath = "/games/save", GameInstallPath = "/games/install" };
        AppState.Config.Products.Add(new ProductSetting { ProductID = "P1", IfSetPath = true, FileSavePath = "/games/save/Game1" });

        store.Notify("P1");
        // The saved file does not hold the path as plain text.
        Assert.DoesNotContain("/games/save", System.IO.File.ReadAllText(AppState.ConfigFilePath));
        AppState.Config = new AppConfig();
        store.Start();

        Assert.Equal(("/games/save", "/games/install"), (AppState.Config.FileSavePath, AppState.Config.GameInstallPath));
        ProductSetting product = Assert.Single(AppState.Config.Products);
        // IfSetPath comes back false even though it was saved as true.
        Assert.Equal(("P1", false, "/games/save/Game1"), (product.ProductID, product.IfSetPath, product.FileSavePath));
        // Worked case: FileSavePath / joined with bin/app.exe gives /bin/app.exe.
        Assert.Equal("/bin/app.exe", new ProductSetting { FileSavePath = "/", ExcuteFileName = "bin/app.exe" }.InstallExcuteFilePath);

        // A file that does not decrypt is replaced by an empty one and the defaults apply.
        System.IO.File.WriteAllText(AppState.ConfigFilePath, "not a settings file");
        store.Start();
        Assert.Equal(0, new FileInfo(AppState.ConfigFilePath).Length);
        Assert.Equal(StringTable.LocalizedText592(), AppState.Config.GameInstallPath);
    }

    [Fact]
    public void Removing_one_version_override_keeps_the_others_for_the_next_start()
    {
        // Overrides work in diagnostic mode, switched on by the marker file beside the program.
        string marker = Path.Combine(AppContext.BaseDirectory, StringTable.LocalizedText117());
        // The marker is written beside the test binary and deleted in finally so later tests do
        // not run in diagnostic mode.
        System.IO.File.WriteAllText(marker, "");
        try
        {
            // Initialize runs after the marker exists, so the catalog starts in diagnostic mode.
            VersionCatalog.Initialize();
            Assert.True(VersionCatalog.SetOverride("P1", "1.3", out _));
            Assert.True(VersionCatalog.SetOverride("P2", "2.1", out _));

            Assert.True(VersionCatalog.RemoveOverride("P1", out _));
            // Reload reads the stored overrides again, so the check below sees what a next start
            // would see.
            VersionCatalog.Reload();

            Assert.Equal(new[] { ("P2", "2.1") }, VersionCatalog.GetOverrides());
            Assert.True(VersionCatalog.RemoveOverride("P2", out _));
        }
        finally
        {
            System.IO.File.Delete(marker);
            // Initializing again without the marker puts the catalog back out of diagnostic mode.
            VersionCatalog.Initialize();
        }
    }

    [Fact]
    public async Task Web_start_finds_the_product_and_its_install_manifest_names_the_registry_value()
    {
        var (catalogue, data) = await LoadCatalogueAsync();
        ProductInfo info = catalogue.Products[0];
        // The section name is the service code, a separator from the string table, then the
        // region.
        string section = info.ServiceCode + StringTable.LocalizedText322() + info.ServiceRegion;
        Answer("/GameInfo/GameInfo.ini", $"[{section}]\r\n{StringTable.LocalizedText29()}=Software\\Scatter\\BeanfunLauncher\\{StringTable.LocalizedText30()}Game1\r\n"
            + $"{StringTable.LocalizedText32()}=InstallPath\r\n");
        AppState.ProductCatalog = catalogue;
        // Pipe string of region, service code, service region and update flag; the final false
        // shows up as CheckUpdate false.
        AppState.StartupArguments = "TW|610000|T9|false";
        WebStartParaModel para = WebStartLauncher.CreateWebStartParams();
        // The product is matched by the service code and region from the catalogue, setting
        // WebStartProductId to P1.
        await WebStartLauncher.ResolveProductAsync(para, new WebStartDataModel { ServiceCode = para.ServiceCode, ServiceRegion = para.ServiceRegion }, true);
        Assert.Equal(("P1", false), (AppState.WebStartProductId, para.CheckUpdate));
        string folder = NewFolder("install");

        // The install location comes from FileSavePath and the executable name from the product
        // data.
        ScatterRemoveManifest manifest = ManifestFactory.BuildManifest("P1", data, new ProductSetting { ProductID = "P1", FileSavePath = folder }, info.ServiceCode, info.ServiceRegion);

        Assert.Equal(("P1", folder, "bin/game.exe"), (manifest.ProductId, manifest.InstallLocation, manifest.GameExecutableFileName));
        // The registry path and value name come from the keys of the served GameInfo.ini.
        Assert.Equal((@"Software\Scatter\BeanfunLauncher\Game1", "InstallPath"), (manifest.BeanfunRegistryPath, manifest.BeanfunRegistryValueName));
        // The remover accepts what the downloader records.
        Assert.True(ScatterRemoveManifestGuard.IsTrusted(manifest, "P1", folder));
        Assert.True(ScatterRemoveManifestGuard.IsBeanfunRegistryFieldTrusted(manifest.BeanfunRegistryPath, manifest.BeanfunRegistryValueName));
    }

    [Fact]
    public async Task Uninstall_command_on_the_pipe_parses_as_a_removal_request()
    {
        var (_, data) = await LoadCatalogueAsync();
        string folder = NewFolder("installed");
        // An empty file is created at the embedded exe path inside the install folder before
        // registering.
        System.IO.File.WriteAllText(ScatterRemoveManifest.GetEmbeddedExePath(folder), "");
        var setting = new ProductSetting { ProductID = "P1", FileSavePath = folder };
        // Register writes an entry under the current user's Uninstall key, named from the
        // sanitized product id.
        Assert.True(ArpRegistryGateway.Register("P1", data, setting, "610000", "T9", Path.Combine(folder, "game.exe")));
        using RegistryKey entry = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + ScatterArpRegistry.SanitizeProductIdForRegistryKey("P1"))!;

        // The uninstall command starts the downloader; that second instance hands its command line on as the request.
        string command = (string)entry.GetValue("UninstallString")!;
        // The command begins with the running process's quoted path and the remove flag.
        Assert.StartsWith($"\"{Environment.ProcessPath}\" --remove-scatter ", command);
        Assert.True(ScatterRemoveArgs.TryParseLine(command, out ScatterRemoveArgs? request));
        // The normal command parses as a non-silent removal of P1, and the quiet one parses as
        // silent.
        Assert.Equal(("P1", false), (request!.Target(), request.Silent()));
        Assert.True(ScatterRemoveArgs.TryParseLine((string)entry.GetValue("QuietUninstallString")!, out request));
        Assert.True(request!.Silent());
    }
}
