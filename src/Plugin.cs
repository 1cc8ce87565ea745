/*
 * Adds a hotkey-toggled panel, built from copies of the game's own UI, for editing the hostile
 * hives' settings of the loaded save. Update tracks the loaded galaxy by its cluster seed key. On
 * a change, LoadGalaxy reads that galaxy's stored factors from the config into volatile statics,
 * which the public Scale and Landing helpers read. Opening the panel copies the game's combat
 * settings and those factors into a draft array, and sliders and preset buttons edit only that
 * draft. When the mouse button is released, or the panel closes, Apply writes the draft into the
 * game's combat settings, the config file and the live hives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace DarkFogTuner
{
    /// <summary>
    /// Awake binds the config and installs the patches in Patches. All other state and logic is
    /// static, so code without the plugin instance can reach it.
    /// </summary>
    [BepInPlugin("bug.dsp.darkfogtuner", "DarkFogTuner", "1.4.1")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Aggressiveness values as the game stores them. The panel's first row holds an index into
        /// this array rather than the value, and AggressionNames gives the label at the same index.
        /// </summary>
        static readonly float[] AggressionValues = { -1f, 0f, 0.5f, 1f, 2f, 3f };
        static readonly string[] AggressionNames = { "Dummy", "Passive", "Torpid", "Normal", "Sharp", "Rampage" };

        /// <summary>
        /// One slider row. Log maps the track logarithmically between Min and Max. ZeroAtLeft makes
        /// the leftmost 1% of the track give 0 and lets stored values go down to 0. Whole rounds a
        /// linear mapping to integers.
        /// </summary>
        class Row
        {
            public string Name;
            public float Min, Max;
            public bool Log, ZeroAtLeft, Whole;
        }

        /// <summary>
        /// The order must match the row index constants and the value order inside each preset,
        /// since all of them index by position.
        /// </summary>
        static readonly Row[] Rows =
        {
            new Row { Name = "Aggressiveness", Min = 0f, Max = 5f, Whole = true },
            new Row { Name = "Attack frequency", Min = 0.1f, Max = 100f, Log = true },
            new Row { Name = "Fleet size", Min = 0.1f, Max = 20f, Log = true },
            new Row { Name = "Fleet growth per wave", Min = 0.1f, Max = 10f, Log = true, ZeroAtLeft = true },
            new Row { Name = "Spread to other stars", Min = 0.01f, Max = 20f, Log = true, ZeroAtLeft = true },
            new Row { Name = "Ground bases landing", Min = 0.1f, Max = 20f, Log = true, ZeroAtLeft = true },
            new Row { Name = "Ground bases per planet", Min = 1f, Max = 5f, Log = true },
            new Row { Name = "Build and replication speed", Min = 0.1f, Max = 10f, Log = true },
            new Row { Name = "Power threat (ground bases)", Min = 0.01f, Max = 100f, Log = true },
            new Row { Name = "Threat from combat", Min = 0.01f, Max = 100f, Log = true },
            new Row { Name = "Experience from combat", Min = 0.01f, Max = 20f, Log = true },
            new Row { Name = "Unit capacity", Min = 1f, Max = 20f, Log = true },
            new Row { Name = "Free unit production", Min = 1f, Max = 50f, Log = true },
            new Row { Name = "Enemy damage", Min = 0.1f, Max = 100f, Log = true },
            new Row { Name = "Enemy durability", Min = 0.1f, Max = 100f, Log = true },
            new Row { Name = "New hive level", Min = 0f, Max = 30f, Whole = true },
            new Row { Name = "New hive head start", Min = 0f, Max = 4f },
            new Row { Name = "Threat level (all hives, bases)", Min = 0f, Max = 100f, Whole = true },
        };

        // float.NaN leaves a row untouched, so a preset may set only what it cares about.
        static KeyValuePair<string, float[]> Preset(string name, params float[] v) =>
            new KeyValuePair<string, float[]>(name, v.Concat(new[] { float.NaN, float.NaN, float.NaN }).ToArray());

        // Aggressiveness, Attack frequency, Fleet size, Fleet growth per wave, Spread, Landing, Per planet,
        // Growth, Power, Threat (combat), Experience (combat), Unit capacity, Production, Enemy damage,
        // Enemy durability, New level, New growth, Threat level (hives).
        static readonly KeyValuePair<string, float[]>[] Presets =
        {
            Preset("Easy",    2f, .5f, .5f, .5f, .5f, .5f, 1f, .5f, .2f, .2f, .2f, 1, 1, .5f, .5f),
            Preset("Normal",  3f,  1f,  1f,  1f,  1f,  1f, 1f,  1f,  1f,  1f,  1f, 1, 1,  1f,  1f),
            Preset("Hard",    4f, 1.5f, 1.5f, 1.5f, 1.5f, 2f, 1.5f, 2f, 2f, 2f, 2f, 2, 2, 2f, 2f),
            Preset("Extreme", 5f, 10,   5,   5,   5,   5,   3,   10, 20,  20,  5f,  10, 10, 5f,  5f),
        };

        /// <summary>
        /// Hints beyond this count are not shown; the list is cut in the order Hints adds them.
        /// </summary>
        public const int MaxHints = 4;

        /// <summary>
        /// Row indices into Rows, draft, opened and every preset array.
        /// </summary>
        const int Aggression = 0, Frequency = 1, FleetSize = 2, FleetGrowth = 3, Spread = 4;
        const int Landing = 5, PerPlanet = 6, Growth = 7, PowerThreat = 8, BattleThreat = 9;
        const int BattleExp = 10, Capacity = 11, Production = 12, EnemyDamage = 13, EnemyHealth = 14;
        const int NewLevel = 15, NewGrowth = 16, Threat = 17;

        /// <summary>
        /// Live factors for the current galaxy; 1 leaves the game's behavior unscaled. LoadGalaxy
        /// and Apply write them, and the public helpers below read them. Volatile makes each write
        /// visible to reads on other threads.
        /// </summary>
        public static volatile float AttackFrequency = 1f;
        public static volatile float FleetSizeFactor = 1f;
        public static volatile float FleetGrowthFactor = 1f;
        public static volatile float SpreadFactor = 1f;
        public static volatile float LandingFactor = 1f;
        public static volatile float PerPlanetFactor = 1f;
        public static volatile float UnitCapacity = 1f;
        public static volatile float ProductionFactor = 1f;
        public static volatile float EnemyDamageFactor = 1f;
        public static volatile float EnemyHealthFactor = 1f;

        const long NoGalaxy = -2;            // no save loaded
        /// <summary>
        /// Index of the Normal preset, which NormalValue reads its defaults from.
        /// </summary>
        const int NormalPreset = 1;
        /// <summary>
        /// Seed key of the galaxy whose factors are loaded. It is compared with the running game's
        /// key each frame to notice a save switch.
        /// </summary>
        static long galaxy = NoGalaxy;
        static Harmony harmony;
        static ConfigEntry<KeyboardShortcut> hotkey;
        static ConfigFile config;
        /// <summary>
        /// dirty means draft holds edits not yet applied. threatDirty means the threat row was
        /// touched, so Apply rewrites every hive's threat. syncing means sliders are being set from
        /// code, so their listener must ignore the change.
        /// </summary>
        static bool dirty, threatDirty, syncing;
        static GameObject win, content;
        static Text noCombatText, summaryText, hintText;
        /// <summary>
        /// Window height with combat content. Build recomputes it from the last row's position; 719
        /// is what that layout gives for 18 rows and 5 groups.
        /// </summary>
        static float combatPanelHeight = 719f;

        /// <summary>
        /// Prefers a delegate bound directly to the property getter, so each call avoids
        /// reflection. If the getter can't be found or bound, it falls back to a Traverse lookup on
        /// every call.
        /// </summary>
        static Func<GameHistoryData, float> BuildMetadataGetter()
        {
            MethodInfo getter = AccessTools.PropertyGetter(typeof(GameHistoryData), "currentPropertyMultiplier");
            if (getter != null)
            {
                try { return (Func<GameHistoryData, float>)Delegate.CreateDelegate(typeof(Func<GameHistoryData, float>), getter); }
                catch { }
            }
            return h => Traverse.Create(h).Property<float>("currentPropertyMultiplier").Value;
        }
        static readonly Func<GameHistoryData, float> metadataGetter = BuildMetadataGetter();
        /// <summary>
        /// Edited values for every row, in the units each row shows; aggressiveness is stored as an
        /// index. Same length as Rows.
        /// </summary>
        static readonly float[] draft = new float[Rows.Length];
        /// <summary>
        /// Snapshot of draft taken when the panel opens. Hints compares the two hive-founding rows
        /// against it.
        /// </summary>
        static float[] opened = new float[Rows.Length];

        /// <summary>
        /// Applies a pending edit before hiding, so a close in a running game doesn't drop a
        /// changed draft.
        /// </summary>
        internal static void ClosePanel()
        {
            if (!Open)
                return;
            if (dirty && InGame)
                Apply();
            win.SetActive(false);
        }

        /// <summary>
        /// Until this runs, config is null, and both SyncGalaxy and LoadGalaxy return early. The
        /// default hotkey is Ctrl+Shift+K.
        /// </summary>
        void Awake()
        {
            config = Config;
            hotkey = Config.Bind("General", "Hotkey",
                new KeyboardShortcut(KeyCode.K, KeyCode.LeftControl, KeyCode.LeftShift), "Opens and closes the panel.");
            harmony = new Harmony("bug.dsp.darkfogtuner");
            harmony.PatchAll(typeof(Patches));
        }

        /// <summary>
        /// Removes every patch this instance installed and destroys the panel. The static factors
        /// keep their values.
        /// </summary>
        void OnDestroy()
        {
            harmony?.UnpatchSelf();
            harmony = null;
            if (win != null)
            {
                Destroy(win);
                win = null;
            }
        }

        /// <summary>
        /// True only with a running, non-demo game that has a galaxy description. ThreatLevel,
        /// ReadDraft and Apply all rely on that state.
        /// </summary>
        static bool InGame => GameMain.isRunning && !DSPGame.IsMenuDemo && GameMain.data != null && GameMain.data.gameDesc != null;

        /// <summary>
        /// Does the same galaxy switch as Update, but for a given GameData. A null data, or one
        /// without a description, counts as no galaxy, and the factors reset to 1.
        /// </summary>
        internal static void SyncGalaxy(GameData data)
        {
            if (config == null || DSPGame.IsMenuDemo)
                return;
            long key = data?.gameDesc != null ? data.GetClusterSeedKey() : NoGalaxy;
            if (key != galaxy)
            {
                galaxy = key;
                LoadGalaxy();
            }
        }

        /// <summary>
        /// Runs every frame. It reloads factors on a galaxy switch and forces the panel shut when
        /// there is no save, the game is paused or the game UI is hidden. It also toggles the panel
        /// on the hotkey and applies pending edits.
        /// </summary>
        void Update()
        {
            long key = InGame ? GameMain.data.GetClusterSeedKey() : NoGalaxy;
            if (key != galaxy)
            {
                galaxy = key;
                LoadGalaxy();
            }
            bool visible = UIRoot.instance?.uiGame != null && UIRoot.instance.uiGame.active;
            if (key == NoGalaxy || GameMain.isPaused || !visible)
            {
                ClosePanel();
                return;
            }
            // Ignored while VFInput.inputing is set. The window is built on first use; if building
            // fails, win stays null and nothing opens.
            if (hotkey.Value.IsDown() && !VFInput.inputing)
            {
                if (win == null) Build();
                if (win == null) return;
                if (win.activeSelf) ClosePanel(); else
                {
                    win.SetActive(true);
                    win.transform.SetAsLastSibling();
                    // Each opening re-reads the live values, so the draft starts from the game's
                    // current settings.
                    ReadDraft();
                    ShowDraft();
                    ClampToCanvas((RectTransform)win.transform);
                }
            }
            // Drags only set dirty. The write happens on the first frame the left button is up, so
            // a drag is applied once and not on every move.
            if (Open && dirty && !Input.GetMouseButton(0))
            {
                Apply();
                ShowDraft();
            }
        }

        /// <summary>
        /// One config entry per factor per galaxy, in a section named after the seed key. The
        /// default of 1 is used for galaxies never tuned.
        /// </summary>
        static ConfigEntry<float> Stored(string name) =>
            config.Bind($"Galaxy {galaxy}", name, 1f, null);

        /// <summary>
        /// With no galaxy, every factor returns to 1. Otherwise
        /// each stored factor is read and clamped to its row's range. Automatic saving is held off
        /// during the reads and restored even if one throws.
        /// </summary>
        static void LoadGalaxy()
        {
            dirty = false;
            if (galaxy == NoGalaxy || config == null)
            {
                float none = 1f;
                EnemyHealthFactor = none; EnemyDamageFactor = none; ProductionFactor = none;
                UnitCapacity = none; PerPlanetFactor = none; LandingFactor = none; SpreadFactor = none;
                FleetGrowthFactor = none; FleetSizeFactor = none; AttackFrequency = none;
                return;
            }
            bool auto = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                AttackFrequency = Load("AttackFrequency", Frequency);
                FleetSizeFactor = Load("FleetSize", FleetSize);
                FleetGrowthFactor = Load("FleetGrowth", FleetGrowth);
                SpreadFactor = Load("Spread", Spread);
                LandingFactor = Load("Landing", Landing);
                PerPlanetFactor = Load("PerPlanet", PerPlanet);
                UnitCapacity = Load("UnitCapacity", Capacity);
                ProductionFactor = Load("Production", Production);
                EnemyDamageFactor = Load("EnemyDamage", EnemyDamage);
                EnemyHealthFactor = Load("EnemyHealth", EnemyHealth);
            }
            finally { config.SaveOnConfigSet = auto; }
            // An open panel is refreshed so it doesn't keep showing the previous galaxy's values.
            if (Open && InGame)
            {
                ReadDraft();
                ShowDraft();
            }
        }

        /// <summary>
        /// ZeroAtLeft rows may store 0, so their lower bound is 0 instead of Min. A stored Spread
        /// of -3 loads as 0, and a Fleet size of 50 loads as 20.
        /// </summary>
        static float Load(string name, int row) =>
            Clamp(Stored(name).Value, Rows[row].ZeroAtLeft ? 0f : Rows[row].Min, Rows[row].Max);
        internal static bool Open => win != null && win.activeSelf;
        /// <summary>
        /// NaN and both infinities become min.
        /// </summary>
        public static float Clamp(float v, float min) => float.IsNaN(v) || float.IsInfinity(v) || v < min ? min : v;
        /// <summary>
        /// NaN and negative infinity go to min, positive infinity to max. For example, Clamp(0.05,
        /// 0.1, 100) gives 0.1.
        /// </summary>
        public static float Clamp(float v, float min, float max) =>
            float.IsNaN(v) || float.IsNegativeInfinity(v) || v < min ? min :
            float.IsPositiveInfinity(v) || v > max ? max : v;

        // Returns the highest threat percentage over all hives and ground bases; with a value, sets them all to it first.
        static float ThreatLevel(float? set = null)
        {
            float max = 0;
            var data = GameMain.data;
            // Each array entry heads a linked list of hives through nextSibling; only realized
            // hives are counted or changed.
            var hives = data.spaceSector?.dfHives;
            if (hives != null)
                foreach (EnemyDFHiveSystem first in hives)
                    for (EnemyDFHiveSystem hive = first; hive != null; hive = hive.nextSibling)
                    {
                        if (!hive.realized)
                            continue;
                        VisitThreat(ref hive.evolve, set, ref max);
                    }
            var factories = data.factories;
            if (factories != null)
                foreach (PlanetFactory factory in factories)
                {
                    var bases = factory?.enemySystem?.bases;
                    if (bases?.buffer == null) continue;
                    // Slot 0 is skipped, and a slot is live only when its base's id equals its
                    // index.
                    for (int i = 1; i < bases.cursor; i++)
                    {
                        DFGBaseComponent b = bases.buffer[i];
                        if (b != null && b.id == i) VisitThreat(ref b.evolve, set, ref max);
                    }
                }
            return max;
        }

        /// <summary>
        /// Truncates and never exceeds maxThreat: maxThreat 3000 at 33.3% gives 999, and at 150% it
        /// stays 3000.
        /// </summary>
        public static int ThreatAt(int maxThreat, float percent) =>
            (int)Math.Min(maxThreat, (double)maxThreat * percent / 100);

        public static float MetadataMultiplier(GameHistoryData history) => metadataGetter(history);

        /// <summary>
        /// Fills draft from the game's combat settings and the live factors, and rounds the threat
        /// to a whole percent. It clears both dirty flags and keeps a copy in opened. An
        /// aggressiveness matching no AggressionValues entry within 0.01 becomes index -1, shown as
        /// "?".
        /// </summary>
        static void ReadDraft()
        {
            ref readonly CombatSettings combat = ref GameMain.data.history.combatSettings;
            float aggressiveness = combat.aggressiveness;
            draft[Aggression] = Array.FindIndex(AggressionValues, v => Math.Abs(v - aggressiveness) < 0.01f);
            draft[Frequency] = AttackFrequency;
            draft[FleetSize] = FleetSizeFactor;
            draft[FleetGrowth] = FleetGrowthFactor;
            draft[Spread] = SpreadFactor;
            draft[Landing] = LandingFactor;
            draft[PerPlanet] = PerPlanetFactor;
            draft[Growth] = combat.growthSpeedFactor;
            draft[PowerThreat] = combat.powerThreatFactor;
            draft[BattleThreat] = combat.battleThreatFactor;
            draft[BattleExp] = combat.battleExpFactor;
            draft[Capacity] = UnitCapacity;
            draft[Production] = ProductionFactor;
            draft[EnemyDamage] = EnemyDamageFactor;
            draft[EnemyHealth] = EnemyHealthFactor;
            draft[NewLevel] = combat.initialLevel;
            draft[NewGrowth] = combat.initialGrowth;
            draft[Threat] = (float)Math.Round(ThreatLevel());
            dirty = threatDirty = false;
            opened = (float[])draft.Clone();
        }

        /// <summary>
        /// Order matters here: the old aggressive level, old frequency and fleet ratio are taken
        /// before anything is overwritten. Game settings go straight into combatSettings. The mod's
        /// own factors go into both the statics and the galaxy's config, which is saved once at the
        /// end.
        /// </summary>
        static void Apply()
        {
            dirty = false;
            GameHistoryData history = GameMain.data.history;
            ref CombatSettings combat = ref history.combatSettings;
            var oldLevel = combat.aggressiveLevel;
            float oldFrequency = AttackFrequency;
            // Ratio of the new fleet size to the current one, so existing hive assault counts are
            // rescaled rather than reset. Going from 1.5 to 3 gives 2.
            float scale = FleetSizeFactor > 0 ? draft[FleetSize] / FleetSizeFactor : 1f;
            // Index -1, an unknown value, leaves the game's aggressiveness untouched.
            if (draft[Aggression] >= 0) combat.aggressiveness = AggressionValues[(int)draft[Aggression]];
            combat.growthSpeedFactor = draft[Growth];
            combat.powerThreatFactor = draft[PowerThreat];
            combat.battleThreatFactor = draft[BattleThreat];
            combat.battleExpFactor = draft[BattleExp];
            combat.initialLevel = draft[NewLevel];
            combat.initialGrowth = draft[NewGrowth];
            bool auto = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                Stored("AttackFrequency").Value = AttackFrequency = draft[Frequency];
                Stored("FleetSize").Value = FleetSizeFactor = draft[FleetSize];
                Stored("FleetGrowth").Value = FleetGrowthFactor = draft[FleetGrowth];
                Stored("Spread").Value = SpreadFactor = draft[Spread];
                Stored("Landing").Value = LandingFactor = draft[Landing];
                Stored("PerPlanet").Value = PerPlanetFactor = draft[PerPlanet];
                Stored("UnitCapacity").Value = UnitCapacity = draft[Capacity];
                Stored("Production").Value = ProductionFactor = draft[Production];
                Stored("EnemyDamage").Value = EnemyDamageFactor = draft[EnemyDamage];
                Stored("EnemyHealth").Value = EnemyHealthFactor = draft[EnemyHealth];
            }
            finally { config.SaveOnConfigSet = auto; config.Save(); }
            // The history keeps running minimums, so lowering difficulty or the multiplier is
            // recorded while raising them leaves the records as they were.
            history.minimalPropertyMultiplier = Math.Min(history.minimalPropertyMultiplier, MetadataMultiplier(history));
            history.minimalDifficulty = Math.Min(history.minimalDifficulty, combat.difficulty);
            // The tolerance keeps float noise from triggering a rescale when fleet size didn't
            // change.
            bool fleets = Math.Abs(scale - 1f) > 0.0001f;
            var sector = GameMain.data.spaceSector;
            var dfHives = sector?.dfHives;
            if (dfHives != null)
                foreach (EnemyDFHiveSystem first in dfHives)
                    for (EnemyDFHiveSystem hive = first; hive != null; hive = hive.nextSibling)
                    {
                        // Hives whose base count is below 1 are left alone. Others are multiplied
                        // and then bounded by ClampAssault: a base of 10 at scale 2 becomes 20.
                        if (fleets && hive.lancerAssaultCountBase >= 1f)
                            hive.lancerAssaultCountBase = ClampAssault(hive.lancerAssaultCountBase * scale);
                        // Every hive and every planet's enemy system recomputes its forms supply
                        // after the factors change, whether or not fleets were rescaled.
                        hive.CalcFormsSupply();
                    }
            var factories = GameMain.data.factories;
            if (factories != null)
                foreach (PlanetFactory factory in factories)
                    factory?.enemySystem?.CalcFormsSupply();
            // The sector is also notified when only the attack frequency changed; it then receives
            // the same level twice.
            if (oldLevel != combat.aggressiveLevel || Math.Abs(oldFrequency - AttackFrequency) > 0.0001f)
                sector?.OnDFAggressivenessChanged(oldLevel, combat.aggressiveLevel);
            // Threat is written only when its row was touched. Otherwise ReadDraft's rounded
            // reading would overwrite each hive's exact threat.
            if (threatDirty)
                ThreatLevel(draft[Threat]);
            threatDirty = false;
        }

        public static int RowCount => Rows.Length;

        /// <summary>
        /// Builds advice from a value set in draft order; the order hints are added is the order
        /// they are shown. Aggression is compared as an index, so 0 is Dummy and 1 is Passive.
        /// opened is used only to notice edits to the two hive-founding rows.
        /// </summary>
        public static List<string> Hints(float[] v, float[] opened)
        {
            var hints = new List<string>();
            bool dummy = v[Aggression] == 0, passive = v[Aggression] == 1;
            // A row that drives attacks counts as boosted when it is above its Normal value of 1;
            // the threat row counts when above 0.
            bool boosted = v[Frequency] > 1 || v[FleetSize] > 1 || v[FleetGrowth] > 1 ||
                v[PowerThreat] > 1 || v[BattleThreat] > 1 || v[Threat] > 0;
            if (dummy && (boosted || v[EnemyDamage] > 1))
                hints.Add("Dummy never fights back: attack and enemy damage settings do nothing.");
            else if (passive && boosted)
                hints.Add("Passive never starts raids: attack settings have no effect (still defends).");
            // An exact 0 comes only from the ZeroAtLeft end of the slider or a stored 0. The
            // Spread advice is reached only when landing is not 0.
            if (v[Landing] == 0f)
                hints.Add("Ground bases landing 0: no new ground bases; bases already built stay.");
            else if (v[Landing] > 1 || v[PerPlanet] > 1)
            {
                if (v[Spread] <= 1)
                    hints.Add("Bases only land in star systems with a hive: raise Spread to reach empty systems.");
            }
            if (v[Landing] >= 3 && v[Growth] <= 1)
                hints.Add("Many landings need many relays: raise Build and replication speed too.");
            if (v[Spread] == 0f)
                hints.Add("Spread 0: no new hives in other star systems.");
            if (v[FleetSize] > 1 && (v[Capacity] <= 1 || v[Production] <= 1))
                hints.Add("Bigger fleets need units: raise Unit capacity and Free unit production too.");
            if (v[Capacity] >= 5 || v[Production] >= 10)
                hints.Add("Very high unit capacity or production can lower the frame rate.");
            if (Math.Abs(v[NewLevel] - opened[NewLevel]) > 0.001f)
                hints.Add("New hive level only affects hives founded from now on.");
            if (Math.Abs(v[NewGrowth] - opened[NewGrowth]) > 0.001f)
                hints.Add("New hive head start is only read at galaxy generation, not in-game.");
            return hints;
        }

        static void ShowHints()
        {
            List<string> top = Hints(draft, opened);
            hintText.text = string.Join("\n", top.Take(MaxHints).Select(h => "• " + h).ToArray());
        }

        /// <summary>
        /// Stores the value as given and marks the draft dirty. Touching the threat row also sets
        /// threatDirty, so Apply rewrites hive threat.
        /// </summary>
        static void SetDraft(int row, float value) { draft[row] = value; dirty = true; threatDirty |= row == Threat; }

        /// <summary>
        /// Default used for the tick and the value colour: the Normal preset's value, or the row's
        /// Min where the preset has none. New hive head start is the exception, with a default of
        /// 1. New hive level and Threat level both default to 0.
        /// </summary>
        public static float NormalValue(int i) => i == NewGrowth ? 1 :
            (Presets[NormalPreset].Value[i] is float v && !float.IsNaN(v) ? v : Rows[i].Min);

        /// <summary>
        /// Maps a value to 0..1 on the track. With the log scale on Attack frequency (0.1..100), 1
        /// maps to ln10/ln1000 = 1/3. Values at or below min, including 0 on ZeroAtLeft rows, map
        /// to 0.
        /// </summary>
        public static float ToSlider(float min, float max, bool log, float v) => !log ? (v - min) / (max - min) :
            v <= min ? 0 : (float)(Math.Log(v / min) / Math.Log(max / min));

        /// <summary>
        /// Inverse of ToSlider: t = 1/3 on Attack frequency gives 0.1 × 1000^(1/3) = 1. The first
        /// 1% of a ZeroAtLeft row yields 0. Whole rows round a linear map, so Aggressiveness at t
        /// 0.55 gives 2.75, rounded to 3. Other results are snapped.
        /// </summary>
        public static float FromSlider(float min, float max, bool log, bool zeroAtLeft, bool whole, float t) =>
            zeroAtLeft && t < .01f ? 0 : whole ? (float)Math.Round(min + (max - min) * t) :
            Snap(log ? (float)(min * Math.Pow(max / min, t)) : min + (max - min) * t);

        /// <summary>
        /// Rounds to two significant digits below 100 and to whole numbers above: 3.456 → 3.5,
        /// 0.0234 → 0.023, 45.6 → 46, 456 → 456. Decimals are capped at 15, Math.Round's limit.
        /// Non-positive values become 0.
        /// </summary>
        public static float Snap(float v)
        {
            if (v <= 0f) return 0f;
            int digits = Math.Max(0, Math.Min(15, 1 - (int)Math.Floor(Math.Log10(v))));
            return (float)Math.Round(v, digits);
        }

        /// <summary>
        /// NaN entries act as wildcards. A preset matches when every value it sets is within 0.001,
        /// and rows it leaves out never block a match.
        /// </summary>
        public static bool Matches(float[] preset, float[] values)
        {
            for (int i = 0; i < preset.Length; i++)
                if (!float.IsNaN(preset[i]) && Math.Abs(preset[i] - values[i]) > .001f) return false;
            return true;
        }

        /// <summary>
        /// 0.0625 per unit of factor, so 2 gives 0.125. Returns -1 when the factor is 0.
        /// </summary>
        public static double SpreadChance() => SpreadFactor > 0 ? .0625 * SpreadFactor : -1;

        /// <summary>
        /// Rounds factors above 1 to the nearest whole pass count: 2.4 gives 2 passes, 2.5 gives 3.
        /// Anything up to 1 gives 1.
        /// </summary>
        public static int LandingPasses() => LandingFactor > 1f ? (int)(LandingFactor + .5f) : 1;

        /// <summary>
        /// Below 1 the factor acts as a probability: 0.3 passes rolls under 0.3, and 0 never
        /// passes. At 1 or more it always passes.
        /// </summary>
        public static bool LandingCheckRuns(float roll) => LandingFactor >= 1f || roll < LandingFactor;

        /// <summary>
        /// Factors below 1 leave demand unchanged; a factor of 3 triples it.
        /// </summary>
        public static float ScaleRelayDemand(float demand) => demand * Math.Max(1f, LandingFactor);

        /// <summary>
        /// Truncates: a cap of 3 × 1.5 = 4.5 gives 4.
        /// </summary>
        public static int ScalePlanetRelayCap(int cap) => (int)(cap * (double)PerPlanetFactor);

        /// <summary>
        /// Track position of the row's default, where the tick sits and the deviation band starts.
        /// </summary>
        public static float Origin(int i) => ToSlider(Rows[i].Min, Rows[i].Max, Rows[i].Log, NormalValue(i));

        public static int ScaleSupply(int supply) => ScaleSupply(supply, 0);
        /// <summary>
        /// Non-positive supply is returned unchanged. Otherwise it is scaled by UnitCapacity,
        /// clamped to 0..int.MaxValue, then capped at portCount when one is given. 12 × 2.5 gives
        /// 30, or 20 with 20 ports.
        /// </summary>
        public static int ScaleSupply(int supply, int portCount)
        {
            if (supply <= 0) return supply;
            int soldiers = (int)Math.Min(int.MaxValue, Math.Max(0d, (double)supply * UnitCapacity));
            return portCount > 0 ? Math.Min(portCount, soldiers) : soldiers;
        }

        /// <summary>
        /// Rounds to nearest and keeps a positive count at 1 or more: 3 × 0.1 = 0.3 becomes 1, and
        /// 7 × 1.5 = 10.5 becomes 11. Zero and negative counts pass through.
        /// </summary>
        public static int ScaleCount(int count) =>
            count > 0 ? Math.Max(1, (int)Math.Min(int.MaxValue, (double)count * FleetSizeFactor + .5)) : count;

        /// <summary>
        /// 360 per unit of capacity, capped at 1440: capacity 2 gives 720, and capacity 4 or more
        /// gives 1440.
        /// </summary>
        public static float FleetCap() => Math.Min(1440f, 360f * UnitCapacity);
        /// <summary>
        /// Bounds an assault count to the range 2.5 to FleetCap().
        /// </summary>
        public static float ClampAssault(float count) => Math.Max(2.5f, Math.Min(FleetCap(), count));

        // Damage dealt to an enemy is divided by the durability factor; damage dealt by an enemy is
        // multiplied by the damage factor.
        public static int ScaleDamage(int damage, ETargetType target, ETargetType caster)
        {
            // Non-positive damage passes through. The enemy-target check comes first, so damage
            // one enemy deals another is divided by durability rather than multiplied. Durability
            // 4 turns 100 into 25, and enemy damage 2.5 turns 100 into 250; results stay at least
            // 1.
            if (damage <= 0) return damage;
            float durability = EnemyHealthFactor;
            if (target == ETargetType.Enemy)
                return durability == 1f ? damage : Math.Max(1, (int)Math.Min(int.MaxValue, damage / (double)durability));

            float attack = EnemyDamageFactor;
            return caster != ETargetType.Enemy || attack == 1f ? damage :
                Math.Max(1, (int)Math.Min(int.MaxValue, damage * (double)attack));
        }

        /// <summary>
        /// Reverses the enemy-damage scaling with rounding and a floor of 1: 250 at a factor of 2.5
        /// gives 100.
        /// </summary>
        public static int UnscaleEnemyDamage(int damage)
        {
            float attack = EnemyDamageFactor;
            return damage <= 0 || attack == 1f ? damage :
                (int)Math.Min(int.MaxValue, Math.Max(1d, Math.Round(damage / (double)attack)));
        }

        /// <summary>
        /// Divides by attack frequency with a floor of 1: 600 at frequency 3 gives 200, and at 0.5
        /// gives 1200. Values of 1e9 and above pass through, matching the threats VisitThreat
        /// skips.
        /// </summary>
        public static int ScaleThreat(int threat) =>
            threat < 1000000000 ? (int)Math.Min(int.MaxValue, Math.Max(1d, threat / (double)AttackFrequency)) : threat;

        /// <summary>
        /// Rows starting a new group get a 9-unit gap and a divider line above them.
        /// </summary>
        static readonly int[] GroupStarts = { Frequency, Growth, Capacity, NewLevel, Threat };
        /// <summary>
        /// Per-row UI objects filled by Build and indexed like Rows. deviations holds each slider's
        /// repurposed fill image.
        /// </summary>
        static readonly Slider[] sliders = new Slider[Rows.Length];
        static readonly Text[] valueTexts = new Text[Rows.Length];
        static readonly Image[] deviations = new Image[Rows.Length];
        static readonly UIButton[] presetButtons = new UIButton[Presets.Length];

        static readonly Color Ink = new Color32(232, 246, 252, 255);
        static readonly Color Soft = new Color32(176, 208, 220, 255);
        static readonly Color Accent = new Color32(253, 150, 94, 255);
        static readonly Color AccentInk = new Color32(28, 14, 6, 255);
        static readonly Color Scrim = new Color32(4, 22, 30, 168);
        static readonly Color Well = new Color32(0, 10, 16, 120);
        static readonly Color Line = new Color32(167, 233, 255, 40);
        // normal, hover, pressed, text
        static readonly Color[] Glass = { new Color32(167, 233, 255, 56), new Color32(167, 233, 255, 92),
            new Color32(167, 233, 255, 32), Ink };
        /// <summary>
        /// Band colour for values left of the default; Accent marks values to the right.
        /// </summary>
        static readonly Color Easier = new Color32(167, 233, 255, 255);

        // A copy of the game's audio volume slider: transparent track, a fill layer used as the deviation band,
        // a tick at the default value and a flat grab tab.
        static Slider NewSlider(int row, Sprite thumbSprite, Transform parent, Vector2 pos, Vector2 size)
        {
            // Clones the option window's audio slider. Its buttons are destroyed and its value
            // event replaced, so no copied listener fires.
            var s = Instantiate(UIRoot.instance.optionWindow.audioVolumeComp, parent, false);
            StripLocalizers(s.gameObject);
            s.gameObject.SetActive(true);
            foreach (var b in s.GetComponentsInChildren<UIButton>(true)) DestroyImmediate(b);
            Place((RectTransform)s.transform, pos, size);
            s.onValueChanged = new Slider.SliderEvent();
            s.wholeNumbers = false;
            s.minValue = 0;
            s.maxValue = 1;
            s.interactable = true;
            s.navigation = new Navigation { mode = Navigation.Mode.None };

            var col = s.transform.Find("col")?.GetComponent<Image>();
            if (col != null) col.color = Color.clear;
            var spot = s.GetComponent<Image>();
            if (spot == null) spot = s.gameObject.AddComponent<Image>();
            spot.color = Color.clear;

            var background = s.transform.Find("Background");
            if (background != null)
            {
                foreach (Transform child in background) child.gameObject.SetActive(false);
                Track((RectTransform)background, 0);
                Flat(background, Glass[0]);
            }

            // Hide the game's hover box, lay the fill-anchored layer, stamp a reference tick.
            var box = (RectTransform)s.fillRect.parent;
            var hoverBox = box.GetComponent<Image>();
            if (hoverBox != null) hoverBox.enabled = false;
            Track(box, -12);
            var fill = s.fillRect;
            // Detaching fillRect stops the Slider from resizing the fill, so only ShowRow sets its
            // anchors as the deviation band.
            s.fillRect = null;
            fill.sizeDelta = Vector2.zero;
            fill.anchoredPosition = Vector2.zero;
            if (fill.GetComponent<Image>() == null) fill.gameObject.AddComponent<Image>();
            Flat(fill, Accent);
            deviations[row] = fill.GetComponent<Image>();
            // A 1×10 tick at the default's track position, centred vertically.
            var mark = (RectTransform)Card(box, Vector2.zero, new Vector2(1, 10), Soft).transform;
            mark.anchorMax = mark.anchorMin = new Vector2(Origin(row), .5f);
            mark.pivot = new Vector2(.5f, .5f);
            mark.anchoredPosition = Vector2.zero;

            var handle = s.handleRect;
            // The handle's children are removed; the handle's own Image becomes the flat thumb.
            foreach (Transform child in handle) Destroy(child.gameObject);
            var handleArea = (RectTransform)handle.parent;
            handleArea.anchorMin = Vector2.zero;
            handleArea.anchorMax = Vector2.one;
            handleArea.anchoredPosition = Vector2.zero;
            // The handle area spans the slider minus 12 units, which is the thumb's width.
            handleArea.sizeDelta = new Vector2(-12, 0);
            handle.anchoredPosition = Vector2.zero;
            handle.sizeDelta = new Vector2(12, -8);
            var graphic = handle.GetComponent<Image>();
            if (graphic == null) graphic = handle.gameObject.AddComponent<Image>();
            Flat(handle, Ink);
            graphic.sprite = thumbSprite;
            s.targetGraphic = graphic;
            s.transition = Selectable.Transition.ColorTint;
            var colors = ColorBlock.defaultColorBlock;
            colors.normalColor = new Color(.82f, .82f, .82f);
            colors.highlightedColor = Color.white;
            colors.pressedColor = new Color(1f, .66f, .42f);
            s.colors = colors;
            return s;
        }

        // Pin full-width tracks to the field's vertical middle with a fixed height.
        static void Track(RectTransform rt, float inset)
        {
            rt.anchorMin = new Vector2(0, .5f);
            rt.anchorMax = new Vector2(1, .5f);
            rt.anchoredPosition = Vector2.zero;
            // Width is the parent's width plus inset, so -12 gives a track 12 units narrower.
            // Height is fixed at 3.
            rt.sizeDelta = new Vector2(inset, 3);
        }

        /// <summary>
        /// Does nothing when there is no Image. Otherwise it drops sprite and material, leaving a
        /// plain tinted rectangle, and enables it.
        /// </summary>
        static void Flat(Transform t, Color color)
        {
            var img = t.GetComponent<Image>();
            if (img == null) return;
            img.sprite = null;
            img.type = Image.Type.Simple;
            img.material = null;
            img.color = color;
            img.enabled = true;
        }

        /// <summary>
        /// Copies a template text at a top-left position with the soft colour. Raycasts are off, so
        /// the text never catches pointer events.
        /// </summary>
        static Text NewText(Text tpl, Transform parent, Vector2 pos, Vector2 size, TextAnchor align, string text)
        {
            var t = Instantiate(tpl, parent, false);
            StripLocalizers(t.gameObject);
            Place(t.rectTransform, pos, size);
            t.alignment = align;
            t.text = text;
            t.material = null;
            t.color = Soft;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// Copies a template button and replaces its click event, so only onClick runs. It blanks
        /// the tooltip and restyles the button with the Glass palette at size 14.
        /// </summary>
        static UIButton NewButton(GameObject tpl, Transform parent, Vector2 pos, Vector2 size,
            string label, UnityEngine.Events.UnityAction onClick)
        {
            var b = Instantiate(tpl, parent, false);
            StripLocalizers(b);
            b.SetActive(true);
            Place((RectTransform)b.transform, pos, size);
            b.GetComponentInChildren<Text>().text = label;
            var button = b.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(onClick);
            var ui = b.GetComponent<UIButton>();
            ui.tips.tipTitle = "";
            ui.tips.tipText = "";
            Style(b, Glass, 14);
            return ui;
        }

        // Restyles the template's transitions: tinted fill, ink labels, accent when highlighted.
        static void Style(GameObject go, Color[] palette, int fontSize)
        {
            var label = go.GetComponentInChildren<Text>();
            foreach (var t in go.GetComponent<UIButton>().transitions)
            {
                // Text targets keep palette[3] in every state and use AccentInk when highlighted.
                // Other targets take the palette's fill colours and Accent.
                if (t.target == null) continue;
                bool isText = t.target is Text;
                t.normalColor = t.disabledColor = isText ? palette[3] : palette[0];
                t.mouseoverColor = isText ? palette[3] : palette[1];
                t.pressedColor = isText ? palette[3] : palette[2];
                t.highlightColorOverride = isText ? AccentInk : Accent;
                t.alphaOnly = false;
                t.mouseoverSize = t.pressedSize = t.highlightSizeMultiplier = 1f;
            }
            go.GetComponent<UIButton>().highlighted = false;
            // The Button's own transition is off, so only UIButton's transitions tint.
            go.GetComponent<Button>().transition = Selectable.Transition.None;
            var bg = go.GetComponent<Image>();
            bg.material = null;
            bg.color = palette[0];
            label.color = palette[3];
            label.fontSize = fontSize;
            label.alignment = TextAnchor.MiddleCenter;
            var labelRt = label.rectTransform;
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            labelRt.pivot = new Vector2(.5f, .5f);
            labelRt.anchoredPosition = labelRt.sizeDelta = Vector2.zero;
        }

        // The scrim goes on a sibling behind the controls, drawn with the panel's own sprite.
        static void Backdrop(Transform panel)
        {
            var source = panel.GetComponent<Image>();
            var scrim = new GameObject("scrim", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            scrim.transform.SetParent(panel, false);
            // As the first sibling it draws behind every other child. Raycasts are off, so it
            // takes no clicks.
            scrim.transform.SetAsFirstSibling();
            scrim.rectTransform.anchorMin = Vector2.zero;
            scrim.rectTransform.anchorMax = Vector2.one;
            scrim.rectTransform.anchoredPosition = scrim.rectTransform.sizeDelta = Vector2.zero;
            scrim.sprite = source.sprite;
            scrim.type = source.type;
            scrim.color = Scrim;
            scrim.raycastTarget = false;
        }

        /// <summary>
        /// A plain coloured rectangle that ignores pointer events, used for the well, the dividers
        /// and the ticks.
        /// </summary>
        static Image Card(Transform parent, Vector2 pos, Vector2 size, Color color)
        {
            var c = new GameObject("card", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            c.transform.SetParent(parent, false);
            Place(c.rectTransform, pos, size);
            c.color = color;
            c.raycastTarget = false;
            return c;
        }

        /// <summary>
        /// Anchor and pivot sit at the parent's top-left, so pos is measured from there and rows go
        /// down with negative y.
        /// </summary>
        static void Place(RectTransform rt, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            rt.localScale = Vector3.one;
        }

        /// <summary>
        /// Buffer reused by GetWorldCorners, so no array is allocated per call.
        /// </summary>
        static readonly Vector3[] clampCorners = new Vector3[4];

        // Nudge the panel inside the canvas when it opens.
        static void ClampToCanvas(RectTransform rt)
        {
            if (rt == null) return;
            var canvas = rt.GetComponentInParent<Canvas>()?.rootCanvas?.transform as RectTransform;
            if (canvas == null) return;
            Rect r = canvas.rect;
            // Skips a canvas too small to hold the 8-unit margins.
            if (r.width <= 16f || r.height <= 16f) return;
            rt.GetWorldCorners(clampCorners);
            // Bounds of the panel in canvas space, taken from its four world corners.
            Vector2 min = canvas.InverseTransformPoint(clampCorners[0]), max = min;
            for (int i = 1; i < 4; i++)
            {
                Vector2 c = canvas.InverseTransformPoint(clampCorners[i]);
                min.x = Math.Min(min.x, c.x); max.x = Math.Max(max.x, c.x);
                min.y = Math.Min(min.y, c.y); max.y = Math.Max(max.y, c.y);
            }
            float dx = 0f, dy = 0f;
            // The right edge is fixed before the left and the bottom before the top, so an
            // oversized panel ends up on the left and top margins. With max.x at 970 on a canvas
            // ending at 960, dx = 952 − 970 = −18.
            if (max.x > r.xMax - 8f) dx += r.xMax - 8f - max.x;
            if (min.x + dx < r.xMin + 8f) dx += r.xMin + 8f - (min.x + dx);
            if (min.y < r.yMin + 8f) dy += r.yMin + 8f - min.y;
            if (max.y + dy > r.yMax - 8f) dy += r.yMax - 8f - (max.y + dy);
            if (dx != 0f || dy != 0f)
                rt.position += canvas.TransformVector(new Vector2(dx, dy));
            Vector3 l = rt.localPosition;
            // Any leftover local z offset is reset to 0.
            if (l.z != 0f) rt.localPosition = new Vector3(l.x, l.y, 0f);
        }

        /// <summary>
        /// Removes Localizer components from the object and all its children, inactive ones
        /// included, before the texts here are set.
        /// </summary>
        static void StripLocalizers(GameObject go)
        {
            foreach (var l in go.GetComponentsInChildren<Localizer>(true)) DestroyImmediate(l);
        }

        // Builds the panel from a copy of the game's power generator window: only its background is kept,
        // then presets, slider rows, a summary, a footnote and hints are added.
        static void Build()
        {
            var template = UIRoot.instance?.uiGame?.generatorWindow?.transform;
            // Without the game's generator window nothing is built, and win stays null.
            if (template == null) return;
            var buttonTpl = template.Find("ray-receiver/switch-button-1").gameObject;
            var labelTpl = template.Find("power-network-desc/desc-group/label-1").GetComponent<Text>();
            var valueTpl = template.Find("power-network-desc/desc-group/value-1").GetComponent<Text>();
            var thumb = template.Find("boost-switch/thumb-rail/switch-thumb").GetComponent<Image>().sprite;

            // If any step below throws, the copy is destroyed and the exception rethrown. win is
            // assigned only at the end, so a failed build leaves no half-made panel behind.
            var copy = Instantiate(template.gameObject, template.parent, false);
            try
            {
            copy.name = "Dark Fog Settings";
            // The window behaviour component is removed at once. Every child except panel-bg is
            // removed too.
            DestroyImmediate(copy.GetComponent<UIPowerGeneratorWindow>());
            foreach (Transform child in copy.transform)
                if (child.name != "panel-bg") Destroy(child.gameObject);

            var btnBox = (RectTransform)copy.transform.Find("panel-bg/btn-box");
            DestroyImmediate(btnBox.Find("menu-wnd-btn").gameObject);
            btnBox.sizeDelta = new Vector2(48, btnBox.sizeDelta.y);
            btnBox.anchoredPosition += new Vector2(8, 0);
            ((RectTransform)btnBox.Find("close-wnd-btn")).anchoredPosition = new Vector2(8, 0);
            StripLocalizers(copy);
            Backdrop(copy.transform.Find("panel-bg"));

            var close = copy.transform.Find("panel-bg/btn-box/close-wnd-btn").GetComponent<Button>();
            close.onClick = new Button.ButtonClickedEvent();
            // The window's close button goes through ClosePanel, so pending edits are applied.
            close.onClick.AddListener(ClosePanel);
            var title = copy.transform.Find("panel-bg/title-text").GetComponent<Text>();
            title.text = "Dark Fog settings";
            title.rectTransform.sizeDelta = new Vector2(400, title.rectTransform.sizeDelta.y);

            var rt = (RectTransform)copy.transform;
            rt.anchoredPosition = new Vector2(-500, 330);
            rt.sizeDelta = new Vector2(582, 760);

            // Shown instead of the content when the save has no combat mode; ShowDraft switches
            // between the two.
            noCombatText = NewText(labelTpl, rt, new Vector2(20, -50), new Vector2(542, 20), TextAnchor.MiddleLeft,
                "This save has no combat mode.");

            content = new GameObject("content", typeof(RectTransform));
            var crt = (RectTransform)content.transform;
            crt.SetParent(rt, false);
            Place(crt, Vector2.zero, new Vector2(582, 760));
            // Preset buttons sit 136 units apart. A click copies the preset's non-NaN values into
            // draft through SetDraft and redraws, leaving other rows as they were. Update then
            // applies the change on release, like a drag.
            for (int i = 0; i < Presets.Length; i++)
            {
                var values = Presets[i].Value;
                presetButtons[i] = NewButton(buttonTpl, crt, new Vector2(20 + i * 136, -50), new Vector2(134, 28), Presets[i].Key,
                    () => { for (int k = 0; k < draft.Length; k++) if (!float.IsNaN(values[k])) SetDraft(k, values[k]); ShowDraft(); });
            }

            // The well covers every row and group gap: 18 × 24 + 5 × 9 + 12 = 489 units high.
            Card(crt, new Vector2(12, -84), new Vector2(558, Rows.Length * 24 + GroupStarts.Length * 9 + 12), Well);
            float y = -92;
            for (int i = 0; i < Rows.Length; i++)
            {
                // Copies for the listener closure, so each slider handles its own row.
                int row = i;
                Row c = Rows[i];
                if (Array.IndexOf(GroupStarts, i) >= 0)
                {
                    y -= 9;
                    Card(crt, new Vector2(20, y + 7), new Vector2(542, 1), Line);
                }
                NewText(labelTpl, crt, new Vector2(20, y), new Vector2(190, 20), TextAnchor.MiddleLeft, c.Name);
                sliders[i] = NewSlider(row, thumb, crt, new Vector2(214, y), new Vector2(256, 20));
                valueTexts[i] = NewText(valueTpl, crt, new Vector2(474, y), new Vector2(88, 20), TextAnchor.MiddleRight, "");
                y -= 24;
                // The listener ignores changes made while syncing. A user drag updates draft, its
                // row, the preset highlights and the hints, but not the summary, which waits for
                // Apply and ShowDraft.
                sliders[i].onValueChanged.AddListener(t =>
                {
                    if (syncing) return;
                    SetDraft(row, FromSlider(c.Min, c.Max, c.Log, c.ZeroAtLeft, c.Whole, t));
                    ShowRow(row);
                    ShowPresets();
                    ShowHints();
                });
            }

            summaryText = NewText(valueTpl, crt, new Vector2(20, y - 12), new Vector2(542, 24), TextAnchor.MiddleLeft, "");
            summaryText.color = Ink;
            summaryText.fontSize = 16;

            var footNote = NewText(labelTpl, crt, new Vector2(20, y - 38), new Vector2(542, 34), TextAnchor.UpperLeft,
                "Applies when you release the mouse. Threat level fills every attack meter once; 100% starts attacks. " +
                "Hive count and starting hives are fixed at new game.");
            footNote.horizontalOverflow = HorizontalWrapMode.Wrap;
            footNote.fontSize = 12;

            hintText = NewText(labelTpl, crt, new Vector2(20, y - 74), new Vector2(542, 64), TextAnchor.UpperLeft, "");
            hintText.horizontalOverflow = HorizontalWrapMode.Wrap;
            hintText.fontSize = 12;
            hintText.color = Accent;

            // With 18 rows and 5 gaps, y ends at −92 − 432 − 45 = −569, so the height is 569 + 74
            // + 64 + 12 = 719.
            combatPanelHeight = -(y - 74 - 64) + 12;
            rt.sizeDelta = new Vector2(582, combatPanelHeight);
            Place(crt, Vector2.zero, new Vector2(582, combatPanelHeight));

            ClampToCanvas(rt);
            // Built hidden; the hotkey in Update shows it.
            copy.SetActive(false);
            win = copy;
            }
            catch
            {
                if (copy != null) Destroy(copy);
                throw;
            }
        }

        /// <summary>
        /// Value text shows threat as a percent, aggression by name ("?" for index -1), whole rows
        /// as integers and the rest as a factor such as ×1.5. The text is brighter when the value
        /// differs from the default by more than 0.001.
        /// </summary>
        static void ShowRow(int i)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            Row row = Rows[i];
            string text = i == Threat ? draft[i].ToString("0", c) + "%" :
                i == Aggression ? (draft[i] < 0 ? "?" : AggressionNames[(int)draft[i]]) :
                row.Whole ? draft[i].ToString("0", c) : "×" + draft[i].ToString("0.###", c);
            valueTexts[i].text = text;
            valueTexts[i].color = Math.Abs(draft[i] - NormalValue(i)) > .001f ? Ink : Soft;

            // The deviation rides on the fill: everything between the setting's default and the
            // current value, tinted by the direction of the change.
            float origin = Origin(i), value = sliders[i].value;
            // A value at the default gives a zero-width band.
            var band = deviations[i].rectTransform;
            band.anchorMin = new Vector2(Math.Min(origin, value), 0);
            band.anchorMax = new Vector2(Math.Max(origin, value), 1);
            deviations[i].color = value > origin ? Accent : Easier;
        }

        /// <summary>
        /// Highlights every preset whose set values all match the draft, which may be none.
        /// </summary>
        static void ShowPresets()
        {
            for (int i = 0; i < Presets.Length; i++)
                presetButtons[i].highlighted = Matches(Presets[i].Value, draft);
        }

        /// <summary>
        /// Redraws everything from draft. A save without combat mode shrinks the window to 96 units
        /// and hides the controls. syncing stays on while sliders are set, so their listener
        /// doesn't mark the draft dirty.
        /// </summary>
        static void ShowDraft()
        {
            bool combat = GameMain.data.gameDesc.isCombatMode;
            content.SetActive(combat);
            noCombatText.gameObject.SetActive(!combat);
            var rt = (RectTransform)win.transform;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, combat ? combatPanelHeight : 96);
            if (!combat) return;
            syncing = true;
            for (int i = 0; i < Rows.Length; i++)
            {
                sliders[i].value = ToSlider(Rows[i].Min, Rows[i].Max, Rows[i].Log, draft[i]);
                ShowRow(i);
            }
            syncing = false;
            ShowPresets();
            ShowHints();

            GameHistoryData h = GameMain.data.history;
            CultureInfo c = CultureInfo.InvariantCulture;
            // The record is the lower of the stored minimum and the live multiplier. The live
            // value is added in parentheses only when the two differ by more than 0.005, as in
            // ×0.5 (live ×1).
            float live = MetadataMultiplier(h), record = Math.Min(h.minimalPropertyMultiplier, live);
            string metadata = Math.Abs(live - record) > .005f ? "×" + record.ToString("0.##", c) + " (live ×" + live.ToString("0.##", c) + ")"
                : "×" + record.ToString("0.##", c);
            summaryText.text = "Difficulty " + h.combatSettings.difficulty.ToString("0.##", c) +
                "    Metadata " + metadata;
        }

        /// <summary>
        /// Skips entries whose max threat is 0 or less, or 1e9 or more. When set has a value the
        /// threat is written first, so the returned maximum reflects the new level.
        /// </summary>
        static void VisitThreat(ref EvolveData evolve, float? set, ref float max)
        {
            if (evolve.maxThreat <= 0 || evolve.maxThreat >= 1000000000) return;
            if (set.HasValue) evolve.threat = ThreatAt(evolve.maxThreat, set.Value);
            max = Math.Max(max, 100f * evolve.threat / evolve.maxThreat);
        }
    }
}
