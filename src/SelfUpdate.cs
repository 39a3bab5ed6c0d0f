using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;

namespace AAEmuLauncher;

/// <summary>
/// Самообновление лаунчера: сверяет версию с манифестом на сервере, скачивает
/// новый exe рядом с текущим, проверяет его SHA-256 и подменяет им себя.
/// </summary>
internal static class SelfUpdate
{
    private sealed record Info(string Version, string Sha256);

    /// <summary>
    /// The running exe's path. The .new download and the .old copy sit next to it, so its folder
    /// must be writable.
    /// </summary>
    private static string Exe => Environment.ProcessPath!;

    /// <summary>Удаляет прошлую копию, которой заменили лаунчер.</summary>
    public static void CleanupOld()
    {
        // A missing file is not an error for File.Delete. A locked or inaccessible old copy is
        // left as it is, with no error.
        try { File.Delete(Exe + ".old"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <returns>true — лаунчер обновлён, текущий процесс надо закрыть.</returns>
    public static async Task<bool> TryUpdateAsync(HttpClient http, Action<string> status)
    {
        status(L.T("UpdChecking"));
        Info? info;
        // The 10-second limit covers both the request and reading the manifest body.
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
        using (var resp = await http.GetAsync("/launcher/launcher.json", cts.Token))
        {
            // На сервере нет манифеста — обновлять нечего.
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return false;
            resp.EnsureSuccessStatusCode();
            info = await resp.Content.ReadFromJsonAsync<Info>(cts.Token);
        }

        var current = Assembly.GetEntryAssembly()!.GetName().Version!;
        // An empty manifest, an unparsable version or one that is not newer all mean no update. An
        // equal version never reinstalls. Parts compare as numbers, so 1.2.10 > 1.2.9.
        if (info is null || !Version.TryParse(info.Version, out var remote) || remote <= current)
            return false;

        status(L.T("UpdFound", info.Version));
        var fresh = Exe + ".new";
        // ResponseHeadersRead streams the exe to disk in 64 KiB chunks instead of buffering all of
        // it in memory. The headers and each chunk must come within 30 seconds, so a stalled
        // download ends instead of hanging, while a slow one that keeps moving may take longer.
        using (var stall = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
        using (var resp = await http.GetAsync("/launcher/BrareNex.exe",
                                              HttpCompletionOption.ResponseHeadersRead, stall.Token))
        {
            resp.EnsureSuccessStatusCode();
            await using (var dst = File.Create(fresh))
            await using (var src = await resp.Content.ReadAsStreamAsync(stall.Token))
            {
                var total = resp.Content.Headers.ContentLength ?? 0;
                var buffer = new byte[64 * 1024];
                long got = 0;
                int shown = -1;
                while (true)
                {
                    var n = await src.ReadAsync(buffer, stall.Token);
                    if (n <= 0)
                        break;
                    stall.CancelAfter(TimeSpan.FromSeconds(30));
                    await dst.WriteAsync(buffer.AsMemory(0, n));
                    got += n;
                    // For example, 20 971 520 of 41 943 040 bytes gives 50. Status changes only
                    // when the percent changes.
                    var pct = total > 0 ? (int)(got * 100 / total) : -1;
                    if (pct != shown)
                    {
                        shown = pct;
                        status($"{L.T("UpdFound", info.Version)} {pct} %");
                    }
                }
            }
        }

        // Хэш касается самого эксе — проверка именно этой бинарной копии.
        using (var f = File.OpenRead(fresh))
        {
            // The case-insensitive comparison accepts upper- or lower-case hex in the manifest.
            // The stream is closed first because Windows will not delete a file that is still
            // open.
            if (!string.Equals(Convert.ToHexStringLower(await SHA256.HashDataAsync(f)),
                               info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                f.Close();
                File.Delete(fresh);
                throw new LauncherException(L.T("UpdBroken"));
            }
        }

        status(L.T("UpdRestart"));
        await Task.Delay(TimeSpan.FromSeconds(2));
        // Windows lets a running exe be renamed but not overwritten, so it is moved aside first.
        // overwrite replaces any leftover .old.
        File.Move(Exe, Exe + ".old", overwrite: true);
        // The verified copy takes the original name, so the restarted process runs from the same
        // path.
        File.Move(fresh, Exe);
        Process.Start(new ProcessStartInfo(Exe) { UseShellExecute = false });
        return true;
    }
}
