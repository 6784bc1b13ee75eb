/*
 * Sends cart status lines through the same reply channels as chat commands, framing each line as a
 * reply to the cart's owner.
 */
using System;

namespace PrivoNex.Chat
{
    internal static class CartVoice
    {
        // Sends a cart message through the configured reply channel, as a
        // reply to the cart's owner.
        internal static void Say(PlayerAvatar owner, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                // The context counts as from the host when there is no owner or the owner is the
                // host's own avatar; the Photon player and raw text stay null.
                var ctx = new ChatContext(null, owner, NameOf(owner), Array.Empty<string>(), null,
                    owner == null || owner == SemiFunc.PlayerAvatarLocal());
                ChatAnnouncer.Announce(ChatReply.Speak(text), ctx);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Cart message could not be sent\n" + e); }
        }

        internal static string NameOf(PlayerAvatar avatar)
        {
            if (avatar == null || avatar.photonView == null) return null;
            try { return avatar.photonView.Owner.NickName; }
            catch (Exception) { return null; }
        }
    }
}
