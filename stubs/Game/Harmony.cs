/*
 * Stand-in for the one member that BepInEx's own Harmony has and Lib.Harmony lacks.
 */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes the patches made under this instance's id, and no others.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
