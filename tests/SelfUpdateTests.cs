namespace AAEmuLauncher.Tests;

// No test here may reach the download and swap: it would replace the test host itself.
public class SelfUpdateTests
{
    [Fact]
    public async Task NoManifestOrNoNewerVersionMeansNoUpdate()
    {
        using var portal = new Portal();
        using var http = new HttpClient { BaseAddress = portal.Address };
        var said = new List<string>();

        Assert.False(await SelfUpdate.TryUpdateAsync(http, said.Add));

        portal.Files["/launcher/launcher.json"] = """{"version":"0.0.1","sha256":"00"}"""u8.ToArray();
        Assert.False(await SelfUpdate.TryUpdateAsync(http, said.Add));

        Assert.DoesNotContain("/launcher/BrareNex.exe", portal.Requests);
        Assert.Equal([L.T("UpdChecking"), L.T("UpdChecking")], said);
    }
}
