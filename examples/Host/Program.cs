// Example host: plays BepInEx's and the game's part on the stand-ins in stubs/. It loads the
// plug-in, starts a save, then runs one frame for each command read from standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using DarkFogTuner;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    /// <summary>
    /// The object that carries the Plugin component; "unload" destroys it.
    /// </summary>
    static GameObject plugin;
    /// <summary>
    /// Used both to parse drag values and to format every number printed, so a decimal point is
    /// always '.' whatever the machine's culture.
    /// </summary>
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    static void Main(string[] args)
    {
        // The first argument is the config folder; with no argument, the current directory is
        // used.
        Start(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
        // Runs until standard input ends, when ReadLine returns null. Every string Run returns
        // already ends in '\n', so Write adds none.
        for (string line; (line = Console.ReadLine()) != null;)
            Console.Write(Run(line));
    }

    /// <summary>
    /// Builds the game's UI, loads the plug-in as BepInEx does, with its config in configFolder,
    /// then loads save 1001 with combat mode.
    /// </summary>
    public static void Start(string configFolder)
    {
        new GameObject("UI Root").AddComponent<UIRoot>();
        // This must be set before the plug-in is added, because BaseUnityPlugin's constructor
        // builds the config file's path from Paths.ConfigPath.
        Paths.ConfigPath = configFolder;
        plugin = new GameObject("BepInEx_Manager");
        plugin.AddComponent<Plugin>();
        Load(1001, true);
    }

    /// <summary>
    /// A save with two chained realized hives, an unrealized one and a planet with two ground
    /// bases, at Normal settings; the game begins, which loads the galaxy's factors, then computes
    /// unit supply.
    /// </summary>
    public static void Load(int seed, bool combat)
    {
        // The arguments are realized, threat, maxThreat and assault. Only hives[0] and hives[2] go
        // into dfHives; hives[1] is reached through hives[0].nextSibling, so Game lists them as
        // Hive 1, 2 and 3.
        var hives = new[] { Hive(true, 1500, 6000, 10), Hive(true, 4000, 8000, 30), Hive(false, 100, 1000, 20) };
        hives[0].nextSibling = hives[1];
        var planet = new PlanetFactory();
        // Slot 0 stays empty and each base's id equals its slot. The ground system's supply pass
        // only visits slots 1 to cursor - 1 whose id matches the index.
        planet.enemySystem.bases.buffer = new[] { null, Base(1, 0, 3000), Base(2, 2400, 3000) };
        planet.enemySystem.bases.cursor = 3;
        GameMain.data = new GameData
        {
            gameDesc = new GameDesc { galaxySeed = seed, isCombatMode = combat },
            factories = new[] { planet },
        };
        // Set after the object initializer, since spaceSector is created by GameData's own field
        // initializer.
        GameMain.data.spaceSector.dfHives = new[] { hives[0], hives[2] };
        // With aggressiveness 1 and every factor 1, difficulty is (1 + 1) * 4 / 8 = 1, which is
        // Normal. initialLevel is left at 0.
        GameMain.data.history.combatSettings = new CombatSettings
        {
            aggressiveness = 1, growthSpeedFactor = 1, powerThreatFactor = 1, battleThreatFactor = 1, battleExpFactor = 1, initialGrowth = 1
        };
        GameMain.data.history.minimalDifficulty = GameMain.data.history.minimalPropertyMultiplier = 1;
        // Begin must come before the supply pass. Its Harmony postfix loads this galaxy's factors,
        // so the supply scaling uses them.
        GameMain.Begin();
        // All three hives are included, not only the two listed in dfHives. Unscaled supply is
        // portCount / 4, so 72 ports give 18 and 24 give 6.
        foreach (var hive in hives) hive.CalcFormsSupply();
        planet.enemySystem.CalcFormsSupply();
        // A load after "pause" or "quit" resets both flags.
        GameMain.isPaused = false;
        UIRoot.instance.uiGame.active = true;
    }

    static EnemyDFHiveSystem Hive(bool realized, int threat, int maxThreat, float assault) => new EnemyDFHiveSystem
    {
        realized = realized, evolve = new EvolveData { threat = threat, maxThreat = maxThreat }, lancerAssaultCountBase = assault
    };

    static DFGBaseComponent Base(int id, int threat, int maxThreat) =>
        new DFGBaseComponent { id = id, evolve = new EvolveData { threat = threat, maxThreat = maxThreat } };

    /// <summary>The panel's window, or null before it is built and after the plug-in is gone.</summary>
    public static Transform Window => UIRoot.instance.uiGame.transform.Find("Dark Fog Settings");
    /// <summary>
    /// False when the window is missing or itself inactive.
    /// </summary>
    public static bool Open => Window != null && Window.gameObject.activeSelf;
    static Transform Content => Window.Find("content");
    /// <summary>True while the panel is open and shows its rows; a save without combat mode hides them.</summary>
    static bool RowsShown => Open && Content.gameObject.activeSelf;
    /// <summary>
    /// Includes inactive children. Hierarchy order gives row order, which the "drag" row index and
    /// Panel rely on.
    /// </summary>
    public static Slider[] Sliders => Content.GetComponentsInChildren<Slider>(true);
    public static UIButton[] Presets => Content.GetComponentsInChildren<UIButton>(true);
    static string Label(UIButton button) => button.gameObject.GetComponentInChildren<Text>().text;

    /// <summary>The content's texts in order: a label and a value for each row, then the summary, the footnote and the hints.</summary>
    public static string[] Texts => Content.Cast<Transform>().Select(t => t.GetComponent<Text>()).Where(t => t != null).Select(t => t.text).ToArray();

    /// <summary>Runs one command, then one frame, and returns what the command prints.</summary>
    public static string Run(string line)
    {
        // Extra spaces are ignored. An empty line has no first word, so it matches no case,
        // reaches default and runs no frame.
        var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string output = "";
        switch (words.FirstOrDefault())
        {
            case "hotkey":
                // Ctrl and Shift are held while K goes down in this frame, which is what
                // KeyboardShortcut.IsDown checks. The held keys are cleared after the frame.
                Input.held.UnionWith(new[] { KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.K });
                Input.down.Add(KeyCode.K);
                break;
            // Matches only a row in 0 to RowCount - 1 and a float in invariant form, for example
            // "drag 2 0.5"; anything else falls to default. The mouse stays down until "release".
            case "drag" when words.Length == 3 && int.TryParse(words[1], out int row) && row >= 0 && row < Plugin.RowCount &&
                float.TryParse(words[2], NumberStyles.Float, Invariant, out float t):
                if (!RowsShown) return "No rows on an open panel.\n";
                Input.mouse[0] = true;
                Sliders[row].value = t;
                break;
            case "release":
                Input.mouse[0] = false;
                break;
            case "preset" when words.Length == 2:
                // Preset labels match without regard to case. No button is searched while the rows
                // are hidden.
                var preset = RowsShown ? Presets.FirstOrDefault(b => Label(b).Equals(words[1], StringComparison.OrdinalIgnoreCase)) : null;
                if (preset == null) return $"No preset {words[1]} on an open panel.\n";
                preset.GetComponent<Button>().onClick.Invoke();
                break;
            case "close":
                if (!Open) return "The panel is closed.\n";
                // Clicks the close button by its path inside the window's copied layout.
                Window.Find("panel-bg/btn-box/close-wnd-btn").GetComponent<Button>().onClick.Invoke();
                break;
            case "esc":
                // Patches adds a postfix to ShutAllFunctionWindow that also closes the panel.
                UIRoot.instance.uiGame.ShutAllFunctionWindow();
                break;
            case "pause":
            case "resume":
                GameMain.isPaused = words[0] == "pause";
                break;
            case "load" when words.Length >= 2 && int.TryParse(words[1], out int seed):
                // A third word of "peace" loads without combat mode; any other third word, or
                // none, loads with it.
                Load(seed, words.ElementAtOrDefault(2) != "peace");
                break;
            case "quit":
                GameMain.isRunning = false;
                // With no data, Game prints "No save is loaded."
                GameMain.data = null;
                UIRoot.instance.uiGame.active = false;
                break;
            case "unload":
                UnityEngine.Object.Destroy(plugin);
                break;
            case "panel":
                output = Panel();
                break;
            case "game":
                output = Game();
                break;
            default:
                return $"Unknown command or bad number: {line}\n";
        }
        // Every command that reaches here runs one frame, "panel" and "game" included. Their text
        // is read before the frame runs.
        Engine.Frame();
        Input.held.Clear();
        return output;
    }

    static string Panel()
    {
        if (!Open) return "The panel is closed.\n";
        var text = new StringBuilder(Window.Find("panel-bg/title-text").GetComponent<Text>().text).Append('\n');
        // With the rows hidden, the panel shows only the first Text placed directly under the
        // window.
        if (!Content.gameObject.activeSelf)
            return text.Append(Window.Cast<Transform>().Select(c => c.GetComponent<Text>()).First(c => c != null).text).Append('\n').ToString();
        string[] texts = Texts;
        var sliders = Sliders;
        // Row i's label is texts[2i] and its value texts[2i+1]. The label is padded to 32 columns,
        // the value right-aligned in 8, and the slider shown with up to three decimals.
        for (int i = 0; i < sliders.Length; i++)
            text.AppendFormat(Invariant, "  {0,-32} {1,8}   slider {2:0.###}\n", texts[2 * i], texts[2 * i + 1], sliders[i].value);
        text.Append("Presets: ").Append(string.Join(", ", Presets.Where(b => b.highlighted).Select(Label))).Append('\n');
        // The summary sits at 2n and the footnote at 2n+1, which is skipped. The hints at 2n+2 are
        // printed only when not empty.
        text.Append(texts[2 * sliders.Length]).Append('\n');
        if (texts[2 * sliders.Length + 2] != "") text.Append(texts[2 * sliders.Length + 2]).Append('\n');
        return text.ToString();
    }

    static string Game()
    {
        var text = new StringBuilder();
        void Line(FormattableString line) => text.Append(line.ToString(Invariant)).Append('\n');
        if (GameMain.data == null) text.Append("No save is loaded.\n");
        else
        {
            var h = GameMain.data.history;
            var c = h.combatSettings;
            Line($"Combat: aggressiveness {c.aggressiveness} ({c.aggressiveLevel}), growth {c.growthSpeedFactor}, power threat {c.powerThreatFactor}, combat threat {c.battleThreatFactor}, combat experience {c.battleExpFactor}, new hive level {c.initialLevel}, head start {c.initialGrowth}");
            Line($"Difficulty {c.difficulty}, minimal difficulty {h.minimalDifficulty}, minimal multiplier {h.minimalPropertyMultiplier}, aggressiveness changes {GameMain.data.spaceSector.aggressivenessChanges}");
            int n = 0;
            // Follows each listed hive's nextSibling chain and numbers the hives in one running
            // count.
            foreach (var first in GameMain.data.spaceSector.dfHives)
                for (var hive = first; hive != null; hive = hive.nextSibling)
                    Line($"Hive {++n}{(hive.realized ? "" : " (not realized)")}: threat {hive.evolve.threat}/{hive.evolve.maxThreat}, assault {hive.lancerAssaultCountBase}, supply {string.Join("/", hive.forms.Select(f => f.supply))}");
            var bases = GameMain.data.factories[0].enemySystem.bases;
            // Starts at 1 because slot 0 is unused, as Load sets it up.
            for (int i = 1; i < bases.cursor; i++)
                Line($"Base {i}: threat {bases.buffer[i].evolve.threat}/{bases.buffer[i].evolve.maxThreat}, supply {bases.buffer[i].forms[0].supply}");
        }
        Line($"Factors: attack frequency {Plugin.AttackFrequency}, fleet size {Plugin.FleetSizeFactor}, fleet growth {Plugin.FleetGrowthFactor}, spread {Plugin.SpreadFactor}, landing {Plugin.LandingFactor}, per planet {Plugin.PerPlanetFactor}, unit capacity {Plugin.UnitCapacity}, production {Plugin.ProductionFactor}, enemy damage {Plugin.EnemyDamageFactor}, enemy durability {Plugin.EnemyHealthFactor}");
        // Fresh sample objects, so the save's own hives are left as they are.
        var sample = new EnemyDFHiveSystem();
        // The unpatched value is 5, which the postfix scales by FleetSizeFactor and clamps.
        sample.InitAssault();
        var grow = new EnemyDFHiveSystem { lancerAssaultCountBase = 10 };
        // The unpatched step is 10 to 12. The patch scales only the +2, so a growth factor of 1.5
        // gives 13.
        grow.GrowAssault();
        // landedRelays counts the checks that pass over all of the step's repeated passes.
        sample.RelayLandingStep();
        sample.CalcFormsSupply();
        var ground = new PlanetFactory();
        ground.enemySystem.bases.buffer = new[] { null, Base(1, 0, 3000) };
        ground.enemySystem.bases.cursor = 2;
        // The base has 40 ports, so its supply is 10 before scaling.
        ground.enemySystem.CalcFormsSupply();
        // DamageDealt is called with its target and caster swapped, so a base of 100 shows the
        // factor applied to damage in each direction.
        Line($"Patched: max threat at level 1 {EvolveData.MaxThreatAt(1)}, new hive assault {sample.lancerAssaultCountBase}, base assault {new DFGBaseComponent().AssaultUnitCount()}, growth 10 -> {grow.lancerAssaultCountBase}, spread chance {sample.SpreadChance()}, landings per step {sample.landedRelays}, relay demand {sample.RelayDemand()}, relay cap {sample.PlanetRelayCap()}, hive supply {string.Join("/", sample.forms.Select(f => f.supply))}, ground supply {ground.enemySystem.bases.buffer[1].forms[0].supply}, free units {new EnemyFormation().FreeUnitsPerStep()}, damage to enemy {SkillSystem.DamageDealt(100, ETargetType.Enemy, ETargetType.Player)}, damage by enemy {SkillSystem.DamageDealt(100, ETargetType.Player, ETargetType.Enemy)}");
        // The file name is the plug-in's GUID plus ".cfg", as BaseUnityPlugin builds it. "(none)"
        // is printed if no file exists yet.
        string config = Path.Combine(Paths.ConfigPath, "bug.dsp.darkfogtuner.cfg");
        text.Append("Config:\n").Append(File.Exists(config) ? File.ReadAllText(config) : "(none)\n");
        return text.ToString();
    }
}
