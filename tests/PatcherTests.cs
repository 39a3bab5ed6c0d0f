/*
 * Tests for Patcher, each run against a Portal that serves a manifest at version "7" and each file
 * under /patch/files/, installing into a fresh temp folder. RunAsync returns how many files it
 * fetched, 0 when all are current and null when the portal has no manifest. Requests records every
 * path the patcher asks for, so the tests can show which files were fetched or skipped. The cases
 * cover a second run, a changed file, manifest reuse by ETag, themed copies, packs, retries and
 * refused paths.
 */
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace AAEmuLauncher.Tests;

public class PatcherTests
{
    /// <summary>
    /// Keeps the stages in the order they are reported, so Last gives the final one.
    /// </summary>
    sealed class Stages : IProgress<PatchProgress>
    {
        public ConcurrentQueue<PatchStage> Seen { get; } = new();
        public void Report(PatchProgress value) => Seen.Enqueue(value.Stage);
    }

    /// <summary>
    /// The random bytes differ on each run, so a file can only match when it was truly downloaded.
    /// </summary>
    static readonly (string Path, byte[] Bytes)[] Client =
    [
        ("Bin64/archeage.exe", RandomNumberGenerator.GetBytes(100_000)),
        ("game/pak/data.pak", RandomNumberGenerator.GetBytes(3_000)),
        ("readme.txt", "hello"u8.ToArray()),
    ];

