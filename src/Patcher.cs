using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace AAEmuLauncher;

/// <summary>
/// Brings the game client up to date with us. The manifest and the per-file hashes make
/// it incremental: a file that is already the right size and timestamp is accepted without
/// being read at all, and one that has merely been touched is re-hashed from disk rather
/// than downloaded again.
/// </summary>
internal sealed partial class Patcher {
    readonly HttpClient _http;
    readonly string _root;
    // Guards the cache because the hashing pass runs on several threads.
    readonly Lock _gate = new();
    // The cache only lets us skip re-hashing a file between runs; losing it costs a few
    // minutes of hashing, never a wrong result, because we always hash on a mismatch.
    const string CacheName = ".woa-launcher-cache.json";
    const string ManifestName = ".woa-manifest.json";
    const int Attempts = 3;

    // The limit is the server being overwhelmed, not the link.
    const int ParallelDownloads = 16;
    // Pack downloads in flight at once.
    const int ParallelPacks = 3;
    // Hashing goes with the disk, not the network.
    const int ParallelChecks = 8;
    // Below roughly this the cost of building and downloading a pack of several hundred
    // megabytes is no longer repaid, and the per-file route is the right one.
    const long UsePacksFromBytes = 512 * 1024 * 1024;

    // Progress is reported at most this often, so the hashing and download loops do not
    // flood the listener.
    static readonly TimeSpan ReportEvery = TimeSpan.FromMilliseconds(150);

    // A crash mid-patch should lose seconds of hashing, not all of it.
    static readonly TimeSpan SaveCacheEvery = TimeSpan.FromSeconds(10);

    // The theme the server prepared for this player, or "" for the unchanged archive.
    readonly string _theme;

    // "carbon/autochat.lua", say, when this player's chat flavour is carbon.
    readonly HashSet<string> _themed = new(StringComparer.Ordinal);

    public Patcher(HttpClient http, string gameDir, string theme = "") {
        _http = http;
        _theme = theme;
        // Trims any trailing backslashes and adds exactly one, so C:\Game and C:\Game\ give the
        // same root.
        _root = Path.GetFullPath(gameDir).TrimEnd('\\') + "\\";
    }

    /// <summary>Runs the update and returns how many files were (re)written, or null if there is no patch to apply.</summary>
    public async Task<int?> RunAsync(IProgress<PatchProgress> progress, CancellationToken ct) {
        var manifest = await LoadManifestAsync(progress, ct);
        if (manifest == null) return null;
        // The theme is applied before the cache is read, so themed paths are checked against their
        // themed hashes.
        manifest = await ApplyThemeAsync(manifest, ct);

        var cache = LoadCache();
        try {
            return await PatchAsync(manifest, cache, progress, ct);
        } finally {
            // Written on every path out, including cancellation, so hashing already done
            // is not repeated next time.
            lock (_gate) { SaveCache(cache); }
        }
    }

