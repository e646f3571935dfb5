/*
 * Finds or creates the launcher's server ini and reads the server endpoint, client version, patch
 * manifest URL and game executable from it. It can also write a new client version back to that
 * file. Load fixes the order: locate the file, ReadIni, RepairBootstrapConfig, then ApplyDefaults.
 * The repair step must see the values as read, before ApplyDefaults fills in an empty manifest
 * URL. The repair may rewrite the whole file with built-in defaults, while SaveClientVersion later
 * edits only the Files key of that same file.
 */
using System.IO;

namespace Launcher;

internal sealed class LauncherConfig
{
    private const string LegacyServerIp = "203.0.113.125";
    private const string DefaultServerIp = "203.0.113.25";
    private const int DefaultVersionManagerPort = 30499;
    private const int DefaultClientVersion = 1299;
    private const string DefaultManifestUrl = $"http://{DefaultServerIp}:31085/patches/manifest.json";

    /// <summary>
    /// Holds the path Load settled on; both SaveClientVersion and the repair step write to it.
    /// </summary>
    public string IniPath { get; private set; } = "Server.ini";

    public string ServerIp { get; private set; } = DefaultServerIp;

    public int VersionManagerPort { get; private set; } = DefaultVersionManagerPort;

    public int ClientVersion { get; private set; } = DefaultClientVersion;

    /// <summary>
    /// Starts empty so that RepairBootstrapConfig and ApplyDefaults can tell no ManifestUrl was
    /// read.
    /// </summary>
    public string ManifestUrl { get; private set; } = string.Empty;

    public string GameExecutable { get; private set; } = "KnightOnLine.exe";

    public static LauncherConfig Load(string baseDirectory)
    {
        var config = new LauncherConfig();
        var localIni = Path.Combine(baseDirectory, "Server.ini");
        // The file in the parent folder is used only when there is none beside the launcher.
        var parentIni = Path.GetFullPath(Path.Combine(baseDirectory, "..", "Server.ini"));

        if (File.Exists(localIni))
            config.IniPath = localIni;
        else if (File.Exists(parentIni))
            config.IniPath = parentIni;
        else
        {
            // With no file in either place, one holding the default values is created beside the
            // launcher and then read like any other.
            config.IniPath = localIni;
            File.WriteAllText(config.IniPath,
                $"[Server]\nCount=1\nIP0={DefaultServerIp}\n\n[Version]\nFiles={DefaultClientVersion}\n\n[Patch]\nManifestUrl={DefaultManifestUrl}\n\n[Launcher]\nGameExecutable=KnightOnLine.exe\n");
        }

        config.ReadIni();
        config.RepairBootstrapConfig();
        config.ApplyDefaults();
        return config;
    }

