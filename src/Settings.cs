/*
 * Holds the launcher's saved preferences as an immutable record, read from and written to one JSON
 * file per Windows user. Any property not set by the caller takes the default shown in its
 * parameter.
 */
using System.IO;
using System.Text.Json;

namespace AAEmuLauncher;

/// <summary>Сохранённые настройки лаунчера (папка игры, логин, язык интерфейса).</summary>
internal sealed record Settings(
    string GameDir = "",
    string Username = "",
    string Language = "ru",
    string SavedPassword = "",
    string Theme = "")
{
    /// <summary>
    /// Per-user file, under LocalApplicationData in an BrareNex folder.
    /// </summary>
    static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BrareNex", "settings.json");

    public static Settings Load()
    {
        try
        {
            // A missing file or folder, an unreadable file and malformed JSON all end in defaults.
            // A file holding only null also gives defaults through ??.
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Replaces the whole file with the current values; errors are not caught here.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