    async Task<Manifest?> LoadManifestAsync(IProgress<PatchProgress> progress, CancellationToken ct) {
        var file = _root + ManifestName;
        var tagFile = file + ".etag";

        using var req = new HttpRequestMessage(HttpMethod.Get, "/patch/manifest.json");
        // Smaller on the wire at no cost to us.
        req.Headers.AcceptEncoding.ParseAdd("br");
        // If-None-Match is sent only when the manifest it describes is also on disk, since a 304
        // is answered from that file.
        if (File.Exists(file) && File.Exists(tagFile)
            && System.Net.Http.Headers.EntityTagHeaderValue.TryParse(File.ReadAllText(tagFile), out var tag)) {
            req.Headers.IfNoneMatch.Add(tag);
        }

        // The body is streamed into the part file rather than buffered whole in memory.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // No manifest at all is "nothing to do", not an error: a brand new launcher should
        // be able to start the client on a server that has never published one.
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;

        // A 304 falls through to parsing the copy already on disk.
        if (resp.StatusCode != HttpStatusCode.NotModified) {
            resp.EnsureSuccessStatusCode();
            // Through a part file so an interrupted download cannot replace a good manifest
            // with half an one, which would then wedge every launch until it is fixed by hand.
            var part = file + ".part";
            var clock = Stopwatch.StartNew();
            long got = 0;
            await using (var raw = await resp.Content.ReadAsStreamAsync(ct))
            // The manifest may come brotli-compressed on the wire; it is always stored expanded.
            await using (var src = resp.Content.Headers.ContentEncoding.Contains("br")
                ? new BrotliStream(raw, CompressionMode.Decompress)
                : raw)
            await using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024)) {
                var buffer = new byte[64 * 1024];
                int n;
                while ((n = await src.ReadAsync(buffer, ct)) > 0) {
                    await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                    // On the expanded size, so a totals line elsewhere adds up to the bytes.
                    got += n;
                    if (clock.Elapsed > ReportEvery) {
                        progress.Report(new PatchProgress(PatchStage.Manifest, 0, got, 0));
                        clock.Restart();
                    }
                }
            }
            // The old etag goes first, so it can never end up paired with the new manifest.
            File.Delete(tagFile);
            File.Move(part, file, overwrite: true);

