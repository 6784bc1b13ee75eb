using System;
using Photon.Pun;

namespace PrivoNex.Net
{
    // The network contract for this mod: ordinary replicated Photon data
    // (custom room properties), which every client - modded or vanilla -
    // receives through stock code paths.
    internal static class HostAuthority
    {
        internal static bool IsHost
        {
            get
            {
                // SemiFunc's own host test is the semantic check (handles
                // singleplayer too); PhotonNetwork only when it is unavailable.
                try { return SemiFunc.IsMasterClientOrSingleplayer(); }
                catch (Exception) { return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; }
            }
        }

        // The gate every host behaviour checks. Off config or a client = nothing.
        internal static bool MustRun
        {
            get { return Plugin.HostEnabled() && IsHost; }
        }

        internal static bool InActiveRun
        {
            get
            {
                var rm = RunManager.instance;
                // A run is active once RunManager has a current level. No level means a menu or
                // loading.
                return rm != null && rm.levelCurrent != null;
            }
        }

        internal static void PublishRoomFlag(string name, object value)
        {
            var room = PhotonNetwork.CurrentRoom;
            // Clients never write. The call does nothing on a client or outside a room.
            if (room == null || !IsHost) return;
            var props = new ExitGames.Client.Photon.Hashtable();
            props[FlagName(name)] = value;
            room.SetCustomProperties(props);
        }

        internal static bool ReadRoomFlag(string name)
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room == null || room.CustomProperties == null) return false;
            object v;
            // A missing or null property reads as false.
            if (!room.CustomProperties.TryGetValue(FlagName(name), out v) || v == null) return false;
            if (v is bool) return (bool)v;
            bool b;
            // A non-bool value counts only if its text parses as true, e.g. "True". Anything else
            // is false.
            return bool.TryParse(v.ToString(), out b) && b;
        }

        /// <summary>
        /// Publish and read both go through this, so the "SV_" prefix keeps these keys apart from
        /// other room properties.
        /// </summary>
        private static string FlagName(string name) { return "SV_" + name; }
    }
}