    public void SaveClientVersion(int version)
    {
        // The file is edited line by line rather than regenerated, so other sections, comments and
        // layout are kept.
        var lines = new List<string>(File.ReadAllLines(IniPath));
        var inVersion = false;
        var wroteVersion = false;
        var versionSectionEnd = lines.Count;

        for (var i = 0; i < lines.Count; i++)
        {
            var trimmed = lines[i].Trim();
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                // A header that ends a [Version] section with no Files key marks where the new key
                // will be inserted.
                if (inVersion && !wroteVersion)
                    versionSectionEnd = i;

                inVersion = trimmed.Equals("[Version]", StringComparison.OrdinalIgnoreCase);
            }

            if (inVersion && trimmed.StartsWith("Files=", StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = $"Files={version}";
                wroteVersion = true;
                // Only the first Files key inside [Version] is replaced.
                break;
            }
        }

        if (!wroteVersion)
        {
            // versionSectionEnd still equals the line count when no later header closed a
            // [Version] section, so a new [Version] section is appended after a blank separator
            // line.
            if (versionSectionEnd == lines.Count)
            {
                if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[^1]))
                    lines.Add(string.Empty);

                lines.Add("[Version]");
                lines.Add($"Files={version}");
            }
            else
            {
                // For example, the lines [Version], Other=1, [Patch] put Files at index 2, just
                // before [Patch].
                lines.Insert(versionSectionEnd, $"Files={version}");
            }
        }

        File.WriteAllLines(IniPath, lines);
        // The property changes only after the write has succeeded.
        ClientVersion = version;
    }

    private void ReadIni()
    {
        var section = string.Empty;
        // Parsing follows the same rules as the options file: trimmed lines, ; and # comments,
        // bracketed sections and a split at the first '='; later keys overwrite earlier ones.
        foreach (var rawLine in File.ReadAllLines(IniPath))
        {
            var line = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith(";") || line.StartsWith("#"))
                continue;

            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line[1..^1];
                continue;
            }

            var separator = line.IndexOf('=');
            if (separator <= 0)
                continue;

            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();

            if (section.Equals("Server", StringComparison.OrdinalIgnoreCase) && key.Equals("IP0", StringComparison.OrdinalIgnoreCase))
            {
                ReadServerEndpoint(value);
            }
            else if (section.Equals("Version", StringComparison.OrdinalIgnoreCase) && key.Equals("Files", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var version))
            {
                // A Files value that is not an integer is ignored, and the previous version is
                // kept.
                ClientVersion = version;
            }
            else if (section.Equals("Patch", StringComparison.OrdinalIgnoreCase) && key.Equals("ManifestUrl", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(value))
            {
                // Blank ManifestUrl and GameExecutable values are ignored, leaving the empty URL
                // or the built-in executable name.
                ManifestUrl = value;
            }
            else if (section.Equals("Launcher", StringComparison.OrdinalIgnoreCase) && key.Equals("GameExecutable", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(value))
            {
                GameExecutable = value;
            }
        }
    }

    private void ReadServerEndpoint(string value)
    {
        // The value is split at the first colon, so "host:31000" gives that host and port 31000; a
        // missing or non-numeric port leaves VersionManagerPort unchanged.
        var parts = value.Split(':', 2);
        ServerIp = parts[0].Trim();
        if (parts.Length > 1 && int.TryParse(parts[1], out var port))
            VersionManagerPort = port;
    }

    private void ApplyDefaults()
    {
        // A port of 15100 is kept only for a local host; for any other host it is replaced by the
        // default port.
        if (VersionManagerPort == 15100 && !IsLocalHost(ServerIp))
            VersionManagerPort = DefaultVersionManagerPort;

        if (string.IsNullOrWhiteSpace(ManifestUrl))
            ManifestUrl = DefaultManifestUrl;
    }

    /// <summary>
    /// Only these three exact strings count as local.
    /// </summary>
    private static bool IsLocalHost(string host)
        => host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
           || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
           || host.Equals("::1", StringComparison.OrdinalIgnoreCase);

    private void RepairBootstrapConfig()
    {
        // True when the manifest URL is missing or points at the local machine.
        var shouldRepair =
            string.IsNullOrWhiteSpace(ManifestUrl) ||
            ManifestUrl.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
            ManifestUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase);

        var hasLegacyServer = ServerIp.Equals(LegacyServerIp, StringComparison.OrdinalIgnoreCase) ||
                              ManifestUrl.Contains(LegacyServerIp, StringComparison.OrdinalIgnoreCase);

        // The file is rewritten when the server is local and shouldRepair holds, or when the
        // legacy server appears in the IP or the manifest URL; in every other case the method
        // returns.
        if (!IsLocalHost(ServerIp) || !shouldRepair)
        {
            if (!hasLegacyServer)
                return;
        }

        // The rewrite keeps only GameExecutable from the old file; every other key, including a
        // saved client version, is replaced by the defaults, and the values in memory are reset to
        // match.
        File.WriteAllText(IniPath,
            $"[Server]\nCount=1\nIP0={DefaultServerIp}\n\n[Version]\nFiles={DefaultClientVersion}\n\n[Patch]\nManifestUrl={DefaultManifestUrl}\n\n[Launcher]\nGameExecutable={GameExecutable}\n");
        ServerIp = DefaultServerIp;
        VersionManagerPort = DefaultVersionManagerPort;
        ClientVersion = DefaultClientVersion;
        ManifestUrl = DefaultManifestUrl;
    }
}
