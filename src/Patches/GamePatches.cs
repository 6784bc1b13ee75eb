using HarmonyLib;
using Photon.Pun;
using PrivoNex.Cart;
using PrivoNex.Chat;
using PrivoNex.Net;
using UnityEngine;

namespace PrivoNex.Patches
{
    // Every chat line the host receives is offered to the command parser,
    // after the game's own handling has run.
    [HarmonyPatch(typeof(PlayerAvatar), "ChatMessageSendRPC")]
    internal static class IncomingChatPatch
    {
        /// <summary>
        /// The parameter names must match the patched RPC's own parameters for Harmony to inject
        /// them. This runs for every sender, the host's own lines included.
        /// </summary>
        private static void Postfix(string _message, PhotonMessageInfo _info)
        {
            if (!HostAuthority.MustRun) return;
            // A parse failure stops here, so it never propagates into the game's chat RPC.
            try { ChatTriggers.Dispatch(_message, _info); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Incoming chat could not be parsed\n" + e); }
        }
    }

    // A gun carried in a cart that is being driven does not misfire.
    [HarmonyPatch(typeof(ItemGun), "Misfire")]
    internal static class ItemGunMisfirePatch
    {
        private static bool Prefix(ItemGun __instance)
        {
            // Returning false skips the vanilla Misfire. The decision rests on the gun's current
            // position alone.
            return !CartPilotController.CarryingWhileDriving(__instance.transform.position);
        }
    }

    // Every full-size cart gets its autopilot component once.
    [HarmonyPatch(typeof(PhysGrabCart), "Start")]
    internal static class PhysGrabCartStartPatch
    {
        private static void Postfix(PhysGrabCart __instance)
        {
            // Small carts are skipped. The component check keeps a repeated Start from adding a
            // duplicate.
            if (__instance.isSmallCart || __instance.GetComponent<CartPilotController>() != null) return;
            __instance.gameObject.AddComponent<CartPilotController>();
        }
    }

    // The vanilla Taxman prints scripted filler (exit advice, upgrade trivia) with
    // its plain "Executive takeover" label - exactly where our [PrivoNex]
    // command replies print. Phase-start filler therefore stays invisible for a
    // quiet period: the Taxman pages still type and drive the game normally (the
    // text buffer is cut back after every TypingUpdate frame), only the report
    // text is muted.
    internal static class TaxmanQuietStart
    {
        internal static bool SuppressActive()
        {
            try
            {
                if (!HostAuthority.MustRun) return false;
                var q = Cfg.TaxmanQuietSeconds;
                if (q == null || q.Value <= 0f) return false;
                return Time.timeSinceLevelLoad < q.Value;
            }
            catch (System.Exception) { return false; }
        }
    }

    [HarmonyPatch(typeof(TruckScreenText), "InitializeTextTyping")]
    internal static class Patch_TaxmanIntroSilencer
    {
        private static bool Prefix(TruckScreenText __instance)
        {
            if (!TaxmanQuietStart.SuppressActive()) return true;
            try
            {
                // Keep the vanilla setup proper - this is how a page is meant to
                // start; only its voice is skipped for a while.
                __instance.InitializeTextTypingLogic();
            }
            catch (System.Exception) { }
            // False skips the vanilla InitializeTextTyping; the logic call above stands in for it.
            return false;
        }
    }

    [HarmonyPatch(typeof(TruckScreenText), "TypingUpdate")]
    internal static class Patch_TaxmanMuteTyping
    {
        private static TruckScreenText muteScreen;   // the instance under mute this frame
        private static int muteLength = -1;          // its text length before the vanilla pass

        private static void Prefix(TruckScreenText __instance)
        {
            // Reset first, so a frame outside the quiet window, or one whose length read fails,
            // leaves Postfix nothing to trim.
            muteScreen = null;
            muteLength = -1;
            if (!TaxmanQuietStart.SuppressActive()) return;
            muteScreen = __instance;
            try { muteLength = __instance.textMesh.text.Length; }
            catch (System.Exception) { muteLength = -1; }
        }

        private static void Postfix(TruckScreenText __instance)
        {
            // Only the instance the prefix recorded is trimmed. A length of -1 means nothing was
            // recorded.
            if (muteScreen != __instance || muteLength < 0) return;
            try
            {
                // Cutting back to the pre-frame length suppresses the letters
                // revealed this frame. The source strings are never touched, so
                // once the quiet period ends the next page types normally.
                if (__instance.textMesh.text.Length > muteLength)
                    __instance.textMesh.text = __instance.textMesh.text.Substring(0, muteLength);
            }
            catch (System.Exception) { }
        }
    }
}
