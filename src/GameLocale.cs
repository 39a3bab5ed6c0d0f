using System.IO;
using System.Text;

namespace AAEmuLauncher;

/// <summary>
/// Язык клиента и строка system.cfg, которая его выбирает.
/// </summary>
public sealed record GameLanguage(string Code, string Title, string EncodedLine)
{
    /// <summary>
    /// WPF lists show items through ToString, so the title is displayed.
    /// </summary>
    public override string ToString() => Title;
}

internal static class GameLocale
{
    private static string ConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ArcheAge", "system.cfg");

    // По этому началу находим строку с прежним выбором языка.
    private const string LinePrefix = "krD!k eue";

    /// <summary>
    /// Переключает язык, правя только одну строку. Файл читается и пишется в
    /// Latin-1, чтобы остальные байты остались как были.
    ///
    /// Возвращает false, если конфига еще нет.
    /// </summary>
    public static bool Apply(GameLanguage language)
    {
        var path = ConfigPath;
        if (!File.Exists(path)) return false;

        // Latin-1 maps every byte to one char and back, so other non-ASCII bytes survive the
        // rewrite unchanged.
        var text  = File.ReadAllText(path, Encoding.Latin1);
        // If any CRLF appears, the whole file is rejoined with CRLF. A final newline leaves an
        // empty last element after Split.
        var eol   = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = text.Split(eol).ToList();

        // Only the first matching line is replaced, and later matches stay.
        int at = lines.FindIndex(l => l.StartsWith(LinePrefix, StringComparison.Ordinal));
        // Inserting before the empty last element keeps the file ending with a newline.
        if (at >= 0)
            lines[at] = language.EncodedLine;
        else if (lines.Count > 0 && lines[^1].Length == 0)
            lines.Insert(lines.Count - 1, language.EncodedLine); // перед пустой последней строкой
        else
            lines.Add(language.EncodedLine);

        File.WriteAllText(path, string.Join(eol, lines), Encoding.Latin1);
        return true;
    }

    public static readonly GameLanguage[] All =
    {
        new("ru",    "Русский",    "krD!k eueo="),
        new("de",    "Українська", "krD!k eueg "),
        new("en_us", "English",    "krD!k eue iS=?"),
        new("zh_cn", "中文",        "krD!k euewjSDi"),
    };
}