            var etag = resp.Headers.ETag;
            // Without an etag no tag file is left, so the next launch asks unconditionally.
            if (etag != null) File.WriteAllText(tagFile, etag.ToString());
        }

        // Deserialized from the cached file rather than the download stream, so a 304 and a
        // fresh copy go through the same code path.
        await using var f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
        try {
            // JsonSerializerOptions.Web matches property names case-insensitively and expects
            // camelCase.
            return await JsonSerializer.DeserializeAsync<Manifest>(f, JsonSerializerOptions.Web, ct)
                ?? throw new LauncherException(L.T("EmptyManifest"), false);
        } catch (JsonException) {
            // A cached manifest that was written partially would wedge every launch until the
            // user deletes the etag file by hand. Drop it too, so the next start re-downloads.
            File.Delete(tagFile);
            throw new LauncherException(L.T("EmptyManifest"), false);
        }
    }

    /// <summary>
    /// Swaps in the files this player's chat theme changes, leaving the manifest on disk
    /// exactly as the server published it. Those are also the paths a themed client asks
    /// for on its own, so checking and repairing them need no special case anywhere.
    /// </summary>
    async Task<Manifest> ApplyThemeAsync(Manifest manifest, CancellationToken ct) {
        if (_theme.Length == 0) return manifest;

        // Optional: a server that was never given a flavour serves none of these, and
        // that is the unchanged archive, not an error.
        using var resp = await _http.GetAsync($"/patch/themes/{Uri.EscapeDataString(_theme)}.json", ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return manifest;
        resp.EnsureSuccessStatusCode();
        var themed = (await resp.Content.ReadFromJsonAsync<Manifest>(ct))?.Files;
        if (themed == null) return manifest;

        // A theme list that names the same path twice makes this throw.
        var byPath = themed.ToDictionary(f => f.Path, StringComparer.Ordinal);
        // Replaced in place, so every file keeps its position and pack ranges, which index
        // manifest.Files, still line up.
        var files = manifest.Files.Select(f => byPath.GetValueOrDefault(f.Path, f)).ToList();

        // Only paths the manifest itself ships: a flavour file with no archive underneath
        // it would be a new file the patch never names.
        foreach (var f in manifest.Files)
            if (byPath.ContainsKey(f.Path)) _themed.Add(f.Path);

        return manifest with { Files = files };
    }

    async Task<int> PatchAsync(Manifest manifest, Dictionary<string, CacheEntry> cache,
        IProgress<PatchProgress> progress, CancellationToken ct) {
        // Floored so an all-empty manifest cannot divide by zero.
        var total = Math.Max(1L, manifest.Files.Sum(f => f.Size));
        long checkedBytes = 0;

        // The dominant cost is the hash of the whole client tree, on every launch and
        // every repair, so it runs on several threads. The progress counter is shared
        // across them, and the cache is only touched under the lock.
        var current = new bool[manifest.Files.Count];
        var throttle = Stopwatch.StartNew();

        async ValueTask Check(int i, CancellationToken token) {
            current[i] = await IsCurrentAsync(manifest.Files[i], cache, token);
            // Interlocked.Add returns the running total after this file, which is what gets
            // reported.
            var done = Interlocked.Add(ref checkedBytes, manifest.Files[i].Size);
            // Checked once without the lock so most calls return without contending for it.
            if (throttle.Elapsed <= ReportEvery) return;
            lock (_gate) {
                // Re-tested under the lock, because several threads get here together and
                // without this one report per core gets through when only one was asked for.
                if (throttle.Elapsed <= ReportEvery) return;
                progress.Report(new PatchProgress(PatchStage.Checking, (double)done / total, done, total));
                throttle.Restart();
            }
        }
        await Parallel.ForAsync(0, manifest.Files.Count,
            new ParallelOptions { MaxDegreeOfParallelism = ParallelChecks, CancellationToken = ct }, Check);

        var outdated = manifest.Files.Where((_, i) => !current[i]).ToList();
        // Saved before anything is downloaded, so a patch that dies in the first minute still
        // keeps every hash the hashing pass already finished.
        lock (_gate) SaveCache(cache);

        RefuseLinkedFolders(outdated);

        // A file leaves this only once it has been written and verified, so an exception or a
        // cancel never drops one whose download did not happen.
        var pending = outdated.ToDictionary(f => f.Path, StringComparer.Ordinal);
        // A manifest with nothing outdated still gives a divisor of 1.
        var need = Math.Max(1L, outdated.Sum(f => f.Size));
        long got = 0;
        var saved = Stopwatch.StartNew();

        void AddBytes(long delta) {
            // Accumulated across threads, so the count never jumps backwards and is still
            // exactly what has been written when the last file lands.
            var g = Interlocked.Add(ref got, delta);
            if (throttle.Elapsed <= ReportEvery) return;
            lock (_gate) {
                if (throttle.Elapsed <= ReportEvery) return;
                progress.Report(new PatchProgress(PatchStage.Downloading, (double)g / need, g, need));
                throttle.Restart();
            }
        }

        // Removal from pending and the cache update happen under one lock, so a periodic save
        // never records a file as written while it is still owed.
        void FileDone(ManifestFile f, CacheEntry entry) {
            lock (_gate) {
                pending.Remove(f.Path);
                cache[f.Path] = entry;
                if (saved.Elapsed > SaveCacheEvery) {
                    SaveCache(cache);
                    saved.Restart();
                }
            }
        }

        // Small patches go straight to the per-file route.
        if (need >= UsePacksFromBytes)
            await DownloadPacksAsync(manifest, pending, AddBytes, FileDone, ct);

        async ValueTask One(ManifestFile f, CancellationToken token) {
            // What a pack filled is gone from here, so only what is owed is downloaded.
            lock (_gate) if (!pending.ContainsKey(f.Path)) return;
            await DownloadAsync(f, AddBytes, token);
            // The manifest hash is lowercased to match the lowercase hex that HashAsync stores.
            FileDone(f, new CacheEntry(f.Size, File.GetLastWriteTimeUtc(LocalPath(f.Path)).Ticks, f.Sha256.ToLowerInvariant()));
        }

        List<ManifestFile> leftover;
        // Taken after the packs have run, so only what they left owed is queued.
        lock (_gate) leftover = pending.Values.ToList();
        await Parallel.ForEachAsync(
            leftover,
            new ParallelOptions { MaxDegreeOfParallelism = ParallelDownloads, CancellationToken = ct },
            One);

        progress.Report(new PatchProgress(PatchStage.Done, 1, need, need));
        // Counts every file that was out of date, whichever route filled it.
        return outdated.Count;
    }

    /// <summary>
    /// Takes the patched files as a handful of tar archives instead of one request each.
    /// Anything a pack is missing - there should be nothing, but a pack is a snapshot - is
    /// left owed for the per-file route to finish, and a pack that fails outright is
    /// skipped rather than aborting the whole patch: that route was always there.
    /// </summary>
    async Task DownloadPacksAsync(Manifest manifest, Dictionary<string, ManifestFile> pending,
        Action<long> addBytes, Action<ManifestFile, CacheEntry> fileDone, CancellationToken ct) {
        PackList? packs;
        try {
            packs = await _http.GetFromJsonAsync<PackList>("/patch/packs", ct);
        } catch (Exception ex) when (ex is HttpRequestException or JsonException) {
            return;
        }
        // Pack ranges are positions in the manifest, so a list built for another version would
        // point at the wrong files.
        if (packs == null || packs.Version != manifest.Version) return;

        // Only a pack at least half of which is still owed is worth fetching.
        var owed = packs.Packs
            .Where(p => p.First >= 0 && p.Count > 0 && p.First + p.Count <= manifest.Files.Count &&
                        Enumerable.Range(p.First, p.Count).Count(i => pending.ContainsKey(manifest.Files[i].Path)) * 2 >= p.Count)
            .ToList();

        await Parallel.ForEachAsync(
            owed,
            new ParallelOptions { MaxDegreeOfParallelism = ParallelPacks, CancellationToken = ct },
            async (pack, token) => {
                try {
                    await ExtractPackAsync(pack, manifest.Version, pending, addBytes, fileDone, token);
                } catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidDataException or FormatException) {
                    // Whatever this pack did not deliver stays owed for the per-file route.
                }
            });
    }

    /// <summary>
    /// Streams one pack and writes each still-owed file through a part file, keeping it only
    /// when its hash matches the manifest.
    /// </summary>
    async Task ExtractPackAsync(PackInfo pack, string version, Dictionary<string, ManifestFile> pending,
        Action<long> addBytes, Action<ManifestFile, CacheEntry> fileDone, CancellationToken ct) {
        using var resp = await _http.GetAsync($"/patch/pack/{pack.Id}?v={Uri.EscapeDataString(version)}",
            HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        await using var body = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new TarReader(body, leaveOpen: false);
        var buffer = new byte[64 * 1024];
        // With copyData false the entry's DataStream reads straight from the response body, and it
        // is only valid until the next entry is requested, so each file is fully written before
        // the loop moves on.
        while (await reader.GetNextEntryAsync(copyData: false, ct) is { } entry) {
            // Directories, links and other entry types carry nothing to write.
            if (entry.EntryType is not (TarEntryType.V7RegularFile or TarEntryType.RegularFile)) continue;
            if (entry.DataStream == null) continue;

            ManifestFile? f;
            // Tar names are matched ordinally against manifest paths, so an entry whose case or
            // separators differ matches nothing and its file stays owed.
            lock (_gate) pending.TryGetValue(entry.Name, out f);
            // A themed file is this player's own copy, never the pack's.
            if (f == null || _themed.Contains(f.Path)) continue;

            var local = LocalPath(f.Path);
            var part = local + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            var hash = await WritePartAsync(entry.DataStream, part, buffer, addBytes, ct);
            if (!string.Equals(hash, f.Sha256, StringComparison.OrdinalIgnoreCase)) {
                // Left owed, so the per-file route fetches it again.
                File.Delete(part);
                continue;
            }
            // The timestamp is taken after the move, so the cache entry describes the file as it
            // now sits on disk.
            File.Move(part, local, overwrite: true);
            fileDone(f, new CacheEntry(f.Size, File.GetLastWriteTimeUtc(local).Ticks, hash));
        }
    }

    /// <summary>
    /// Writes a stream to a part file, reporting each chunk, and returns its SHA-256 as
    /// lowercase hex.
    /// </summary>
    static async Task<string> WritePartAsync(Stream src, string part, byte[] buffer, Action<long> addBytes, CancellationToken ct) {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024)) {
            int n;
            while ((n = await src.ReadAsync(buffer, ct)) > 0) {
                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                sha.AppendData(buffer, 0, n);
                addBytes(n);
            }
        }
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }

    /// <summary>
    /// Refuses to write through a folder that is a link or junction, anywhere between a file
    /// about to be written and the install root.
    /// </summary>
    void RefuseLinkedFolders(IEnumerable<ManifestFile> toWrite) {
        // Each folder is looked at once, however many files sit under it.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in toWrite) {
            for (var dir = Path.GetDirectoryName(LocalPath(f.Path));
                 dir != null && dir.Length >= _root.Length - 1;
                 dir = Path.GetDirectoryName(dir)) {
                // A folder already seen had all of its ancestors checked at the same time, so the
                // walk can stop here.
                if (!seen.Add(dir)) break;
                if (Directory.Exists(dir) && new DirectoryInfo(dir).Attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new LauncherException(L.T("LinkedInstall", dir), false);
            }
        }
    }

    /// <summary>Maps a manifest path into the install, refusing anything that could leave it.</summary>
    internal string LocalPath(string manifestPath) {
        // Rejects empty, rooted, drive-qualified and dot-segment paths before any combining is
        // done.
        if (manifestPath.Length == 0 || Path.IsPathRooted(manifestPath) || manifestPath.Contains(':')
            || manifestPath.Split('/', '\\').Any(s => s is ".." or "."))
            throw new LauncherException(L.T("BadManifestPath", manifestPath), false);

        // Manifest paths use forward slashes; the install is addressed with backslashes.
        var full = Path.GetFullPath(Path.Combine(_root, manifestPath.Replace('/', '\\')));
        // _root always ends in a backslash, so this prefix test falls on a folder boundary: with a
        // root of C:\Game\, a path resolving into C:\Game2 fails it.
        if (!full.StartsWith(_root, StringComparison.OrdinalIgnoreCase))
            throw new LauncherException(L.T("BadManifestPath", manifestPath), false);
        return full;
    }

    async Task<bool> IsCurrentAsync(ManifestFile f, Dictionary<string, CacheEntry> cache, CancellationToken ct) {
        var info = new FileInfo(LocalPath(f.Path));
        // A size mismatch is settled without reading the file at all.
        if (!info.Exists || info.Length != f.Size) return false;

        var mtime = info.LastWriteTimeUtc.Ticks;
        CacheEntry? known;
        lock (_gate) cache.TryGetValue(f.Path, out known);
        // The stored hash is reused only when both size and timestamp still match what is on disk;
        // otherwise the file is read in full.
        if (known == null || known.Size != info.Length || known.MtimeTicks != mtime) {
            known = new CacheEntry(info.Length, mtime, await HashAsync(info.FullName, ct));
            lock (_gate) cache[f.Path] = known;
        }
        return string.Equals(known.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    static async Task<string> HashAsync(string path, CancellationToken ct) {
        // A 1 MiB buffer and sequential-scan hint suit a single front-to-back read.
        await using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(s, ct));
    }

    Dictionary<string, CacheEntry> LoadCache() {
        try {
            // A missing cache file raises FileNotFoundException, an IOException, and so starts
            // from an empty cache.
            return JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(File.ReadAllText(_root + CacheName)) ?? new();
        } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) {
            // A bad cache only ever means more hashing, so it is safe - and simpler - to discard it.
            return new();
        }
    }

    /// <summary>
    /// Every caller holds _gate, since hashing threads update the same dictionary.
    /// </summary>
    void SaveCache(Dictionary<string, CacheEntry> cache)
        => File.WriteAllText(_root + CacheName, JsonSerializer.Serialize(cache));
}
