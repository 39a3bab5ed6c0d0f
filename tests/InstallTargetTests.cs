/*
 * Tests for InstallTarget.Check, which returns a refusal text, or null with an info text when the
 * folder is accepted.
 */
namespace AAEmuLauncher.Tests;

public class InstallTargetTests
{
    [Fact]
    public void FolderReachedThroughALinkIsRefused()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var link = Path.Combine(root, "link");
        Directory.CreateSymbolicLink(link, Directory.CreateDirectory(Path.Combine(root, "real")).FullName);

        // The refusal names the link itself, not the path below it that was asked for.
        Assert.Equal(L.T("LinkFolder", link), InstallTarget.Check(Path.Combine(link, "Game"), out _));
    }

    [Fact]
    public void FolderWithTheClientIsAcceptedWhateverTheFreeSpace()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, @"Bin64\archeage.exe"), "");

        Assert.Null(InstallTarget.Check(dir, out var info));
        Assert.NotEmpty(info);
    }
}
