// The plug-in's jobs, run through the example host as it loads the plug-in on the stand-ins.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using DarkFogTuner;
using HarmonyLib;
using UnityEngine;
using Xunit;

// Plugin's state is static, so every test runs alone.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit builds a new instance per test, so each test gets its own temp folder and a freshly
/// started host; the tests drive the host with text commands through Host.Run and check its output,
/// the config file and the game's static data.
/// </summary>
public class PluginTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("darkfog").FullName;
    string ConfigText => File.ReadAllText(Path.Combine(folder, "bug.dsp.darkfogtuner.cfg"));
    /// <summary>
    /// Index 1 goes through nextSibling rather than dfHives[1], so the three cover dfHives[0], the
    /// hive chained after it, and dfHives[1].
    /// </summary>
    static EnemyDFHiveSystem Hive(int i) => i == 0 ? GameMain.data.spaceSector.dfHives[0] : i == 1 ? Hive(0).nextSibling : GameMain.data.spaceSector.dfHives[1];
    static DFGBaseComponent Base(int id) => GameMain.data.factories[0].enemySystem.bases.buffer[id];
    static CombatSettings Combat => GameMain.data.history.combatSettings;
    static string Summary => Host.Texts[2 * Plugin.RowCount];
    static string HintText => Host.Texts[2 * Plugin.RowCount + 2];

    public PluginTests() => Host.Start(folder);

    public void Dispose()
    {
        // Release comes first so that any drag a test left open is ended. VFInput.inputing is
        // static, so it is reset here in case a test stopped before clearing it.
        foreach (var line in new[] { "release", "quit", "unload" }) Host.Run(line);
        VFInput.inputing = false;
    }

    /// <summary>Drags a row to the track position of value, without releasing.</summary>
    static void Drag(int row, float value, float min, float max, bool log) =>
        Assert.Equal("", Host.Run($"drag {row} {Plugin.ToSlider(min, max, log, value).ToString("R", CultureInfo.InvariantCulture)}"));

    /// <summary>
    /// Only the constructor's Host.Start has run, so loading alone must write the default hotkey
    /// and install patches under the plug-in's Harmony id.
    /// </summary>
    [Fact]
    public void Load_BindsTheHotkeyAndInstallsThePatches()
    {
        Assert.Contains("Hotkey = K + LeftControl + LeftShift", ConfigText);
        Assert.True(Harmony.HasAnyPatches("bug.dsp.darkfogtuner"));
    }

    [Fact]
    public void Hotkey_OpensThePanelInsideTheCanvas_AndClosesIt()
    {
        Host.Run("hotkey");
        Assert.True(Host.Open);
        Assert.StartsWith("Dark Fog settings\n  Aggressiveness", Host.Run("panel"));
        Assert.Contains("Threat level (all hives, bases)       80%   slider 0.8", Host.Run("panel"));
        // The window's world corners are turned into canvas-local points, and each must lie at
        // least 8 units inside the canvas rect; the .01 slack absorbs float rounding.
        var canvas = (RectTransform)Host.Window.GetComponentInParent<Canvas>().transform;
        var corners = new Vector3[4];
        ((RectTransform)Host.Window).GetWorldCorners(corners);
        Rect r = canvas.rect;
        Assert.All(corners.Select(c => canvas.InverseTransformPoint(c)), c =>
            Assert.True(c.x >= r.xMin + 7.99f && c.x <= r.xMax - 7.99f && c.y >= r.yMin + 7.99f && c.y <= r.yMax - 7.99f));
        Host.Run("hotkey");
        Assert.False(Host.Open);
    }

    [Fact]
    public void Hotkey_IsIgnoredWhileTyping_AndWithoutTheGameWindowNothingIsBuilt()
    {
        VFInput.inputing = true;
        Host.Run("hotkey");
        Assert.Null(Host.Window);
        VFInput.inputing = false;
        // Without UIRoot's generator window the hotkey builds nothing; once the window is
        // restored, the same hotkey opens the panel.
        var window = UIRoot.instance.uiGame.generatorWindow;
        UIRoot.instance.uiGame.generatorWindow = null;
        Host.Run("hotkey");
        Assert.Null(Host.Window);
        UIRoot.instance.uiGame.generatorWindow = window;
        Host.Run("hotkey");
        Assert.True(Host.Open);
    }

    [Fact]
    public void DragThenRelease_AppliesToSettingsConfigAndHives()
    {
        Host.Run("hotkey");
        // Row 0 is linear on 0..5 and row 2 is logarithmic on 0.1..20; until release, both the
        // game setting and the factor still read 1.
        Drag(0, 4, 0, 5, false);
        Drag(2, 2, .1f, 20, true);
        Assert.Equal(1f, Plugin.FleetSizeFactor);
        Assert.Equal(1f, Combat.aggressiveness);
        Host.Run("release");
        // Release applies both drags: position 4 on row 0 gives aggressiveness 2, and fleet factor
        // 2 is written under the loaded galaxy's section next to the untouched AttackFrequency 1.
        Assert.Equal(2f, Combat.aggressiveness);
        Assert.Equal(2f, Plugin.FleetSizeFactor);
        Assert.Contains("[Galaxy 1001]\nAttackFrequency = 1\nFleetSize = 2\n", ConfigText);
        // After release, each of the three hives holds its own lancerAssaultCountBase, and the
        // game counts exactly one aggressiveness change.
        Assert.Equal(new[] { 20f, 60f, 40f }, new[] { 0, 1, 2 }.Select(i => Hive(i).lancerAssaultCountBase));
        Assert.Equal(1, GameMain.data.spaceSector.aggressivenessChanges);
        Assert.Contains("Fleet size                             ×2", Host.Run("panel"));
    }

    [Fact]
    public void Preset_SetsItsRows_AndIsHighlighted()
    {
        Host.Run("hotkey");
        // A preset applies several rows at once without a release, and the panel then names it.
        Host.Run("preset extreme");
        Assert.Equal(3f, Combat.aggressiveness);
        Assert.Equal(20f, Combat.powerThreatFactor);
        Assert.Equal(10f, Plugin.AttackFrequency);
        Assert.Equal(5f, Plugin.EnemyHealthFactor);
        Assert.Contains("Presets: Extreme\n", Host.Run("panel"));
    }

    [Fact]
    public void ThreatRow_RewritesEveryRealizedMeter_OnlyWhenTouched()
    {
        Host.Run("hotkey");
        // Moving the attack frequency row leaves the realized threat meter at 1500; only a move of
        // row 17 rewrites the meters of hives and bases.
        Drag(1, 2, .1f, 100, true);
        Host.Run("release");
        Assert.Equal(1500, Hive(0).evolve.threat);
        // The drag command takes a raw slider position in 0..1, whereas the Drag helper first
        // converts a value through Plugin.ToSlider.
        Host.Run("drag 17 0.5");
        Host.Run("release");
        Assert.Equal(new[] { 3000, 4000, 100 }, new[] { 0, 1, 2 }.Select(i => Hive(i).evolve.threat));
        Assert.Equal(new[] { 1500, 1500 }, new[] { 1, 2 }.Select(i => Base(i).evolve.threat));
    }

    /// <summary>
    /// Each way of closing, whether the close command, Escape or pausing, must close the panel and
    /// apply the pending drag as a release does.
    /// </summary>
    [Theory]
    [InlineData("close")]
    [InlineData("esc")]
    [InlineData("pause")]
    public void Closing_AppliesAPendingEdit(string command)
    {
        Host.Run("hotkey");
        Drag(1, 2, .1f, 100, true);
        Host.Run(command);
        Assert.False(Host.Open);
        Assert.Equal(2f, Plugin.AttackFrequency);
    }

    [Fact]
    public void GalaxySwitch_LoadsThatGalaxysFactors_AndNoSaveResetsThem()
    {
        Host.Run("hotkey");
        Drag(2, 2, .1f, 20, true);
        Host.Run("release");
        // Galaxy 2002 has no section in the file, so the factor falls back to 1; returning to 1001
        // restores 2, and quitting to no save resets it to 1.
        Host.Load(2002, true);
        Assert.Equal(1f, Plugin.FleetSizeFactor);
        Host.Load(1001, true);
        Assert.Equal(2f, Plugin.FleetSizeFactor);
        Host.Run("quit");
        Assert.Equal(1f, Plugin.FleetSizeFactor);
        // The next run reads the file back.
        Host.Run("unload");
        Host.Start(folder);
        Assert.Equal(2f, Plugin.FleetSizeFactor);
    }

    [Fact]
    public void Load_ClampsHandEditedValues()
    {
        // The host is quit and unloaded before the file is rewritten, so the next Start reads the
        // hand-edited text.
        Host.Run("quit");
        Host.Run("unload");
        File.WriteAllText(Path.Combine(folder, "bug.dsp.darkfogtuner.cfg"),
            "[Galaxy 1001]\nSpread = -3\nFleetSize = 50\nAttackFrequency = 0.05\nUnitCapacity = 0\nLanding = NaN\n");
        Host.Start(folder);
        // Each out-of-range entry must land on a bound of its row and NaN must not survive; the
        // expected values follow the order of the file's keys.
        Assert.Equal(new[] { 0f, 20f, .1f, 1f, 0f },
            new[] { Plugin.SpreadFactor, Plugin.FleetSizeFactor, Plugin.AttackFrequency, Plugin.UnitCapacity, Plugin.LandingFactor });
    }

    [Fact]
    public void SaveWithoutCombatMode_ShowsItsLine()
    {
        // A save loaded with peace has no combat mode: the panel shows only its title and that
        // line, and the window is 96 high.
        Host.Run("load 2002 peace");
        Host.Run("hotkey");
        Assert.Equal("Dark Fog settings\nThis save has no combat mode.\n", Host.Run("panel"));
        Assert.Equal(96f, ((RectTransform)Host.Window).sizeDelta.y);
    }

    [Fact]
    public void Summary_ShowsDifficultyAndTheRecordedMultiplier()
    {
        Host.Run("hotkey");
        Assert.Equal("Difficulty 1    Metadata ×1", Summary);
        // Position 1 of 0..5 on row 0 gives difficulty 0.5, and the recorded multiplier follows it
        // down.
        Drag(0, 1, 0, 5, false);
        Host.Run("release");
        Assert.Equal("Difficulty 0.5    Metadata ×0.5", Summary);
        // Raising the difficulty again to 1.5 keeps the recorded ×0.5, which is the game's
        // minimalDifficulty, and shows the live ×1.5 beside it.
        Drag(0, 4, 0, 5, false);
        Host.Run("release");
        Assert.Equal("Difficulty 1.5    Metadata ×0.5 (live ×1.5)", Summary);
        Assert.Equal(.5f, GameMain.data.history.minimalDifficulty);
    }

    [Fact]
    public void Hints_AreCutAtMaxHints()
    {
        Host.Run("hotkey");
        // These are raw positions with no release, so hints follow the sliders while dragging; the
        // list is expected to be cut to exactly MaxHints lines, in rule order.
        Host.Run("drag 0 0");
        Host.Run("drag 5 0");
        Host.Run("drag 4 0");
        Host.Run("drag 2 1");
        Host.Run("drag 15 0.5");
        string[] hints = HintText.Split('\n');
        Assert.Equal(Plugin.MaxHints, hints.Length);
        Assert.StartsWith("• Dummy never fights back", hints[0]);
        Assert.StartsWith("• Bigger fleets need units", hints[3]);
    }

    [Fact]
    public void Patches_ScaleTheGameMethods_AndUnloadingRestoresThem()
    {
        Host.Run("hotkey");
        Host.Run("preset extreme");
        // With the extreme preset, AttackFrequency 10 cuts max threat from 6000 to 600, and
        // EnemyHealthFactor 5 cuts damage to enemies from 100 to 20, against the unpatched line
        // below.
        string scaled = "max threat at level 1 600, new hive assault 25, base assault 30, growth 10 -> 20, spread chance 0.3125, " +
            "landings per step 5, relay demand 5, relay cap 9, hive supply 72/24, ground supply 100, free units 10, " +
            "damage to enemy 20, damage by enemy 500";
        Assert.Contains("Patched: " + scaled + "\n", Host.Run("game"));
        Host.Run("esc");
        Assert.False(Host.Open);
        // Unloading must remove every patch under the id, and the game's methods must then give
        // their unscaled values again.
        Host.Run("unload");
        Assert.False(Harmony.HasAnyPatches("bug.dsp.darkfogtuner"));
        Assert.Contains("Patched: max threat at level 1 6000, new hive assault 5, base assault 6, growth 10 -> 12, spread chance 0.0625, " +
            "landings per step 1, relay demand 1, relay cap 3, hive supply 18/6, ground supply 10, free units 1, " +
            "damage to enemy 100, damage by enemy 100\n", Host.Run("game"));
    }
}
