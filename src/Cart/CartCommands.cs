/*
 * Handles the !cart chat command. Install registers one trigger whose handler maps the first
 * argument, or its one-letter alias, to a subcommand and returns a ChatReply. Claim targets the
 * cart nearest the speaker and goes through CartClaims, which lets a player hold at most one cart.
 * Follow, truck, extraction, open and stop act only on the cart the speaker already holds, so a
 * player has to claim before those commands do anything.
 */
using PrivoNex.Chat;

namespace PrivoNex.Cart
{
    // The !cart chat command: claim, release and drive the supply cart.
    internal static class CartCommands
    {
        static readonly string[] Subcommands = new string[]
        {
            "help", "claim", "unclaim", "follow", "stop", "truck", "extraction", "open"
        };

        internal static void Install()
        {
            // Subcommands is both the name list given to the trigger and the list shown in the
            // unknown-command reply; it holds full names only, not the one-letter aliases.
            ChatTriggers.Register(new ChatTrigger("cart", "Claim and drive the supply cart", Handle, Subcommands));
        }

        static ChatReply Handle(ChatContext ctx)
        {
            // A null context gets a null reply; when the CartEnabled setting is missing or off,
            // every subcommand is refused, help included.
            if (ctx == null) return null;
            if (Cfg.CartEnabled == null || !Cfg.CartEnabled.Value)
                return ChatReply.Speak("the cart pilot is switched off");

            // A bare !cart falls back to help, and matching ignores case, so !cart CLAIM works
            // like !cart c.
            string sub = ctx.Args.Length != 0 ? ctx.Args[0].ToLowerInvariant() : "help";
            switch (sub)
            {
                case "help":
                case "h":
                    return Help(ctx);
                case "claim":
                case "c":
                    return Claim(ctx);
                case "unclaim":
                case "r":
                case "u":
                    return Unclaim(ctx);
                case "follow":
                case "f":
                    return Order(ctx, Destination.Player, "Cart following");
                case "stop":
                case "s":
                    return Stop(ctx);
                case "truck":
                case "t":
                    return Order(ctx, Destination.Truck, "Cart to the truck");
                case "extraction":
                case "e":
                    return Order(ctx, Destination.Extraction, "Cart to the extraction");
                case "open":
                case "o":
                    return Order(ctx, Destination.ExtractionOpen, "Cart opening the extraction");
                default:
                    return ChatReply.Of("unknown cart command",
                        "unknown cart command '" + sub + "'; known: " + string.Join(", ", Subcommands));
            }
        }

        static ChatReply Help(ChatContext ctx)
        {
            // The menu goes to the truck screen when a screen exists and accepts the page;
            // otherwise the shorter spoken list is used.
            if (TaxmanScreen.TrySay(CommandList()))
                return ChatReply.Of("On the truck screen", "command menu posted on the truck screen for " + ctx.ActorName);
            return ChatReply.Speak("Help: claim, unclaim, follow, truck, extraction, open, stop");
        }

        static ChatReply Claim(ChatContext ctx)
        {
            PlayerAvatar actor = ctx.Actor;
            if (actor == null) return ChatReply.Speak("no cart here");
            // Nearest ignores ownership, so the chosen cart may belong to someone else;
            // CartClaims.Claim then decides by the override setting.
            CartPilotController cart = CartClaims.Nearest(actor.transform.position);
            if (cart == null) return ChatReply.Speak("No cart here");

            // The owner's name is read before claiming because an override replaces the owner with
            // the actor, after which OwnerOf would return the actor.
            string owner = CartVoice.NameOf(CartClaims.OwnerOf(cart));
            switch (CartClaims.Claim(cart, actor))
            {
                case CartClaims.Result.Claimed:
                    return ChatReply.Of("Claimed", "cart '" + cart.name + "' claimed by " + ctx.ActorName);
                case CartClaims.Result.Overrode:
                    return ChatReply.Of("Cart taken from " + (owner ?? "the other player"),
                        "cart '" + cart.name + "' taken from " + (owner ?? "?") + " by " + ctx.ActorName);
                case CartClaims.Result.AlreadyOwned:
                    return ChatReply.Speak("Already yours");
                case CartClaims.Result.Taken:
                    return ChatReply.Of("Cart in use by " + (owner ?? "someone else"),
                        "claim refused for " + ctx.ActorName + ": held by " + (owner ?? "?") + " (Cart.OverrideClaims is off)");
                // Only NoCart lands here, which Claim returns for a null cart or requester.
                default:
                    return ChatReply.Speak("No cart here");
            }
        }

        static ChatReply Unclaim(ChatContext ctx)
        {
            // Release returns false when the actor holds no cart, a null actor included; on
            // success it also halts the cart.
            if (!CartClaims.Release(ctx.Actor)) return ChatReply.Speak("Nothing claimed");
            return ChatReply.Of("Cart unclaimed", "cart unclaimed by " + ctx.ActorName);
        }

        static ChatReply Order(ChatContext ctx, Destination dest, string spoken)
        {
            // Orders go to the cart the actor has claimed, not the nearest one.
            CartPilotController cart = Owned(ctx);
            if (cart == null) return Unclaimed(ctx);
            PlayerAvatar actor = ctx.Actor;
            if (actor == null) return ChatReply.Speak("you are not in the level yet");
            // The actor's current position and the actor are passed with every destination, not
            // only follow.
            cart.Command(dest, actor.transform.position, actor);
            return ChatReply.Of(spoken, "cart -> " + dest.ToString() + " for " + ctx.ActorName);
        }

        static ChatReply Stop(ChatContext ctx)
        {
            CartPilotController cart = Owned(ctx);
            if (cart == null) return Unclaimed(ctx);
            cart.Halt();
            return ChatReply.Of("Cart stopped", "all actions stopped for " + ctx.ActorName + ", including follow mode");
        }

        internal static string[] CommandLines()
        {
            // Two commands per line, each followed by its aliases in parentheses; these lines must
            // match the cases in Handle.
            return new string[]
            {
                "!cart help (h) | !cart claim (c)",
                "!cart unclaim (u, r) | !cart follow (f)",
                "!cart stop (s) | !cart truck (t)",
                "!cart extraction (e) | !cart open (o)"
            };
        }

        internal static string CommandList()
        {
            return string.Join("\n", CommandLines());
        }

        static CartPilotController Owned(ChatContext ctx)
        {
            return CartClaims.FindOf(ctx.Actor);
        }

        static ChatReply Unclaimed(ChatContext ctx)
        {
            return ChatReply.Of("Claim a cart first",
                "refused for " + ctx.ActorName + ": no claimed cart (they must claim one first)");
        }
    }
}
