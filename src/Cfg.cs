/*
 * Holds the plugin's BepInEx settings and turns preset strings into the numbers the cart code
 * uses. Bind creates every entry once, and the getters then read entry.Value on each call, so
 * nothing is cached. CartSpeed selects one of three eight-number tables, whose slots the speed
 * properties read by index. PathBlocked, StuckHandling and ExtractionChoice each switch between
 * two fixed values. String entries go through ValueOf, so a read before Bind takes the default
 * branch instead of throwing; the other entries have no such guard here.
 */
using BepInEx.Configuration;

namespace PrivoNex
{
    // Every value is read LIVE (entry.Value at each use), so a config file
    // change applies without a restart.
    // The cart SPEED knob is a preset rather than a free number: Slow / Normal / Fast.
    internal static class Cfg
    {
        /// <summary>
        /// Null until Bind runs; Plugin.HostEnabled checks for that before reading Value.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ChatCommands;
        /// <summary>
        /// ChatAnnouncer trims and lower-cases this value, so matching there ignores case, unlike
        /// the exact comparisons in this class.
        /// </summary>
        internal static ConfigEntry<string> ReplyChannel;
        internal static ConfigEntry<bool> CartEnabled;
        internal static ConfigEntry<bool> CartOverrideClaims;
        /// <summary>
        /// SpeedsNow compares this exactly and case-sensitively, so any text other than Slow or
        /// Fast selects the Normal table.
        /// </summary>
        internal static ConfigEntry<string> CartSpeed;
        internal static ConfigEntry<string> PathBlocked;
        internal static ConfigEntry<string> StuckHandling;
        internal static ConfigEntry<string> ExtractionChoice;
        internal static ConfigEntry<float> FollowWakeDistance;
        internal static ConfigEntry<float> FollowRetrySeconds;
        internal static ConfigEntry<float> TaxmanQuietSeconds;
        /// <summary>
        /// ChatTriggers.Dispatch reads this without a null check, so Bind must have run before any
        /// chat is parsed.
        /// </summary>
        internal static ConfigEntry<bool> DebugLog;

        /// <summary>
        /// Slot order is fixed: 0 max, 1 min, 2 corner, 3 stairs, 4 door, 5 lookahead, 6 stairs
        /// lookahead, 7 stairs up assist. The properties below index by it, so a new value must go
        /// in the same slot of all three tables.
        /// </summary>
        private static readonly float[] SpeedsSlow   = { 3.0f, 0.6f, 2.0f, 1.5f, 1.8f, 1.2f, 0.5f, 1.0f };
        private static readonly float[] SpeedsNormal = { 4.5f, 0.8f, 3.0f, 2.0f, 2.5f, 1.6f, 0.6f, 1.2f };
        private static readonly float[] SpeedsFast   = { 5.0f, 1.0f, 3.5f, 2.5f, 3.0f, 2.0f, 0.7f, 1.4f };

        // Clearance kept around obstacles, and the extra clearance preferred
        // when choosing between candidates.
        internal const float ClearanceMargin = 0.15f;
        internal const float PreferredExtraClearance = 0.35f;

        /// <summary>
        /// Example: with CartSpeed Fast, MaxSpeed is 5.0 and Lookahead is 2.0; with Slow they are
        /// 3.0 and 1.2.
        /// </summary>
        internal static float MaxSpeed { get { return SpeedsNow[0]; } }
        internal static float MinSpeed { get { return SpeedsNow[1]; } }
        internal static float CornerSpeed { get { return SpeedsNow[2]; } }
        internal static float StairsSpeed { get { return SpeedsNow[3]; } }
        internal static float DoorSpeed { get { return SpeedsNow[4]; } }
        internal static float Lookahead { get { return SpeedsNow[5]; } }
        internal static float StairsLookahead { get { return SpeedsNow[6]; } }
        internal static float StairsUpAssist { get { return SpeedsNow[7]; } }

        // PathBlocked: how long the cart puts up with a blocked path before replanning.
        internal static float BlockedReplanTime { get { return ValueOf(PathBlocked) == "Patient" ? 4.0f : 2.0f; } }
        /// <summary>
        /// Any value except the exact string Patient, including null before Bind, gives the shorter
        /// timings of 2 s to replan and 1 s to resume; Patient doubles both.
        /// </summary>
        internal static float ClearTimeBeforeResume { get { return ValueOf(PathBlocked) == "Patient" ? 2.0f : 1.0f; } }

        // StuckHandling: reaction to being stuck.
        internal static float StuckTimeout { get { return ValueOf(StuckHandling) == "Sensitive" ? 1.5f : 2.5f; } }
        /// <summary>
        /// Only the exact string Sensitive shortens these: 1.5 s instead of 2.5 s before the cart
        /// counts as stuck, and 15 s instead of 25 s for a blocked area.
        /// </summary>
        internal static float BlockedAreaLifetime { get { return ValueOf(StuckHandling) == "Sensitive" ? 15.0f : 25.0f; } }

