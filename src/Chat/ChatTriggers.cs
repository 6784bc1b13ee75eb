using System;
using System.Collections.Generic;
using Photon.Pun;

namespace PrivoNex.Chat
{
    // Everything the handlers need about where a chat line came from. Built once
    // per RPC.
    internal sealed class ChatContext
    {
        internal readonly Photon.Realtime.Player PhotonPlayer;   // null only if Photon's sender index cannot be resolved
        internal readonly PlayerAvatar Avatar;                   // the sender's in-game character; null if not yet spawned
        internal readonly string Name;                           // Photon nickname; may be null
        internal readonly string[] Args;                         // tokens after the keyword
        internal readonly string RawText;                        // the FULL incoming line as received
        internal readonly bool FromHost;                         // true for the host's own chat line

        internal ChatContext(Photon.Realtime.Player photonPlayer, PlayerAvatar avatar, string name,
                             string[] args, string rawText, bool fromHost)
        {
            PhotonPlayer = photonPlayer;
            Avatar = avatar;
            Name = name;
            // Args is never null, so handlers can read Args.Length without a check.
            Args = args ?? Array.Empty<string>();
            RawText = rawText;
            FromHost = fromHost;
        }

        // The character a spoken reply should come from: the requester's own
        // avatar; the host's local character if the requester has none spawned yet.
        internal PlayerAvatar Actor
        {
            // When the sender has no avatar, the host's character stands in, so an echoed reply
            // then comes from the host's avatar.
            get { return Avatar != null ? Avatar : SemiFunc.PlayerAvatarLocal(); }
        }

        // How the actor is named in a reply.
        internal string ActorName
        {
            get { return !string.IsNullOrEmpty(Name) ? Name : "you"; }
        }
    }

    internal sealed class ChatReply
    {
        internal readonly string Spoken;    // optional chat line
        internal readonly string Written;   // optional Taxman truck-screen record
        internal readonly string Logged;    // BepInEx log line; may stand alone

        private ChatReply(string spoken, string written, string logged)
        {
            Spoken = spoken;
            Written = written;
            Logged = logged;
        }

        // The same text for every channel.
        internal static ChatReply Speak(string text) { return new ChatReply(text, text, text); }

        /// <summary>
        /// The spoken text doubles as the truck-screen record; only the log line differs.
        /// </summary>
        internal static ChatReply Of(string spoken, string logged) { return new ChatReply(spoken, spoken, logged); }

        // A message may be spoken, written, logged, or any meaningful combination.
        internal static ChatReply Create(string spoken, string written, string logged)
        {
            return new ChatReply(spoken, written, logged);
        }

        /// <summary>
        /// With no spoken or written text, the Echo, Voice and HostUI channels show nothing.
        /// </summary>
        internal static ChatReply LogOnly(string logged) { return new ChatReply(null, null, logged); }

        /// <summary>
        /// The host screen prefers the truck record over the chat line.
        /// </summary>
        internal string ForHostScreen { get { return Written != null ? Written : Spoken; } }
    }

    internal sealed class ChatTrigger
    {
        internal readonly string Keyword;
        internal readonly string Description;
        internal readonly string[] Subcommands;    // recognised words, for diagnostics
        internal readonly Func<ChatContext, ChatReply> Handler;

        internal ChatTrigger(string keyword, string description,
                             Func<ChatContext, ChatReply> handler, string[] subcommands = null)
        {
            // Keywords are stored trimmed and lower-cased. A null keyword becomes empty, and
            // Register rejects it.
            Keyword = (keyword ?? string.Empty).Trim().ToLowerInvariant();
            Description = description;
            Handler = handler;
            Subcommands = subcommands;
        }

