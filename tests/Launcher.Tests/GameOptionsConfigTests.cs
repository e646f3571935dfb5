/*
 * Checks three things: Option.ini values survive a save and reload, loading clamps out-of-range
 * numbers and keeps defaults for unreadable ones, and the old-launcher default becomes fullscreen
 * at the screen size. Each test writes into its own temporary folder, which Dispose removes.
 */
namespace Launcher.Tests;

public sealed class GameOptionsConfigTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("sylaro-").FullName;

    private string OptionPath => Path.Combine(_folder, "Option.ini");

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SaveThenLoad_GivesBackTheSavedValues()
    {
        var saved = new GameOptionsConfig
        {
            Width = 1600, Height = 900, ColorDepth = 16, ViewDistance = 700, WindowMode = true, VSyncEnabled = false,
            CharacterTextureLod = 1, ShapeTextureLod = 2, TerrainTextureLod = 1, ShadowEnabled = false,
            BackgroundMusic = false, SoundEffects = false, DuplicatedSound = true, SoundDistance = 30,
            EffectCount = 1500, WindowCursor = false, WeaponEffectVisible = false
        };
        saved.Save(OptionPath);

        var loaded = GameOptionsConfig.Load(OptionPath);

        Assert.Equivalent(saved, loaded, strict: true);
    }

    [Fact]
    public void Load_ClampsOutOfRangeValuesAndKeepsDefaultsForUnreadableNumbers()
    {
        // Width 100 is raised to 800, Height 99999 is cut to 4320, ColorDepth 24 becomes 32, view
        // Distance 5000 is cut to 1024, LOD_Chr 9 becomes 2, and Count 10 is raised to 1000.
        // [Sound] Distance=abc and Bgm=maybe keep their defaults of 48 and true. The two Distance
        // keys are told apart by their section.
        File.WriteAllText(OptionPath,
            "[ViewPort]\nWidth=100\nHeight=99999\nColorDepth=24\nDistance=5000\n[Texture]\nLOD_Chr=9\n" +
            "[Sound]\nDistance=abc\nBgm=maybe\n[Effect]\nCount=10\n");

        var options = GameOptionsConfig.Load(OptionPath);

        Assert.Equal(800, options.Width);
        Assert.Equal(4320, options.Height);
        Assert.Equal(32, options.ColorDepth);
        Assert.Equal(1024, options.ViewDistance);
        Assert.Equal(2, options.CharacterTextureLod);
        Assert.Equal(1000, options.EffectCount);
        Assert.Equal(48, options.SoundDistance);
        Assert.True(options.BackgroundMusic);
    }

    [Fact]
    public void OldLauncherDefault_BecomesFullscreenAtTheScreenSize()
    {
        File.WriteAllText(OptionPath, "[ViewPort]\nWidth=1280\nHeight=720\nColorDepth=16\n[Screen]\nWindowMode=1\n");
        var options = GameOptionsConfig.Load(OptionPath);
        Assert.True(options.LooksLikeOldLauncherDefault());

        // After the switch the file holds 2560x1440, 32-bit and fullscreen. That no longer matches
        // the old default, so a later launch leaves the file alone.
        options.ApplyFullscreenDefault(2560, 1440);
        options.Save(OptionPath);

        var loaded = GameOptionsConfig.Load(OptionPath);
        Assert.False(loaded.LooksLikeOldLauncherDefault());
        Assert.False(loaded.WindowMode);
        Assert.Equal((2560, 1440, 32), (loaded.Width, loaded.Height, loaded.ColorDepth));
    }
}
