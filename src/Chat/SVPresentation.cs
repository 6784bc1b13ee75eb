/*
 * Posts a list of the loaded plugins whose GUID starts with silent.vanilla on the truck screen
 * after each full scene load. Install hooks sceneLoaded, and the handler runs Show as a coroutine
 * on the plugin. Show checks a persistent marker object to decide whether this copy may post,
 * waits for the screen to settle, then builds the block from Chainloader and passes it to
 * TaxmanScreen. The marker and the ownsMarker flag let the first copy that creates the marker keep
 * posting on later loads while other copies stand down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using PrivoNex.Net;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PrivoNex.Chat
{
    // A block of every installed PrivoNex mod, shown on the truck screen once per
    // level load by whichever of them gets there first.
    internal static class SVPresentation
    {
        internal const int UID = 1;

        internal const string MarkerName = "SV_PresentationMarker";

        const float ScreenWaitMax = 20f;
        const float SettleSeconds = 3f;
        const float TypingWaitMax = 10f;

        static bool ownsMarker;

        static readonly string[] SeriesGUIDs = new string[] { "silent.vanilla", "silent.vanilla.maps" };

        internal static bool WouldShow()
        {
            return HostAuthority.IsHost;
        }

        static bool Installed(string guid)
        {
            try
            {
                PluginInfo info;
                // A plugin counts only if BepInEx holds a loaded instance for it, and any lookup
                // failure counts as not installed.
                return Chainloader.PluginInfos.TryGetValue(guid, out info) && info != null && info.Instance != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // A series mod ranked ahead of this one shows the block instead.
        static bool Outranked()
        {
            for (int i = 0; i < SeriesGUIDs.Length; i++)
            {
                // With UID 1 the loop breaks at i = 0 before any check, so no series mod outranks
                // this one and the method returns false.
                if (i + 1 >= UID) break;
                if (Installed(SeriesGUIDs[i])) return true;
            }
            return false;
        }

        internal static void Install()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Additive loads are skipped, so the block is posted once per level load, and nothing
            // starts while Plugin.Instance is null.
            if (mode != LoadSceneMode.Single) return;
            if (Plugin.Instance == null) return;
            Plugin.Instance.StartCoroutine(Show());
        }

        static IEnumerator Show()
        {
            bool markerExists = GameObject.Find(MarkerName) != null;
            // A marker made by another copy means that copy posts; this copy's own marker survives
            // loads through DontDestroyOnLoad, so this copy posts again on each level.
            if (markerExists && !ownsMarker) yield break;
            if (!markerExists)
            {
                if (!WouldShow() || Outranked()) yield break;
                UnityEngine.Object.DontDestroyOnLoad(new GameObject(MarkerName));
                ownsMarker = true;
            }

            float waited = 0f;
            // Time.deltaTime is summed each frame, and the coroutine gives up after about 20
            // seconds without a screen.
            while (TruckScreenText.instance == null && waited < ScreenWaitMax)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            if (TruckScreenText.instance == null) yield break;

            yield return new WaitForSeconds(SettleSeconds);

            waited = 0f;
            // Typing gets up to 10 seconds, after which the page is sent anyway.
            while (TruckScreenText.instance.isTyping && waited < TypingWaitMax)
            {
                waited += Time.deltaTime;
                yield return null;
            }

            List<string> mods = SeriesMods();
            Say(Message(mods));
            Plugin.Log.LogInfo("Taxman presentation shown after settle. Series mods installed: " + string.Join(", ", mods));
        }

        static string Message(List<string> mods)
        {
            List<string> lines = new List<string>();
            for (int i = 0; i < mods.Count; i++)
                lines.Add("<color=#00FF00>» " + mods[i] + "</color>");
            return "<b>==========  PRIVONEX MODS  ==========</b>\n" + string.Join("\n", lines.ToArray());
        }

        static List<string> SeriesMods()
        {
            List<string> mods = new List<string>();
            try
            {
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    if (info == null || info.Metadata == null) continue;
                    if (string.IsNullOrEmpty(info.Metadata.GUID)) continue;
                    // The GUID prefix match ignores case, so any GUID starting with silent.vanilla
                    // qualifies, and each match is listed by its display name.
                    if (!info.Metadata.GUID.StartsWith("silent.vanilla", StringComparison.OrdinalIgnoreCase)) continue;
                    if (info.Instance == null) continue;
                    mods.Add(info.Metadata.Name);
                }
            }
            catch (Exception exc)
            {
                Plugin.Log.LogWarning("Series discovery failed; showing this mod only\n" + exc);
            }
            // If nothing matched, or discovery failed before the first match, the list falls back
            // to this mod's fixed name; names found before a failure are kept.
            if (mods.Count == 0) mods.Add("PrivoNex AutoCart");
            mods.Sort(StringComparer.OrdinalIgnoreCase);
            return mods;
        }

        static void Say(string text)
        {
            try
            {
                // The boolean result is ignored, so a missing screen means the page is simply not
                // shown.
                TaxmanScreen.TrySay(text);
            }
            catch (Exception exc)
            {
                Plugin.Log.LogWarning("Presentation page failed\n" + exc);
            }
        }
    }

    internal static class TaxmanScreen
    {
        internal static bool TrySay(string text)
        {
            // Returns false for null or empty text, for a missing screen, or when the screen
            // throws; the log line quotes only the first line of the text.
            if (string.IsNullOrEmpty(text)) return false;
            TruckScreenText tst = TruckScreenText.instance;
            if (tst == null) return false;
            try
            {
                tst.MessageSendCustom(string.Empty, text, 0);
                Plugin.Log.LogInfo("[PrivoNex] Cart: truck screen page sent (" + text.Split('\n')[0] + ")");
                return true;
            }
            catch (Exception exc)
            {
                Plugin.Log.LogWarning("Truck screen message failed\n" + exc);
                return false;
            }
        }
    }
}
