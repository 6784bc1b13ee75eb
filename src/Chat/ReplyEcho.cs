using System;
using System.Collections.Generic;
using UnityEngine;

namespace PrivoNex.Chat
{
    // Makes the game's ordinary chat bubble mechanism say PrivoNex's line:
    // the reply is sent through the game's own chat path on the requester's
    // avatar, so every client - vanilla included - shows it as that player's
    // chat bubble. At most one line per avatar per cooldown.
    internal static class ReplyEcho
    {
        /// <summary>
        /// Example: if two replies to the same avatar come 1 s apart, the second is refused, and
        /// the caller sends it on the host's own chat line instead.
        /// </summary>
        private const float CooldownSeconds = 1.2f;

        private static readonly Dictionary<int, float> LastSpoken = new Dictionary<int, float>();

        // True when the echo path carries the line (the caller must then NOT
        // also send it, or it would be said twice). False when it is not
        // applicable (singleplayer, no character, cooling down) - the caller
        // falls back to the ordinary path so reply delivery stays guaranteed.
        internal static bool TrySay(ChatContext ctx, string text)
        {
            if (ctx == null || string.IsNullOrEmpty(text)) return false;
            // Singleplayer, and any state other than Main, fall through to the caller's path.
            if (!SemiFunc.IsMultiplayer() || !InRun()) return false;

            PlayerAvatar avatar = ctx.Actor;
            if (avatar == null || avatar.photonView == null) return false;
            // Only the host echoes; elsewhere the normal channel is used.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return false;

            // Keyed by the avatar's Unity instance id. Entries stay until Reset clears them.
            int key = avatar.GetInstanceID();
            if (!CoolEnough(key))
            {
                Plugin.Log.LogInfo("Reply to " + ctx.ActorName + " skipped: still cooling down");
                return false;
            }

            string tagged = Tagged(text);

            try
            {
                avatar.ChatMessageSend(tagged, null);
                // The time is recorded only after a successful send, so a failed attempt starts no
                // cooldown.
                LastSpoken[key] = Time.time;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not relay a reply through the requester's avatar\n" + e);
                return false;
            }
        }

        internal static void Reset() { LastSpoken.Clear(); }

        private static bool CoolEnough(int key)
        {
            float last;
            if (!LastSpoken.TryGetValue(key, out last)) return true;
            // Time.time is scaled game time. Example: after a line at 10.0, the next is allowed
            // from 11.2.
            return Time.time - last >= CooldownSeconds;
        }

        private static bool InRun()
        {
            try
            {
                var gd = GameDirector.instance;
                return gd != null && gd.currentState == GameDirector.gameState.Main;
            }
            catch (Exception) { return false; }
        }

        // The line is sent unchanged.
        private static string Tagged(string text)
        {
            return text;
        }
    }
}
