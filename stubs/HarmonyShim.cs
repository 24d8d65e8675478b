// Stand-in for HarmonyX's Harmony.UnpatchSelf() (BepInEx's Harmony has it, Lib.Harmony 2.4.3 does not): removes only
// the patches made under this instance's id, never every patch in the process.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