    /// <summary>
    /// Convert.ToHexString gives upper-case hex, and DownloadAsync compares hashes without regard
    /// to case.
    /// </summary>
    static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value, JsonSerializerOptions.Web);

    static ManifestFile Entry((string Path, byte[] Bytes) f) => new(f.Path, f.Bytes.Length, Sha(f.Bytes));

    /// <summary>A portal serving the manifest of these files and each file on its own.</summary>
    static Portal Serving((string Path, byte[] Bytes)[] files, IEnumerable<ManifestFile>? manifest = null)
    {
        var portal = new Portal();
        // A manifest passed in replaces the one built from the files, so a test can give sizes
        // that differ from the bytes served.
        portal.Files["/patch/manifest.json"] = Json(new Manifest("7", manifest?.ToList() ?? files.Select(Entry).ToList()));
        foreach (var f in files) portal.Files["/patch/files/" + f.Path] = f.Bytes;
        return portal;
    }

    static Patcher On(Portal portal, string dir, string theme = "") =>
        new(new HttpClient { BaseAddress = portal.Address }, dir, theme);

    /// <summary>
    /// The "game" subfolder is not created here, so each patcher starts without an install folder.
    /// </summary>
    static string NewDir() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "game");

    [Fact]
    public async Task FreshFolderFillsAndASecondRunDownloadsNothing()
    {
        using var portal = Serving(Client);
        // Slow replies let the throttled download progress through.
        portal.Delay = TimeSpan.FromMilliseconds(200);
        var dir = NewDir();
        var stages = new Stages();
        var patcher = On(portal, dir);

        // All three files are fetched on a fresh install.
        Assert.Equal(3, await patcher.RunAsync(stages, CancellationToken.None));

        foreach (var (path, bytes) in Client)
            Assert.Equal(bytes, File.ReadAllBytes(patcher.LocalPath(path)));
        Assert.Contains(PatchStage.Downloading, stages.Seen);
        Assert.Equal(PatchStage.Done, stages.Seen.Last());

        portal.Requests.Clear();
        // A new Patcher on the same folder finds every file current and requests none.
        Assert.Equal(0, await On(portal, dir).RunAsync(new Stages(), CancellationToken.None));
        Assert.DoesNotContain(portal.Requests, r => r.StartsWith("/patch/files/"));
    }

    [Fact]
    public async Task ChangedFileIsDownloadedAgainAndOnlyIt()
    {
        using var portal = Serving(Client);
        var dir = NewDir();
        var patcher = On(portal, dir);
        await patcher.RunAsync(new Stages(), CancellationToken.None);
        var changed = patcher.LocalPath("game/pak/data.pak");
        // Zero bytes of the same length change only the content, not the size, and the write time
        // is moved an hour back.
        File.WriteAllBytes(changed, new byte[3_000]);
        File.SetLastWriteTimeUtc(changed, DateTime.UtcNow.AddHours(-1));
        portal.Requests.Clear();

        Assert.Equal(1, await On(portal, dir).RunAsync(new Stages(), CancellationToken.None));

        Assert.Equal(Client[1].Bytes, File.ReadAllBytes(changed));
        // Only the changed file is fetched again.
        Assert.Equal(["/patch/files/game/pak/data.pak"], portal.Requests.Where(r => r.StartsWith("/patch/files/")));
    }

    [Fact]
    public async Task NoManifestIsNothingToDoAndAnUnchangedOneIsReusedFromDisk()
    {
        using var empty = new Portal();
        // The empty portal answers 404 for the manifest, which RunAsync reports as null.
        Assert.Null(await On(empty, NewDir()).RunAsync(new Stages(), CancellationToken.None));

        using var portal = Serving(Client);
        var notModified = 0;
        // Only the manifest route gets an ETag, and a request carrying that tag in If-None-Match
        // gets 304 with no body.
        portal.Handle = async ctx =>
        {
            if (ctx.Request.Url!.AbsolutePath != "/patch/manifest.json")
                await portal.Serve(ctx);
            else if (ctx.Request.Headers["If-None-Match"] == "\"m7\"")
            {
                notModified++;
                await Portal.Send(ctx.Response, 304, "");
            }
            else
            {
                ctx.Response.AddHeader("ETag", "\"m7\"");
                await portal.Serve(ctx);
            }
        };
        var dir = NewDir();
        await On(portal, dir).RunAsync(new Stages(), CancellationToken.None);

        Assert.Equal(0, await On(portal, dir).RunAsync(new Stages(), CancellationToken.None));
        // The second run sent the saved tag once and got 304; its result of 0 shows the manifest
        // kept on disk was used.
        Assert.Equal(1, notModified);
    }

    [Fact]
    public async Task ThemedCopyReplacesTheArchiveFile()
    {
        using var portal = Serving(Client);
        var themed = "-- dark chat"u8.ToArray();
        // The theme's manifest lists readme.txt with the themed hash, so DownloadAsync fetches it
        // from /patch/themes/dark/readme.txt.
        portal.Files["/patch/themes/dark.json"] = Json(new Manifest("7", [Entry(("readme.txt", themed))]));
        portal.Files["/patch/themes/dark/readme.txt"] = themed;
        var patcher = On(portal, NewDir(), "dark");

        Assert.Equal(3, await patcher.RunAsync(new Stages(), CancellationToken.None));

        Assert.Equal(themed, File.ReadAllBytes(patcher.LocalPath("readme.txt")));
        Assert.DoesNotContain("/patch/files/readme.txt", portal.Requests);
    }

    [Fact]
    public async Task LargePatchTakesAPackAndFetchesOnlyWhatItLeftOwed()
    {
        // The pack route starts at 512 MiB owed; the manifest's size for the packed file says so.
        var manifest = Client.Select(Entry).ToList();
        // 512L * 1024 * 1024 is 536,870,912 bytes; with this size the patch counts as large enough
        // for the pack route.
        manifest[0] = manifest[0] with { Size = 512L * 1024 * 1024 };
        using var portal = Serving(Client, manifest);
        portal.Files["/patch/packs"] = Json(new PackList("7", [new PackInfo(4, 0, 3, 0)]));
        var tar = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable once the writer is disposed, and only the first
        // two files go into the pack.
        using (var writer = new TarWriter(tar, leaveOpen: true))
            foreach (var (path, bytes) in Client[..2])
                writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, path) { DataStream = new MemoryStream(bytes) });
        portal.Files["/patch/pack/4?v=7"] = tar.ToArray();
        var patcher = On(portal, NewDir());

        Assert.Equal(3, await patcher.RunAsync(new Stages(), CancellationToken.None));

        foreach (var (path, bytes) in Client)
            Assert.Equal(bytes, File.ReadAllBytes(patcher.LocalPath(path)));
        // readme.txt is not in the pack, so it is the one file fetched on its own.
        Assert.Equal(["/patch/files/readme.txt"], portal.Requests.Where(r => r.StartsWith("/patch/files/")));
    }

    [Fact]
    public async Task DownloadRetriesThenGivesUpAfterItsAttempts()
    {
        // A reply cut off halfway is a network error, and the next try fetches the file whole.
        var cut = 0;
        using var flaky = Serving(Client);
        flaky.Handle = async ctx =>
        {
            // Only the first request for the executable is cut; the count makes every later one be
            // served normally.
            if (ctx.Request.Url!.AbsolutePath != "/patch/files/Bin64/archeage.exe" || Interlocked.Increment(ref cut) > 1)
            {
                await flaky.Serve(ctx);
                return;
            }
            // The header promises the full length but only 10 bytes follow before Abort, so the
            // client sees a truncated body.
            ctx.Response.ContentLength64 = Client[0].Bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(Client[0].Bytes.AsMemory(0, 10));
            ctx.Response.Abort();
        };
        var patcher = On(flaky, NewDir());
        Assert.Equal(3, await patcher.RunAsync(new Stages(), CancellationToken.None));
        Assert.Equal(Client[0].Bytes, File.ReadAllBytes(patcher.LocalPath(Client[0].Path)));
        // One cut reply and one full one.
        Assert.Equal(2, cut);

        using var portal = Serving(Client);
        // The served bytes no longer match the manifest hash, so each try fails the checksum.
        portal.Files["/patch/files/readme.txt"] = "tampered"u8.ToArray();
        var e = await Assert.ThrowsAsync<LauncherException>(
            () => On(portal, NewDir()).RunAsync(new Stages(), CancellationToken.None));
        Assert.Equal(L.T("Checksum", "readme.txt"), e.Message);
        // The test expects three tries before the patcher gives up.
        Assert.Equal(3, portal.Requests.Count(r => r == "/patch/files/readme.txt"));

        // On the last try an HTTP error passes up with its status code.
        portal.Files.TryRemove("/patch/files/readme.txt", out _);
        var http = await Assert.ThrowsAsync<HttpRequestException>(
            () => On(portal, NewDir()).RunAsync(new Stages(), CancellationToken.None));
        Assert.Equal(HttpStatusCode.NotFound, http.StatusCode);
    }

    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("C:/Windows/outside.txt")]
    public async Task PathLeavingTheInstallIsRefused(string path)
    {
        // A manifest path that leads outside the install folder is refused by its path before
        // anything is written.
        using var portal = Serving([(path, "x"u8.ToArray())]);
        var e = await Assert.ThrowsAsync<LauncherException>(
            () => On(portal, NewDir()).RunAsync(new Stages(), CancellationToken.None));
        Assert.Equal(L.T("BadManifestPath", path), e.Message);
    }

    [Fact]
    public async Task LinkedFolderInTheInstallIsRefused()
    {
        using var portal = Serving(Client);
        var patcher = On(portal, NewDir());
        var folder = Path.GetDirectoryName(patcher.LocalPath("readme.txt"))!;
        // readme.txt lies at the install root, so this turns the install folder itself into a link
        // to another folder.
        Directory.CreateSymbolicLink(folder, Directory.CreateTempSubdirectory().FullName);

        var e = await Assert.ThrowsAsync<LauncherException>(() => patcher.RunAsync(new Stages(), CancellationToken.None));

        Assert.Equal(L.T("LinkedInstall", folder), e.Message);
    }
}
