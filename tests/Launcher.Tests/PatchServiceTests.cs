/*
 * Tests PatchService against a local HttpListener. A file is downloaded only when the local copy
 * differs, a critical file with a wrong hash stops the patch before anything is written, and a
 * non-critical file the server lacks is skipped. Every request path is recorded in _requested. The
 * Server.ini written in the constructor points the manifest URL at the listener, and its Files
 * line shows whether the version was recorded.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Launcher.Tests;

/// <summary>
/// Patches a client folder from a small HttpListener on 127.0.0.1 that serves what each test puts in it.
/// </summary>
public sealed class PatchServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("sylaro-").FullName;
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _served = new();
    private readonly List<string> _requested = new();
    private readonly string _baseUrl;

    public PatchServiceTests()
    {
        // Binding port 0 lets the system pick a free loopback port, which the HttpListener takes
        // over after this listener stops.
        var portFinder = new TcpListener(IPAddress.Loopback, 0);
        portFinder.Start();
        _baseUrl = $"http://127.0.0.1:{((IPEndPoint)portFinder.LocalEndpoint).Port}/";
        portFinder.Stop();
        _listener.Prefixes.Add(_baseUrl);
        _listener.Start();
        // The serving loop runs unawaited for the life of the test. It ends when Dispose closes
        // the listener and GetContextAsync throws.
        _ = ServeAsync();
        // IP0 is not localhost, so LauncherConfig keeps this Server.ini instead of rewriting it to the public defaults.
        File.WriteAllText(Path.Combine(_folder, "Server.ini"),
            $"[Server]\nIP0=127.0.0.2\n\n[Version]\nFiles=1299\n\n[Patch]\nManifestUrl={_baseUrl}patches/manifest.json\n");
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(_folder, true);
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            var path = context.Request.Url!.AbsolutePath;
            // Requests are handled on whatever thread the listener resumes on, so the list is
            // locked while a path is added.
            lock (_requested) _requested.Add(path);
            // Any path that a test did not put in _served is answered with a 404 and an empty
            // body.
            if (_served.TryGetValue(path, out var body))
                await context.Response.OutputStream.WriteAsync(body);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    /// <summary>
    /// Builds a manifest entry whose Size and lowercase hex SHA-256 match the text as UTF-8, so
    /// serving different bytes fails the hash check. With no url and no BaseUrl, the file is
    /// requested under /patches/, the folder of the manifest.
    /// </summary>
    private static PatchManifestFile Listed(string path, string text, bool critical = true, string? url = null)
    {
        var data = Encoding.UTF8.GetBytes(text);
        return new PatchManifestFile
        {
            Path = path, Url = url, Size = data.Length, Critical = critical,
            Sha256 = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant()
        };
    }

    private string Local(string path) => Path.Combine(_folder, path);

    private string ServerIni => File.ReadAllText(Local("Server.ini"));

    private Task ApplyAsync(PatchManifest manifest)
        => new PatchService(LauncherConfig.Load(_folder), _folder).ApplyAsync(manifest, new Progress<LauncherProgress>());

    [Fact]
    public async Task Patch_DownloadsChangedAndNewFilesAndRecordsTheVersion()
    {
        File.WriteAllText(Local("changed.tbl"), "old table");
        File.WriteAllText(Local("unchanged.txt"), "same");
        _served["/files/changed.tbl"] = "new table"u8.ToArray();
        _served["/files/unchanged.txt"] = "same"u8.ToArray();
        _served["/other/new.dat"] = "new file"u8.ToArray();
        var unchanged = Listed("unchanged.txt", "same");
        // With its Size zeroed, the unchanged entry is still not requested, so matching local
        // content alone is enough to skip it.
        unchanged.Size = 0;
        // The relative url ../other/new.dat resolves against BaseUrl .../files/ to /other/new.dat.
        // The Data/Sub folders do not exist beforehand.
        var manifest = new PatchManifest
        {
            Version = 1300,
            BaseUrl = $"{_baseUrl}files/",
            Files =
            {
                Listed("changed.tbl", "new table"), unchanged,
                Listed(Path.Combine("Data", "Sub", "new.dat"), "new file", url: "../other/new.dat")
            }
        };
        _served["/patches/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest);
        var config = LauncherConfig.Load(_folder);
        var service = new PatchService(config, _folder);

        await service.ApplyAsync(await service.GetManifestAsync(), new Progress<LauncherProgress>());

        Assert.Equal("new table", File.ReadAllText(Local("changed.tbl")));
        Assert.Equal("new file", File.ReadAllText(Local(Path.Combine("Data", "Sub", "new.dat"))));
        Assert.DoesNotContain("/files/unchanged.txt", _requested);
        Assert.Contains("Files=1300", ServerIni);
        Assert.Equal(1300, config.ClientVersion);
    }

    [Fact]
    public async Task CriticalFileThatFailsItsHash_StopsThePatchUnwrittenAndKeepsTheVersion()
    {
        _served["/patches/game.dll"] = "tampered"u8.ToArray();
        var manifest = new PatchManifest { Version = 1300, Files = { Listed("game.dll", "genuine!") } };

        // The served bytes do not hash to the value listed for "genuine!", so ApplyAsync throws
        // with the file name, leaves nothing on disk and keeps Files=1299.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => ApplyAsync(manifest));

        Assert.Contains("game.dll", error.Message);
        Assert.False(File.Exists(Local("game.dll")));
        Assert.Contains("Files=1299", ServerIni);
    }

    [Fact]
    public async Task NonCriticalFileMissingOnTheServer_IsSkippedAndTheVersionIsRecorded()
    {
        File.WriteAllText(Local("music.mp3"), "old music");
        var manifest = new PatchManifest { Version = 1300, Files = { Listed("music.mp3", "new music", critical: false) } };

        // The server answers 404 for music.mp3. Because the file is not critical, the old copy
        // stays and Files=1300 is still recorded.
        await ApplyAsync(manifest);

        Assert.Contains("/patches/music.mp3", _requested);
        Assert.Equal("old music", File.ReadAllText(Local("music.mp3")));
        Assert.Contains("Files=1300", ServerIni);
    }
}
