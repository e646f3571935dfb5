/*
 * Checks how LauncherConfig.Load finds, creates and rewrites Server.ini, which port it keeps, and
 * how SaveClientVersion edits the file in place. Load itself writes to disk, so assertions on file
 * text read what Load or SaveClientVersion left behind in the per-test temporary folder.
 */
namespace Launcher.Tests;

public sealed class LauncherConfigTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("sylaro-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string WriteIni(string folder, string text)
    {
        // The folder is created first because one test writes into a Launcher subfolder that does
        // not exist yet.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "Server.ini");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void Load_WithoutServerIni_WritesTheDefaultOneAndReadsItBack()
    {
        // With no Server.ini in the folder, Load writes the default file there, and the values are
        // read back from that file.
        var config = LauncherConfig.Load(_folder);

        Assert.Equal(Path.Combine(_folder, "Server.ini"), config.IniPath);
        Assert.Contains("IP0=203.0.113.25", File.ReadAllText(config.IniPath));
        Assert.Equal("203.0.113.25", config.ServerIp);
        Assert.Equal(30499, config.VersionManagerPort);
        Assert.Equal(1299, config.ClientVersion);
        Assert.Equal("http://203.0.113.25:31085/patches/manifest.json", config.ManifestUrl);
        Assert.Equal("KnightOnLine.exe", config.GameExecutable);
    }

    [Fact]
    public void Load_UsesTheIniBesideTheLauncherBeforeTheParentOne()
    {
        var launcherFolder = Path.Combine(_folder, "Launcher");
        var parentIni = WriteIni(_folder, "[Server]\nIP0=198.51.100.7\n");
        Directory.CreateDirectory(launcherFolder);

        // At this point only the parent folder holds a Server.ini, so Load falls back to it. Once
        // a Server.ini exists beside the launcher, that file wins.
        var fromParent = LauncherConfig.Load(launcherFolder);
        Assert.Equal(parentIni, fromParent.IniPath);
        Assert.Equal("198.51.100.7", fromParent.ServerIp);

        var localIni = WriteIni(launcherFolder, "[Server]\nIP0=198.51.100.8\n");
        var fromLocal = LauncherConfig.Load(launcherFolder);
        Assert.Equal(localIni, fromLocal.IniPath);
        Assert.Equal("198.51.100.8", fromLocal.ServerIp);
    }

    [Theory]
    [InlineData("IP0=127.0.0.1:15100", "http://localhost/patches/manifest.json")]
    [InlineData("IP0=203.0.113.125", "http://198.51.100.7/patches/manifest.json")]
    public void Load_RewritesBootstrapAndLegacyIniToTheDefaultsButKeepsTheGame(string server, string manifestUrl)
    {
        var path = WriteIni(_folder, $"[Server]\n{server}\n[Version]\nFiles=1400\n[Patch]\nManifestUrl={manifestUrl}\n[Launcher]\nGameExecutable=Game.exe\n");

        // In both cases the server, port, manifest URL and even the recorded version 1400 go back
        // to the defaults. GameExecutable=Game.exe is carried over, and the file on disk is
        // rewritten as well.
        var config = LauncherConfig.Load(_folder);

        Assert.Equal("203.0.113.25", config.ServerIp);
        Assert.Equal(30499, config.VersionManagerPort);
        Assert.Equal(1299, config.ClientVersion);
        Assert.Equal("http://203.0.113.25:31085/patches/manifest.json", config.ManifestUrl);
        Assert.Equal("Game.exe", config.GameExecutable);
        var text = File.ReadAllText(path);
        Assert.Contains("IP0=203.0.113.25", text);
        Assert.Contains("GameExecutable=Game.exe", text);
    }

    [Theory]
    [InlineData("127.0.0.1", 15100)]
    [InlineData("198.51.100.7", 30499)]
    public void Load_KeepsPort15100OnlyForLocalhost(string server, int expectedPort)
    {
        // Port 15100 survives with localhost but becomes 30499 for the other address. The server
        // address itself is kept in both cases.
        WriteIni(_folder, $"[Server]\nIP0={server}:15100\n[Patch]\nManifestUrl=http://198.51.100.7/patches/manifest.json\n");

        var config = LauncherConfig.Load(_folder);

        Assert.Equal(server, config.ServerIp);
        Assert.Equal(expectedPort, config.VersionManagerPort);
    }

    [Theory]
    [InlineData("[Server]\nIP0=198.51.100.7\n[Version]\nFiles=1299\n; note\n[Launcher]\nGameExecutable=Game.exe",
        "[Server]|IP0=198.51.100.7|[Version]|Files=1400|; note|[Launcher]|GameExecutable=Game.exe")]
    [InlineData("[Server]\nIP0=198.51.100.7",
        "[Server]|IP0=198.51.100.7||[Version]|Files=1400")]
    public void SaveClientVersion_WritesFilesInTheVersionSection(string before, string after)
    {
        // Expected lines are joined by '|'. An existing Files line is replaced in place, with the
        // comment and the later sections kept in order. A missing [Version] section is appended
        // after a blank line.
        var path = WriteIni(_folder, before);
        var config = LauncherConfig.Load(_folder);

        config.SaveClientVersion(1400);

        Assert.Equal(after.Split('|'), File.ReadAllLines(path));
        Assert.Equal(1400, config.ClientVersion);
        // Reloading from disk shows that the new version was written to the file, not only set on
        // the object.
        Assert.Equal(1400, LauncherConfig.Load(_folder).ClientVersion);
    }
}
