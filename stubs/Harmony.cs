// Stand-in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony (the real Harmony) does not have.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
