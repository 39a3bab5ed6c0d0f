using System.Runtime.CompilerServices;

namespace AAEmuLauncher.Tests;

static class TestHome
{
    /// <summary>
    /// Settings and GameLocale write under the home folder, so every test run gets its own.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Directory.CreateTempSubdirectory("launcher-home-").FullName;
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }
}
