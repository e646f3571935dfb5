/*
 * Brings the client directory in line with a remote manifest. GetManifestAsync downloads and
 * parses it, then ApplyAsync walks the files in order, reporting progress. A local file matching
 * its size and hash is skipped; otherwise it is downloaded, checked the same way and only then
 * written. The version is saved only after every file is handled.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Launcher;

/// <summary>
/// Progress report holding a status text and a percentage.
/// </summary>
internal sealed class LauncherProgress
{
    public LauncherProgress(string status, double percentage)
    {
        Status = status;
        Percentage = percentage;
    }

    public string Status { get; }
    public double Percentage { get; }
}

/// <summary>
/// Fetches the patch manifest, downloads the client files that are missing or changed, verifies them
/// against their size and SHA-256, and records the manifest's version in Server.ini.
/// </summary>
internal sealed class PatchService
{
    private static readonly HttpClient Client = new();

    private readonly LauncherConfig _config;
    private readonly string _clientDirectory;

    public PatchService(LauncherConfig config, string clientDirectory)
    {
        _config = config;
        _clientDirectory = clientDirectory;
    }

    public async Task<PatchManifest> GetManifestAsync()
    {
        await using var stream = await Client.GetStreamAsync(_config.ManifestUrl);
        // A JSON null body deserializes to null and becomes an InvalidDataException.
        return await JsonSerializer.DeserializeAsync<PatchManifest>(stream)
               ?? throw new InvalidDataException($"The patch manifest at {_config.ManifestUrl} is empty.");
    }

    public async Task ApplyAsync(PatchManifest manifest, IProgress<LauncherProgress> progress)
    {
        for (var i = 0; i < manifest.Files.Count; i++)
        {
            var file = manifest.Files[i];
            // Computed before the file is handled, so with 4 files the third reports 50. Only the
            // final report reaches 100.
            var percentage = 100.0 * i / manifest.Files.Count;
            var localPath = Path.Combine(_clientDirectory, file.Path);
            progress.Report(new LauncherProgress($"Checking {file.Path}", percentage));
            if (File.Exists(localPath))
            {
                await using var local = File.OpenRead(localPath);
                // Length is read before hashing advances the stream.
                if (Matches(file, local.Length, await SHA256.HashDataAsync(local)))
                    continue;
            }

            var uri = GetFileUri(manifest, file);
            progress.Report(new LauncherProgress($"Downloading {file.Path}", percentage));
            string? error = null;
            byte[] data = [];
            try
            {
                data = await Client.GetByteArrayAsync(uri);
                // The download is checked in memory first, so a bad copy never replaces the local
                // file.
                if (!Matches(file, data.LongLength, SHA256.HashData(data)))
                    error = $"{file.Path} does not match its size or SHA-256 in the patch manifest.";
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                error = $"{file.Path} could not be downloaded from {uri}: {ex.Message}";
            }

            // A critical failure throws before SaveClientVersion runs. A non-critical one keeps
            // the old file and moves on. Other exception types propagate.
            if (error is not null)
            {
                if (file.Critical)
                    throw new InvalidDataException(error);

                continue;
            }

            // GetDirectoryName returns null for a root path, so the client directory is created
            // instead.
            Directory.CreateDirectory(Path.GetDirectoryName(localPath) ?? _clientDirectory);
            await File.WriteAllBytesAsync(localPath, data);
        }

        // With an empty file list the loop is skipped and the version is still saved.
        _config.SaveClientVersion(manifest.Version);
        progress.Report(new LauncherProgress($"Client is up to date (version {manifest.Version}).", 100));
    }

    private Uri GetFileUri(PatchManifest manifest, PatchManifestFile file)
    {
        // An entry's own URL is resolved against the manifest URL, so a relative one sits beside
        // the manifest and an absolute one is used as is.
        if (!string.IsNullOrWhiteSpace(file.Url))
            return new Uri(new Uri(_config.ManifestUrl), file.Url);

        // Trimming both sides joins with one slash: base "files/" and path "/data/a.pak" give
        // "files/data/a.pak".
        if (!string.IsNullOrWhiteSpace(manifest.BaseUrl))
            return new Uri($"{manifest.BaseUrl.TrimEnd('/')}/{file.Path.TrimStart('/')}");

        return new Uri(new Uri(_config.ManifestUrl), file.Path);
    }

    /// <summary>
    /// Size is checked only when positive. The hash is compared as case-insensitive hex, since
    /// Convert.ToHexString gives upper case.
    /// </summary>
    private static bool Matches(PatchManifestFile file, long size, byte[] sha256)
        => (file.Size <= 0 || size == file.Size)
           && Convert.ToHexString(sha256).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
}
