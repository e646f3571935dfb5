/*
 * Holds the game's graphics, sound and input options, reading them from and writing them to a
 * sectioned key=value text file. Load starts from the property defaults and walks the file line by
 * line, tracking the current [section]. It hands each key and value to ApplyValue, then calls
 * Clamp so the numeric options are forced into range. Save clamps again and rewrites the whole
 * file from the properties, so keys the class does not know are not kept. ApplyFullscreenDefault
 * and LooksLikeOldLauncherDefault let a caller detect a windowed 1280x720 setup and replace it
 * with the screen's own size.
 */
using System.Globalization;
using System.IO;

namespace Launcher;

internal sealed class GameOptionsConfig
{
    /// <summary>
    /// The initializers are the values used when the file is missing, or when a key is absent or
    /// unparsable; the properties declared further down start at false or 0 instead.
    /// </summary>
    public int Width { get; set; } = 1920;

    public int Height { get; set; } = 1080;

    public int ColorDepth { get; set; } = 32;

    public int ViewDistance { get; set; } = 512;

    public bool VSyncEnabled { get; set; } = true;

    public bool ShadowEnabled { get; set; } = true;

    public bool BackgroundMusic { get; set; } = true;

    public bool SoundEffects { get; set; } = true;

    public int SoundDistance { get; set; } = 48;

    public int EffectCount { get; set; } = 2000;

    public bool WindowCursor { get; set; } = true;

    public bool WeaponEffectVisible { get; set; } = true;

    public static GameOptionsConfig Load(string path)
    {
        var config = new GameOptionsConfig();
        // A missing file yields the defaults without creating the file; nothing is written until
        // Save is called.
        if (!File.Exists(path))
            return config;

        var section = string.Empty;
        foreach (var rawLine in File.ReadAllLines(path))
        {
            var line = rawLine.Trim();
            // The check runs after trimming, so indented lines starting with ; or # are skipped as
            // comments too.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith(";") || line.StartsWith("#"))
                continue;

            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                // The text between the brackets becomes the section name untrimmed, so "[ Sound ]"
                // gives " Sound " and its keys match no section in ApplyValue.
                section = line[1..^1];
                continue;
            }

            var separator = line.IndexOf('=');
            // IndexOf returns -1 when there is no '=' and 0 when the line starts with '=', so
            // lines without a key are dropped.
            if (separator <= 0)
                continue;

            var key = line[..separator].Trim();
            // The line is split at the first '=' only, so a value may itself contain '='; a
            // repeated key overwrites the earlier one, and the last one wins.
            var value = line[(separator + 1)..].Trim();
            config.ApplyValue(section, key, value);
        }

