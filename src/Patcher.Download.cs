using System.IO;
using System.Net.Http;

namespace AAEmuLauncher;

internal sealed partial class Patcher {
    /// <summary>
    /// Downloads one file through a part file, keeping it only when its hash matches the
    /// manifest. A themed path is this player's own copy and comes from the theme instead.
    /// </summary>
    async Task DownloadAsync(ManifestFile f, Action<long> addBytes, CancellationToken ct) {
        // Each segment is escaped on its own, so the slashes between them stay.
        var path = string.Join('/', f.Path.Split('/').Select(Uri.EscapeDataString));
        var url = _themed.Contains(f.Path)
            ? $"/patch/themes/{Uri.EscapeDataString(_theme)}/{path}"
            : $"/patch/files/{path}";
        var local = LocalPath(f.Path);
        var part = local + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        var buffer = new byte[64 * 1024];

        for (var attempt = 1; ; attempt++) {
            string hash;
            try {
                using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                await using var src = await resp.Content.ReadAsStreamAsync(ct);
                hash = await WritePartAsync(src, part, buffer, addBytes, ct);
            } catch (Exception ex) when (ex is HttpRequestException or HttpIOException) {
                // A network error is tried again; on the last try it passes up with its status code.
                File.Delete(part);
                if (attempt >= Attempts) throw;
                continue;
            }

            if (string.Equals(hash, f.Sha256, StringComparison.OrdinalIgnoreCase)) {
                File.Move(part, local, overwrite: true);
                return;
            }
            File.Delete(part);
            if (attempt >= Attempts) throw new LauncherException(L.T("Checksum", f.Path), false);
        }
    }
}
