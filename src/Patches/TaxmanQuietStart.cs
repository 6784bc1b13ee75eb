using System.Reflection;
using HarmonyLib;

namespace PrivoNex.Patches
{
    // Skip the Taxman intro text (InitializeTextTyping) and the lobby-start
    // text (LobbyScreenStartLogic) on the truck screen while suppression is
    // active. The text-mesh lines are also trimmed on every Update frame
    // while suppression is active.
    [HarmonyPatch(typeof(TruckScreenText), "InitializeTextTyping")]
    internal static class Patch_TaxmanIntroText
    {
        /// <summary>
        /// Returning false makes Harmony skip the original method, so no intro text is typed while
        /// suppression is active.
        /// </summary>
        private static bool Prefix() => !TaxmanQuietStart.SuppressActive();
    }

    [HarmonyPatch(typeof(TruckScreenText), "LobbyScreenStartLogic")]
    internal static class Patch_TaxmanFailedRunText
    {
        private static bool Prefix() => !TaxmanQuietStart.SuppressActive();
    }

    [HarmonyPatch(typeof(TruckScreenText), "Update")]
    internal static class Patch_TaxmanTrim
    {
        /// <summary>
        /// Looked up once; stays null if the method cannot be found.
        /// </summary>
        private static readonly MethodInfo Trim =
            AccessTools.Method(typeof(TruckScreenText), "CheckTextMeshLines");

        private static void Postfix(TruckScreenText __instance)
        {
            if (__instance == null || !TaxmanQuietStart.SuppressActive()) return;
            // Runs after every Update; exceptions from the trim are caught and not rethrown.
            try { if (Trim != null) Trim.Invoke(__instance, null); }
            catch (System.Exception) { }
        }
    }
}
