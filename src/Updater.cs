using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace ElmeRo;

/// <summary>
/// Downloads the manifest and synchronises the game folder with it. Only the blocks that differ are
/// downloaded; blocks already present on disk are copied, and interrupted downloads resume with a
/// Range request. Progress is reported in bytes.
/// </summary>
public sealed partial class Updater
{
    private readonly HttpClient http;
    private Dictionary<string, string>? blobUrls;

    public Uri ManifestUrl { get; }
    public string GameDir { get; }
    public string InstalledPath => Path.Combine(GameDir, ".installed.json");
    private string StagingDir => Path.Combine(GameDir, ".staging");
    private string ChunkDir => Path.Combine(StagingDir, "chunks");
    private string FileDir => Path.Combine(StagingDir, "files");

    public Updater(Uri updateUrl, string gameDir)
    {
        // A link with query parameters or ending in .json points at the manifest itself; anything else counts as the folder holding it.
        bool isFile = updateUrl.Query.Length > 1 || updateUrl.AbsolutePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
        ManifestUrl = isFile ? updateUrl : new Uri(new Uri(updateUrl.AbsoluteUri.TrimEnd('/') + "/"), "manifest.json");
        GameDir = Path.GetFullPath(gameDir);
        // There is no overall timeout because block downloads can run long. The manifest fetch has
        // its own 20-second limit.
        http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ElmeRo/" + typeof(Updater).Assembly.GetName().Version);
    }

    public Manifest? LoadInstalled()
    {
        // An unreadable record counts as no installation, so every file is fetched.
        try { return File.Exists(InstalledPath) ? Manifest.Parse(File.ReadAllText(InstalledPath)) : null; }
        catch (Exception) { return null; }
    }

