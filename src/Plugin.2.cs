/*
 * Provides an in-game panel for tuning Dark Fog combat settings, plus static scaling helpers that
 * read the mod's own factors. Each frame, Update tracks the current galaxy by its cluster seed key
 * and reloads the factors from that galaxy's config section when the key changes. The hotkey
 * toggles a panel that is built on first use. Opening the panel copies the live settings into the
 * draft array. Slider moves and preset buttons only edit the draft and set dirty, and Apply writes
 * the draft to the game's combat settings and to the config once the left mouse button is up, or
 * when the panel is forced shut. The syncing flag stops programmatic slider updates from feeding
 * back into the draft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DarkFogTuner
{
	// Dark Fog settings in one panel. The sliders edit a draft that is applied
    // once the mouse is released; the mod's own factors are stored per galaxy.
    [BepInPlugin("bug.dsp.darkfogtuner", "DarkFogTuner", "1.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        // Rows, in display order.
        const int Aggression = 0, Frequency = 1, FleetSize = 2, FleetGrowth = 3,
                  Spread = 4, Landing = 5, PerPlanet = 6, Growth = 7, PowerThreat = 8,
                  BattleThreat = 9, BattleExp = 10, Capacity = 11, Production = 12,
                  EnemyDamage = 13, EnemyHealth = 14, NewLevel = 15, NewGrowth = 16,
                  Threat = 17;
        /// <summary>
        /// Indexed by the Aggressiveness row's slider position, 0 to 5. A game value that is not in
        /// this table reads back as index -1.
        /// </summary>
        static readonly float[] AggressionValues = { -1f, 0f, 0.5f, 1f, 2f, 3f };
        /// <summary>
        /// One display name per entry of AggressionValues, at the same index.
        /// </summary>
        static readonly string[] AggressionNames = { "Dummy", "Passive", "Torpid", "Normal", "Sharp", "Rampage" };
        /// <summary>
        /// Log maps the slider logarithmically between Min and Max, ZeroAtLeft turns the leftmost
        /// 1% of travel into 0, and Whole rounds to integers.
        /// </summary>
        class Row
        {
            public string Name;
            public float Min, Max;
            public bool Log, ZeroAtLeft, Whole;
        }
        /// <summary>
        /// Indexed by the row constants, so its length sizes draft, opened and every per-row UI
        /// array.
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
        // Trailing NaNs leave a preset's extra fields alone.
        static KeyValuePair<string, float[]> Preset(string name, params float[] v)
        {
            // Each preset lists 15 values, for rows Aggression to EnemyHealth. The three NaNs pad
            // it to all 18 rows, standing for NewLevel, NewGrowth and Threat.
            return new KeyValuePair<string, float[]>(name, v.Concat(new[] { float.NaN, float.NaN, float.NaN }).ToArray());
        }
        /// <summary>
        /// Aggression entries are indices into AggressionValues: Easy's 2 selects Torpid (0.5) and
        /// Normal's 3 selects Normal (1). The Normal preset is also the reference that NormalValue,
        /// the value colours and the deviation bars compare against.
        /// </summary>
        static readonly KeyValuePair<string, float[]>[] Presets =
        {
            Preset("Easy", 2f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 1f, 0.5f, 0.2f, 0.2f, 0.2f, 1f, 1f, 0.5f, 0.5f),
            Preset("Normal", 3f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f),
            Preset("Hard", 4f, 1.5f, 1.5f, 1.5f, 1.5f, 2f, 1.5f, 2f, 2f, 2f, 2f, 2f, 2f, 2f, 2f),
            Preset("Extreme", 5f, 10f, 5f, 5f, 5f, 5f, 3f, 10f, 20f, 20f, 5f, 10f, 10f, 5f, 5f),
        };
		/// <summary>
		/// Rows that start a new group; Build puts a 9-pixel gap and a divider line above each of
		/// them.
		/// </summary>
		static readonly int[] GroupStarts = { 1, 7, 11, 15, 17 };
		static ConfigEntry<KeyboardShortcut> hotkey;
        /// <summary>
        /// Kept static so that Stored can bind per-galaxy entries from static methods.
        /// </summary>
        static ConfigFile config;
        /// <summary>
        /// Key used while no game runs; Update compares it with the live key to notice entering,
        /// leaving or switching games.
        /// </summary>
        const int NoGalaxy = -2;
        static long galaxy = NoGalaxy;
        /// <summary>
        /// Read by the static Scale helpers. Each factor is 1 outside a game and is otherwise
        /// loaded from, and saved to, the current galaxy's section.
        /// </summary>
        public static float AttackFrequency = 1f, FleetSizeFactor = 1f, FleetGrowthFactor = 1f,
                            SpreadFactor = 1f, LandingFactor = 1f, PerPlanetFactor = 1f,
                            UnitCapacity = 1f, ProductionFactor = 1f, EnemyDamageFactor = 1f,
                            EnemyHealthFactor = 1f;
        const int NormalPreset = 1;
        static ConfigEntry<float> Stored(string name)
        {
            // Bind creates a missing entry with default 1, so a galaxy seen for the first time
            // starts with every factor at 1. The section follows the current galaxy, so reads and
            // writes always go to the galaxy that is active now.
            return config.Bind("Galaxy " + galaxy, name, 1f);
        }
        // Outside a game the factors fall back to 1; otherwise they come from
        // this galaxy's config section.
        static void LoadGalaxy()
        {
            // Drops any pending draft change so that it cannot be applied to the newly loaded
            // galaxy.
            dirty = false;
            // True exactly when no game is running, because Update has already stored the current
            // key in galaxy.
            bool newGalaxy = galaxy == NoGalaxy;
            AttackFrequency = newGalaxy ? 1f : Load("AttackFrequency", Frequency);
            FleetSizeFactor = newGalaxy ? 1f : Load("FleetSize", FleetSize);
            FleetGrowthFactor = newGalaxy ? 1f : Load("FleetGrowth", FleetGrowth);
            SpreadFactor = newGalaxy ? 1f : Load("Spread", Spread);
            LandingFactor = newGalaxy ? 1f : Load("Landing", Landing);
            PerPlanetFactor = newGalaxy ? 1f : Load("PerPlanet", PerPlanet);
            UnitCapacity = newGalaxy ? 1f : Load("UnitCapacity", Capacity);
            ProductionFactor = newGalaxy ? 1f : Load("Production", Production);
            EnemyDamageFactor = newGalaxy ? 1f : Load("EnemyDamage", EnemyDamage);
            EnemyHealthFactor = newGalaxy ? 1f : Load("EnemyHealth", EnemyHealth);
        }
        static float Load(string name, int row)
        {
            // Values below the row minimum are raised to it, while ZeroAtLeft rows accept 0. For
            // example, 0.05 stored for FleetSize loads as 0.1, but 0 for Spread stays 0. There is
            // no upper bound.
            return Clamp(Stored(name).Value, Rows[row].ZeroAtLeft ? 0f : Rows[row].Min);
        }
        /// <summary>
        /// Only a lower bound: values at or above min pass through unchanged.
        /// </summary>
        public static float Clamp(float v, float min) { return v >= min ? v : min; }
        static bool InGame { get { return GameMain.isRunning && !DSPGame.IsMenuDemo && GameMain.data != null && GameMain.data.gameDesc != null; } }
        void Update()
        {
            // The cluster seed key identifies the galaxy of the running game.
            long current = InGame ? GameMain.data.GetClusterSeedKey() : NoGalaxy;
            if (current != galaxy)
            {
                galaxy = current;
                LoadGalaxy();
            }
            // Leaving the game, pausing or hiding the game UI commits any pending draft first,
            // then hides the panel.
            if (current == NoGalaxy || GameMain.isPaused || !UIRoot.instance.uiGame.active)
            {
                if (Open)
                {
                    if (dirty) Apply();
                    win.SetActive(false);
                }
                return;
            }
            // The hotkey is ignored while VFInput.inputing is set. The panel is built the first
            // time the hotkey is pressed.
            if (hotkey.Value.IsDown() && !VFInput.inputing)
            {
                if (win == null) Build();
                win.SetActive(!win.activeSelf);
                if (win.activeSelf)
                {
                    // SetAsLastSibling draws the panel above sibling windows. Re-reading on every
                    // opening discards edits left over from an earlier opening.
                    win.transform.SetAsLastSibling();
                    ReadDraft();
                    ShowDraft();
                }
            }
            // Nothing mid-drag: the draft is applied once the mouse is released.
            if (Open && dirty && !Input.GetMouseButton(0))
            {
                // Redraws every row and the difficulty and Metadata line from the values just
                // applied.
                Apply();
                ShowDraft();
            }
        }
        static bool Open { get { return win != null && win.activeSelf; } }
        static void ReadDraft()
        {
            // Reads the settings struct in place, without copying it.
            ref readonly CombatSettings c = ref GameMain.data.history.combatSettings;
            float a = c.aggressiveness;
            // Maps the game's aggressiveness back to a slider index, within 0.01. If nothing
            // matches, the result is -1, which shows as "?" and which Apply leaves alone.
            draft[Aggression] = Array.FindIndex(AggressionValues, v => Math.Abs(v - a) < 0.01f);
            draft[Frequency] = AttackFrequency;
            draft[FleetSize] = FleetSizeFactor;
            draft[FleetGrowth] = FleetGrowthFactor;
            draft[Spread] = SpreadFactor;
            draft[Landing] = LandingFactor;
            draft[PerPlanet] = PerPlanetFactor;
            draft[Growth] = c.growthSpeedFactor;
            draft[PowerThreat] = c.powerThreatFactor;
            draft[BattleThreat] = c.battleThreatFactor;
            draft[BattleExp] = c.battleExpFactor;
            draft[Capacity] = UnitCapacity;
            draft[Production] = ProductionFactor;
            draft[EnemyDamage] = EnemyDamageFactor;
            draft[EnemyHealth] = EnemyHealthFactor;
            draft[NewLevel] = c.initialLevel;
            draft[NewGrowth] = c.initialGrowth;
            // The Threat row starts at the highest current fill, rounded to a whole percent.
            // ThreatLevel gets no value here, so it only reads.
            draft[Threat] = (float)Math.Round(ThreatLevel());
            // threatDirty starts false, so the meters stay untouched unless the Threat row itself
            // is edited.
            dirty = threatDirty = false;
            // Cloned as a snapshot for Hints, so later draft edits don't change it.
            opened = (float[])draft.Clone();
        }
        static void Apply()
        {
            dirty = false;
            GameHistoryData h = GameMain.data.history;
            ref CombatSettings c = ref h.combatSettings;
            // Captured before aggressiveness is written, so the game is told both the old and the
            // new level.
            EAggressiveLevel old = c.aggressiveLevel;
            // Ratio of the new fleet size to the old one, taken before FleetSizeFactor is
            // overwritten below. Old 1 and new 2 give 2, so an assault base of 100 becomes 200,
            // within ClampAssault's bounds.
            float oldFleet = draft[FleetSize] / FleetSizeFactor;
            // An unmatched aggressiveness (-1) leaves the game's value as it was.
            if (draft[Aggression] >= 0f) c.aggressiveness = AggressionValues[(int)draft[Aggression]];
            c.growthSpeedFactor = draft[Growth];
            c.powerThreatFactor = draft[PowerThreat];
            c.battleThreatFactor = draft[BattleThreat];
            c.battleExpFactor = draft[BattleExp];
            c.initialLevel = draft[NewLevel];
            c.initialGrowth = draft[NewGrowth];

            // Persist the per-galaxy factors.
            AttackFrequency = Stored("AttackFrequency").Value = draft[Frequency];
            FleetSizeFactor = Stored("FleetSize").Value = draft[FleetSize];
            FleetGrowthFactor = Stored("FleetGrowth").Value = draft[FleetGrowth];
            SpreadFactor = Stored("Spread").Value = draft[Spread];
            LandingFactor = Stored("Landing").Value = draft[Landing];
            PerPlanetFactor = Stored("PerPlanet").Value = draft[PerPlanet];
            UnitCapacity = Stored("UnitCapacity").Value = draft[Capacity];
            ProductionFactor = Stored("Production").Value = draft[Production];
            EnemyDamageFactor = Stored("EnemyDamage").Value = draft[EnemyDamage];
            EnemyHealthFactor = Stored("EnemyHealth").Value = draft[EnemyHealth];

            // Keep the game description in step with the history settings.
            GameMain.data.gameDesc.combatSettings.growthSpeedFactor = c.growthSpeedFactor;
            GameMain.data.gameDesc.combatSettings.battleThreatFactor = c.battleThreatFactor;
            // Both floors only ever move down: the lowest multiplier and difficulty reached are
            // kept, even if settings are raised again later.
            h.minimalPropertyMultiplier = Math.Min(h.minimalPropertyMultiplier, MetadataMultiplier(h));
            h.minimalDifficulty = Math.Min(h.minimalDifficulty, c.difficulty);

            // Rescale each hive's assault count by the change in fleet size and
            // recompute unit supply.
            SpaceSector sp = GameMain.data.spaceSector;
            if (sp?.dfHives != null)
                foreach (EnemyDFHiveSystem hive in sp.dfHives)
                    for (EnemyDFHiveSystem g = hive; g != null; g = g.nextSibling)
                    {
                        // Hives whose base is below 1 are not rescaled but still have their supply
                        // recalculated. FleetCap already sees the new UnitCapacity, because that
                        // was stored above.
                        if (g.lancerAssaultCountBase >= 1f)
                            g.lancerAssaultCountBase = ClampAssault(g.lancerAssaultCountBase * oldFleet);
                        g.CalcFormsSupply();
                    }
            // Null factories and factories without an enemy system are skipped.
            foreach (PlanetFactory f in GameMain.data.factories)
                f?.enemySystem?.CalcFormsSupply();

            // Let the game react to the aggressiveness change as for its own setting.
            sp?.OnDFAggressivenessChanged(old, c.aggressiveLevel);
            // Meters are rewritten only if the Threat row was edited, so applying other rows keeps
            // the current fills.
            if (threatDirty) ThreatLevel(draft[Threat]);
            threatDirty = false;
        }
        // Highest threat fill, in percent, over every realized hive and ground
        // base; given a value, every meter is first set to that percentage.
        static float ThreatLevel(float? set = null)
        {
            // If no meter qualifies, the result stays 0.
            float max = 0f;

            void relax(ref EvolveData e)
            {
                // Meters with a maxThreat of zero or less, or of at least 1000000000, are neither
                // set nor counted; this also avoids dividing by zero below.
                if (e.maxThreat <= 0 || e.maxThreat >= 1000000000) return;
                if (set != null) e.threat = ThreatAt(e.maxThreat, set.Value); // rescales all meters together
                // Threat 1500 of maxThreat 2000 counts as 75%.
                max = Math.Max(max, 100f * e.threat / e.maxThreat);
            }

            SpaceSector sp = GameMain.data.spaceSector;
            if (sp?.dfHives != null)
                foreach (EnemyDFHiveSystem h in sp.dfHives)
                    for (EnemyDFHiveSystem g = h; g != null; g = g.nextSibling)
                        if (g.realized) relax(ref g.evolve);
            foreach (PlanetFactory f in GameMain.data.factories)
            {
                ObjectPool<DFGBaseComponent> pool = f?.enemySystem?.bases;
                // Slot 0 is skipped, and a slot counts only if its object's id equals its index,
                // up to the pool cursor.
                if (pool?.buffer != null)
                    for (int i = 1; i < pool.cursor; i++)
                        if (pool.buffer[i] != null && pool.buffer[i].id == i)
                            relax(ref pool.buffer[i].evolve);
            }
            return max;
        }
        public static int ThreatAt(int maxThreat, float percent)
        {
            // Uses double to avoid int overflow, and never exceeds maxThreat. For example, 2000 at
            // 37.5% gives 750, and fractions are truncated.
            return (int)Math.Min(maxThreat, maxThreat * (double)percent / 100.0);
        }
        // Read through reflection.
        public static float MetadataMultiplier(GameHistoryData history)
        {
            // Harmony's Traverse reads the property by name.
            return Traverse.Create(history).Property<float>("currentPropertyMultiplier").Value;
        }
        static void ShowDraft()
        {
            // Saves without combat mode show only the message, not the sliders.
            bool combat = GameMain.data.gameDesc.isCombatMode;
            content.SetActive(combat);
            noCombatText.gameObject.SetActive(!combat);
            if (!combat) return;
            // While syncing is true the slider listeners return at once, so setting values here
            // doesn't go through FromSlider or mark the draft dirty.
            syncing = true;
            for (int i = 0; i < Rows.Length; i++)
            {
                // ToSlider does not clamp; Unity's Slider keeps its value between 0 and 1, so a
                // draft outside the row range sits at an end of the track.
                sliders[i].value = ToSlider(Rows[i].Min, Rows[i].Max, Rows[i].Log, draft[i]);
                ShowRow(i);
            }
            syncing = false;
            ShowPresets();
            ShowHints();
            GameHistoryData h = GameMain.data.history;
            summaryText.text = "Difficulty " + h.combatSettings.difficulty.ToString("0.##")
                + "    Metadata ×" + MetadataMultiplier(h).ToString("0.##");
        }
        static void SetDraft(int i, float value)
        {
            draft[i] = value;
            dirty = true;
            // Accumulates until Apply clears it, so a Threat edit is not lost when other rows are
            // edited afterwards.
            threatDirty |= i == Threat;
        }
        static string ValueText(int i)
        {
            Row row = Rows[i];
            if (i == Threat) return draft[i].ToString("0") + "%";
            // Index -1 (unmatched aggressiveness) shows as "?".
            if (i == Aggression) return draft[i] < 0f ? "?" : AggressionNames[(int)draft[i]];
            // Whole rows print an integer; the others print a factor such as "×1.5".
            return row.Whole ? draft[i].ToString("0") : "×" + draft[i].ToString("0.##");
        }
        static void ShowRow(int i)
        {
            valueTexts[i].text = ValueText(i);
            // Bright text when the value differs from the Normal preset by more than 0.001, muted
            // text otherwise.
            valueTexts[i].color = Math.Abs(draft[i] - NormalValue(i)) > 0.001f ? Ink : Soft;
            // The deviation bar spans from the Normal position to the knob: Accent when the knob
            // is to the right, Easier when it is to the left.
            float o = Origin(i), t = sliders[i].value;
            RectTransform rt = deviations[i].rectTransform;
            rt.anchorMin = new Vector2(Math.Min(o, t), 0f);
            rt.anchorMax = new Vector2(Math.Max(o, t), 1f);
            deviations[i].color = t > o ? Accent : Easier;
        }
        public static int RowCount { get { return Rows.Length; } }
        // Rounds to about two significant digits, so that log sliders don't
        // leave values like 0.100000001 in the config.
        public static float Snap(float v)
        {
            if (v <= 0f) return 0f;
            // Decimals = 1 - floor(log10 v), limited to 0..15 (the NewLevel constant). 0.1234
            // gives 2 decimals, so 0.12; 3.456 gives 1, so 3.5; 45.6 and 456 give 0, so 46 and
            // 456.
            int p = Math.Max(0, Math.Min(NewLevel, 1 - (int)Math.Floor(Math.Log10(v))));
            return (float)Math.Round(v, p);
        }
        public static float ToSlider(float min, float max, bool log, float v)
        {
            // Log rows: for Frequency (0.1 to 100), v = 1 maps to log(10)/log(1000) = 1/3. Values
            // at or below min map to 0, which covers the 0 of ZeroAtLeft rows.
            return log ? v <= min ? 0f : (float)(Math.Log(v / min) / Math.Log(max / min)) : (v - min) / (max - min);
        }
        public static float FromSlider(float min, float max, bool log, bool zeroAtLeft, bool whole, float t)
        {
            // Any position below 0.01 on a ZeroAtLeft row gives exactly 0, the only way those rows
            // reach 0.
            if (zeroAtLeft && t < 0.01f) return 0f;
            // Inverse of ToSlider: t = 1/3 on Frequency gives 0.1 × 1000^(1/3), about 1, which
            // Snap turns into 1.
            return whole
                ? (float)Math.Round(min + (max - min) * t)
                : Snap(log ? (float)(min * Math.Pow(max / min, t)) : min + (max - min) * t);
        }
        public static float NormalValue(int i)
        {
            float v = Presets[NormalPreset].Value[i];
            // Rows a preset leaves as NaN count their minimum as normal: 0 for NewLevel, NewGrowth
            // and Threat.
            return float.IsNaN(v) ? Rows[i].Min : v;
        }
        public static float Origin(int i)
        {
            return ToSlider(Rows[i].Min, Rows[i].Max, Rows[i].Log, NormalValue(i));
        }
        public static bool Matches(float[] preset, float[] values)
        {
            // NaN entries are ignored; every other entry must be within 0.001.
            for (int i = 0; i < preset.Length; i++)
                if (!float.IsNaN(preset[i]) && Math.Abs(preset[i] - values[i]) > 0.001f) return false;
            return true;
        }
        static void ShowPresets()
        {
            // A preset lights up only while every value it sets matches the draft, so a
            // hand-edited draft may light none.
            for (int i = 0; i < Presets.Length; i++) presetButtons[i].highlighted = Matches(Presets[i].Value, draft);
        }

        /// <summary>
        /// ShowHints shows at most this many of the hints.
        /// </summary>
        public const int MaxHints = 4;
        // Advice on the draft; the last one compares it with the values the
        // panel was opened with.
        public static List<string> Hints(float[] v, float[] opened)
        {
            var h = new List<string>();
            // Indices 0 and 1 are Dummy and Passive; -1 (unmatched) is excluded by the first test.
            if (v[Aggression] >= 0f && v[Aggression] <= 1f && (v[Frequency] > 1f || v[FleetSize] > 1f || v[EnemyDamage] > 1f))
                h.Add("Passive and Dummy never attack: attack settings have no effect at this level.");
            // Landing is exactly 0 only when the slider snaps there through ZeroAtLeft.
            if (v[Landing] == 0f) h.Add("Ground bases landing 0: no new ground bases; bases already built stay.");
            else if (v[Landing] > 1f || v[PerPlanet] > 1f)
            {
                if (v[Spread] <= 1f) h.Add("Bases only land in star systems with a hive: raise Spread to reach empty systems.");
            }
            if (v[Landing] >= 3f && v[Growth] <= 1f) h.Add("Many landings need many relays: raise Build and replication speed too.");
            if (v[Spread] == 0f) h.Add("Spread 0: no new hives in other star systems.");
            if (v[FleetSize] > 1f && v[Capacity] <= 1f && v[Production] <= 1f)
                h.Add("Bigger fleets need units: raise Unit capacity and Free unit production too.");
            if (v[Capacity] >= 5f || v[Production] >= 10f)
                h.Add("Very high unit capacity or production can lower the frame rate.");
            // The only hint that compares against the values from when the panel was opened.
            if (Math.Abs(v[NewLevel] - opened[NewLevel]) > 0.001f || Math.Abs(v[NewGrowth] - opened[NewGrowth]) > 0.001f)
                h.Add("New hive level and head start only affect hives founded from now on.");
            return h;
        }
        static void ShowHints()
        {
            var h = Hints(draft, opened);
            // Up to seven hints can apply, so when more than four do, the later ones, including
            // the new-hive hint, are dropped.
            hintText.text = string.Join("\n", h.Take(MaxHints).Select(s => "• " + s).ToArray());
        }

        // The fleet ceiling grows with unit capacity, up to 1440.
        public static float FleetCap() { return Math.Min(1440f, 360f * UnitCapacity); }
        /// <summary>
        /// Keeps a count between 2.5 and the fleet cap. For example, UnitCapacity 1.5 gives a cap
        /// of 540; the cap reaches 1440 at a capacity of 4.
        /// </summary>
        public static float ClampAssault(float count) { return Math.Max(2.5f, Math.Min(FleetCap(), count)); }
        /// <summary>
        /// Truncates: a supply of 7 at capacity 1.5 gives 10.
        /// </summary>
        public static int ScaleSupply(int supply) { return (int)(supply * (double)UnitCapacity); }
        // Damage to enemies shrinks with their durability; damage dealt by
        // enemies grows with the enemy damage factor.
        public static int ScaleDamage(int damage, ETargetType target, ETargetType caster)
        {
            // Zero and negative damage pass through unchanged.
            if (damage <= 0) return damage;
            // Checked before the caster, so damage to an enemy uses the durability factor even
            // when the caster is an enemy.
            if (target == ETargetType.Enemy)
                return EnemyHealthFactor == 1f ? damage : Math.Max(1, (int)(damage / (double)EnemyHealthFactor));
            if (caster != ETargetType.Enemy || EnemyDamageFactor == 1f) return damage;
            // Capped at int.MaxValue so a large factor cannot overflow.
            return (int)Math.Min(int.MaxValue, damage * (double)EnemyDamageFactor);
        }
        public static int ScaleThreat(int threat)
        {
            // Threat 1000 at frequency 2 gives 500, and at frequency 0.1 gives 10000. Values of at
            // least 1000000000 are kept as they are.
            return threat >= 1000000000 ? threat : Math.Max(1, (int)(threat / AttackFrequency));
        }
        public static int ScaleCount(int count)
        {
            // Rounds to the nearest count and keeps at least 1: 5 at 1.5 gives 8, and 3 at 0.1
            // gives 1. Zero and negative counts pass through.
            return count > 0 ? Math.Max(1, (int)(count * FleetSizeFactor + 0.5f)) : count;
        }
        public static double SpreadChance()
        {
            // The chance reaches 1 at a factor of 16.
            return 0.0625 * SpreadFactor;
        }
        public static int LandingPasses()
        {
            // Rounds above 1: 2.4 gives 2 passes, 2.5 gives 3.
            return LandingFactor <= 1f ? 1 : (int)(LandingFactor + 0.5f);
        }
        // Below 1, only that share of landing checks runs.
        public static bool LandingCheckRuns(float roll)
        {
            // At factor 0 no check runs; from 1 upward every check runs.
            return LandingFactor >= 1f || roll < LandingFactor;
        }
        public static float ScaleRelayDemand(float demand)
        {
            // Demand only ever grows, by LandingFactor when it is above 1.
            return demand * Math.Max(1f, LandingFactor);
        }
        public static int ScalePlanetRelayCap(int cap)
        {
            // Truncates: a cap of 1 at factor 2.5 gives 2. The loaded factor is at least 1, so the
            // cap never shrinks.
            return (int)(cap * (double)PerPlanetFactor);
        }

        void Awake()
        {
            config = Config;
            // The default shortcut is Ctrl+Shift+K.
            hotkey = Config.Bind("General", "Hotkey", new KeyboardShortcut(KeyCode.K, KeyCode.LeftControl, KeyCode.LeftShift), "Opens and closes the panel.");
            // Applies the Harmony patches declared on the Patches type.
            new Harmony("bug.dsp.darkfogtuner").PatchAll(typeof(Patches));
        }
        /// <summary>
        /// Holds one value per row, in row units, not slider positions. The reference never
        /// changes, while opened is replaced with a clone on each read.
        /// </summary>
        static readonly float[] draft = new float[Rows.Length];
        static float[] opened = new float[Rows.Length];

        /// <summary>
        /// dirty means the draft has unapplied edits, threatDirty means the Threat row was edited,
        /// and syncing suppresses slider listeners.
        /// </summary>
        static bool dirty, threatDirty, syncing;
        /// <summary>
        /// Null until the first hotkey press builds the panel.
        /// </summary>
        static GameObject win;
        static GameObject content;
        static Text noCombatText, summaryText, hintText;
        /// <summary>
        /// Ink marks values that differ from Normal, Soft is the default text and tick colour, and
        /// Accent marks harder-than-normal bars and hints.
        /// </summary>
        static readonly Color Ink = new Color32(232, 246, 252, 255);
        static readonly Color Soft = new Color32(176, 208, 220, 255);
        static readonly Color Accent = new Color32(253, 150, 94, 255);
        /// <summary>
        /// Text colour on a highlighted preset button, whose background turns Accent.
        /// </summary>
        static readonly Color AccentInk = new Color32(28, 14, 6, 255);
        static readonly Color Scrim = new Color32(4, 22, 30, 168);
        static readonly Color Well = new Color32(0, 10, 16, 120);
        static readonly Color Line = new Color32(167, 233, 255, 40);
        /// <summary>
        /// Passed to Style in the order normal, mouse-over, pressed, text; Glass[0] also colours
        /// the slider tracks.
        /// </summary>
        static readonly Color[] Glass =
        {
            new Color32(167, 233, 255, 56), new Color32(167, 233, 255, 92),
            new Color32(167, 233, 255, 32), Ink,
        };
        /// <summary>
        /// Colour of a deviation bar to the left of the Normal position.
        /// </summary>
        static readonly Color Easier = new Color32(167, 233, 255, 255);
        /// <summary>
        /// Filled by Build, one element per row, in row order.
        /// </summary>
        static readonly Slider[] sliders = new Slider[Rows.Length];
        static readonly Text[] valueTexts = new Text[Rows.Length];
        static readonly Image[] deviations = new Image[Rows.Length];
        static readonly UIButton[] presetButtons = new UIButton[Presets.Length];

        // The panel is a copy of the power generator window, emptied and refilled.
        static void Build()
        {
            // Templates are taken from the real window, because the copy's children are destroyed
            // below.
            Transform gen = UIRoot.instance.uiGame.generatorWindow.transform;
            GameObject buttonTpl = gen.Find("ray-receiver/switch-button-1").gameObject;
            Text labelTpl = gen.Find("power-network-desc/desc-group/label-1").GetComponent<Text>();
            Text valueTpl = gen.Find("power-network-desc/desc-group/value-1").GetComponent<Text>();
            Sprite thumb = gen.Find("boost-switch/thumb-rail/switch-thumb").GetComponent<Image>().sprite;
            win = Instantiate(gen.gameObject, gen.parent, false);
            win.name = "Dark Fog Settings";
            // DestroyImmediate removes the generator window component at once. The children
            // destroyed next disappear only at the end of the frame.
            DestroyImmediate(win.GetComponent<UIPowerGeneratorWindow>());
            foreach (Transform child in win.transform)
                if (child.name != "panel-bg") Destroy(child.gameObject);
            var btnBox = (RectTransform)win.transform.Find("panel-bg/btn-box");
            DestroyImmediate(btnBox.Find("menu-wnd-btn").gameObject);
            btnBox.sizeDelta = new Vector2(48f, btnBox.sizeDelta.y);
            btnBox.anchoredPosition += new Vector2(8f, 0f);
            ((RectTransform)btnBox.Find("close-wnd-btn")).anchoredPosition = new Vector2(8f, 0f);
            StripLocalizers(win);
            Backdrop(win.transform.Find("panel-bg"));
            Button close = win.transform.Find("panel-bg/btn-box/close-wnd-btn").GetComponent<Button>();
            // A new event drops the listeners copied with the button, leaving only the hide
            // action.
            close.onClick = new Button.ButtonClickedEvent();
            close.onClick.AddListener(() => win.SetActive(false));
            Text title = win.transform.Find("panel-bg/title-text").GetComponent<Text>();
            title.text = "Dark Fog settings";
            title.rectTransform.sizeDelta = new Vector2(400f, title.rectTransform.sizeDelta.y);
            var root = (RectTransform)win.transform;
            // Initial size; the height is recomputed from the layout at the end.
            root.anchoredPosition = new Vector2(-500f, 330f);
            root.sizeDelta = new Vector2(582f, 760f);
            noCombatText = NewText(labelTpl, root, new Vector2(20f, -50f), new Vector2(542f, 20f), TextAnchor.MiddleLeft, "This save has no combat mode.");
            content = new GameObject("content", typeof(RectTransform));
            var body = (RectTransform)content.transform;
            body.SetParent(root, false);
            Place(body, Vector2.zero, new Vector2(582f, 760f));
            for (int p = 0; p < Presets.Length; p++)
            {
                float[] values = Presets[p].Value;
                // Buttons are 134 wide and 136 apart, so the four presets end at x = 562, the
                // right margin of the rows.
                presetButtons[p] = NewButton(buttonTpl, body, new Vector2(20f + p * 136f, -50f), new Vector2(134f, 28f), Presets[p].Key, () =>
                {
                    // Only the non-NaN entries are written, so presets keep NewLevel, NewGrowth
                    // and Threat. Because the click fires on release, the next Update applies the
                    // result.
                    for (int j = 0; j < draft.Length; j++)
                        if (!float.IsNaN(values[j])) SetDraft(j, values[j]);
                    ShowDraft();
                });
            }
            // Height 18 × 24 + 5 × 9 + 12 = 489, covering every row and group gap.
            Card(body, new Vector2(12f, -84f), new Vector2(558f, Rows.Length * 24f + GroupStarts.Length * 9f + 12f), Well);
            float y = -92f;
            for (int k = 0; k < Rows.Length; k++)
            {
                // Copied so that each listener captures its own row index.
                int i = k;
                Row row = Rows[i];
                if (Array.IndexOf(GroupStarts, i) >= 0)
                {
                    y -= 9f;
                    Card(body, new Vector2(20f, y + 7f), new Vector2(542f, 1f), Line);
                }
                NewText(labelTpl, body, new Vector2(20f, y), new Vector2(190f, 20f), TextAnchor.MiddleLeft, row.Name);
                sliders[i] = NewSlider(i, thumb, body, new Vector2(214f, y), new Vector2(256f, 20f));
                valueTexts[i] = NewText(valueTpl, body, new Vector2(474f, y), new Vector2(88f, 20f), TextAnchor.MiddleRight, "");
                y -= 24f;
                sliders[i].onValueChanged.AddListener(t =>
                {
                    if (syncing) return;
                    // Converts the slider position into the row's value, then refreshes that row,
                    // the preset highlights and the hints; applying waits for mouse release.
                    SetDraft(i, FromSlider(row.Min, row.Max, row.Log, row.ZeroAtLeft, row.Whole, t));
                    ShowRow(i);
                    ShowPresets();
                    ShowHints();
                });
            }
            summaryText = NewText(valueTpl, body, new Vector2(20f, y - 12f), new Vector2(542f, 24f), TextAnchor.MiddleLeft, "");
            summaryText.color = Ink;
            summaryText.fontSize = 16;
            Text note = NewText(labelTpl, body, new Vector2(20f, y - 38f), new Vector2(542f, 34f), TextAnchor.UpperLeft,
                "Applies when you release the mouse. Threat level fills every attack meter once; 100% starts attacks. Hive count and starting hives are fixed at new game.");
            note.horizontalOverflow = HorizontalWrapMode.Wrap;
            note.fontSize = 12;
            hintText = NewText(labelTpl, body, new Vector2(20f, y - 74f), new Vector2(542f, 64f), TextAnchor.UpperLeft, "");
            hintText.horizontalOverflow = HorizontalWrapMode.Wrap;
            hintText.fontSize = 12;
            hintText.color = Accent;
            // With 18 rows and 5 gaps the loop ends at y = -569, so the height is 569 + 74 + 64 +
            // 12 = 719.
            float height = -(y - 74f - 64f) + 12f;
            root.sizeDelta = new Vector2(582f, height);
            Place(body, Vector2.zero, new Vector2(582f, height));
            // Built hidden; the caller toggles it visible.
            win.SetActive(false);
        }

        // A copy of the options window's volume slider, restyled as a thin track
        // with a deviation bar from the Normal value and a tick marking it.
        static Slider NewSlider(int row, Sprite thumbSprite, Transform parent, Vector2 pos, Vector2 size)
        {
            Slider s = Instantiate(UIRoot.instance.optionWindow.audioVolumeComp, parent, false);
            StripLocalizers(s.gameObject);
            s.gameObject.SetActive(true);
            // The copied UIButton components are removed, leaving a plain Slider.
            foreach (UIButton b in s.GetComponentsInChildren<UIButton>(true))
                DestroyImmediate(b);
            Place((RectTransform)s.transform, pos, size);
            // A new event drops listeners copied from the options slider.
            s.onValueChanged = new Slider.SliderEvent();
            s.wholeNumbers = false;
            // Every slider works in 0..1; ToSlider and FromSlider convert between that range and
            // the row's values.
            s.minValue = 0f;
            s.maxValue = 1f;
            s.interactable = true;
            Image col = s.transform.Find("col")?.GetComponent<Image>();
            if (col != null) col.color = Color.clear;
            Image own = s.GetComponent<Image>();
            if (own == null) own = s.gameObject.AddComponent<Image>();
            own.color = Color.clear;
            Transform background = s.transform.Find("Background");
            if (background != null)
            {
                foreach (Transform child in background) child.gameObject.SetActive(false);
                Track((RectTransform)background, 0f);
                Flat(background, Glass[0]);
            }
            var fillArea = (RectTransform)s.fillRect.parent;
            Image areaImage = fillArea.GetComponent<Image>();
            if (areaImage != null) areaImage.enabled = false;
            // An inset of 12 leaves 6 pixels on each side, like the handle area, so bar ends and
            // the tick line up with the knob centre.
            Track(fillArea, -12f);
            RectTransform fill = s.fillRect;
            // With fillRect null, Slider no longer resizes the fill; ShowRow instead places it by
            // anchors as the deviation bar.
            s.fillRect = null;
            fill.anchoredPosition = fill.sizeDelta = Vector2.zero;
            if (fill.GetComponent<Image>() == null) fill.gameObject.AddComponent<Image>();
            Flat(fill, Accent);
            deviations[row] = fill.GetComponent<Image>();
            RectTransform tick = Card(fillArea, Vector2.zero, new Vector2(1f, 10f), Soft).rectTransform;
            // The tick marks the Normal position of this row.
            tick.anchorMin = tick.anchorMax = new Vector2(Origin(row), 0.5f);
            tick.pivot = new Vector2(0.5f, 0.5f);
            tick.anchoredPosition = Vector2.zero;
            RectTransform handle = s.handleRect;
            foreach (Transform child in handle) Destroy(child.gameObject);
            var handleArea = (RectTransform)handle.parent;
            handleArea.anchorMin = Vector2.zero;
            handleArea.anchorMax = Vector2.one;
            handleArea.anchoredPosition = Vector2.zero;
            // Shrinks the knob's travel by its 12-pixel width, so its centre moves over the inset
            // track.
            handleArea.sizeDelta = new Vector2(-12f, 0f);
            handle.anchoredPosition = Vector2.zero;
            handle.sizeDelta = new Vector2(12f, -8f);
            Image knob = handle.GetComponent<Image>();
            if (knob == null) knob = handle.gameObject.AddComponent<Image>();
            Flat(handle, Ink);
            knob.sprite = thumbSprite;
            s.targetGraphic = knob;
            s.transition = Selectable.Transition.ColorTint;
            // The knob is tinted grey at rest, white under the mouse and orange while pressed.
            ColorBlock colors = ColorBlock.defaultColorBlock;
            colors.normalColor = new Color(0.82f, 0.82f, 0.82f);
            colors.highlightedColor = Color.white;
            colors.pressedColor = new Color(1f, 0.66f, 0.42f);
            s.colors = colors;
            return s;
        }
        static void Track(RectTransform rt, float inset)
        {
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(1f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            // A 3-pixel strip centred vertically, as wide as its parent minus the inset.
            rt.sizeDelta = new Vector2(inset, 3f);
        }
        static void Flat(Transform t, Color color)
        {
            Image img = t.GetComponent<Image>();
            // Does nothing when there is no Image.
            if (img == null) return;
            img.sprite = null;
            img.type = Image.Type.Simple;
            img.material = null;
            img.color = color;
            img.enabled = true;
        }
        static Text NewText(Text tpl, Transform parent, Vector2 pos, Vector2 size, TextAnchor align, string text)
        {
            Text t = Instantiate(tpl, parent, false);
            StripLocalizers(t.gameObject);
            Place(t.rectTransform, pos, size);
            t.alignment = align;
            t.text = text;
            t.material = null;
            t.color = Soft;
            // Labels don't catch raycasts, so they never block clicks on the controls.
            t.raycastTarget = false;
            return t;
        }
        static UIButton NewButton(GameObject tpl, Transform parent, Vector2 pos, Vector2 size, string label, UnityAction onClick)
        {
            GameObject go = Instantiate(tpl, parent, false);
            StripLocalizers(go);
            go.SetActive(true);
            Place((RectTransform)go.transform, pos, size);
            go.GetComponentInChildren<Text>().text = label;
            Button button = go.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(onClick);
            UIButton ui = go.GetComponent<UIButton>();
            // Tooltips copied from the template are cleared.
            ui.tips.tipTitle = "";
            ui.tips.tipText = "";
            Style(go, Glass, 14);
            return ui;
        }
        // palette: normal, mouse-over, pressed, text.
        static void Style(GameObject go, Color[] palette, int fontSize)
        {
            Text label = go.GetComponentInChildren<Text>();
            foreach (UIButton.Transition tr in go.GetComponent<UIButton>().transitions)
            {
                if (tr.target == null) continue;
                bool isText = tr.target is Text;
                // Text targets keep the text colour in every state; the other targets use the
                // palette. The highlight colours show on the preset that matches.
                tr.normalColor = tr.disabledColor = isText ? palette[3] : palette[0];
                tr.mouseoverColor = isText ? palette[3] : palette[1];
                tr.pressedColor = isText ? palette[3] : palette[2];
                tr.highlightColorOverride = isText ? AccentInk : Accent;
                tr.alphaOnly = false;
                tr.mouseoverSize = tr.pressedSize = tr.highlightSizeMultiplier = 1f;
            }
            go.GetComponent<UIButton>().highlighted = false;
            // With Button's own transition off, only UIButton's transitions colour the button.
            go.GetComponent<Button>().transition = Selectable.Transition.None;
            Image bg = go.GetComponent<Image>();
            bg.material = null;
            bg.color = palette[0];
            label.color = palette[3];
            label.fontSize = fontSize;
            label.alignment = TextAnchor.MiddleCenter;
            RectTransform rt = label.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = rt.sizeDelta = Vector2.zero;
        }
        static void Backdrop(Transform panel)
        {
            // The scrim goes behind the panel's other children and uses the frame's sprite and
            // type, so it takes the frame's shape.
            Image frame = panel.GetComponent<Image>();
            Image scrim = new GameObject("scrim", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            scrim.transform.SetParent(panel, false);
            scrim.transform.SetAsFirstSibling();
            scrim.rectTransform.anchorMin = Vector2.zero;
            scrim.rectTransform.anchorMax = Vector2.one;
            scrim.rectTransform.anchoredPosition = scrim.rectTransform.sizeDelta = Vector2.zero;
            scrim.sprite = frame.sprite;
            scrim.type = frame.type;
            scrim.color = Scrim;
            scrim.raycastTarget = false;
        }
        static Image Card(Transform parent, Vector2 pos, Vector2 size, Color color)
        {
            Image card = new GameObject("card", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            card.transform.SetParent(parent, false);
            Place(card.rectTransform, pos, size);
            card.color = color;
            // Decoration only; it never blocks input.
            card.raycastTarget = false;
            return card;
        }
        // Top-left anchored placement.
        static void Place(RectTransform rt, Vector2 pos, Vector2 size)
        {
            // pos is measured from the parent's top-left corner, with y going down: (20, -50) is
            // 20 right and 50 down.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            rt.localScale = Vector3.one;
        }
        static void StripLocalizers(GameObject go)
        {
            // Includes inactive children.
            foreach (Localizer l in go.GetComponentsInChildren<Localizer>(true))
                DestroyImmediate(l);
        }
    }
}