        // Values are stored raw and range-checked once here, e.g. Width=640 becomes 800 and
        // Count=5000 under [Effect] becomes 2000.
        config.Clamp();
        return config;
    }

    public void Save(string path)
    {
        // Clamping before writing updates this object as well, so out-of-range values set by a
        // caller are both written and kept in range.
        Clamp();
        // Creates the parent folder if needed; a null directory name, as for a root path, falls
        // back to the current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        var lines = new List<string>
        {
            "[ViewPort]",
            $"Width={Width}",
            $"Height={Height}",
            $"ColorDepth={ColorDepth}",
            $"Distance={ViewDistance}",
            string.Empty,
            "[Screen]",
            $"WindowMode={BoolToInt(WindowMode)}",
            $"VSyncEnabled={BoolToInt(VSyncEnabled)}",
            string.Empty,
            "[Texture]",
            $"LOD_Chr={CharacterTextureLod}",
            $"LOD_Shape={ShapeTextureLod}",
            $"LOD_Terrain={TerrainTextureLod}",
            string.Empty,
            "[Shadow]",
            $"Use={BoolToInt(ShadowEnabled)}",
            string.Empty,
            "[Sound]",
            $"Bgm={BoolToInt(BackgroundMusic)}",
            $"Effect={BoolToInt(SoundEffects)}",
            $"Duplicate={BoolToInt(DuplicatedSound)}",
            $"Distance={SoundDistance}",
            string.Empty,
            "[Effect]",
            $"Count={EffectCount}",
            string.Empty,
            "[Cursor]",
            $"WindowCursor={BoolToInt(WindowCursor)}",
            string.Empty,
            "[WeaponEffect]",
            $"EffectVisible={BoolToInt(WeaponEffectVisible)}"
        };

        // Booleans go out as 1 or 0, which ReadBool reads back through its numeric branch.
        File.WriteAllLines(path, lines);
    }

    /// <summary>
    /// True only for windowed mode at exactly 1280x720; any other size, or fullscreen, does not
    /// match.
    /// </summary>
    public bool LooksLikeOldLauncherDefault()
        => WindowMode && Width == 1280 && Height == 720;

    public bool WindowMode { get; set; }

    public int CharacterTextureLod { get; set; }

    public int ShapeTextureLod { get; set; }

    public int TerrainTextureLod { get; set; }

    public bool DuplicatedSound { get; set; }

    /// <summary>
    /// Uses the same bounds as Clamp, so a 3840x2160 screen is kept as is while 640x480 becomes
    /// 800x600; it also forces fullscreen and 32-bit colour.
    /// </summary>
    public void ApplyFullscreenDefault(int screenWidth, int screenHeight)
    {
        Width = Math.Clamp(screenWidth, 800, 7680);
        Height = Math.Clamp(screenHeight, 600, 4320);
        WindowMode = false;
        ColorDepth = 32;
    }

    private void ApplyValue(string section, string key, string value)
    {
        // Section and key names are compared ordinally, ignoring case, and an unknown pair changes
        // nothing. Each read passes the current value as its fallback, so a bad value keeps
        // whatever was set before.
        if (section.Equals("ViewPort", StringComparison.OrdinalIgnoreCase))
        {
            if (key.Equals("Width", StringComparison.OrdinalIgnoreCase)) Width = ReadInt(value, Width);
            else if (key.Equals("Height", StringComparison.OrdinalIgnoreCase)) Height = ReadInt(value, Height);
            else if (key.Equals("ColorDepth", StringComparison.OrdinalIgnoreCase)) ColorDepth = ReadInt(value, ColorDepth);
            else if (key.Equals("Distance", StringComparison.OrdinalIgnoreCase)) ViewDistance = ReadInt(value, ViewDistance);
        }
        else if (section.Equals("Screen", StringComparison.OrdinalIgnoreCase))
        {
            if (key.Equals("WindowMode", StringComparison.OrdinalIgnoreCase)) WindowMode = ReadBool(value, WindowMode);
            else if (key.Equals("VSyncEnabled", StringComparison.OrdinalIgnoreCase)) VSyncEnabled = ReadBool(value, VSyncEnabled);
        }
        else if (section.Equals("Texture", StringComparison.OrdinalIgnoreCase))
        {
            if (key.Equals("LOD_Chr", StringComparison.OrdinalIgnoreCase)) CharacterTextureLod = ReadInt(value, CharacterTextureLod);
            else if (key.Equals("LOD_Shape", StringComparison.OrdinalIgnoreCase)) ShapeTextureLod = ReadInt(value, ShapeTextureLod);
            else if (key.Equals("LOD_Terrain", StringComparison.OrdinalIgnoreCase)) TerrainTextureLod = ReadInt(value, TerrainTextureLod);
        }
        else if (section.Equals("Shadow", StringComparison.OrdinalIgnoreCase))
        {
            if (key.Equals("Use", StringComparison.OrdinalIgnoreCase)) ShadowEnabled = ReadBool(value, ShadowEnabled);
        }
        else if (section.Equals("Sound", StringComparison.OrdinalIgnoreCase))
        {
            if (key.Equals("Bgm", StringComparison.OrdinalIgnoreCase)) BackgroundMusic = ReadBool(value, BackgroundMusic);
            else if (key.Equals("Effect", StringComparison.OrdinalIgnoreCase)) SoundEffects = ReadBool(value, SoundEffects);
            else if (key.Equals("Duplicate", StringComparison.OrdinalIgnoreCase)) DuplicatedSound = ReadBool(value, DuplicatedSound);
            else if (key.Equals("Distance", StringComparison.OrdinalIgnoreCase)) SoundDistance = ReadInt(value, SoundDistance);
        }
        else if (section.Equals("Effect", StringComparison.OrdinalIgnoreCase))
        {
            if (key.Equals("Count", StringComparison.OrdinalIgnoreCase)) EffectCount = ReadInt(value, EffectCount);
        }
        else if (section.Equals("Cursor", StringComparison.OrdinalIgnoreCase))
        {
            if (key.Equals("WindowCursor", StringComparison.OrdinalIgnoreCase)) WindowCursor = ReadBool(value, WindowCursor);
        }
        else if (section.Equals("WeaponEffect", StringComparison.OrdinalIgnoreCase))
        {
            if (key.Equals("EffectVisible", StringComparison.OrdinalIgnoreCase)) WeaponEffectVisible = ReadBool(value, WeaponEffectVisible);
        }
    }

    private void Clamp()
    {
        Width = Math.Clamp(Width, 800, 7680);
        Height = Math.Clamp(Height, 600, 4320);
        // Any depth other than 16, such as 24 or 0, becomes 32.
        ColorDepth = ColorDepth == 16 ? 16 : 32;
        ViewDistance = Math.Clamp(ViewDistance, 256, 1024);
        // The texture LOD levels are limited to 0 through 2.
        CharacterTextureLod = Math.Clamp(CharacterTextureLod, 0, 2);
        ShapeTextureLod = Math.Clamp(ShapeTextureLod, 0, 2);
        TerrainTextureLod = Math.Clamp(TerrainTextureLod, 0, 2);
        SoundDistance = Math.Clamp(SoundDistance, 20, 48);
        EffectCount = Math.Clamp(EffectCount, 1000, 2000);
    }

    /// <summary>
    /// Accepts an optional sign and surrounding whitespace in the invariant culture; non-numbers
    /// and values beyond the int range return the fallback.
    /// </summary>
    private static int ReadInt(string value, int fallback)
        => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;

    private static bool ReadBool(string value, bool fallback)
    {
        // Numbers are tried first, so "0" is false and any other integer, such as "2" or "-1", is
        // true; otherwise the text true or false is accepted in any case.
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numeric))
            return numeric != 0;

        return bool.TryParse(value, out var parsed) ? parsed : fallback;
    }

    private static int BoolToInt(bool value)
        => value ? 1 : 0;
}