        // ExtractionChoice: which unfinished extraction point is targeted.
        internal static bool ExtractionFurthestFromTruck { get { return ValueOf(ExtractionChoice) != "ClosestToCart"; } }
        /// <summary>
        /// The two flags are always opposites. Only the exact string ClosestToCart turns
        /// FurthestFromTruck off, so null or any other text keeps the furthest rule.
        /// </summary>
        internal static bool ExtractionClosestToCart { get { return !ExtractionFurthestFromTruck; } }

        /// <summary>
        /// This is resolved on every property read, so a changed CartSpeed applies at the next read
        /// without rebinding.
        /// </summary>
        private static float[] SpeedsNow
        {
            get
            {
                string s = ValueOf(CartSpeed);
                if (s == "Slow") return SpeedsSlow;
                if (s == "Fast") return SpeedsFast;
                return SpeedsNormal;
            }
        }

        private static string ValueOf(ConfigEntry<string> entry)
        {
            return entry != null ? entry.Value : null;
        }

        /// <summary>
        /// Must run before anything else reads this class; Plugin.Awake calls it first, before any
        /// patches are applied. Each Bind loads any value already saved in the config file under
        /// that section and key.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("General", "Enabled", true,
                "Master switch. Off = the host changes nothing about the run, vanilla behaviour all round.");
            ChatCommands = cfg.Bind("Chat", "EnableCommands", true,
                "Parse incoming chat for commands. This is the only interface vanilla players get, " +
                "so keep it on.");
            // AcceptableValueList limits the value to these six strings. ChatAnnouncer maps an
            // empty value to auto, which it routes like Echo.
            ReplyChannel = cfg.Bind("Chat", "ReplyChannel", "Echo",
                new ConfigDescription(
                    "Where a command reply goes. Every one of these is a channel the game already " +
                    "replicates, so unmodded players receive it with nothing installed. Echo (default) " +
                    "= the reply is voiced by the PLAYER WHO ASKED. Voice = your own chat line, " +
                    "attributed to your character. Taxman = the truck's monitor, printed as the game's " +
                    "own computer. EchoAndTaxman = both. HostUI = only on your screen. Log = BepInEx " +
                    "log only.",
                    new AcceptableValueList<string>(
                        "Echo", "Voice", "Taxman", "EchoAndTaxman", "HostUI", "Log")));

            CartEnabled = cfg.Bind("Cart", "Enabled", true,
                "Autopilot the supply cart for players who claim it.");
            CartOverrideClaims = cfg.Bind("Cart", "OverrideClaims", false,
                "What happens when a player claims a cart someone else already owns. " +
                "True = the new player takes it over. False (default) = the claim is refused " +
                "and they are told who owns it.");
            CartSpeed = cfg.Bind("Cart", "CartSpeed", "Normal",
                new ConfigDescription(
                    "Cart speed preset. Slow = short careful trips. Normal = the tuned default. " +
                    "Fast = 5 m/s, the game's pull cap.",
                    new AcceptableValueList<string>("Slow", "Normal", "Fast")));
            // These accepted strings must match the literals the getters above compare against, so
            // renaming one means changing both places.
            PathBlocked = cfg.Bind("Obstacles", "PathBlocked", "Normal",
                new ConfigDescription(
                    "How long the cart puts up with a blocked path before replanning. Normal = the " +
                    "tuned default. Patient = waits twice as long before giving up on a route.",
                    new AcceptableValueList<string>("Normal", "Patient")));
            StuckHandling = cfg.Bind("Obstacles", "StuckHandling", "Normal",
                new ConfigDescription(
                    "How fast the cart reacts to being stuck. Normal = the tuned default. " +
                    "Sensitive = backs up sooner and forgets blocked spots sooner.",
                    new AcceptableValueList<string>("Normal", "Sensitive")));
            ExtractionChoice = cfg.Bind("Extraction", "ExtractionChoice", "FurthestFromTruck",
                new ConfigDescription(
                    "Which unfinished extraction point the cart drives to. An already active " +
                    "extraction always takes priority.",
                    new AcceptableValueList<string>("FurthestFromTruck", "ClosestToCart")));
            FollowWakeDistance = cfg.Bind("Cart", "FollowWakeDistance", 12f,
                "Smart follow ('!cart follow'): the cart parks while its owner is within this " +
                "many meters and chases once they stray beyond it.");
            FollowRetrySeconds = cfg.Bind("Cart", "FollowRetrySeconds", 5f,
                "Smart follow: seconds between attempts after a failure. Follow mode never " +
                "surrenders - it retries forever and says 'Cart stuck' when it can no longer make " +
                "progress.");
            // TaxmanQuietStart compares this with Time.timeSinceLevelLoad; zero or a negative
            // value turns muting off.
            TaxmanQuietSeconds = cfg.Bind("Taxman", "QuietSeconds", 15f,
                "Seconds the vanilla Taxman's scripted pages stay invisible at the start of every " +
                "phase (level, store, truck). The pages still type and drive the game normally; only " +
                "their text is muted so [PrivoNex] messages show first. 0 disables muting.");
            DebugLog = cfg.Bind("Debug", "DebugLog", false,
                "Verbose logging: command registration and every chat line the host parses.");
        }
    }
}
