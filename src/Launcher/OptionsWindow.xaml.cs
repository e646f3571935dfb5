/*
 * Edits the game's Option.ini through a dialog. The constructor loads the file into a
 * GameOptionsConfig, fills the resolution list and copies each setting into its control. Controls
 * and config stay separate until Save, which copies control state back with ApplyControls and
 * writes the file. Cancel closes without writing, and Defaults swaps in a fresh config. Combo
 * items carry a "WxH" or number tag that both selection and parsing rely on.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Launcher;

/// <summary>
/// Option.ini editor for screen, colour, window, sound, and game-play settings.
/// </summary>
public partial class OptionsWindow : Window
{
    /// <summary>
    /// Offered sizes. The loaded file's own resolution is merged in at runtime, so an unlisted size
    /// can still be kept.
    /// </summary>
    private static readonly (int Width, int Height)[] CommonResolutions =
    [
        (1024, 768), (1280, 720), (1280, 768), (1366, 768), (1600, 900), (1920, 1080), (2560, 1440), (3840, 2160)
    ];

    private readonly string _optionPath;
    /// <summary>
    /// Not readonly because Defaults replaces the whole instance. ApplyControls and Save act on
    /// whichever instance is current.
    /// </summary>
    private GameOptionsConfig _options;

    public OptionsWindow(string baseDirectory)
    {
        InitializeComponent();
        _optionPath = Path.Combine(baseDirectory, "Option.ini");
        // Must load before the list is filled, since PopulateResolutionList adds the current
        // resolution and LoadControls then selects it.
        _options = GameOptionsConfig.Load(_optionPath);
        PopulateResolutionList();
        LoadControls();
        UpdateSliderLabels();

    }

    private void PopulateResolutionList()
    {
        // Distinct drops the appended pair when it is already listed. Sorting is by width then
        // height, so a stored 1440x900 lands between 1366x768 and 1600x900.
        foreach ((int width, int height) in CommonResolutions
            .Append((_options.Width, _options.Height))
            .Distinct()
            .OrderBy(r => r.Width)
            .ThenBy(r => r.Height))
        {
            // The "WxH" Tag is what SelectComboByTag matches and ApplyControls splits back into
            // numbers.
            CmbResolution.Items.Add(new ComboBoxItem
            {
                Content = $"{width} x {height}",
                Tag = $"{width}x{height}"
            });
        }
    }

    private void LoadControls()
    {
        SelectComboByTag(CmbResolution, $"{_options.Width}x{_options.Height}");
        SelectComboByTag(CmbColorDepth, _options.ColorDepth.ToString(CultureInfo.InvariantCulture));
        ChkWindowMode.IsChecked = _options.WindowMode;
        ChkVSync.IsChecked = _options.VSyncEnabled;
        ChkWindowCursor.IsChecked = _options.WindowCursor;
        ChkShadow.IsChecked = _options.ShadowEnabled;
        ChkWeaponEffect.IsChecked = _options.WeaponEffectVisible;
        ChkBgm.IsChecked = _options.BackgroundMusic;
        ChkSoundEffect.IsChecked = _options.SoundEffects;
        ChkDuplicateSound.IsChecked = _options.DuplicatedSound;
        SldViewDistance.Value = _options.ViewDistance;
        SldEffectCount.Value = _options.EffectCount;
        SldSoundDistance.Value = _options.SoundDistance;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyControls();
        _options.Save(_optionPath);
        MessageBox.Show("Game options saved.", "SYLARO Options", MessageBoxButton.OK, MessageBoxImage.Information);
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void DefaultsButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the in-memory config is reset, and Option.ini is untouched until Save. The
        // resolution list is not rebuilt, so a default size missing from it falls back to the
        // first item.
        _options = new GameOptionsConfig();
        LoadControls();
        UpdateSliderLabels();
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateSliderLabels();
    }

    private void ApplyControls()
    {
        // Width and height keep their loaded values when nothing is selected or parsing fails.
        // Split with a limit of 2 turns "1920x1080" into "1920" and "1080".
        if (CmbResolution.SelectedItem is ComboBoxItem resolutionItem
            && resolutionItem.Tag is string resolution)
        {
            string[] parts = resolution.Split('x', 2);
            if (parts.Length == 2
                && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var width)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var height))
            {
                _options.Width = width;
                _options.Height = height;
            }
        }

        if (CmbColorDepth.SelectedItem is ComboBoxItem colorItem
            && colorItem.Tag is string colorText
            && int.TryParse(colorText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var colorDepth))
        {
            _options.ColorDepth = colorDepth;
        }

        // IsChecked is nullable, so an indeterminate box is stored as false.
        _options.WindowMode = ChkWindowMode.IsChecked == true;
        _options.VSyncEnabled = ChkVSync.IsChecked == true;
        _options.WindowCursor = ChkWindowCursor.IsChecked == true;
        _options.ShadowEnabled = ChkShadow.IsChecked == true;
        _options.WeaponEffectVisible = ChkWeaponEffect.IsChecked == true;
        _options.BackgroundMusic = ChkBgm.IsChecked == true;
        _options.SoundEffects = ChkSoundEffect.IsChecked == true;
        _options.DuplicatedSound = ChkDuplicateSound.IsChecked == true;
        // Math.Round rounds halves to even, so 2.5 saves as 2. The labels round the same way and
        // show the value that will be saved.
        _options.ViewDistance = (int)Math.Round(SldViewDistance.Value);
        _options.EffectCount = (int)Math.Round(SldEffectCount.Value);
        _options.SoundDistance = (int)Math.Round(SldSoundDistance.Value);
    }

    private void UpdateSliderLabels()
    {
        // The null checks let Slider_ValueChanged run before the label fields are assigned.
        if (TxtViewDistance is not null)
            TxtViewDistance.Text = Math.Round(SldViewDistance.Value).ToString(CultureInfo.InvariantCulture);
        if (TxtEffectCount is not null)
            TxtEffectCount.Text = Math.Round(SldEffectCount.Value).ToString(CultureInfo.InvariantCulture);
        if (TxtSoundDistance is not null)
            TxtSoundDistance.Text = Math.Round(SldSoundDistance.Value).ToString(CultureInfo.InvariantCulture);

    }

    private static void SelectComboByTag(ComboBox comboBox, string tag)
    {
        foreach (ComboBoxItem comboItem in comboBox.Items)
        {
            if (string.Equals(comboItem.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = comboItem;
                return;
            }
        }

        // With no case-insensitive match the first item is selected. An empty combo box keeps its
        // selection.
        if (comboBox.Items.Count > 0)
            comboBox.SelectedIndex = 0;
    }
}
