using System.IO;

namespace AAEmuLauncher;

/// <summary>
/// Куда ставить клиент и хватит ли на диске места.
/// </summary>
internal static class InstallTarget
{
    private const long ClientBytes = 67_400_000_000;
    /// <summary>
    /// 2L &lt;&lt; 30 is 2 GiB (2,147,483,648 bytes), so Required is 69,547,483,648 bytes.
    /// </summary>
    private const long SpareBytes = 2L << 30;                       // логи, кэш, обновления
    private const long Required = ClientBytes + SpareBytes;

    /// <summary>Фиксированный диск D:, если он есть, иначе системный диск; папка \Games.</summary>
    public static string DefaultPath()
    {
        var d = new DriveInfo("D");
        // D: is used only if it is ready and fixed. A removable or empty D: falls back to the
        // system drive root.
        var root = d.IsReady && d.DriveType == DriveType.Fixed
            ? @"D:\"
            : Path.GetPathRoot(Environment.SystemDirectory)!;
        return Path.Combine(root, "Games", "BrareNex");
    }

    /// <summary>
    /// Проверяет выбранный путь и возвращает сообщение для человека или null, если всё годится.
    /// </summary>
    public static string? Check(string path, out string info)
    {
        info = "";
        string full;
        // GetFullPath throws on malformed input. A relative path would resolve against the current
        // directory, so the next check rejects it.
        try { full = Path.GetFullPath(path.Trim()); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        { return L.T("BadPath"); }

        if (!Path.IsPathFullyQualified(path.Trim()))
            return L.T("FullPath", DefaultPath());

        // Папки-переходники (symlink, junction, mountpoint) на пути не допускаем.
        for (var p = full; p is not null; p = Path.GetDirectoryName(p))
        {
            // Walks from the target up to the root. Folders that do not exist yet are skipped, so
            // a new path passes.
            if (Directory.Exists(p) && new DirectoryInfo(p).Attributes.HasFlag(FileAttributes.ReparsePoint))
                return L.T("LinkFolder", p);
        }

        var drive = new DriveInfo(Path.GetPathRoot(full)!);
        if (!drive.IsReady) return L.T("DriveUnavailable", drive.Name);

        // Free space is shown in GiB, e.g. 107,374,182,400 bytes shows as 100.
        info = L.T("FreeSpace", drive.Name.TrimEnd('\\'), drive.AvailableFreeSpace / (1024.0 * 1024 * 1024));

        // Если клиент уже установлен, свободное место не проверяем.
        if (!File.Exists(Path.Combine(full, Config.GameExe)) && drive.AvailableFreeSpace < Required)
            return L.T("NoSpace");

        return null;
    }
}
