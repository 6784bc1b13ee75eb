using System;
using UnityEngine;

namespace PrivoNex.Chat
{
    // Reply delivery for the cart commands. Echo is the default: the reply is
    // voiced by the requester's avatar through the game's own chat path.
    internal static class ChatAnnouncer
    {
        internal static void Announce(ChatReply reply, ChatContext ctx)
        {
            if (reply == null) return;

            // The log line prefers Logged, then Written, then Spoken, so a LogOnly reply still
            // reaches the log whatever the channel.
            var log = reply.Logged != null ? reply.Logged
                : (reply.Written != null ? reply.Written : reply.Spoken);
            if (!string.IsNullOrEmpty(log)) Plugin.Log.LogInfo("[command] " + log);

            // The channel value is trimmed and lower-cased. An empty value becomes "auto", which
            // falls to the Echo default like any unknown value.
            switch (Channel())
            {
                case "log": return;
                case "hostui": ShowOnHost(reply); return;
                case "voice": SpeakOrHost(reply); return;
                case "taxman":
                    // If the truck screen does not take the line, it goes to the host screen
                    // instead.
                    if (TaxmanScreen.TrySay(reply.Written)) return;
                    ShowOnHost(reply);
                    return;
                case "echoandtaxman":
                    EchoOrVoice(reply, ctx);
                    // The result is ignored: the chat copy has already been delivered.
                    TaxmanScreen.TrySay(reply.Written);    // the truck record copy
                    return;
                default:
                    EchoOrVoice(reply, ctx);
                    return;
            }
        }

        // When echo is inapplicable (not a run, no character, cooling down)
        // the reply falls back to the host's own chat line.
        private static void EchoOrVoice(ChatReply reply, ChatContext ctx)
        {
            // A reply with no spoken text skips echo. SpeakOrHost then shows it on the host
            // screen.
            if (!string.IsNullOrEmpty(reply.Spoken) && ReplyEcho.TrySay(ctx, reply.Spoken)) return;
            SpeakOrHost(reply);
        }

        private static string Channel()
        {
            var e = Cfg.ReplyChannel;
            var v = e != null ? e.Value : null;
            return string.IsNullOrEmpty(v) ? "auto" : v.Trim().ToLowerInvariant();
        }

        private static void SpeakOrHost(ChatReply reply)
        {
            if (!string.IsNullOrEmpty(reply.Spoken) && TrySpeak(reply.Spoken)) return;
            ShowOnHost(reply);
        }

        private static bool TrySpeak(string text)
        {
            PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
            if (local == null) return false;                    // no character yet - not an error

            // ChatMessageSend is the game's OWN chat-entry path: the host's bubble
            // shows at once and the stock ChatMessageSendRPC replicates it to
            // everyone, vanilla clients included.
            try { local.ChatMessageSend(text, null); return true; }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Reply could not be sent as chat\n" + e);
                return false;
            }
        }

        private static void ShowOnHost(ChatReply reply)
        {
            string text = reply.ForHostScreen;
            if (string.IsNullOrEmpty(text)) return;
            // Shown only on this machine; nothing here is sent to other players.
            try { SemiFunc.UIBigMessage(text, "{:O}", 20f, Color.white, new Color(1f, 0.55f, 0.0f)); }
            catch (Exception e) { Plugin.Log.LogWarning("Reply could not be shown on the host\n" + e); }
        }
    }
}
