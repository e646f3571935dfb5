/*
 * Maps the JSON patch manifest for System.Text.Json onto a version, optional base URL and news,
 * and a file list. Each file has a path, optional URL, SHA-256 hex and size. IsMandatory and
 * Critical default to true when their keys are absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Launcher;

internal sealed class PatchManifest
{
    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("baseUrl")]
    public string? BaseUrl { get; set; }

    [JsonPropertyName("news")]
    public string? News { get; set; }

    [JsonPropertyName("isMandatory")]
    public bool IsMandatory { get; set; } = true;

    [JsonPropertyName("files")]
    public List<PatchManifestFile> Files { get; set; } = new();
}

internal sealed class PatchManifestFile
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>
    /// Zero or less makes PatchService skip the size check and compare only the hash.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("critical")]
    public bool Critical { get; set; } = true;
}
