/*
 * Stands in for Harmony.UnpatchSelf(), which the host's Harmony has and Lib.Harmony 2.4.3 lacks.
 */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
