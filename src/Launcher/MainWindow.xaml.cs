/*
 * Runs the launcher window. The constructor loads the server configuration, takes the client
 * folder from where Server.ini was found, and migrates an Option.ini that still holds old
 * defaults. On load, the window fetches the patch manifest and patches when the manifest's version
 * is newer. Start runs the game from the client folder and closes the launcher. Every handler uses
 * the two fields that the constructor fixes.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace Launcher;

/// <summary>
/// Launcher start: reads Server.ini, patches the client folder, opens the options and starts the game.
/// </summary>
public partial class MainWindow : Window
{
    private readonly LauncherConfig _config;
    private readonly string _clientDirectory;

    public MainWindow()
    {
        InitializeComponent();
        _config = LauncherConfig.Load(AppContext.BaseDirectory);
        // Server.ini may come from a parent folder of the launcher, so the client folder follows
        // the ini rather than the launcher. The base directory is the fallback when no directory
        // part can be taken from the path.
        _clientDirectory = Path.GetDirectoryName(_config.IniPath) ?? AppContext.BaseDirectory;
        ApplyOldLauncherOptions();
        TxtServer.Text = $"Server: {_config.ServerIp}:{_config.VersionManagerPort}";
    }

    private void ApplyOldLauncherOptions()
    {
        var optionPath = Path.Combine(_clientDirectory, "Option.ini");
        var options = GameOptionsConfig.Load(optionPath);
        // Only an Option.ini that still holds the old launcher's defaults is rewritten, so
        // settings the player chose are left as they are.
        if (!options.LooksLikeOldLauncherDefault())
            return;

        options.ApplyFullscreenDefault((int)SystemParameters.PrimaryScreenWidth, (int)SystemParameters.PrimaryScreenHeight);
        options.Save(optionPath);
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var patchService = new PatchService(_config, _clientDirectory);
        // Progress<T> captures the UI synchronization context here, so reports raised during
        // patching update the status text and the bar on the UI thread.
        var progress = new Progress<LauncherProgress>(report =>
        {
            TxtStatus.Text = report.Status;
            PrgPatch.Value = report.Percentage;
        });

        try
        {
            TxtStatus.Text = "Checking for updates...";
            var manifest = await patchService.GetManifestAsync();
            TxtNews.Text = manifest.News ?? string.Empty;
            // A manifest version equal to or below the recorded client version needs no patch. A
            // mandatory update skips the question.
            if (manifest.Version <= _config.ClientVersion)
            {
                TxtStatus.Text = "Client is up to date.";
                PrgPatch.Value = 100;
            }
            else if (manifest.IsMandatory
                     || MessageBox.Show(this, $"Version {manifest.Version} is available. Update now?", "SYLARO Update",
                         MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                await patchService.ApplyAsync(manifest, progress);
            }
            else
            {
                TxtStatus.Text = $"Update to version {manifest.Version} declined.";
            }

            // Start is enabled after an update, a decline or an up-to-date check, but not when
            // anything above throws.
            BtnStart.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // Progress reports still queued show first, so that the error is what stays.
            await Dispatcher.Yield();
            TxtStatus.Text = $"Update failed: {ex.Message}";
        }
    }

    private void StartButton_Click(object sender, RoutedEventArgs e)
    {
        var gamePath = Path.Combine(_clientDirectory, _config.GameExecutable);
        if (!File.Exists(gamePath))
        {
            MessageBox.Show(this, $"{_config.GameExecutable} was not found in {_clientDirectory}.", "SYLARO Launcher",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The working directory is set so that the game resolves its relative files against the
        // client folder rather than the launcher's folder.
        Process.Start(new ProcessStartInfo(gamePath) { WorkingDirectory = _clientDirectory });
        Close();
    }

    private void OptionsButton_Click(object sender, RoutedEventArgs e)
    {
        new OptionsWindow(_clientDirectory) { Owner = this }.ShowDialog();
    }
}
