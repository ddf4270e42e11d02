// Stand-in for the Harmony extension UnpatchSelf, which the plug-in calls and Lib.Harmony 2.4.3
// lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
