using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace ZenriTra.Packs;

public enum PackInstallOutcome
{
    Installed,
    AlreadyInstalled,
    ChecksumFailed,
    SizeMismatch,
    /// <summary>The partial download is kept, so the next attempt resumes.</summary>
    Cancelled,
    /// <summary>Network or host failure; the partial download is kept for resume.</summary>
    NetworkFailed,
}

public sealed record PackInstallResult(PackInstallOutcome Outcome, string? InstalledPath,
    long BytesDownloadedThisRun, string? Detail);

/// <summary>Progress over the exact manifest size, so the UI shows "x of y".</summary>
public sealed record PackProgress(long BytesCompleted, long TotalBytes)
{
    public double Fraction => TotalBytes > 0 ? (double)BytesCompleted / TotalBytes : 0;
}

/// <summary>
/// Resumable, checksummed pack download. A Range request continues a
/// partial .part file; the finished file is hashed and only a digest match
/// against the manifest moves it to its final name. On a mismatch the file
/// is deleted and nothing installs.
/// </summary>
public sealed class PackDownloader
{
    readonly HttpClient _http;

    public PackDownloader(HttpClient? http = null)
    {
        // Only a client of its own gets the long timeout; a caller's client may already have
        // sent a request, after which HttpClient refuses the change.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
    }

    public static string InstalledPath(string packsRoot, PackEntry pack) =>
        Path.Combine(packsRoot, pack.Id + ".pack");

    /// <summary>The folder of its own that an installed pack, a zip archive of a models folder,
    /// is unpacked into.</summary>
    public static string UnpackedDir(string packsRoot, PackEntry pack) =>
        Path.Combine(packsRoot, pack.Id);

    static string PartialPath(string packsRoot, PackEntry pack) =>
        Path.Combine(packsRoot, pack.Id + ".part");

    public static bool IsInstalled(string packsRoot, PackEntry pack) =>
        File.Exists(InstalledPath(packsRoot, pack));

    /// <summary>Deletes the installed pack file, its unpacked folder and any partial download.</summary>
    public static void Remove(string packsRoot, PackEntry pack)
    {
        foreach (var p in new[] { InstalledPath(packsRoot, pack), PartialPath(packsRoot, pack) })
            if (File.Exists(p)) File.Delete(p);
        if (Directory.Exists(UnpackedDir(packsRoot, pack))) Directory.Delete(UnpackedDir(packsRoot, pack), true);
    }

    /// <summary>Bytes already staged for a cancelled download, for the UI to state honestly.</summary>
    public static long ResumableBytes(string packsRoot, PackEntry pack)
    {
        var part = PartialPath(packsRoot, pack);
        return File.Exists(part) ? new FileInfo(part).Length : 0;
    }

    public async Task<PackInstallResult> InstallAsync(PackEntry pack, string packsRoot,
        IProgress<PackProgress>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(packsRoot);
        var installed = InstalledPath(packsRoot, pack);
        var partial = PartialPath(packsRoot, pack);

        // An existing installed file is trusted without rehashing; Remove is the way to force a
        // fresh download.
        if (File.Exists(installed))
            return new PackInstallResult(PackInstallOutcome.AlreadyInstalled, installed, 0, "already installed");

        var resumeFrom = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
        // A partial file as long as the pack or longer would make the Range start at or past the
        // end, which the server refuses, so it is discarded and the download restarts.
        if (resumeFrom >= pack.SizeBytes)
        {
            File.Delete(partial);     // a file the pack's size or larger is no partial
            resumeFrom = 0;
        }

        long written;
        try
        {
            // On a non-success status, a size mismatch or an I/O error the partial file stays on
            // disk, so a later call resumes from its length.
            written = await FetchAsync(pack, partial, resumeFrom, progress, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancel keeps the partial file, so the next attempt resumes, and the
            // catalog stays intact because nothing was installed.
            return new PackInstallResult(PackInstallOutcome.Cancelled, null, 0,
                "cancelled; partial download kept for resume");
        }
        catch (SizeMismatchException ex)
        {
            return new PackInstallResult(PackInstallOutcome.SizeMismatch, null, 0, ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            return new PackInstallResult(PackInstallOutcome.NetworkFailed, null, 0, ex.Message);
        }

        // Cancellation during hashing is not caught here and propagates to the caller, leaving the
        // complete partial file in place.
        var digest = await Sha256Async(partial, ct).ConfigureAwait(false);
        if (!string.Equals(digest, pack.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(partial); // a corrupt file is never resumed from
            // Manifest and computed digests are both 64 characters, so slicing the first 16 cannot
            // throw.
            return new PackInstallResult(PackInstallOutcome.ChecksumFailed, null, written,
                $"SHA-256 mismatch: manifest {pack.Sha256[..16]}..., downloaded {digest[..16]}.... " +
                "Nothing was installed and the bundled engine is unchanged.");
        }

        // The move happens only after the digest matches, so the installed name never holds
        // unverified bytes.
        File.Move(partial, installed, overwrite: true);
        return new PackInstallResult(PackInstallOutcome.Installed, installed, written, null);
    }

    async Task<long> FetchAsync(PackEntry pack, string partial, long resumeFrom,
        IProgress<PackProgress>? progress, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, pack.Url);
        if (resumeFrom > 0)
            request.Headers.Range = new RangeHeaderValue(resumeFrom, null);

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // 200 means the server ignored the Range header: restart, never append.
        var continuing = response.StatusCode == HttpStatusCode.PartialContent;
        // On a 200 the body is the whole file, so the write starts at zero and the old partial
        // content is truncated.
        var startAt = continuing ? resumeFrom : 0L;
        var expectedRemaining = response.Content.Headers.ContentLength;
        // The total is checked before anything is written, so a mismatched offer leaves the
        // existing partial file untouched. A missing Content-Length skips the check, leaving the
        // hash as the only guard.
        if (expectedRemaining is { } n && startAt + n != pack.SizeBytes)
        {
            throw new SizeMismatchException(
                $"server offers {startAt + n} bytes but the shipped manifest says {pack.SizeBytes}; refusing to download");
        }

        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // Open rather than Create keeps the bytes already staged; the Seek then appends after
        // them.
        await using var dest = new FileStream(partial,
            startAt > 0 ? FileMode.Open : FileMode.Create, FileAccess.Write, FileShare.None);
        if (startAt > 0)
            dest.Seek(startAt, SeekOrigin.Begin);
        else
            dest.SetLength(0);

        var buffer = new byte[81920];
        // Progress counts from the resume offset, e.g. resuming at 300 MB of a 1 GB pack reports
        // 0.29 before any new bytes arrive.
        long completed = startAt, writtenThisRun = 0;
        int read;
        while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
        {
            await dest.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            completed += read;
            writtenThisRun += read;
            progress?.Report(new PackProgress(completed, pack.SizeBytes));
        }
        await dest.FlushAsync(ct).ConfigureAwait(false);
        // Only bytes from this run are returned, so a resumed install reports less than the pack
        // size.
        return writtenThisRun;
    }

    static async Task<string> Sha256Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        // Lowercase hex here; the comparison against the manifest is case-insensitive anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    sealed class SizeMismatchException : Exception
    {
        public SizeMismatchException(string message) : base(message) { }
    }
}
