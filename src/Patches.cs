/*
 * Harmony patches that carry Plugin's live factors into the game. Each one reads the factors
 * through Plugin's public helpers, so a factor of 1 leaves the game's value as it was.
 */
using System;
using HarmonyLib;

namespace DarkFogTuner
{
    /// <summary>
    /// One patch per effect, installed by Plugin.Awake and removed by Plugin.OnDestroy.
    /// </summary>
    static class Patches
    {
        // The galaxy's factors are loaded before the save's first frame.
        [HarmonyPostfix, HarmonyPatch(typeof(GameMain), nameof(GameMain.Begin))]
        static void Begin() => Plugin.SyncGalaxy(GameMain.data);

        // Esc shuts the game's windows; the panel closes with them and applies a pending edit.
        [HarmonyPostfix, HarmonyPatch(typeof(UIGame), nameof(UIGame.ShutAllFunctionWindow))]
        static void ShutAllFunctionWindow() => Plugin.ClosePanel();

        [HarmonyPostfix, HarmonyPatch(typeof(EvolveData), nameof(EvolveData.MaxThreatAt))]
        static void MaxThreat(ref int __result) => __result = Plugin.ScaleThreat(__result);

        [HarmonyPostfix, HarmonyPatch(typeof(EnemyDFHiveSystem), nameof(EnemyDFHiveSystem.InitAssault))]
        static void NewHiveAssault(EnemyDFHiveSystem __instance) =>
            __instance.lancerAssaultCountBase = Plugin.ClampAssault(__instance.lancerAssaultCountBase * Plugin.FleetSizeFactor);

        [HarmonyPostfix, HarmonyPatch(typeof(DFGBaseComponent), nameof(DFGBaseComponent.AssaultUnitCount))]
        static void BaseAssault(ref int __result) => __result = Plugin.ScaleCount(__result);

        // The count before the wave is kept, so that only the growth is scaled.
        [HarmonyPrefix, HarmonyPatch(typeof(EnemyDFHiveSystem), nameof(EnemyDFHiveSystem.GrowAssault))]
        static void GrowthStart(EnemyDFHiveSystem __instance, out float __state) => __state = __instance.lancerAssaultCountBase;

        [HarmonyPostfix, HarmonyPatch(typeof(EnemyDFHiveSystem), nameof(EnemyDFHiveSystem.GrowAssault))]
        static void Growth(EnemyDFHiveSystem __instance, float __state) =>
            __instance.lancerAssaultCountBase = Plugin.ClampAssault(__state + (__instance.lancerAssaultCountBase - __state) * Plugin.FleetGrowthFactor);

        [HarmonyPrefix, HarmonyPatch(typeof(EnemyDFHiveSystem), nameof(EnemyDFHiveSystem.SpreadChance))]
        static bool SpreadChance(ref double __result)
        {
            __result = Plugin.SpreadChance();
            return false;
        }

        // Hives run on worker threads, so each thread has its own flag and random numbers.
        [ThreadStatic] static bool landingRepeat;
        [ThreadStatic] static Random random;

        // The step runs LandingPasses() times in all; the flag keeps the extra runs from repeating.
        [HarmonyPostfix, HarmonyPatch(typeof(EnemyDFHiveSystem), nameof(EnemyDFHiveSystem.RelayLandingStep))]
        static void LandingSteps(EnemyDFHiveSystem __instance)
        {
            if (landingRepeat) return;
            landingRepeat = true;
            try { for (int i = 1; i < Plugin.LandingPasses(); i++) __instance.RelayLandingStep(); }
            finally { landingRepeat = false; }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(EnemyDFHiveSystem), nameof(EnemyDFHiveSystem.RelayLandingCheck))]
        static bool LandingCheck(ref bool __result)
        {
            if (random == null) random = new Random();
            if (Plugin.LandingCheckRuns((float)random.NextDouble())) return true;
            __result = false;
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(EnemyDFHiveSystem), nameof(EnemyDFHiveSystem.RelayDemand))]
        static void RelayDemand(ref float __result) => __result = Plugin.ScaleRelayDemand(__result);

        [HarmonyPostfix, HarmonyPatch(typeof(EnemyDFHiveSystem), nameof(EnemyDFHiveSystem.PlanetRelayCap))]
        static void PlanetRelayCap(ref int __result) => __result = Plugin.ScalePlanetRelayCap(__result);

        [HarmonyPostfix, HarmonyPatch(typeof(EnemyDFHiveSystem), nameof(EnemyDFHiveSystem.CalcFormsSupply))]
        static void HiveSupply(EnemyDFHiveSystem __instance)
        {
            foreach (var form in __instance.forms) form.supply = Plugin.ScaleSupply(form.supply, form.portCount);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(EnemyDFGroundSystem), nameof(EnemyDFGroundSystem.CalcFormsSupply))]
        static void GroundSupply(EnemyDFGroundSystem __instance)
        {
            var bases = __instance.bases;
            for (int i = 1; i < bases.cursor; i++)
                if (bases.buffer[i] != null && bases.buffer[i].id == i)
                    foreach (var form in bases.buffer[i].forms) form.supply = Plugin.ScaleSupply(form.supply);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(EnemyFormation), nameof(EnemyFormation.FreeUnitsPerStep))]
        static void FreeProduction(ref float __result) => __result *= Plugin.ProductionFactor;

        [HarmonyPrefix, HarmonyPatch(typeof(SkillSystem), nameof(SkillSystem.DamageDealt))]
        static void Damage(ref int damage, ETargetType target, ETargetType caster) => damage = Plugin.ScaleDamage(damage, target, caster);
    }
}
