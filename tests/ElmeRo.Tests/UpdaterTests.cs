/*
 * Tests Updater's planning against an install record and the disk, its path and address rules,
 * version comparison and manifest parsing. Whole updates are then served by an UpdateServer in
 * this process on a free loopback port. The server's request log, filtered to blob lines, shows
 * which blocks were fetched and with what Range and status. Sizes are chosen around the 1 MiB
 * block size so that the block counts below are exact. Parallel runs are off for the whole
 * assembly, so these tests never overlap InstallerTests, which share one root folder, the
 * environment and a registry key.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ElmeRo.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElmeRo.Tests;

public class UpdaterTests
{
    internal static string NewDir()
    {
        // Format N gives 32 hex digits without dashes, so each call gets a new empty folder.
        var dir = Path.Combine(Path.GetTempPath(), "elmero-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    internal static byte[] Write(string folder, string path, byte[] content)
    {
        var file = Path.Combine(folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, content);
        return content;
    }

    private static byte[] Random(int size)
    {
        var bytes = new byte[size];
        // Seeding with the size makes the bytes repeat from run to run, so a failure reproduces.
        new Random(size).NextBytes(bytes);
        return bytes;
    }

    internal sealed record Site(UpdateServer Server, StringWriter Log, Uri Url) : IDisposable
    {
        /// <summary>
        /// Log lines read GET /gra/blobs/ followed by the hash, then the Range value if there is
        /// one, then the status; each line is written when its answer finishes.
        /// </summary>
        public string[] Blobs => Log.ToString().Split('\n').Where(l => l.Contains("/blobs/")).ToArray();
        public void Dispose() => Server.Dispose();
    }

    internal static Site Serve(string folder, string version, string? launcher = null)
    {
        // Port 0 lets the system pick a free port; the listener is stopped so that UpdateServer
        // can take that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var url = new Uri($"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/gra/");
        free.Stop();
        var log = new StringWriter();
        // A launcher gets version 9.0.0, which is newer than anything the tests compare it with.
        return new Site(new UpdateServer(url.AbsoluteUri, folder, version, log, launcher, launcher is null ? null : "9.0.0"), log, url);
    }

    private sealed class LastProgress : IProgress<Updater.Progress>
    {
        public Updater.Progress Last;
        public void Report(Updater.Progress value) => Last = value;
    }

    /// The launcher window's order: manifest, plan against the record, apply.
    private static async Task<Updater.Progress> Update(Uri url, string game, Action<Manifest>? edit = null)
    {
        var updater = new Updater(url, game);
        var remote = await updater.FetchRemoteAsync(default);
        edit?.Invoke(remote);
        var progress = new LastProgress();
        await updater.ApplyAsync(remote, updater.MakePlan(remote, updater.LoadInstalled(), verifyDisk: false), progress, default);
        return progress.Last;
    }

    private static FileEntry Installed(string game, string path, string text)
    {
        var file = Path.Combine(game, path);
        Write(game, path, System.Text.Encoding.UTF8.GetBytes(text));
        // Builds the entry an install would record: the real hash and size of the file just
        // written.
        return new FileEntry { Path = path, Sha256 = Updater.HashFile(file), Size = new FileInfo(file).Length };
    }

    [Fact]
    public void Plan_keeps_what_matches_the_record_fetches_the_rest_and_deletes_what_left_the_manifest()
    {
        var updater = new Updater(new Uri("http://localhost/"), NewDir());
        var same = Installed(updater.GameDir, "same.pak", "abc");
        var changed = Installed(updater.GameDir, "Bin/changed.pak", "old");
        var truncated = Installed(updater.GameDir, "cut.pak", "abc");
        // cut.pak now holds 2 bytes while its record says 3, so the size check fetches it even
        // without verifyDisk.
        File.WriteAllText(Path.Combine(updater.GameDir, "cut.pak"), "ab");
        var installed = new Manifest { Files = [same, changed, truncated, new FileEntry { Path = "gone.pak" }] };
        var remote = new Manifest { Files = [same, truncated, new FileEntry { Path = "Bin/changed.pak", Sha256 = "ff", Size = 4 }, new FileEntry { Path = "new.pak", Size = 5 }] };

        var plan = updater.MakePlan(remote, installed, verifyDisk: false);

        // Fetch order follows the remote list. The byte total is 3 for cut.pak + 4 + 5 = 12, and
        // gone.pak is deleted because only the record lists it.
        Assert.Equal(["cut.pak", "Bin/changed.pak", "new.pak"], plan.ToFetch.Select(f => f.Path));
        Assert.Equal(["gone.pak"], plan.ToDelete);
        Assert.Equal(12, plan.Bytes);
    }

    [Fact]
    public void Damaged_file_of_the_right_size_is_found_only_with_verifyDisk()
    {
        var updater = new Updater(new Uri("http://localhost/"), NewDir());
        var manifest = new Manifest { Files = [Installed(updater.GameDir, "a.pak", "abc")] };
        // The file keeps the recorded length, so only hashing it under verifyDisk notices the
        // change.
        File.WriteAllText(Path.Combine(updater.GameDir, "a.pak"), "abX");

        Assert.True(updater.MakePlan(manifest, manifest, verifyDisk: false).IsEmpty);
        Assert.Single(updater.MakePlan(manifest, manifest, verifyDisk: true).ToFetch);
    }

    [Fact]
    public void Path_outside_the_game_folder_is_refused()
    {
        var updater = new Updater(new Uri("http://localhost/"), Path.Combine(NewDir(), "Game"));
        // The path resolves to the sibling folder Game2, whose path starts with the game folder's
        // path as plain text, yet the plan still refuses it. A null record stands for no
        // installation.
        var remote = new Manifest { Files = [new FileEntry { Path = "../Game2/a.dll" }] };
        Assert.Throws<InvalidDataException>(() => updater.MakePlan(remote, null, verifyDisk: false));
    }

    [Fact]
    public void Manifest_address_is_the_link_itself_or_manifest_json_in_its_folder()
    {
        string Address(string link) => new Updater(new Uri(link), NewDir()).ManifestUrl.AbsoluteUri;
        // A link without a file name gets manifest.json inside that folder; a link that names a
        // file or carries a query is used unchanged.
        Assert.Equal("http://localhost/gra/manifest.json", Address("http://localhost/gra"));
        Assert.Equal("http://localhost/gra/v2.json", Address("http://localhost/gra/v2.json"));
        Assert.Equal("http://localhost/get?id=7", Address("http://localhost/get?id=7"));
    }

    [Fact]
    public void Versions_compare_by_their_numbers_without_suffixes()
    {
        // Parts compare as numbers, so 10 beats 9. A suffix is dropped, so 2.0.0-beta equals 2.0
        // and is not newer. An unreadable local version loses, and a missing remote one never
        // wins.
        Assert.True(Updater.IsNewer("1.10.0", "1.9.5"));
        Assert.False(Updater.IsNewer("2.0.0-beta", "2.0"));
        Assert.True(Updater.IsNewer("1.0.1", "gibberish"));
        Assert.False(Updater.IsNewer(null, "1.0.0"));
    }

    [Fact]
    public void Text_that_is_no_manifest_throws_and_an_unreadable_record_counts_as_no_installation()
    {
        Assert.ThrowsAny<JsonException>(() => Manifest.Parse("<html></html>"));
        // Valid JSON is rejected too when it holds only an empty file list.
        Assert.ThrowsAny<JsonException>(() => Manifest.Parse("{\"files\": []}"));
        var updater = new Updater(new Uri("http://localhost/"), NewDir());
        File.WriteAllText(updater.InstalledPath, "<html></html>");
        Assert.Null(updater.LoadInstalled());
    }

    [Fact]
    public async Task First_install_fetches_every_block_and_records_the_version()
    {
        var published = NewDir();
        var pak = Write(published, "Bin/a.pak", Random(2_500_000));
        Write(published, "readme.txt", [1, 2, 3]);
        using var site = Serve(published, "1.0.0");
        var game = NewDir();

        var progress = await Update(site.Url, game);

        Assert.Equal(pak, File.ReadAllBytes(Path.Combine(game, "Bin", "a.pak")));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(game, "readme.txt")));
        Assert.Equal("1.0.0", Manifest.Parse(File.ReadAllText(Path.Combine(game, ".installed.json"))).Version);
        // 2,500,000 bytes make blocks of 1,048,576, 1,048,576 and 402,848, plus one block for
        // readme.txt. That gives four requests, and Done = 2,500,000 + 3.
        Assert.Equal(4, site.Blobs.Length);
        Assert.Equal(2_500_003, progress.Done);
        Assert.False(Directory.Exists(Path.Combine(game, ".staging")));
    }

    [Fact]
    public async Task Next_version_fetches_only_changed_and_new_blocks_and_deletes_removed_files()
    {
        var published = NewDir();
        var pak = Write(published, "a.pak", Random(2_500_000));
        Write(published, "old.txt", [1]);
        var game = NewDir();
        using (var first = Serve(published, "1.0.0")) await Update(first.Url, game);
        // Byte 1,500,000 lies in the second block (bytes 1,048,576 to 2,097,151), so only that
        // block and the one for new.txt are requested.
        pak[1_500_000] ^= 1;
        Write(published, "a.pak", pak);
        File.Delete(Path.Combine(published, "old.txt"));
        Write(published, "new.txt", [2]);
        using var next = Serve(published, "2.0.0");

        await Update(next.Url, game);

        Assert.Equal(2, next.Blobs.Length);
        Assert.Equal(pak, File.ReadAllBytes(Path.Combine(game, "a.pak")));
        Assert.False(File.Exists(Path.Combine(game, "old.txt")));
        Assert.True(File.Exists(Path.Combine(game, "new.txt")));
    }

    [Fact]
    public async Task Partial_block_continues_with_a_range_request_and_a_broken_one_starts_over()
    {
        var published = NewDir();
        var pak = Write(published, "a.pak", Random(1_500_000));
        using var site = Serve(published, "1.0.0");
        var game = NewDir();
        var chunks = site.Server.Manifest.Files[0].Chunks;
        // What closing the launcher mid-download leaves behind.
        var kept = Path.Combine(game, ".staging", "chunks");
        // 1,500,000 bytes give two blocks of 1,048,576 and 451,424. The first part file holds 1000
        // correct bytes, and the second is full length but holds wrong bytes.
        Write(kept, chunks[0].Sha256 + ".part", pak.Take(1000).ToArray());
        Write(kept, chunks[1].Sha256 + ".part", new byte[chunks[1].Size]);

        await Update(site.Url, game);

        Assert.Equal(pak, File.ReadAllBytes(Path.Combine(game, "a.pak")));
        // The first block resumes at byte 1000 with a 206 answer. The full-length wrong part is
        // thrown away and fetched whole, without a Range header.
        Assert.Contains($"GET /gra/blobs/{chunks[0].Sha256} bytes=1000- 206", site.Blobs[0]);
        Assert.EndsWith($"GET /gra/blobs/{chunks[1].Sha256} 200", site.Blobs[1].Trim());
    }

    [Fact]
    public async Task Block_that_does_not_check_out_fails_and_leaves_the_game_folder_as_it_was()
    {
        var published = NewDir();
        Write(published, "a.pak", [1, 2, 3]);
        var game = NewDir();
        using (var first = Serve(published, "1.0.0")) await Update(first.Url, game);
        Write(published, "a.pak", [4, 5, 6]);
        using var next = Serve(published, "2.0.0");
        // Served bytes no longer match the published hash.
        Write(published, "a.pak", [7, 8, 9]);

        await Assert.ThrowsAsync<InvalidDataException>(() => Update(next.Url, game));

        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(game, "a.pak")));
        Assert.Equal("1.0.0", Manifest.Parse(File.ReadAllText(Path.Combine(game, ".installed.json"))).Version);
    }

    [Fact]
    public async Task New_launcher_is_returned_only_when_its_whole_hash_matches()
    {
        var published = NewDir();
        var build = NewDir();
        var exe = Write(build, "ElmeRo.exe", Random(1_200_000));
        using var site = Serve(published, "1.0.0", Path.Combine(build, "ElmeRo.exe"));
        var folder = NewDir();
        var updater = new Updater(site.Url, folder);
        var remote = await updater.FetchRemoteAsync(default);

        Assert.True(Updater.IsNewer(remote.LauncherVersion, "1.0.0"));
        // 1,200,000 bytes span two blocks, and the returned file holds the whole launcher.
        Assert.Equal(exe, File.ReadAllBytes(await updater.DownloadLauncherAsync(remote.Launcher!, folder, default)));
        remote.Launcher!.Sha256 = new string('0', 64);
        // With the expected hash replaced, the download throws and leaves no ElmeRo.new.exe
        // behind.
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.DownloadLauncherAsync(remote.Launcher, folder, default));
        Assert.False(File.Exists(Path.Combine(folder, "ElmeRo.new.exe")));
    }

    [Fact]
    public async Task Block_listed_in_blobUrls_is_fetched_from_there()
    {
        var published = NewDir();
        Write(published, "a.pak", [1, 2, 3]);
        using var site = Serve(published, "1.0.0");
        var sha = site.Server.Manifest.Files[0].Chunks[0].Sha256;

        // The relative address resolves against the manifest's folder, and the server ignores the
        // query, so the block is still served. The query in the single logged request shows that
        // the override was used.
        await Update(site.Url, NewDir(), remote => remote.BlobUrls = new() { [sha] = $"blobs/{sha}?from=blobUrls" });

        Assert.Contains("?from=blobUrls", Assert.Single(site.Blobs));
    }
}