    public async Task<Manifest> FetchRemoteAsync(CancellationToken cancel)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        // A changing parameter breaks through caches, so that after an update the launcher
        // doesn't get an old manifest and treat itself as up to date.
        var builder = new UriBuilder(ManifestUrl);
        // UriBuilder.Query starts with '?', so it is stripped before joining. For example, "?a=1"
        // becomes "a=1&t=<ticks>".
        builder.Query = (builder.Query.Length > 1 ? builder.Query[1..] + "&" : "") + "t=" + DateTime.UtcNow.Ticks;
        using var request = new HttpRequestMessage(HttpMethod.Get, builder.Uri);
        using var response = await http.SendAsync(request, timeout.Token);
        response.EnsureSuccessStatusCode();
        var manifest = Manifest.Parse(await response.Content.ReadAsStringAsync(timeout.Token));
        blobUrls = manifest.BlobUrls;
        return manifest;
    }

    /// <summary>Address of a download block: the one the manifest gives, otherwise "blobs/" beside the manifest.</summary>
    private Uri BlobUrl(string sha256)
        => blobUrls is not null && blobUrls.TryGetValue(sha256, out var url) ? new Uri(ManifestUrl, url) : new Uri(ManifestUrl, "blobs/" + sha256);

    /// <summary>Version with any suffix cut off, e.g. "2.0.0-beta" -> 2.0.0.0; 0.0.0.0 on gibberish.</summary>
    public static Version ParseVersion(string? text)
    {
        _ = Version.TryParse((text ?? "").Trim().Split('+', '-')[0], out var v);
        return v is null ? new Version(0, 0, 0, 0) : new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
    }

    public static bool IsNewer(string? remote, string? local) => ParseVersion(remote) > ParseVersion(local);

    public string LocalPath(string manifestPath)
    {
        var path = Path.GetFullPath(Path.Combine(GameDir, manifestPath.Replace('/', Path.DirectorySeparatorChar)));
        // The separator is added to the prefix so that a sibling folder such as "Game2" next to
        // "Game" is not taken as inside it. The game folder itself is rejected too.
        if (!path.StartsWith(GameDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A path outside the game folder: " + manifestPath);
        return path;
    }

    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public Plan MakePlan(Manifest remote, Manifest? installed, bool verifyDisk)
    {
        var plan = new Plan();
        var local = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in installed?.Files ?? []) local[f.Path] = f;
        foreach (var f in remote.Files)
        {
            var path = LocalPath(f.Path);
            // A file is kept only if the recorded hash matches and the size on disk matches.
            // verifyDisk also rehashes the file's contents.
            bool ok = local.TryGetValue(f.Path, out var old) && string.Equals(old.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase)
                      && File.Exists(path) && new FileInfo(path).Length == f.Size;
            if (ok && verifyDisk) ok = string.Equals(HashFile(path), f.Sha256, StringComparison.OrdinalIgnoreCase);
            if (!ok) { plan.ToFetch.Add(f); plan.Bytes += f.Size; }
        }
        // No longer in the new manifest — these get deleted.
        var remoteSet = new HashSet<string>(remote.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        foreach (var f in local.Keys)
            if (!remoteSet.Contains(f)) plan.ToDelete.Add(f);
        return plan;
    }

    public async Task ApplyAsync(Manifest remote, Plan plan, IProgress<Progress>? progress, CancellationToken cancel)
    {
        // Block addresses come from the manifest being applied, not from whatever fetch ran last.
        blobUrls = remote.BlobUrls;
        Directory.CreateDirectory(ChunkDir);
        Directory.CreateDirectory(FileDir);
        // Blocks of the installed files: a piece that didn't change gets copied locally instead of downloaded.
        var installed = InstalledChunks();

        var done = 0L;
        foreach (var file in plan.ToFetch)
        {
            // The callback needs a fixed copy of the offset, because done grows after each file.
            // Progress is this file's start plus the bytes reported within it.
            var before = done;
            await StageFileAsync(file, installed, n => progress?.Report(new Progress(before + n, plan.Bytes, file.Path)), cancel);
            done += file.Size;
        }

        // Everything is assembled — only now move the files over and delete the ones that are no longer used.
        foreach (var file in plan.ToFetch)
        {
            var path = LocalPath(file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Moves start only after every file is staged, so a failure while staging leaves the
            // game folder unchanged.
            File.Move(StagedPath(file.Path), path, overwrite: true);
        }
        foreach (var path in plan.ToDelete)
        {
            var local = LocalPath(path);
            if (File.Exists(local)) File.Delete(local);
        }

        // Only when everything else went well: this is what the next launch counts as the version.
        var temp = InstalledPath + ".tmp";
        // Writing to a temporary file and then moving it means the record is never left
        // half-written.
        await File.WriteAllTextAsync(temp, remote.ToJson(), cancel);
        File.Move(temp, InstalledPath, overwrite: true);
        // Leftover staging files are tolerated; the next run reuses or overwrites them.
        try { Directory.Delete(StagingDir, recursive: true); } catch (IOException) { }
    }

    /// <summary>Every block of the installed files, mapped to the file and offset where it can be read.</summary>
    private Dictionary<string, (string File, long Offset)> InstalledChunks()
    {
        var map = new Dictionary<string, (string File, long Offset)>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in LoadInstalled()?.Files ?? [])
        {
            var path = LocalPath(f.Path);
            long offset = 0;
            // Where a block hash repeats, only the first place is kept. Any copy will do, because
            // each copy is checked against the hash.
            foreach (var c in f.Chunks) { map.TryAdd(c.Sha256, (path, offset)); offset += c.Size; }
        }
        return map;
    }

    private async Task StageFileAsync(FileEntry file, Dictionary<string, (string File, long Offset)> installed,
        Action<long> onBytes, CancellationToken cancel)
    {
        var staged = StagedPath(file.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(staged)!);

        // A previously cancelled staging continues: blocks already written to the staged file
        // count as done once they check out.
        bool resumed = File.Exists(staged);
        var old = LocalPath(file.Path);
        long oldLength = File.Exists(old) ? new FileInfo(old).Length : -1;
        var buffer = new byte[1 << 20];
        using (var output = new FileStream(staged, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1 << 20))
        {
            // SetLength keeps the bytes already there, which the resume check above needs, and
            // cuts off anything past the new size.
            output.SetLength(file.Size);   // the staged file gets the right size; the blocks below fill it
            long at = 0;
            foreach (var chunk in file.Chunks)
            {
                var kept = Path.Combine(ChunkDir, chunk.Sha256);
                // A block already in the resumed staged file counts once CopyChunkAsync checks it in place.
                bool done = resumed && await CopyChunkAsync(output, at, null, 0, chunk, buffer, cancel);
                // Otherwise a copy from a block downloaded last time, from the same file at the same
                // place or anywhere in an installation, doesn't have to download over the internet.
                var sources = new List<(string File, long Offset)>();
                if (File.Exists(kept)) sources.Add((kept, 0));
                // The old file can supply this block only if it reaches past the block's end.
                // oldLength is -1 when the file is missing, so this never passes then.
                if (oldLength >= at + chunk.Size) sources.Add((old, at));
                // The old file at this same offset was already added as a source above, so it is
                // not read a second time.
                if (installed.TryGetValue(chunk.Sha256, out var from) && (from.File != old || from.Offset != at)) sources.Add(from);
                foreach (var (sourceFile, offset) in sources)
                {
                    if (done) break;
                    done = await CopyChunkFromAsync(sourceFile, offset, output, at, chunk, buffer, cancel);
                }
                if (!done)
                {
                    // The callback needs its own copy of the offset, because at is declared
                    // outside the loop and keeps moving.
                    var chunkStart = at;
                    await DownloadChunkAsync(chunk, kept, n => onBytes(chunkStart + n), cancel);
                    done = await CopyChunkFromAsync(kept, 0, output, at, chunk, buffer, cancel);
                }
                if (!done)
                    throw new InvalidDataException("Nie udało się zapisać pliku " + file.Path + ".");
                await output.FlushAsync(cancel);
                // Flushing first means the staged file holds the block before its downloaded copy
                // is removed. File.Delete does nothing when no such copy exists.
                File.Delete(kept);
                at += chunk.Size;
                onBytes(at);
            }
        }
        // The blocks each matched their checksums, so this whole-file hash is the last check. On a
        // mismatch the staged file is deleted, so the next run doesn't resume from it.
        if (!string.Equals(HashFile(staged), file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(staged);
            throw new InvalidDataException("Plik " + file.Path + " nie zgadza się z sumą kontrolną.");
        }
    }

    private static async Task<bool> CopyChunkFromAsync(string path, long offset, Stream? target, long at, ChunkEntry chunk, byte[] buffer, CancellationToken cancel)
    {
        try
        {
            using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            return await CopyChunkAsync(source, offset, target, at, chunk, buffer, cancel);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Copies a block to its place (<paramref name="target"/>, null just checks it), checking its checksum.</summary>
    private static async Task<bool> CopyChunkAsync(Stream source, long offset, Stream? target, long at, ChunkEntry chunk, byte[] buffer, CancellationToken cancel)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Positions are always set explicitly, because the same staged stream is both checked and
        // written at varying offsets.
        source.Position = offset;
        if (target is not null) target.Position = at;
        long left = chunk.Size;
        while (left > 0)
        {
            int read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), cancel);
            // A source that ends before the block does simply doesn't match.
            if (read == 0) return false;
            hash.AppendData(buffer, 0, read);
            if (target is not null) await target.WriteAsync(buffer.AsMemory(0, read), cancel);
            left -= read;
        }
        // Convert.ToHexString returns uppercase, so the comparison has to ignore case.
        return string.Equals(Convert.ToHexString(hash.GetHashAndReset()), chunk.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The rest of the block, from where the partial copy ends; false when pieces can't be requested that way.</summary>
    private async Task<bool> FetchPartAsync(ChunkEntry chunk, string part, Action<long> onBytes, CancellationToken cancel)
    {
        long size = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A partial copy longer than the block can never match.
        if (size > chunk.Size) return false;

        HttpResponseMessage? response = null;
        try
        {
            // When the partial copy is already full-length, no request is sent and only the
            // existing bytes are checked.
            if (size < chunk.Size)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, BlobUrl(chunk.Sha256));
                if (size > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(size, null);
                response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
                if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable) return false;
                response.EnsureSuccessStatusCode();
                if (response.Content.Headers.ContentType?.MediaType == "text/html")
                    throw new HttpRequestException("Serwer z plikami gry odesłał stronę zamiast pliku (Google Drive mógł chwilowo zablokować pobieranie). Spróbuj za jakiś czas.");
                // Setting size to 0 makes the partial copy be reopened with FileMode.Create, which
                // truncates it before the full body is written.
                if (response.StatusCode != System.Net.HttpStatusCode.PartialContent) size = 0;   // server ignored the request — download in full
                else if (response.Content.Headers.ContentRange?.From != size) return false;      // wrong part's place
            }

            // What is already in the partial copy goes into the checksum first; the rest is appended after it.
            using var output = new FileStream(part, size > 0 ? FileMode.Open : FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[1 << 20];
            long downloaded = 0;
            // The bytes already in the partial copy are hashed again, so the final checksum covers
            // the whole block and not just the part appended now.
            for (int read; downloaded < size && (read = await output.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, size - downloaded)), cancel)) > 0;)
                { hash.AppendData(buffer, 0, read); downloaded += read; }
            onBytes(downloaded);
            if (response is not null)
            {
                using var source = await response.Content.ReadAsStreamAsync(cancel);
                for (int read; (read = await source.ReadAsync(buffer.AsMemory(), cancel)) > 0;)
                {
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                    downloaded += read;
                    onBytes(downloaded);
                }
            }
            // The block counts only if both the length and the checksum match.
            return downloaded == chunk.Size && string.Equals(Convert.ToHexString(hash.GetHashAndReset()), chunk.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            response?.Dispose();
        }
    }

    private string StagedPath(string manifestPath)
    {
        // Same relative layout as in the game folder, but inside the staging folder.
        var relative = Path.GetRelativePath(GameDir, LocalPath(manifestPath));
        return Path.Combine(FileDir, relative);
    }

    /// <summary>Downloads the new launcher to the side; checked against the checksum from the manifest.</summary>
    public async Task<string> DownloadLauncherAsync(FileEntry launcher, string folder, CancellationToken cancel)
    {
        var target = Path.Combine(folder, "ElmeRo.new.exe");
        using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            foreach (var chunk in launcher.Chunks)
            {
                var piece = target + "." + chunk.Sha256;
                await DownloadChunkAsync(chunk, piece, _ => { }, cancel);
                using (var source = File.OpenRead(piece))
                {
                    // Pieces are appended in manifest order; only the whole-file hash below checks
                    // the result.
                    await source.CopyToAsync(output, cancel);
                }
                File.Delete(piece);
            }
        }
        if (!string.Equals(HashFile(target), launcher.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(target);
            throw new InvalidDataException("Nowy launcher nie zgadza się z sumą kontrolną.");
        }
        return target;
    }

    /// <summary>Bytes done and in total, with the file being worked on.</summary>
    public readonly record struct Progress(long Done, long Total, string File);

    public sealed class Plan
    {
        public List<FileEntry> ToFetch { get; } = [];
        public List<string> ToDelete { get; } = [];
        public long Bytes { get; set; }
        public bool IsEmpty => ToFetch.Count == 0 && ToDelete.Count == 0;
    }
}
