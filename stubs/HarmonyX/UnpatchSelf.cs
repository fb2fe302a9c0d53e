// Stand-in for HarmonyX's Harmony.UnpatchSelf, which the served Lib.Harmony lacks: it hands on to Lib.Harmony's UnpatchAll.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch that this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
