// Stand-in for the two calls that BepInEx's Harmony fork (HarmonyX) adds to HarmonyLib.Harmony;
// both hand on to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Installs the attribute patches declared in one class.</summary>
        public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes every patch installed under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
