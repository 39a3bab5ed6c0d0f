/*
 * Tests that Settings survives Save and Load unchanged, and that a settings file holding invalid
 * JSON loads as the defaults.
 */
namespace AAEmuLauncher.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadBackAndBrokenOnesGiveDefaults()
    {
        var saved = new Settings("/games/brarenex", "player", "en_us", "c2VjcmV0", "dark");
        saved.Save();
        Assert.Equal(saved, Settings.Load());

        // Text that is not JSON replaces the saved file, and Load must then give default settings.
        File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrareNex", "settings.json"), "{ not json");
        Assert.Equal(new Settings(), Settings.Load());
    }
}
