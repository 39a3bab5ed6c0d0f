/*
 * Tests for GameLocale.Apply on a system.cfg under the test home's Documents folder, checking the
 * file's bytes before and after.
 */
using System.Text;

namespace AAEmuLauncher.Tests;

// One class, so these run one after another on the one system.cfg.
public class GameLocaleTests
{
    static readonly string Cfg = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ArcheAge", "system.cfg");

    /// <summary>
    /// Latin-1 maps each byte to one char, so writing and reading back this way shows every byte
    /// unchanged.
    /// </summary>
    static string Applied(string before)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Cfg)!);
        File.WriteAllText(Cfg, before, Encoding.Latin1);
        Assert.True(GameLocale.Apply(GameLocale.All[2]));
        return File.ReadAllText(Cfg, Encoding.Latin1);
    }

    [Fact]
    public void OnlyTheFirstLanguageLineChangesAndEveryOtherByteStays()
    {
        var line = GameLocale.All[2].EncodedLine;
        // Of the two matching lines only the first is replaced; the CRLF endings and the two high
        // bytes stay as they were.
        Assert.Equal($"a = 1\r\n{line}\r\n\u00e9\u00ff\r\nkrD!k eueo=\r\n",
            Applied("a = 1\r\nkrD!k eueo=\r\n\u00e9\u00ff\r\nkrD!k eueo=\r\n"));
        // With no language line, the new line is added at the end with the file's own LF ending.
        Assert.Equal($"a = 1\nb = 2\n{line}\n", Applied("a = 1\nb = 2\n"));
    }

    [Fact]
    public void NoConfigYetIsNotWritten()
    {
        // With no config present, Apply returns false and leaves the file absent.
        File.Delete(Cfg);
        Assert.False(GameLocale.Apply(GameLocale.All[0]));
        Assert.False(File.Exists(Cfg));
    }
}
