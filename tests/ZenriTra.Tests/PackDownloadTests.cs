/*
 * Checks PackDownloader against a local PackServer serving 300,000 random bytes. Entry builds a
 * catalogue entry whose size, SHA-256 and URL match those bytes unless a test overrides one. The
 * first tests cover a fresh install, resuming from a staged .part file, a fully staged file, and
 * refusals on checksum, size and an unreachable host. The last test drives SettingsViewModel from
 * download to removal. It checks that the captions and the About line follow the installed pack
 * and that a scan reads through the pack's models.
 */
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using ZenriTra.Core;
using ZenriTra.Ocr;
using ZenriTra.Packs;
using ZenriTra.Shell;
using ZenriTra.Shell.Licensing;
using ZenriTra.Shell.Settings;
using ZenriTra.Shell.ViewModels;
using ZenriTra.Stubs;

namespace ZenriTra.Tests;

/// <summary>
/// The engine pack downloaded from the stand-in host on 127.0.0.1. In the Shell collection, since
/// Settings installs into the shared per-user packs folder that the other Shell tests read.
/// </summary>
[Collection("Shell")]
public class PackDownloadTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zenritra-packs-").FullName;
    /// <summary>
    /// Random content means the expected hash can only come from these very bytes.
    /// </summary>
    private readonly byte[] _pack = RandomNumberGenerator.GetBytes(300_000);
    private readonly PackServer _server;

    public PackDownloadTests()
    {
        var file = Path.Combine(_dir, "high-accuracy.bin");
        File.WriteAllBytes(file, _pack);
        // The server is disposed before the folder it serves from is deleted.
        _server = new PackServer(file);
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Each argument left null takes the value matching the served pack.
    /// </summary>
    private PackEntry Entry(long? size = null, string? sha256 = null, string? url = null) =>
        new("high-accuracy", "High-accuracy scan engine", "1.0", size ?? _pack.Length,
            sha256 ?? Convert.ToHexString(SHA256.HashData(_pack)), url ?? _server.Url);

    [Fact]
    public async Task A_pack_installs_and_a_partial_download_resumes()
    {
        var root = Path.Combine(_dir, "fresh");
        // The root folder does not exist yet; the install succeeds without it being created first.
        var fresh = await new PackDownloader().InstallAsync(Entry(), root);
        Assert.Equal(PackInstallOutcome.Installed, fresh.Outcome);
        Assert.Equal(_pack, File.ReadAllBytes(fresh.InstalledPath!));

        // A third staged already: only the rest is fetched, and the whole checks out.
        root = Path.Combine(_dir, "resumed");
        Directory.CreateDirectory(root);
        // A staged download is the pack id plus ".part" in the install root.
        File.WriteAllBytes(Path.Combine(root, "high-accuracy.part"), _pack[..100_000]);
        var resumed = await new PackDownloader().InstallAsync(Entry(), root);
        Assert.Equal(PackInstallOutcome.Installed, resumed.Outcome);
        // Only the missing part is fetched: 300,000 minus 100,000 staged is 200,000 bytes.
        Assert.Equal(_pack.Length - 100_000, resumed.BytesDownloadedThisRun);
        Assert.Equal(_pack, File.ReadAllBytes(resumed.InstalledPath!));
        // The staged file is removed once the install completes.
        Assert.False(File.Exists(Path.Combine(root, "high-accuracy.part")));

        // The whole pack staged, as when hashing was cancelled, through a client already in use.
        root = Path.Combine(_dir, "staged");
        Directory.CreateDirectory(root);
        File.WriteAllBytes(Path.Combine(root, "high-accuracy.part"), _pack);
        using var shared = new HttpClient();
        (await shared.GetAsync(_server.Url)).Dispose();
        var staged = await new PackDownloader(shared).InstallAsync(Entry(), root);
        Assert.Equal(PackInstallOutcome.Installed, staged.Outcome);
        Assert.Equal(_pack, File.ReadAllBytes(staged.InstalledPath!));
    }

    [Fact]
    public async Task A_wrong_checksum_a_wrong_size_and_a_host_that_is_down_install_nothing()
    {
        var root = Path.Combine(_dir, "refused");
        // Sixty-four zeros will not match the hash of the random bytes; the folder is left with no
        // files, not even a partial one.
        var bad = await new PackDownloader().InstallAsync(Entry(sha256: new string('0', 64)), root);
        Assert.Equal(PackInstallOutcome.ChecksumFailed, bad.Outcome);
        Assert.Empty(Directory.GetFiles(root));

        // The catalogue claims one byte more than the server sends.
        var size = await new PackDownloader().InstallAsync(Entry(size: _pack.Length + 1), root);
        Assert.Equal(PackInstallOutcome.SizeMismatch, size.Outcome);
        Assert.Empty(Directory.GetFiles(root));

        // A port that was free a moment ago and has nothing listening on it now.
        var closed = new TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var down = await new PackDownloader().InstallAsync(Entry(url: $"http://127.0.0.1:{port}/high-accuracy.pack"), root);
        Assert.Equal(PackInstallOutcome.NetworkFailed, down.Outcome);
        // A failed download must not leave the pack looking installed.
        Assert.False(PackDownloader.IsInstalled(root, Entry()));
    }

    [Fact]
    public async Task Settings_downloads_the_offered_pack_the_scans_read_with_it_and_removes_it_again()
    {
        // The pack: the bundled models folder zipped.
        var zip = Path.Combine(_dir, "high-accuracy.zip");
        // The bundled models are zipped without the base folder, so the model files sit at the
        // zip's root.
        ZipFile.CreateFromDirectory(ShellPaths.BundledModelsDir, zip, CompressionLevel.NoCompression, false);
        using var server = new PackServer(zip);
        // The entry's size and hash are taken from the zip so the download checks out.
        var e = Entry(new FileInfo(zip).Length, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))), server.Url);
        var catalogue = Path.Combine(_dir, "packs.json");
        // In a $$ raw string, double braces interpolate and single braces stay as JSON.
        File.WriteAllText(catalogue, $$"""
            [{ "id": "{{e.Id}}", "displayName": "{{e.DisplayName}}", "version": "1.0", "sizeBytes": {{e.SizeBytes}}, "sha256": "{{e.Sha256}}", "url": "{{e.Url}}" }]
            """);
        // The preference is saved so that ScanModelsDir, reading the store later, chooses the
        // pack.
        var settings = new AppSettings { ScanEnginePreference = ScanEnginePreference.ForceHighAccuracyPack };
        var store = new SettingsStore(Path.Combine(_dir, "settings.json"));
        Assert.True(store.Save(settings));
        var vm = new SettingsViewModel(store, new TrialLicenseGate(true), () => PackCatalog.Load(catalogue));
        var about = new AboutViewModel(new TrialLicenseGate(true), settings);
        var raised = new List<string?>();
        vm.PropertyChanged += (_, a) => raised.Add(a.PropertyName);
        // Captions are taken before the download so the test can show removal restores them
        // exactly.
        var available = vm.PackCaption;
        var bundled = vm.EngineCaption;
        Assert.StartsWith(Strings.About_EngineBundled, about.EngineLine);

        await vm.DownloadPackAsync();
        // The download lands as high-accuracy.pack in the shared per-user packs root.
        Assert.True(File.Exists(Path.Combine(ShellPaths.PacksRoot, "high-accuracy.pack")));
        Assert.NotEqual(available, vm.PackCaption);
        // After the download the status message shows the same text as the pack caption.
        Assert.Equal(vm.PackCaption, vm.StatusMessage);
        Assert.NotEqual(bundled, vm.EngineCaption);
        // The About view built from the same settings now names the high-accuracy engine.
        Assert.StartsWith(Strings.About_EngineHighAccuracy, about.EngineLine);
        Assert.Contains(nameof(vm.PackCaption), raised);
        Assert.Contains(nameof(vm.EngineCaption), raised);

        // The next start builds its OCR engine on the pack's models, and the scan reads through it.
        var packModels = SettingsViewModel.ScanModelsDir(store.Load(), () => PackCatalog.Load(catalogue));
        Assert.Equal(Path.Combine(ShellPaths.PacksRoot, "high-accuracy"), packModels);
        using (var ocr = new PaddleOcrEngine(packModels!))
        {
            var scan = new ZenriTraEngine(ocr: ocr).Process(Path.Combine(AppContext.BaseDirectory, "data", "specimen-scan.pdf"));
            Assert.Equal(ExtractionRoute.Ocr, scan.Route);
            // The registration number of the scanned specimen, read through OCR on the pack's
            // models.
            Assert.Equal("9900000000000002", scan.Field("registration_number")?.Value);
        }

        // Removal deletes the pack file and its models folder, and scan models fall back to the
        // bundled folder.
        vm.RemovePackCommand.Execute(null);
        Assert.False(File.Exists(Path.Combine(ShellPaths.PacksRoot, "high-accuracy.pack")));
        Assert.Equal(available, vm.PackCaption);
        Assert.Equal(bundled, vm.EngineCaption);
        Assert.StartsWith(Strings.About_EngineBundled, about.EngineLine);
        Assert.False(Directory.Exists(packModels));
        Assert.Equal(ShellPaths.BundledModelsDir, SettingsViewModel.ScanModelsDir(store.Load(), () => PackCatalog.Load(catalogue)));
    }
}