        internal bool MatchesSubcommand(string candidate)
        {
            // A null list or an empty candidate never matches.
            if (Subcommands == null || string.IsNullOrEmpty(candidate)) return false;
            for (int i = 0; i < Subcommands.Length; i++)
                if (string.Equals(Subcommands[i], candidate, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    internal static class ChatTriggers
    {
        // Single-character command prefix.
        internal const string Prefix = "!";

        private static readonly List<ChatTrigger> Triggers = new List<ChatTrigger>();

        /// <summary>
        /// A duplicate keyword (compared ignoring case) is refused with a warning, so the first
        /// registration wins.
        /// </summary>
        internal static void Register(ChatTrigger trigger)
        {
            if (trigger == null || string.IsNullOrEmpty(trigger.Keyword))
            {
                Plugin.Log.LogWarning("Ignored a chat trigger with no keyword");
                return;
            }
            for (int i = 0; i < Triggers.Count; i++)
            {
                if (string.Equals(Triggers[i].Keyword, trigger.Keyword, StringComparison.OrdinalIgnoreCase))
                {
                    Plugin.Log.LogWarning("Chat trigger '" + trigger.Keyword + "' is already registered");
                    return;
                }
            }
            Triggers.Add(trigger);
        }

        // Called from the host's ChatMessageSendRPC postfix, after the stock
        // handling has run. Returns true when a command matched.
        internal static bool Dispatch(string incomingChat, PhotonMessageInfo info)
        {
            // Cheap exits come first: an empty line or an empty trigger list costs no config
            // reads.
            if (string.IsNullOrEmpty(incomingChat) || Triggers.Count == 0) return false;
            // With ChatCommands off, parsing stops even on the host. A null entry counts as off.
            if (!Plugin.HostEnabled() || Cfg.ChatCommands == null || !Cfg.ChatCommands.Value) return false;

            string keyword;
            string[] args;
            if (!TryParse(incomingChat, out keyword, out args)) return false;

            var trigger = Find(keyword);
            if (Cfg.DebugLog.Value)
                Plugin.Log.LogInfo("Parsed incoming chat '" + incomingChat + "' -> "
                    + (trigger == null ? "no trigger named '" + keyword + "'" : "trigger '" + keyword + "'"));
            // A line with no known keyword stays ordinary chat; the stock handling has already
            // run.
            if (trigger == null) return false;

            var context = BuildContext(info, args, incomingChat);

            // Run contains exceptions from both the handler and delivery, so a matched keyword
            // still returns true.
            Run(trigger, context);
            return true;
        }

        private static void Run(ChatTrigger trigger, ChatContext context)
        {
            try
            {
                // A handler may return null; Announce then sends nothing.
                var reply = trigger.Handler(context);
                ChatAnnouncer.Announce(reply, context);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Trigger '" + trigger.Keyword + "' failed\n" + e); }
        }

        private static ChatTrigger Find(string keyword)
        {
            for (int i = 0; i < Triggers.Count; i++)
                if (string.Equals(Triggers[i].Keyword, keyword, StringComparison.OrdinalIgnoreCase))
                    return Triggers[i];
            return null;
        }

        private static bool TryParse(string text, out string keyword, out string[] args)
        {
            keyword = null;
            args = Array.Empty<string>();

            string t = text.Trim();
            // At least one character must follow the prefix, so "!" alone is not a command.
            // Example: "  !Cart  claim now " gives keyword "cart" and args ["claim", "now"].
            if (t.Length <= Prefix.Length || !t.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                return false;

            // Only spaces separate tokens, and runs of spaces collapse. Args keep their original
            // case; only the keyword is lower-cased.
            string[] tokens = t.Substring(Prefix.Length).Trim()
                               .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) return false;

            keyword = tokens[0].ToLowerInvariant();
            if (tokens.Length > 1)
            {
                args = new string[tokens.Length - 1];
                Array.Copy(tokens, 1, args, 0, args.Length);
            }
            return true;
        }

        // Host-side; the sender data is the same PhotonMessageInfo the game's own
        // RPC uses. A failed read degrades to "unknown sender" rather than to a
        // dead handler, so gameplay is never lost to metadata hiccups.
        private static ChatContext BuildContext(PhotonMessageInfo info, string[] args, string raw)
        {
            Photon.Realtime.Player photonPlayer = null;
            try { photonPlayer = info.Sender; }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read the message sender\n" + e); }

            PlayerAvatar avatar = null;
            if (photonPlayer != null)
            {
                try { avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(photonPlayer); }
                catch (Exception e) { Plugin.Log.LogWarning("Could not resolve the sender's avatar\n" + e); }
            }

            // An unresolved sender gets host treatment.
            bool fromHost = photonPlayer == null
                            || photonPlayer == PhotonNetwork.LocalPlayer;

            string name = photonPlayer != null ? SafeNickName(photonPlayer) : null;
            return new ChatContext(photonPlayer, avatar, name, args, raw, fromHost);
        }

        private static string SafeNickName(Photon.Realtime.Player player)
        {
            try { return player.NickName; }
            catch (Exception) { return null; }
        }
    }
}
