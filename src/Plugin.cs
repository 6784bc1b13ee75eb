/*
 * Entry point loaded by BepInEx. Awake binds the config, starts diagnostics, applies every Harmony
 * patch in the assembly, then installs the cart commands and presentation, in that order.
 * HostEnabled and DescribeRole combine the config switch with HostAuthority's host test.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using PrivoNex.Cart;
using PrivoNex.Chat;
using PrivoNex.Net;

namespace PrivoNex
{
    // Does nothing at all unless this side of the connection is the host.
    // A vanilla client sees no behaviour change.
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "silent.vanilla";
        public const string Name = "PrivoNex AutoCart";
        public const string Version = "1.3.3";

        internal static ManualLogSource Log;
        internal static Plugin Instance;

        private Harmony harmony;

        private void Awake()
        {
            try
            {
                Instance = this;
                Log = Logger;
                // Bound before patching, so patches and commands that read Cfg find their entries.
                Cfg.Bind(Config);

                DiagLog.Init();

                harmony = new Harmony(Guid);
                harmony.PatchAll();
                Log.LogInfo("Harmony: single PatchAll() sweep applied, CartPilot boot shape.");
                CartCommands.Install();
                SVPresentation.Install();

                Log.LogInfo(Name + " " + Version +
                    " loaded. Host-only by design - vanilla clients need no mod.");
                Log.LogInfo("Commands in chat: '" + ChatTriggers.Prefix + "cart claim|release|follow|" +
                    "truck|exit|open|stop|status'.");
            }
            catch (Exception e)
            {
                // A throw at any step skips all later steps; for example, a failed PatchAll leaves
                // the cart commands uninstalled.
                Log.LogError("Awake failed\n" + e);
            }
        }

        private void OnDestroy()
        {
            // UnpatchSelf removes only the patches made under this Harmony id.
            try { if (harmony != null) harmony.UnpatchSelf(); }
            catch (Exception e) { Log.LogWarning("Unpatch failed\n" + e); }
        }

        internal static string DescribeRole()
        {
            // The config switch is checked first, so a disabled plugin reports disabled even on
            // the host.
            if (!HostEnabled()) return "disabled (config General.Enabled = false)";
            if (!HostAuthority.IsHost) return "CLIENT - nothing runs; the host's changes reach you as ordinary game traffic";
            return "HOST - behaviour and chat commands run here";
        }

        /// <summary>
        /// Returns false until Cfg.Bind has run, because Enabled is still null.
        /// </summary>
        internal static bool HostEnabled() { return Cfg.Enabled != null && Cfg.Enabled.Value; }
    }
}
