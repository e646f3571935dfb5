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
