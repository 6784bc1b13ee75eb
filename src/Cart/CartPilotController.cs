/*
 * Drives one cart under autopilot on the master client or in singleplayer, moving its rigidbody by
 * setting velocity and yaw rate directly. A command first resolves a goal: a followed player, a
 * spot in front of an extraction point, or the truck. The cart then waits in WaitMesh until
 * CartNavMesh reports a bake, plans a waypoint route with PathPlanner, and steps a FixedUpdate
 * state machine through driving, yielding, reversing and recovering. Blocked spots, drops and
 * repeated stuck points are written back to CartNavMesh as blocked areas, and the cart returns to
 * WaitMesh so the next plan routes around them. In follow mode a parked cart wakes whenever its
 * player walks far away. A static registry and static query buffers are shared by every instance.
 */
using System.Collections.Generic;
using System.Text;
using PrivoNex.Chat;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PrivoNex.Cart
{
    // Drives one PhysGrabCart. Runs on the master client only and reads/writes
    // the rigidbody directly.
    internal class CartPilotController : MonoBehaviourPun
    {
        /// <summary>
        /// Height above the cart's bottom where box probes and blocker spheres begin, so low floor
        /// bumps are not seen as blockers. The same 0.30 is also reused as a small distance and
        /// speed margin in the arrival, braking and stuck checks.
        /// </summary>
        const float ProbeLift = 0.30f;

        /// <summary>
        /// Seconds between path blocker scans. It is also the amount each blocked scan adds to
        /// aheadBlockedFor, and the cooldown between HIT diagnostic entries.
        /// </summary>
        private const float ScanInterval = 0.25f;
        // Distance ahead scanned for obstacles, in path metres.
        private const float ScanRange = 15f;
        /// <summary>
        /// Extra depth, below the drop the path itself expects, within which the downward ray in
        /// Floor still counts ground as present.
        /// </summary>
        const float MaxDrop = 1.0f;
        /// <summary>
        /// Every enabled controller, kept by OnEnable and OnDisable. Nearest and
        /// CarryingWhileDriving search this list.
        /// </summary>
        internal static readonly List<CartPilotController> All = new List<CartPilotController>();
        /// <summary>
        /// Layers that probes, overlap checks and blocker scans treat as possible obstacles.
        /// IgnoreCollider then removes the cart itself, pushable loose items, extraction parts and
        /// the followed player.
        /// </summary>
        private static readonly int BlockerMask = LayerMask.GetMask("Enemy", "Player", "PhysGrabObject", "PhysGrabObjectCart");
        /// <summary>
        /// Scratch buffers shared by all instances. A query returns at most 32 results, and
        /// Overlaps is reused by several different queries, so each result must be read before the
        /// next query runs.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];
        private static readonly Collider[] Overlaps = new Collider[32];
        /// <summary>
        /// Layers a downward ray in Floor accepts as ground.
        /// </summary>
        private static readonly int FloorMask = LayerMask.GetMask("Default", "NavmeshOnly", "PlayerOnlyCollision");
        /// <summary>
        /// Layers DoorAt searches for hinged doors.
        /// </summary>
        private static readonly int DoorSearchMask = LayerMask.GetMask("PhysGrabObjectHinge", "PhysGrabObject");
        /// <summary>
        /// Only the Default layer is used by the diagnostic wall distances.
        /// </summary>
        private static readonly int WallMask = LayerMask.GetMask("Default");
        /// <summary>
        /// Idle parks the cart. WaitMesh waits for a nav mesh bake and then plans. Driving follows
        /// the route. Yielding holds in place until the way is clear. Reversing backs up to an
        /// earlier waypoint. Recovering backs off after the cart gets stuck.
        /// </summary>
        private enum State { Idle, WaitMesh, Driving, Yielding, Reversing, Recovering }
        /// <summary>
        /// HUD result stored by HudSend. Only Arrived triggers a spoken line.
        /// </summary>
        internal enum HudState : byte { Hidden, Driving, Arrived, NoPath }
        private PhysGrabCart cart;
        private Rigidbody rb;
        internal CartShape Shape;
        /// <summary>
        /// Photon owner of the requester, or the local player when there is no requester or it has
        /// no view. Here it only feeds the command diagnostic text.
        /// </summary>
        private Player commander;
        /// <summary>
        /// Player who gave the command. Spoken replies go to them, and they are the first choice
        /// when following.
        /// </summary>
        private PlayerAvatar requester;
        private State state = State.Idle;
        /// <summary>
        /// World target of the route. While follow is set, Replan refreshes it from the followed
        /// transform. Replan may also move it to the floor below a player who is out of reach.
        /// </summary>
        private Vector3 goal;
        private Transform follow;
        /// <summary>
        /// Set by a Player command and cleared by Halt. While set, a parked cart keeps checking
        /// whether it should start following again, and Notify stays silent.
        /// </summary>
        private bool followForever;
        private const float WakeInterval = 1f;
        /// <summary>
        /// Time before which IdleFollowCheck will not wake the cart again after a failed follow
        /// attempt.
        /// </summary>
        private float followRetryAt = 0f;
        /// <summary>
        /// Time of the next allowed idle follow check, set WakeInterval ahead on each check.
        /// </summary>
        private float followWakeTimer = 0f;
        /// <summary>
        /// Count of consecutive NoPath stops in follow mode. Each successful plan sets it back to
        /// zero.
        /// </summary>
        private float followFailures = 0f;
        /// <summary>
        /// Time of the last "Cart stuck" line, limiting it to once every 45 s.
        /// </summary>
        private float followStuckSay;

        /// <summary>
        /// Remaining route length at which the cart counts as arrived. It is the half length plus
        /// 1.2 m when following, 0.8 m otherwise, and 0.5 m when driving into an extraction.
        /// </summary>
        private float arriveDistance;
        /// <summary>
        /// Route rejections and drop refusals since the last GoTo. The third one stops the cart
        /// instead of blocking another area and replanning.
        /// </summary>
        private int rejectedRoutes;
        /// <summary>
        /// Set on every active fixed step. CarryingWhileDriving only considers carts that drove
        /// within the last 2 s.
        /// </summary>
        private float lastDrivingTime = -999f;
        // Failure memory.
        private Vector3 failGoal;
        /// <summary>
        /// Together with failGoal and failTime, this records where the cart stood and what it aimed
        /// at when it last stopped with NoPath. GoTo refuses the same goal for 3 s if the cart has
        /// not moved. The starting failTime of -10 keeps the first command from looking like a
        /// repeat.
        /// </summary>
        private Vector3 failPos;
        private float failTime = -10f;
        // Route.
        private ExtractionPoint extraction;
        /// <summary>
        /// True once the extraction button has been pressed and the goal has moved onto the
        /// extraction point itself.
        /// </summary>
        private bool extractionInside;
        /// <summary>
        /// Set for ExtractionOpen, where the cart stops outside after pressing the button.
        /// </summary>
        private bool extractionStayOutside;

        /// <summary>
        /// Waypoints from PathPlanner, set to null by Stop. PointAhead and RemainingLength read
        /// path[seg + 1], and UpdateProgress only ever sets seg to an index below path.Count - 1.
        /// </summary>
        private List<Waypoint> path;
        /// <summary>
        /// Only UpdateProgress moves seg forward. Yield can move it back.
        /// </summary>
        private int seg;               // waypoints earlier than this have been passed
        private float segT;            // fraction along that segment
        /// <summary>
        /// Horizontal distance from the cart to the nearest point on the segments UpdateProgress
        /// checked. Above 1.2 m, Drive replans.
        /// </summary>
        private float offPath;

        /// <summary>
        /// Whether steering treats the rear as the leading end. Steer flips it with hysteresis.
        /// </summary>
        private bool facingBack;
        /// <summary>
        /// Limits replans: an off-path replan needs 0.5 s since the last plan, and a walked-off
        /// replan needs 1 s.
        /// </summary>
        private float lastPlanTime;
        /// <summary>
        /// Counts down to the next 2-second check of whether the followed player has moved more
        /// than 3 m from the goal.
        /// </summary>
        private float followCheckTimer;
        private float yawCmd;          // ramped yaw rate, so it can't command a step change
        /// <summary>
        /// Remaining metres to the goal, refreshed in HudTick while driving.
        /// </summary>
        private float hudRemaining;
        /// <summary>
        /// Largest remaining length seen since HudReset. -1 means nothing has been measured yet.
        /// </summary>
        private float hudTotal = -1f;
        /// <summary>
        /// Next time HudTick resends the Driving state, every 0.2 s.
        /// </summary>
        private float hudSendTime;
        private HudState hud = HudState.Hidden;

        /// <summary>
        /// Where the blocker was seen when the yield began. Yield measures its probe reach from
        /// here and also checks whether the blocker sits on the goal.
        /// </summary>
        private Vector3 blockerPos;
        /// <summary>
        /// Time spent yielding since the last replan decision.
        /// </summary>
        private float yieldTimer;
        /// <summary>
        /// How long the way ahead has been clear without a break. Any blocked step sets it back to
        /// zero.
        /// </summary>
        private float clearTimer;
        private Vector3 reverseTarget;
        /// <summary>
        /// Caps a reverse at 3 s.
        /// </summary>
        private float reverseTimer;
        /// <summary>
        /// Speed Steer last commanded after its turn slowdown. StairsAssist and CheckStuck read it.
        /// </summary>
        private float commandedSpeed;
        /// <summary>
        /// Index of the last choke waypoint the cart has committed to driving through, or -1 for
        /// none. Chokes at or before it are not checked again.
        /// </summary>
        private int committedChoke = -1;
        // stuck detection
        private Vector3 stuckRef;
        private float stuckTimer;
        /// <summary>
        /// Time and place of the previous stuck event, used to spot a second stuck at the same
        /// spot.
        /// </summary>
        private float lastStuckTime = -999f;
        private Vector3 lastStuckPos;
        /// <summary>
        /// Makes sure "something is in my spot" is spoken only once per yield.
        /// </summary>
        private bool goalBlockNotified;
        /// <summary>
        /// When set, the stuck spot has been blocked on the nav mesh, so recovery waits for a bake
        /// instead of replanning at once.
        /// </summary>
        private bool stuckRepeat;
        /// <summary>
        /// Recovery backs the cart along this direction, the opposite of travel, for up to 1 s.
        /// </summary>
        private Vector3 recoverDir;
        private float recoverTimer;

        // proactive ahead-scan
        private float aheadScanTimer;
        /// <summary>
        /// Time the route ahead has been seen blocked over consecutive scans.
        /// </summary>
        private float aheadBlockedFor;
        /// <summary>
        /// Last commanded destination, used for status replies and logs.
        /// </summary>
        private Destination lastDest;

        // tick for diag log
        private float diagTickTimer;

        /// <summary>
        /// Cargo count, value and item list as of the previous CargoWatch call. They are compared
        /// with the current load to log items that fall out.
        /// </summary>
        private int cargoCount;
        private float cargoValue;
        private float cargoLogCooldown;
        private float cargoSeen;
        private readonly List<PhysGrabObject> cargoBefore = new List<PhysGrabObject>();
        /// <summary>
        /// Reports whether pos lies in the load box of any cart that drove in the last 2 s. The box
        /// is in cart.inCart local space: |x| and |z| under 0.6, y from -0.6 to 1.5. For example, a
        /// point 0.4 m to the side and 1 m up is inside, and one 2 m up is not.
        /// </summary>
        internal static bool CarryingWhileDriving(Vector3 pos)
        {
            foreach (var c in All)
            {
                if (Time.time - c.lastDrivingTime > 2f) continue;
                if (c.cart.inCart == null) continue;
                Vector3 l = c.cart.inCart.InverseTransformPoint(pos);
                if (Mathf.Abs(l.x) < 0.6f && Mathf.Abs(l.z) < 0.6f && l.y > -0.6f && l.y < 1.5f) return true;
            }
            return false;
        }
        private float hitLogCooldown;

        /// <summary>
        /// Caches the cart and rigidbody that every other method here uses.
        /// </summary>
        private void Awake()
        {
            cart = GetComponent<PhysGrabCart>();
            rb = GetComponent<Rigidbody>();
        }

        void Start()
        {
            // Size is measured once from the rigidbody. Probe sizes, nav radius, arrival distance
            // and gap bridging all derive from it.
            Shape = CartShape.Measure(rb);
            Plugin.Log.LogInfo($"Cart '{name}' measured: {Shape}");
            Diag("spawn", "");
        }

        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        /// <summary>
        /// Compares squared distances over All. Returns null when no controller is enabled, and
        /// keeps the first one on a tie.
        /// </summary>
        internal static CartPilotController Nearest(Vector3 pos)
        {
            CartPilotController best = null;
            float bestD = float.MaxValue;
            foreach (var c in All)
            {
                float d = (c.transform.position - pos).sqrMagnitude;
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }

        // ------------------------------------------------------------------
        // Public commands. All must run on the master client.
        // ------------------------------------------------------------------

        internal void Command(Destination dest, Vector3 playerPos, PlayerAvatar requester)
        {
            // Calls on other clients do nothing. Only a Player destination turns on follow mode,
            // so any other command turns it off.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            this.requester = requester;
            commander = requester != null && requester.photonView != null
                ? requester.photonView.Owner : PhotonNetwork.LocalPlayer;
            followForever = dest == Destination.Player;
            GoTo(dest, playerPos);
        }

        /// <summary>
        /// Always logs and writes a FAIL diagnostic. The spoken line is skipped in follow mode,
        /// which keeps the repeated failures of the follow loop quiet.
        /// </summary>
        void Notify(string message)
        {
            Plugin.Log.LogWarning($"Cart '{name}': {message}");
            Diag("FAIL", message);
            if (followForever) return;
            CartVoice.Say(requester, $"cart {message}");
        }

        private void GoTo(Destination dest, Vector3 playerPos)
        {
            // Refuses to start while a player holds the cart. Otherwise it resolves the goal,
            // rejects a quick repeat of a goal that just failed, and enters WaitMesh to plan.
            lastDest = dest;
            Diag("command", $"{dest} by {(commander == null ? "host" : commander.NickName)}");
            if (BeingHandled())
            {
                Notify("someone is holding me");
                return;
            }

            // Extraction state is cleared before resolving, because ResolveDestination only sets
            // it for extraction destinations.
            HudReset();
            extraction = null;
            extractionInside = false;

            if (!ResolveDestination(dest, playerPos, out goal, out follow))
            {
                // Resolution fails when there is no usable player, extraction point or truck, or
                // the destination is of a kind not handled.
                Notify(dest is Destination.Extraction or Destination.ExtractionOpen
                    ? "no extraction point available" : $"can't find the {dest.ToString().ToLower()}");
                HudSend(HudState.NoPath);
                return;
            }

            // Same impossible goal while nothing moved: say so.
            if (Time.time - failTime < 3f && (goal - failGoal).magnitude < 1f
                && (transform.position - failPos).magnitude < 0.5f)
            {
                // Example: a NoPath stop at time 10, then the same goal within 1 m at time 12 with
                // the cart moved less than 0.5 m, ends here. The same request at 13.5 is planned
                // again.
                Notify("still no way there");
                HudSend(HudState.NoPath);
                return;
            }

            Plugin.Log.LogInfo($"Cart '{name}' -> {dest} at {goal}");
            // Example: a half length of 0.9 m gives a 2.1 m follow distance.
            arriveDistance = follow != null ? Shape.HalfLength + 1.2f : 0.8f;
            rejectedRoutes = 0;
            // No route is planned yet. FixedUpdate plans once the nav mesh for this radius is
            // baked.
            SetState(State.WaitMesh);
        }

        // ------------------------------------------------------------------
        // Main control loop
        // ------------------------------------------------------------------

        private float CartRadius => Shape.HalfWidth + Cfg.ClearanceMargin;

        private void SetState(State s)
        {
            // Logs only real transitions. The slippery material changes only when moving into or
            // out of Idle, so every active state drives on slippery capsules and a parked cart
            // uses the normal material.
            if (s != state)
            {
                PathPlanner.Verbose($"Cart '{name}': {state} -> {s}");
                Diag("state", $"{state}->{s}");
            }
            if ((s == State.Idle) != (state == State.Idle)) SetSlippery(s != State.Idle);
            state = s;
        }

        private void SetSlippery(bool on)
        {
            // Outer capsules switch between the cart's slippery and normal materials. Colliders
            // inside the cart switch between the grab-object material and the normal one.
            foreach (var c in cart.capsuleColliders)
                c.material = on ? cart.physMaterialSlippery : cart.physMaterialNormal;
            foreach (var c in cart.cartInside)
                c.material = on ? SemiFunc.PhysicMaterialPhysGrabObject() : cart.physMaterialNormal;
        }

        private void FixedUpdate()
        {
            // Only the master or singleplayer steps the autopilot, and it ticks CartNavMesh every
            // step, even while parked.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            CartNavMesh.Tick();

            if (state == State.Idle)
            {
                // A parked cart in follow mode checks whether it should wake. Otherwise nothing
                // runs and the cart stays where it is.
                if (followForever) IdleFollowCheck();
                return;                        // sitting where the player left it
            }
            // Recorded before the grab check, on every active step.
            lastDrivingTime = Time.time;
            DiagTick();
            HudTick();

            if (BeingHandled())
            {
                // A grab stops with Hidden rather than NoPath, so it does not count as a failure
                // or start a follow back-off.
                Plugin.Log.LogInfo("Player took the cart, stopping.");
                Stop(HudState.Hidden);
                return;
            }

            switch (state)
            {
                case State.WaitMesh:
                    // EnsureBaked returns false until the mesh is ready, and the cart then stays
                    // in WaitMesh and asks again next step.
                    if (CartNavMesh.EnsureBaked(CartRadius, MaxGap)) Replan();
                    break;

                case State.Driving:
                    Drive();
                    break;

                case State.Yielding:
                    Yield();
                    break;

                case State.Reversing:
                    Reverse();
                    break;

                case State.Recovering:
                    Recover();
                    break;
            }
        }

        /// <summary>
        /// The cart counts as handled while any player grabber is attached.
        /// </summary>
        private bool BeingHandled() => cart.physGrabObject.playerGrabbing.Count > 0;

        // Manual stop.
        internal void Halt() { followForever = false; Stop(HudState.Hidden); }

        // Status for replies. Says what it will do, not just what it is doing.
        internal string Describe()
        {
            // Reports what the cart will do next: when parked in follow mode, it says it will
            // follow later.
            if (state == State.Idle)
                return followForever ? "parked, follows when you go far" : "waiting";
            // Remaining metres, rounded up.
            int m = path != null ? Mathf.CeilToInt(RemainingLength()) : 0;
            return followForever ? $"following you, {m} meters"
                : $"driving to {(lastDest == Destination.Player ? "you" : lastDest.ToString().ToLowerInvariant())}, {m} meters";
        }

        /// <summary>
        /// Zeroes horizontal and angular velocity but keeps vertical velocity, so the cart still
        /// falls and settles. Only a NoPath result records fail memory and counts toward the follow
        /// back-off.
        /// </summary>
        internal void Stop(HudState result = HudState.NoPath)
        {
            SetState(State.Idle);
            path = null;
            rb.velocity = new Vector3(0f, rb.velocity.y, 0f);
            rb.angularVelocity = Vector3.zero;
            yawCmd = 0f;
            if (result == HudState.NoPath)
            {
                failTime = Time.time;
                failGoal = follow != null ? follow.position : goal;
                failPos = transform.position;
            }
            HudSend(result);
            // Only NoPath is a failure worth counting.
            if (followForever && result == HudState.NoPath)
            {
                followFailures++;
                // A retry setting of zero or less falls back to 5 s between follow attempts.
                float backoff = Cfg.FollowRetrySeconds.Value > 0f ? Cfg.FollowRetrySeconds.Value : 5f;
                followRetryAt = Time.time + backoff;
                // Speak up only from the third failure on, at most every 45s.
                if (followFailures >= 3 && Time.time - followStuckSay > 45f)
                {
                    followStuckSay = Time.time;
                    Plugin.Log.LogWarning($"Cart '{name}': fully stuck after {followFailures:F0} attempts, retrying every {backoff:F0}s.");
                    CartVoice.Say(requester, "Cart stuck");
                }
            }
        }

        /// <summary>
        /// Runs on each parked fixed step in follow mode, but does real work at most once per
        /// WakeInterval and never before followRetryAt.
        /// </summary>
        private void IdleFollowCheck()
        {
            if (BeingHandled() || requester == null || requester.isDisabled) return;
            if (Time.time < followRetryAt || Time.time < followWakeTimer) return;
            followWakeTimer = Time.time + WakeInterval;
            // A save loads the avatar just after the cart comes up, so there
            // is nobody to follow at spawn. Take them when they exist instead.
            if (follow == null) { GoTo(Destination.Player, requester.transform.position); if (state != State.Idle) CartVoice.Say(requester, "Cart following"); return; }
            // Example: with the default 12 m, a player 10 m away leaves the cart parked, and one
            // 13 m away starts a new follow route.
            if (PathPlanner.Flat(follow.position - transform.position).magnitude <= WakeDistance) return;
            // GoTo can fail and leave the cart Idle, so the spoken line is only given when it
            // actually left Idle.
            GoTo(Destination.Player, follow.position);
            if (state != State.Idle) CartVoice.Say(requester, "Cart following");
        }

        /// <summary>
        /// A configured value of zero or less falls back to 12 m.
        /// </summary>
        private float WakeDistance => Cfg.FollowWakeDistance.Value > 0f ? Cfg.FollowWakeDistance.Value : 12f;

        /// <summary>
        /// A sticky replan, used when the followed player has moved, keeps the current route unless
        /// the new one is complete and not clearly longer.
        /// </summary>
        private void Replan(bool sticky = false)
        {
            lastPlanTime = Time.time;
            Vector3 old = goal;
            // While following, the goal tracks the player's current position.
            if (follow != null) goal = follow.position;

            // Planning starts from the cart's bottom rather than its pivot.
            Vector3 from = transform.position + Vector3.up * Shape.BottomY;
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            PlanResult res = PathPlanner.Plan(from, goal, Shape);
            // When the followed player cannot be reached and the route's end, or the lack of any
            // route, leaves them more than 1 m higher, a plan to the floor below the player is
            // tried. It is used only if it reaches that floor.
            if (follow != null && Unreached(res, goal)
                && (res.Path == null || res.Path[res.Path.Count - 1].Pos.y < goal.y - 1f)
                && PathPlanner.FloorBelow(goal, out Vector3 floor))
            {
                PlanResult under = PathPlanner.Plan(from, floor, Shape);
                if (!Unreached(under, floor))
                {
                    Plugin.Log.LogInfo($"Cart '{name}': player is up out of reach, going to the floor below at {floor}.");
                    res = under;
                    goal = floor;
                }
            }
            Diag("plantime", $"{sw.Elapsed.TotalMilliseconds:F1}ms");

            // When the followed player moved, only switch to a new route
            // that isn't worse than the one in hand.
            if (sticky && path != null)
            {
                // Example: 10 m left on the current route and a player who moved 3 m gives a 17 m
                // allowance. A new 18 m route is dropped, the old goal is restored, and the cart
                // keeps driving.
                float remaining = RemainingLength() + PathPlanner.Flat(goal - old).magnitude + 4f;
                if (res.Path == null || res.Partial || PathLength(res.Path) > remaining)
                {
                    PathPlanner.Verbose("Player moved; new route is longer or worse, keeping the current one.");
                    goal = old;
                    return;   // keep driving the current route
                }
            }

            if (res.Path == null)
            {
                Plugin.Log.LogWarning($"Cart '{name}': route rejected ({res.Error}).");

                // With no fail point there is nowhere to block, so another plan cannot differ.
                if (res.FailPoint == null)
                {
                    Notify("no way through for me, stopped");
                    Stop();
                    return;
                }
                // A too-narrow result stops at once, because blocking an area would not widen the
                // gap.
                if (res.TooNarrow)
                {
                    Notify("too narrow for the cart here, stopped");
                    Stop();
                    return;
                }

                // The third rejection since the command stops the cart.
                if (++rejectedRoutes > 2)
                {
                    Notify("no way through for me, stopped");
                    Stop();
                    return;
                }
                // Blocks a disc around the fail point, slightly wider than the cart's nav radius,
                // and waits for a rebake so the next plan avoids it.
                CartNavMesh.AddBlockedArea(res.FailPoint.Value, CartRadius + 0.5f);
                SetState(State.WaitMesh);
                return;
            }

            if (res.Partial)
                Plugin.Log.LogInfo($"Goal not fully reachable for the cart; driving as close as possible.");

            // Partial reaches nothing from where the cart is, nothing to try again.
            if (res.Partial && PathLength(res.Path) < 1f && PathPlanner.Flat(goal - transform.position).magnitude > arriveDistance + 1f)
            {
                // A partial route under 1 m long, while the goal is still beyond arriveDistance
                // plus 1 m, cannot bring the cart any closer.
                Notify("can't get any closer, stopped");
                Stop();
                return;
            }

            // Starts the new route from its first segment and clears the choke commitment, stuck
            // window and blocked-scan time left from the previous route.
            path = res.Path;
            seg = 0;
            segT = 0f;
            ResetObstacleState();
            if (followForever) followFailures = 0f;
            Diag("plan", $"ok waypoints={path.Count} partial={res.Partial}");
            SetState(State.Driving);
        }

        // A partial route is judged by how far off the target it stops.
        private static bool Unreached(PlanResult r, Vector3 target)
        {
            // With a path, only a partial route ending more than 1.5 m from the target counts as
            // unreached. With no path, only a result without a fail point does, since a fail point
            // still allows a retry that blocks that spot.
            if (r.Path != null) return r.Partial && (r.Path[r.Path.Count - 1].Pos - target).magnitude > 1.5f;
            return r.FailPoint == null;
        }

        private void Drive()
        {
            // Progress is updated first, so offPath, seg and the remaining length below refer to
            // this step's position.
            UpdateProgress();

            // Off-path replans are spaced at least 0.5 s apart so they cannot repeat on every
            // step.
            if (offPath > 1.2f && Time.time - lastPlanTime > 0.5f)
            {
                PathPlanner.Verbose($"Off path by {offPath:F1}m, replanning.");
                Replan();
                return;
            }

            // Every 2 s while following, a player more than 3 m from the current goal triggers a
            // sticky replan.
            if (follow != null && (followCheckTimer -= Time.fixedDeltaTime) < 0f)
            {
                followCheckTimer = 2f;
                if (PathPlanner.Flat(follow.position - goal).magnitude > 3f) { Replan(sticky: true); return; }
            }

            // Following holds one body length off the player.
            float remaining = RemainingLength();
            if (follow != null)
            {
                Vector3 d = PathPlanner.Flat(follow.position - transform.position);
                // Inside arriveDistance plus 0.3 m horizontally and within 1.5 m of height, the
                // cart treats the followed player as reached.
                if (d.magnitude < arriveDistance + ProbeLift && Mathf.Abs(follow.position.y - transform.position.y) < 1.5f) remaining = 0f;
            }

            // Whether the route actually ends at the goal.
            var endToGoal = PathPlanner.Flat(path[path.Count - 1].Pos - goal);
            // When the route stops short of the goal, the cart drives to within 0.5 m of the
            // route's end rather than stopping arriveDistance early.
            bool atGoal = endToGoal.magnitude < 1f;

            // Every arrival case below either stops, replans, or goes on to the extraction step.
            if (remaining < (atGoal ? arriveDistance : 0.5f))
            {
                if (extraction != null)
                {
                    // A cart more than 3 m from the spot in front of the extraction does not press
                    // the button.
                    Vector3 dToChute = PathPlanner.Flat(goal - transform.position);
                    if (dToChute.magnitude > 3f) { Notify("can't reach the extraction, stopped"); Stop(); return; }
                }
                if (extraction != null && !extractionInside)
                {
                    // Presses the extraction button from the spot in front of it.
                    extraction.OnClick();

                    if (extractionStayOutside)
                    {
                        Plugin.Log.LogInfo($"Cart '{name}' at extraction: pressed button, staying outside.");
                        Stop(HudState.Arrived);
                        return;
                    }

                    Plugin.Log.LogInfo($"Cart '{name}' at extraction: pressed button, driving inside.");
                    extractionInside = true;
                    // Second leg: the goal moves onto the extraction point, and the tighter 0.5 m
                    // arrival is used.
                    goal = extraction.transform.position;
                    arriveDistance = 0.5f;
                    Replan();
                    return;
                }

                // The player walked off while the cart finished the route: go after them.
                Vector3 toLast = PathPlanner.Flat(follow != null ? follow.position - transform.position : Vector3.zero);
                // Replans only when the route really ended at the goal, at least 1 s after the
                // last plan, with the player more than 2 m past the follow distance and on the
                // same level as the goal.
                if (follow != null && atGoal && Time.time - lastPlanTime > 1f && toLast.magnitude > arriveDistance + 2f && Mathf.Abs(follow.position.y - goal.y) < 1.5f)
                {
                    Replan();
                    return;
                }

                Vector3 toGoal = PathPlanner.Flat(goal - transform.position);
                // The route ran out more than 1 m beyond arriveDistance from the goal, so it is
                // reported as a failure rather than an arrival.
                if (toGoal.magnitude > arriveDistance + 1f)
                {
                    Plugin.Log.LogInfo($"Cart '{name}' route ended {PathPlanner.Flat(goal - transform.position).magnitude:F1}m from target.");
                    Notify("can't get any closer, stopped");
                    Stop();
                    return;
                }

                Plugin.Log.LogInfo($"Cart '{name}' arrived.");
                Stop(HudState.Arrived);
                return;
            }

            // Stairs within 1.5 m ahead, or at the next waypoint, cap speed, shorten the lookahead
            // and enable lift assist.
            bool stairs = StairsNear(1.5f);
            float target = TargetSpeed(remaining, stairs);

            // Off stairs, the aim point moves further out as speed rises. For example, a target
            // speed of 2 with a MaxSpeed of 4 aims halfway between 0.8 m and the configured
            // Lookahead.
            float look = stairs ? Cfg.StairsLookahead
                : Mathf.Lerp(0.8f, Cfg.Lookahead, target / Mathf.Max(0.1f, Cfg.MaxSpeed));

            // Steering aims at a point on the path rather than at the next waypoint, which smooths
            // corners.
            Vector3 aim = PointAhead(look);
            Vector3 delta = PathPlanner.Flat(aim - transform.position);
            var travel = delta.normalized;
            // Probes go before Steer.
            if (CheckObstacles(travel)) return;

            // The stuck check runs after steering, so it sees this step's commanded speed.
            Steer(aim, target);
            if (stairs) StairsAssist();
            CheckStuck(travel);
        }

        // ------------------------------------------------------------------
        // Steering: yaw rate toward the target, speed shaped around it.
        // ------------------------------------------------------------------

        private void Steer(Vector3 target, float speed)
        {
            // Speed is applied along the direction to the aim point, and yaw separately turns the
            // body toward it.
            var toTarget = PathPlanner.Flat(target - transform.position);
            if (toTarget.sqrMagnitude < 0.0001f) return;
            toTarget.Normalize();
            var fwd = PathPlanner.Flat(transform.forward).normalized;
            // Hysteresis, so the cart doesn't keep flipping between driving
            // forward and backward when the target sits near 90 degrees.
            float offset = Vector3.Angle(fwd, toTarget);
            // Example: the leading end flips to the rear once the aim point is over 120 degrees
            // off the nose, and back only once it drops under 60 degrees.
            if (facingBack ? offset < 60f : offset > 120f) facingBack = !facingBack;
            // Signed angle from whichever end currently leads, so a reversing cart steers with its
            // rear.
            float signed = Vector3.SignedAngle(facingBack ? -fwd : fwd, toTarget, Vector3.up);
            const float FullAt = 25f, StopAt = 75f;
            // Gain of 6 per radian, clamped to 4 rad/s. A 20 degree error is about 0.35 rad and
            // asks for about 2.1 rad/s.
            float yawRate = Mathf.Clamp(signed * Mathf.Deg2Rad * 6f, -4f, 4f);
            SetYawRate(yawRate);

            // Full speed up to a 25 degree error, falling linearly to zero at 75 degrees. At 50
            // degrees the speed is halved.
            float factor = Mathf.Clamp01(1f - (Mathf.Abs(signed) - FullAt) / (StopAt - FullAt));
            commandedSpeed = speed * factor;
            ApplyVelocity(toTarget * commandedSpeed);
        }

        private void SetYawRate(float yawRate)
        {
            // Limits how fast the cart can turn, both for its size and for its current speed.
            float speed = PathPlanner.Flat(rb.velocity).magnitude;

            // Example: a half length of 1 m at 2 m/s gives min(1.5, 1.5), so 1.5 rad/s. At 6 m/s
            // the cap drops to 0.5.
            float cap = Mathf.Min(1.5f / Mathf.Max(0.5f, Shape.HalfLength),
                                  3f / Mathf.Max(0.1f, speed));
            yawRate = Mathf.Clamp(yawRate, -cap, cap);

            // The command ramps by at most 2.5 rad/s per second, so a new yaw rate takes several
            // steps to reach.
            yawCmd = Mathf.MoveTowards(yawCmd, yawRate, 2.5f * Time.fixedDeltaTime);
            // Sets angular velocity outright, so any pitch or roll spin is cleared each step.
            rb.angularVelocity = new Vector3(0f, yawCmd, 0f);
        }

        private void ApplyVelocity(Vector3 horizontal)
        {
            Vector3 v = rb.velocity;
            // Horizontal acceleration is limited to 10 m/s², or 30 m/s² while driving near stairs.
            float cap = state == State.Driving && StairsNear(1.5f) ? 30f : 10f;
            Vector3 h = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), horizontal, cap * Time.fixedDeltaTime);
            // Vertical velocity is left to physics and StairsAssist.
            rb.velocity = new Vector3(h.x, v.y, h.z);
        }

        // How fast the path allows ahead: corners, narrow spots, stairs.
        private float TargetSpeed(float remaining, bool stairs)
        {
            // Picks the lowest of the corner, room, stairs, door and braking limits, with a small
            // minimum so the cart keeps creeping forward.
            float s = Cfg.MaxSpeed;

            Vector3 here = PointAhead(0f);
            Vector3 near = PointAhead(1f);
            Vector3 far = PointAhead(3f);
            // Corner angle between the path's first metre ahead and the two metres after that.
            float corner = Vector3.Angle(PathPlanner.Flat(near - here), PathPlanner.Flat(far - near));
            // Example: a 45 degree corner lands halfway between MaxSpeed and CornerSpeed, and 90
            // degrees or more gives CornerSpeed.
            float cornerSpeed = Mathf.Lerp(
                s, Mathf.Min(s, Cfg.CornerSpeed), Mathf.Clamp01(corner / 90f));

            // A Room value of 0 halves the speed, and 2 or more leaves it whole.
            float speed = cornerSpeed * Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(path[seg].Room * 0.5f));

            if (stairs) speed = Mathf.Min(speed, Cfg.StairsSpeed);
            if (DoorNear(2.5f)) speed = Mathf.Min(speed, Cfg.DoorSpeed);

            // Braking curve for a 2 m/s² deceleration toward the arrival distance, plus 0.3. With
            // 1 m left beyond arriveDistance the limit is sqrt(4) + 0.3, so 2.3 m/s.
            speed = Mathf.Min(speed, Mathf.Sqrt(4f * Mathf.Max(0f, remaining - arriveDistance)) + ProbeLift);
            // The floor is the smaller of MinSpeed and 0.5.
            return Mathf.Max(speed, Mathf.Min(Cfg.MinSpeed, 0.5f));
        }

        private void StairsAssist()
        {
            // Uses only the current waypoint and the next one.
            Vector3 up = path[seg].Pos;
            Vector3 ahead = path[Mathf.Min(seg + 1, path.Count - 1)].Pos;
            float len = PathPlanner.Flat(ahead - up).magnitude;
            // Only climbs get help: a rise of 5 cm or less, or a segment under 5 cm long, returns
            // at once.
            if (ahead.y <= up.y + 0.05f || len < 0.05f) return;

            // Vertical speed matches the slope. Example: a 0.5 m rise over 1 m at a commanded
            // speed of 1 m/s gives 0.5 m/s upward.
            float vy = commandedSpeed * (ahead.y - up.y) / len;
            // Only ever raises vertical velocity, never slows a faster rise.
            if (rb.velocity.y < vy) rb.velocity = new Vector3(rb.velocity.x, vy, rb.velocity.z);

            // Optional lift, scaled by the weight of the cart and its load.
            if (Cfg.StairsUpAssist <= 0f) return;
            float mass = rb.mass;
            foreach (PhysGrabObject item in cart.itemsInCart)
                if (item != null && item.rb != null) mass += item.rb.mass;
            // Pushes up with a fraction of the combined weight of the cart and its load. A setting
            // of 0.2 lifts 20 percent of that weight.
            rb.AddForce(Vector3.up * (Cfg.StairsUpAssist * mass * -Physics.gravity.y));
        }

        // ------------------------------------------------------------------
        // Progress
        // ------------------------------------------------------------------

        private void UpdateProgress()
        {
            // Projects the cart onto up to ten segments starting at seg and keeps the closest one.
            // It never looks behind seg.
            var pos = PathPlanner.Flat(transform.position);

            float best = float.MaxValue;
            int from = seg;
            // Example: on a 5-waypoint route with seg at 0, segments 0 to 3 are checked.
            int to = Mathf.Min(seg + 10, path.Count - 1);
            for (int i = from; i < to; i++)
            {
                var a = PathPlanner.Flat(path[i].Pos);
                var span = PathPlanner.Flat(path[i + 1].Pos) - a;
                // A zero-length segment projects to its start.
                float t = span.sqrMagnitude > 0f
                    ? Mathf.Clamp01(Vector3.Dot(pos - a, span) / span.sqrMagnitude) : 0f;
                float d = (a + span * t - pos).magnitude;
                // The strict comparison keeps the earliest segment on a tie.
                if (d < best) { best = d; seg = i; segT = t; }
            }
            offPath = best;
        }

        // Where the path is `dist` metres ahead, measured horizontally.
        private Vector3 PointAhead(float dist)
        {
            // Starts at the cart's projection on the current segment and walks forward by
            // horizontal length.
            var cur = Vector3.Lerp(path[seg].Pos, path[seg + 1].Pos, segT);
            for (int i = seg + 1; i < path.Count; i++)
            {
                var next = path[i].Pos;
                float segLen = PathPlanner.Flat(next - cur).magnitude;
                // Example: 1.2 m left on the current segment and dist 3 means the next segment is
                // entered with 1.8 m still to go.
                if (segLen >= dist && segLen > 0f) return Vector3.Lerp(cur, next, dist / segLen);
                dist -= segLen;
                cur = next;
            }
            // Past the end of the route it returns the last waypoint.
            return path[path.Count - 1].Pos;
        }

        private float RemainingLength()
        {
            // Horizontal distance from the cart straight to the next waypoint, then every later
            // segment.
            float total = PathPlanner.Flat(path[seg + 1].Pos - transform.position).magnitude;
            for (int i = seg + 1; i < path.Count - 1; i++)
                total += PathPlanner.Flat(path[i + 1].Pos - path[i].Pos).magnitude;
            return total;
        }

        private static float PathLength(List<Waypoint> p)
        {
            // Horizontal length of a whole route. Zero for a route with fewer than two waypoints.
            float t = 0f;
            for (int i = 1; i < p.Count; i++) t += PathPlanner.Flat(p[i].Pos - p[i - 1].Pos).magnitude;
            return t;
        }

        // ------------------------------------------------------------------
        // Shape queries along the remaining path
        // ------------------------------------------------------------------

        private float MaxGap => Shape.HalfLength * 0.9f;

        /// <summary>
        /// True when any waypoint in range is flagged as stairs, or as a door in DoorNear.
        /// </summary>
        private bool StairsNear(float ahead) => AnyAhead(ahead, w => w.Stairs);
        private bool DoorNear(float ahead) => AnyAhead(ahead, w => w.Door);

        private bool AnyAhead(float ahead, System.Func<Waypoint, bool> pred)
        {
            // Walks forward from seg and stops at the first waypoint farther than ahead. seg and
            // seg + 1 are always tested, even when farther.
            Vector3 p = PathPlanner.Flat(transform.position);
            // Always looks at the next waypoint too.
            for (int i = seg; i < path.Count && (PathPlanner.Flat(path[i].Pos - p).magnitude <= ahead || i <= seg + 1); i++)
                if (pred(path[i])) return true;
            return false;
        }

        // ------------------------------------------------------------------
        // Destinations. All run on the master only.
        // ------------------------------------------------------------------

        private bool ResolveDestination(Destination dest, Vector3 playerPos, out Vector3 goal, out Transform follow)
        {
            // Extraction state is set here as a side effect, and only for extraction destinations.
            goal = default;
            follow = null;

            switch (dest)
            {
                case Destination.Player:
                {
                    // The one who gave the command first, else the nearest player.
                    PlayerAvatar player = requester != null && !requester.isDisabled
                        ? requester : NearestPlayer(playerPos);
                    // Uses the requester unless missing or disabled, then the enabled player
                    // nearest to playerPos.
                    if (player == null) return false;
                    follow = player.transform;
                    goal = follow.position;
                    return true;
                }

                case Destination.Extraction:
                case Destination.ExtractionOpen:
                {
                    var pt = PickExtraction(playerPos);
                    if (pt == null) return false;
                    // Stop 4m in front of the extraction point first.
                    goal = pt.transform.position + pt.transform.forward * 4f;
                    extraction = pt;
                    extractionStayOutside = dest == Destination.ExtractionOpen;
                    return true;
                }

                case Destination.Truck:
                {
                    // Truck trips have no follow target and no extraction step.
                    var truck = TruckTransform();
                    if (truck == null) return false;
                    goal = truck.position;
                    return true;
                }
            }

            // Any other destination value fails to resolve.
            return false;
        }

        /// <summary>
        /// Skips null and disabled avatars. Returns null when none remain.
        /// </summary>
        private static PlayerAvatar NearestPlayer(Vector3 pos)
        {
            PlayerAvatar best = null;
            float bestD = float.MaxValue;
            foreach (var player in SemiFunc.PlayerGetAll())
            {
                if (player == null || player.isDisabled) continue;
                float d = (player.transform.position - pos).sqrMagnitude;
                if (d < bestD) { bestD = d; best = player; }
            }
            return best;
        }

        // The truck's safety spawn point, else the truck healer.
        private static Transform TruckTransform()
        {
            // Prefers the safety spawn point's transform and falls back to the healer's. Returns
            // null when neither instance exists.
            if (TruckSafetySpawnPoint.instance != null) return TruckSafetySpawnPoint.instance.transform;
            return TruckHealer.instance != null ? TruckHealer.instance.transform : null;
        }

        // An active extraction wins; otherwise the idle, unlocked one furthest
        // from the truck, or closest to the player or the cart.
        private ExtractionPoint PickExtraction(Vector3 playerPos)
        {
            // Returns null when no round is running.
            RoundDirector round = RoundDirector.instance;
            if (round == null) return null;

            Transform truck = TruckTransform();
            // The truck rule applies only when configured and a truck transform exists. Otherwise
            // distance from the player or cart decides.
            bool useTruck = Cfg.ExtractionFurthestFromTruck && truck != null;
            Vector3 truckPos = useTruck ? truck.position : default;
            if (Cfg.ExtractionFurthestFromTruck && truck == null)
                Plugin.Log.LogWarning("No truck found; picking extraction by player distance.");

            // With the closest-to-cart setting, distance is measured from the cart instead of the
            // player.
            Vector3 from = Cfg.ExtractionClosestToCart ? transform.position : playerPos;
            ExtractionPoint best = null;
            float bestScore = float.MaxValue;   // lower is better

            foreach (var gameObj in round.extractionPointList)
            {
                if (gameObj == null) continue;
                var pt = gameObj.GetComponent<ExtractionPoint>();
                if (pt == null) continue;

                // The first Active point in list order is returned at once, skipping scoring.
                if (pt.currentState == ExtractionPoint.State.Active) return pt;   // already open

                if (pt.currentState == ExtractionPoint.State.Idle && !pt.isLocked)
                {
                    // Lower scores win. The truck rule negates squared distance so the farthest
                    // point wins: points 20 m and 30 m from the truck score -400 and -900, and the
                    // 30 m one is chosen.
                    float score = useTruck
                        ? -(pt.transform.position - truckPos).sqrMagnitude
                        : (pt.transform.position - from).sqrMagnitude;
                    if (score < bestScore) { bestScore = score; best = pt; }
                }
            }

            return best;
        }

        // ------------------------------------------------------------------
        // HUD
        // ------------------------------------------------------------------

        private void HudReset()
        {
            // -1 lets the first remaining length measured by HudTick become the total.
            hudTotal = -1f;
            hudRemaining = 0f;
        }

        private void HudSend(HudState s)
        {
            // Stores the state. Only Arrived speaks, with a different line in follow mode.
            hud = s;
            if (s == HudState.Arrived) CartVoice.Say(requester, followForever ? "Cart here" : "cart arrived");
        }

        private void HudTick()
        {
            // The total tracks the largest remaining length seen, so a replan that lengthens the
            // route raises it.
            if (path != null && state == State.Driving)
            {
                hudRemaining = RemainingLength();
                if (hudRemaining > hudTotal) hudTotal = hudRemaining;
            }
            // Resends Driving at most every 0.2 s.
            if (Time.time < hudSendTime) return;
            hudSendTime = Time.time + 0.2f;
            HudSend(HudState.Driving);
        }

        // ------------------------------------------------------------------
        // Obstacles: the one place driving reacts to what is around it.
        // ------------------------------------------------------------------

        private void ResetObstacleState()
        {
            // Clears the choke commitment, restarts the stuck window from here, and drops
            // blocked-scan time left from the last route.
            committedChoke = -1;
            stuckRef = transform.position;
            stuckTimer = 0f;
            aheadBlockedFor = 0f;   // left counting from the last route
        }

        // Returns true when the caller should not steer this step.
        private bool CheckObstacles(Vector3 travel)
        {
            // Order: break a door in front, refuse drops, probe straight ahead, check the far side
            // of a chokepoint, then scan further along the path. The door check never stops
            // steering.
            SmashDoorAhead(travel);

            // A drop holds the cart, blocks the drop on the nav mesh and replans. It counts as a
            // route rejection.
            if (DropAhead(travel, out Vector3 drop))
            {
                Hold();
                Plugin.Log.LogWarning($"Cart '{name}': drop ahead at {drop}, not driving off it.");
                if (++rejectedRoutes > 2) { Notify("only route has a drop, stopped"); Stop(); return true; }
                CartNavMesh.AddBlockedArea(drop, CartRadius);
                SetState(State.WaitMesh);
                return true;
            }

            // Look further the faster the cart goes.
            Vector3 vel = rb.velocity;
            float speed = new Vector2(vel.x, vel.z).magnitude;
            // Look distance grows with the square of speed. At 3 m/s it is 0.6 + 9/6, so 2.1 m
            // beyond the cart's front.
            float look = 0.6f + speed * speed / 6f;

            // The probe sweeps from the cart's centre, so the half length is added to reach past
            // the front.
            if (Probe(travel, Shape.HalfLength + look, out Vector3 hitPos, out string what))
            { EnterYield(hitPos, what); return true; }

            if (!ChokeAheadClear(out Vector3 farSide)) { EnterYield(farSide, "far side of chokepoint occupied"); return true; }

            // The path scan only asks for a replan. It never puts the cart into a yield.
            return PathAheadBlocked();
        }

        private bool PathAheadBlocked()
        {
            // Scan is expensive.
            if ((aheadScanTimer -= Time.fixedDeltaTime) > 0f) return false;
            // Scans only every ScanInterval. A step with no scan reports the way as clear.
            aheadScanTimer = ScanInterval;

            if (!FindBlockerOnPath(out Vector3 at, out string what))
            {
                // One clear scan resets the blocked time.
                aheadBlockedFor = 0f;
                return false;
            }
            aheadBlockedFor += ScanInterval;

            // Needs BlockedReplanTime of consecutive blocked scans before acting. The count then
            // restarts either way.
            if (aheadBlockedFor < Cfg.BlockedReplanTime) return false;
            aheadBlockedFor = 0f;
            // A blocker within 2 m of the goal does not cause a replan, since routing around it
            // cannot reach the goal.
            if (PathPlanner.Flat(at - goal).magnitude < 2f) return false;

            Plugin.Log.LogInfo($"Cart '{name}': route ahead blocked by {what} at {at}, picking a new route.");
            // Blocks a disc slightly wider than the cart's nav radius around the path point where
            // the blocker was seen.
            CartNavMesh.AddBlockedArea(at, CartRadius + 0.6f);
            SetState(State.WaitMesh);
            return true;
        }

        private bool FindBlockerOnPath(out Vector3 at, out string what)
        {
            at = default;
            what = null;

            // Sphere radius is half the cart's width plus 0.2 m.
            float r = Shape.HalfWidth + 0.2f;
            // Scans no further than 15 m, or the remaining route if shorter.
            float stop = Mathf.Min(ScanRange, RemainingLength());

            // Samples every 1.5 m from 2 m ahead. With 6 m left, it checks at 2, 3.5 and 5 m.
            for (float ahead = 2f; ahead <= stop; ahead += 1.5f)
            {
                Vector3 point = PointAhead(ahead);
                // The sphere's lowest point sits ProbeLift above the path, so floor geometry on
                // the path is not touched.
                Vector3 c = point + Vector3.up * (ProbeLift + r);

                int n = Physics.OverlapSphereNonAlloc(c, r, Overlaps, BlockerMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    // The first collider not ignored counts as the blocker.
                    if (IgnoreCollider(Overlaps[i])) continue;
                    at = point;
                    what = Describe(Overlaps[i]);
                    return true;
                }
            }
            return false;
        }

        // Before entering a chokepoint, make sure the far side has room for
        // the whole body. Once committed, the choke is not checked again.
        private bool ChokeAheadClear(out Vector3 farSide)
        {
            farSide = default;
            // Standing on a choke waypoint commits to it, so a choke already entered is not
            // checked again.
            if (path[seg].Choke) committedChoke = Mathf.Max(committedChoke, seg);

            Vector3 p = PathPlanner.Flat(transform.position);
            int entry = -1;
            // Looks for the first choke waypoint within 3.5 m ahead, starting after the current
            // one.
            for (int i = seg + 1; i < path.Count && PathPlanner.Flat(path[i].Pos - p).magnitude <= 3.5f; i++)
                if (path[i].Choke) { entry = i; break; }
            if (entry < 0 || entry <= committedChoke) return true;

            // Extends the choke to the last consecutive choke waypoint.
            int exit = entry;
            while (exit + 1 < path.Count && path[exit + 1].Choke) exit++;

            // The far side needs room for the whole body plus 0.5 m.
            float need = Shape.HalfLength * 2f + 0.5f;
            // Walks on past the exit until that length is used up. Example: a 1.8 m long cart
            // needs 2.3 m, so segments of 1.5 m and 1 m place the check at the second waypoint
            // after the exit.
            int far = exit;
            for (; far + 1 < path.Count && need > 0f; far++)
                need -= PathPlanner.Flat(path[far + 1].Pos - path[far].Pos).magnitude;

            // When the far point and the exit coincide, the direction comes from the choke itself.
            farSide = path[far].Pos;
            Vector3 dir = PathPlanner.Flat(path[far].Pos - path[exit].Pos);
            if (dir.sqrMagnitude < 0.01f) dir = PathPlanner.Flat(path[exit].Pos - path[entry].Pos);

            // The check box is aligned with the path at the far side and is one body long.
            if (Occupied(farSide, dir, out string what))
            {
                PathPlanner.Verbose($"Chokepoint at {path[entry].Pos}: far side has {what}.");
                return false;
            }
            // Commits through the exit, so this choke is not checked again on later steps.
            committedChoke = exit;
            PathPlanner.Verbose($"Chokepoint at {path[entry].Pos} clear, committing.");
            return true;
        }

        private void CheckStuck(Vector3 travel)
        {
            // At low commanded speed, not moving is expected, so the stuck window restarts.
            if (commandedSpeed < 0.4f)
            {
                stuckRef = transform.position;
                stuckTimer = 0f;
                return;
            }
            // Decides only once per StuckTimeout window of driving at speed.
            if ((stuckTimer += Time.fixedDeltaTime) < Cfg.StuckTimeout) return;

            float moved = PathPlanner.Flat(transform.position - stuckRef).magnitude;
            stuckRef = transform.position;
            stuckTimer = 0f;
            // Moving more than 0.3 m in the window is not stuck.
            if (moved > ProbeLift) return;

            // Away from stairs, every stuck counts as a repeat. Near stairs, only a second stuck
            // within 20 s and 2 m of the last one does.
            stuckRepeat = !StairsNear(2f) || (Time.time - lastStuckTime < 20f
                && PathPlanner.Flat(transform.position - lastStuckPos).magnitude < 2f);
            lastStuckPos = transform.position;
            lastStuckTime = Time.time;
            Plugin.Log.LogInfo($"Cart '{name}' stuck (moved {moved:F2}m in {Cfg.StuckTimeout:F1}s){(stuckRepeat ? ", blocking this spot" : "")}, backing up.");
            // A repeat blocks a spot just beyond the front along the travel direction, so the next
            // plan avoids it.
            if (stuckRepeat)
                CartNavMesh.AddBlockedArea(transform.position + travel * (Shape.HalfLength + ProbeLift), CartRadius + 0.4f);
            // Recovery drives straight back along the opposite of travel.
            recoverDir = -travel;
            recoverTimer = 0f;
            SetState(State.Recovering);
        }

        /// <summary>
        /// Records the blocker and restarts every yield timer.
        /// </summary>
        private void EnterYield(Vector3 at, string why)
        {
            blockerPos = at;
            yieldTimer = clearTimer = 0f;
            goalBlockNotified = false;
            Plugin.Log.LogInfo($"Cart '{name}' yielding: {why} at {at}.");
            // Too close, or in a choke: back off to a safe spot first.
            if ((PathPlanner.Flat(at - transform.position).magnitude < Shape.HalfLength + 1f || path[seg].Choke)
                && FindLastSafe(out reverseTarget))
            {
                // Too close to the blocker, or inside a choke, with an earlier waypoint to back up
                // to: reverse first, then yield.
                reverseTimer = 0f;
                SetState(State.Reversing);
                return;
            }
            SetState(State.Yielding);
        }

        private void Yield()
        {
            // Holds the cart still while the decision below runs each step.
            Hold();
            yieldTimer += Time.fixedDeltaTime;

            // The direction comes from the path point 1.5 m ahead.
            Vector3 dir = PathPlanner.Flat(PointAhead(1.5f) - transform.position).normalized;
            // Probes at least a body length plus 1.5 m, or past the blocker's position.
            float reach = Mathf.Max(Shape.HalfLength + 1.5f, PathPlanner.Flat(blockerPos - transform.position).magnitude + 0.5f);
            // Clear only when the probe finds nothing and the chokepoint check also passes.
            bool clear = dir != Vector3.zero && !Probe(dir, reach, out _, out _) && ChokeAheadClear(out _);
            clearTimer = clear ? clearTimer + Time.fixedDeltaTime : 0f;

            // Resumes only after ClearTimeBeforeResume of unbroken clear steps.
            if (clearTimer >= Cfg.ClearTimeBeforeResume)
            {
                Plugin.Log.LogInfo($"Cart '{name}' path clear, resuming.");
                // Moves seg up to 12 waypoints back, since UpdateProgress never searches behind
                // seg and reversing can put the cart behind its last segment.
                seg = Mathf.Max(0, seg - 12);
                committedChoke = -1;
                stuckRef = transform.position;
                stuckTimer = 0f;
                SetState(State.Driving);
                return;
            }

            // Every BlockedReplanTime spent yielding, the cart decides again whether to wait or
            // route around the blocker.
            if (yieldTimer < Cfg.BlockedReplanTime) return;
            yieldTimer = 0f;

            // A blocker within 2 m of the goal is waited out rather than routed around.
            if (PathPlanner.Flat(blockerPos - goal).magnitude < 2f)
            {
                Plugin.Log.LogInfo("Blocker is at the goal itself; still waiting.");
                if (!goalBlockNotified) Notify("something is in my spot, waiting");
                goalBlockNotified = true;
                return;
            }

            Plugin.Log.LogInfo($"Blocked for {Cfg.BlockedReplanTime:F0}s, replanning around it.");
            // Blocks a disc around the blocker and waits for a rebake.
            CartNavMesh.AddBlockedArea(blockerPos, CartRadius + 0.6f);
            SetState(State.WaitMesh);
        }

        private void Reverse()
        {
            // Ends after reaching within 0.4 m of the target, after 3 s, or when something is
            // behind it, and then yields.
            reverseTimer += Time.fixedDeltaTime;
            Vector3 to = PathPlanner.Flat(reverseTarget - transform.position);
            if (to.magnitude < 0.4f || reverseTimer > 3f || Probe(to.normalized, Shape.HalfLength + 0.4f, out _, out _))
            {
                SetState(State.Yielding);
                return;
            }
            // Backs up straight, with no turn, at 1 m/s.
            SetYawRate(0f);
            ApplyVelocity(to.normalized * 1f);
        }

        private void Recover()
        {
            // Backs up at 1.2 m/s for up to 1 s, stopping early if blocked.
            recoverTimer += Time.fixedDeltaTime;
            bool blocked = Probe(recoverDir, Shape.HalfLength + 0.4f, out _, out _);
            if (recoverTimer < 1f && !blocked)
            {
                SetYawRate(0f);
                ApplyVelocity(recoverDir * 1.2f);
                return;
            }
            Hold();
            // A repeat stuck already blocked its spot, so it waits for the rebake. Otherwise it
            // plans again from the new position.
            if (stuckRepeat)
            {
                SetState(State.WaitMesh);
                return;
            }
            Replan();
        }

        private void Hold()
        {
            // Eases to a stop at ApplyVelocity's acceleration limit rather than stopping at once.
            ApplyVelocity(Vector3.zero);
            SetYawRate(0f);
        }

        // The nearest waypoint behind the cart, outside any choke, within 6m.
        private bool FindLastSafe(out Vector3 p)
        {
            // Walks back from the current waypoint. It gives up beyond 6 m, and skips choke
            // waypoints and ones closer than 1 m.
            Vector3 here = PathPlanner.Flat(transform.position);
            for (int i = seg; i >= 0; i--)
            {
                float d = PathPlanner.Flat(path[i].Pos - here).magnitude;
                if (d > 6f) break;
                if (!path[i].Choke && d >= 1f)
                {
                    p = path[i].Pos;
                    return true;
                }
            }
            p = default;
            return false;
        }

        private bool DropAhead(Vector3 travel, out Vector3 point)
        {
            // Checks the ground a little beyond the cart's front.
            float reach = Shape.HalfLength + 0.4f;
            // Stairs near the front are never treated as a drop.
            if (StairsNear(reach + 1f))
            {
                point = default;
                return false;
            }
            point = transform.position + travel * reach + Vector3.up * Shape.BottomY;
            // A door at the probe point is not a drop.
            if (DoorAt(point + Vector3.up, 1.2f) != null) return false;

            // The expected descent of the path itself is added to the ray depth. Example: the
            // probe point at y 1.0 with the path 0.5 m lower searches 1.8 + 0.5 + 1.0 m downward.
            float expected = Mathf.Max(0f, point.y - PointAhead(reach).y);
            // Any ground at the probe point means no drop.
            if (Floor(point, expected)) return false;
            // A gap narrower than MaxGap is bridged by the body.
            for (float d = 0.2f; d <= MaxGap; d += 0.2f)
                if (Floor(point + travel * d, expected)) return false;
            // Reached only when the probe point and every sample 0.2 m apart out to MaxGap beyond
            // it lack ground.
            return true;
        }

        /// <summary>
        /// Returns the first hinge found in any overlapped collider's parents that is neither
        /// broken nor dead.
        /// </summary>
        private static PhysGrabHinge DoorAt(Vector3 at, float radius)
        {
            int n = Physics.OverlapSphereNonAlloc(at, radius, Overlaps, DoorSearchMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (Overlaps[i].GetComponentInParent<PhysGrabHinge>() is PhysGrabHinge h && !h.broken && !h.dead)
                    return h;
            return null;
        }

        private void SmashDoorAhead(Vector3 travel)
        {
            // Searches a sphere 0.6 m beyond the front, slightly wider than the cart, and destroys
            // any intact hinge so the cart drives through.
            PhysGrabHinge h = DoorAt(transform.position + travel * (Shape.HalfLength + 0.6f), Shape.HalfWidth + ProbeLift);
            if (h == null) return;
            Plugin.Log.LogInfo($"Cart '{name}': smashing door '{h.name}'.");
            h.DestroyHinge();
        }

        // ------------------------------------------------------------------
        // Probes
        // ------------------------------------------------------------------

        private Vector3 ProbeHalfExtents(float halfZ) =>
            new Vector3(Shape.HalfWidth + 0.05f, Mathf.Max(0.1f, (Shape.Height - ProbeLift) * 0.5f), halfZ);

        /// <summary>
        /// Places the box's bottom ProbeLift above the cart's bottom. The box's height is the
        /// cart's height minus that lift.
        /// </summary>
        private Vector3 ProbeCenter(Vector3 at, Vector3 half) =>
            at + Vector3.up * (Shape.BottomY + ProbeLift + half.y);

        private bool Probe(Vector3 dir, float dist, out Vector3 hitPos, out string what)
        {
            hitPos = default;
            what = null;
            // A thin box, 0.2 m deep and as wide as the cart plus 5 cm, swept forward.
            Vector3 half = ProbeHalfExtents(0.1f);
            int n = Physics.BoxCastNonAlloc(ProbeCenter(transform.position, half), half, dir, Hits,
                Quaternion.LookRotation(dir), dist, BlockerMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = Hits[i];
                // Skips hits overlapping at the start of the sweep, which Unity reports with zero
                // distance, and anything ignored or farther than the best hit so far.
                if (h.distance <= 0f || h.distance >= nearest || IgnoreCollider(h.collider)) continue;
                Vector3 local = transform.InverseTransformPoint(h.point);
                // Hits inside the cart's own footprint are skipped.
                if (Mathf.Abs(local.x) < Shape.HalfWidth && Mathf.Abs(local.z) < Shape.HalfLength) continue;
                nearest = h.distance;
                hitPos = h.point;
                what = Describe(h.collider);
            }
            // Returns the nearest hit that remains.
            return what != null;
        }

        private bool Occupied(Vector3 at, Vector3 dir, out string what)
        {
            what = null;
            // A box one body long plus 0.2 m at each end, 0.15 m wider per side than the probe.
            Vector3 half = ProbeHalfExtents(Shape.HalfLength + 0.2f);
            half.x += 0.15f;
            int n = Physics.OverlapBoxNonAlloc(ProbeCenter(at, half), half, Overlaps,
                Quaternion.LookRotation(dir), BlockerMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                if (IgnoreCollider(Overlaps[i])) continue;
                what = Describe(Overlaps[i]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ignores the cart and its children, loose pushable items and extraction parts. A player
        /// collider within 1.5 m of the followed transform is not an obstacle.
        /// </summary>
        private bool IgnoreCollider(Collider c)
        {
            if (c.attachedRigidbody == rb || c.transform.IsChildOf(transform) || IsPushableItem(c)
                || c.GetComponentInParent<ExtractionPoint>() != null)
                return true;
            // The player being followed is the goal, not an obstacle.
            if (follow != null && c.gameObject.layer == LayerMask.NameToLayer("Player"))
                return PathPlanner.Flat(c.transform.position - follow.position).magnitude < 1.5f;
            return false;
        }

        /// <summary>
        /// Counts as pushable when it is a grab object that is not a valuable, tumbling player,
        /// cart or enemy body.
        /// </summary>
        private static bool IsPushableItem(Collider c)
        {
            PhysGrabObject obj = c.GetComponentInParent<PhysGrabObject>();
            return obj != null
                && obj.GetComponent<ValuableObject>() == null
                && obj.GetComponent<PlayerTumble>() == null
                && obj.GetComponent<PhysGrabCart>() == null
                && c.GetComponentInParent<EnemyRigidbody>() == null;
        }

        /// <summary>
        /// Checked in order: enemy, player avatar, Player layer, cart, grab object, then the bare
        /// collider. Each label ends with the collider and layer names.
        /// </summary>
        private static string Describe(Collider c)
        {
            string tag = $"[{c.name}/{LayerMask.LayerToName(c.gameObject.layer)}]";
            EnemyParent enemy = c.GetComponentInParent<EnemyParent>();
            if (enemy != null || c.GetComponentInParent<EnemyRigidbody>() != null || c.GetComponentInParent<Enemy>() != null)
                return $"enemy '{(enemy != null ? enemy.enemyName : "?")}'{tag}";
            PlayerAvatar player = c.GetComponentInParent<PlayerAvatar>();
            if (player != null) return $"player '{player.playerName}'{tag}";
            if (c.gameObject.layer == LayerMask.NameToLayer("Player")) return "player" + tag;
            if (c.GetComponentInParent<PhysGrabCart>() != null) return "cart" + tag;
            PhysGrabObject obj = c.GetComponentInParent<PhysGrabObject>();
            if (obj == null) return $"'{c.name}'{tag}";
            return $"object '{obj.name.Replace("(Clone)", "")}'{tag}";
        }

        // ------------------------------------------------------------------
        // Diagnostics
        // ------------------------------------------------------------------

        private void Diag(string evt, string detail)
        {
            // Does nothing unless a diagnostic log path is set.
            if (DiagLog.FilePath == null) return;
            try
            {
                // If building the snapshot throws, the event is still written with the exception
                // message.
                DiagLog.Write(evt, $"cart={name} {detail} | {Snapshot()}");
            }
            catch (System.Exception e)
            {
                DiagLog.Write(evt, $"cart={name} {detail} | snapshot failed: {e.Message}");
            }
        }

        private string Snapshot()
        {
            // One line of state, motion, holders, load, route and surroundings for the diagnostic
            // log.
            var sb = new StringBuilder();
            Vector3 p = transform.position;
            Vector3 v = rb.velocity;
            sb.Append($"state={state} dest={lastDest} pos=({p.x:F1},{p.y:F1},{p.z:F1}) yaw={transform.eulerAngles.y:F0} room={Room()}");
            Vector3 euler = transform.eulerAngles;
            sb.Append($" speed={new Vector2(v.x, v.z).magnitude:F2} vy={v.y:F2} cmdSpeed={commandedSpeed:F2} spin={rb.angularVelocity.y * Mathf.Rad2Deg:F0}deg/s tilt=({Mathf.DeltaAngle(0f, euler.x):F0},{Mathf.DeltaAngle(0f, euler.z):F0}) facingBack={facingBack}");

            var holders = new StringBuilder();
            foreach (PhysGrabber g in cart.physGrabObject.playerGrabbing)
                if (g != null && g.playerAvatar != null) holders.Append(g.playerAvatar.playerName).Append(',');
            if (holders.Length > 0) sb.Append($" heldBy=[{holders}]");

            if (follow != null)
            {
                Vector3 f = follow.position;
                sb.Append($" following=({f.x:F1},{f.y:F1},{f.z:F1})@{PathPlanner.Flat(f - p).magnitude:F1}");
            }
            sb.Append($" size=(w{Shape.HalfWidth * 2f:F2} l{Shape.HalfLength * 2f:F2} h{Shape.Height:F2}) navR={CartRadius:F2}");

            float itemMass = 0f, value = 0f;
            int items = 0;
            var list = new StringBuilder();
            foreach (PhysGrabObject item in cart.itemsInCart)
            {
                if (item == null) continue;
                items++;
                float mass = item.rb != null ? item.rb.mass : 0f;
                itemMass += mass;
                ValuableObject val = item.GetComponent<ValuableObject>();
                if (val != null) value += val.dollarValueCurrent;
                string price = val != null ? string.Format(":${0:F0}", val.dollarValueCurrent) : "";
                list.Append($"{item.name.Replace("(Clone)", "")}:{mass:F1}kg{price},");
            }
            sb.Append($" cartMass={rb.mass:F1} items={items} itemMass={itemMass:F1} value={value:F0} [{list}]");

            if (state != State.Idle)
                sb.Append($" goal=({goal.x:F1},{goal.y:F1},{goal.z:F1}) goalDist={PathPlanner.Flat(goal - p).magnitude:F1}");
            // Route fields are written only while a next waypoint exists.
            if (path != null && seg + 1 < path.Count)
                sb.Append($" seg={seg}/{path.Count - 1} offPath={offPath:F2} left={RemainingLength():F1} stairs={path[seg].Stairs} choke={path[seg].Choke} door={path[seg].Door} room={path[seg].Room:F2}");

            sb.Append($" walls(f/b/l/r)={Wall(transform.forward)}/{Wall(-transform.forward)}/{Wall(-transform.right)}/{Wall(transform.right)}");
            sb.Append($" near=[{Nearby()}]");
            return sb.ToString();
        }

        // Free distance from the body to the nearest wall in a direction.
        private string Wall(Vector3 dir)
        {
            // The ray starts at the probe box's centre height and measures free space past the
            // body: half width sideways, half length forward or back.
            Vector3 half = ProbeHalfExtents(0f);
            float body = Mathf.Abs(Vector3.Dot(dir, transform.right)) > 0.5f ? Shape.HalfWidth : Shape.HalfLength;
            // Returns "-" when nothing is within 3 m of the body.
            if (!Physics.Raycast(ProbeCenter(transform.position, half), dir, out RaycastHit hit, body + 3f, WallMask, QueryTriggerInteraction.Ignore))
                return "-";
            return (hit.distance - body).ToString("F2");
        }

        private string Nearby()
        {
            var sb = new StringBuilder();
            // Lists everything within 3 m of the body, skipping the cart and items it carries.
            int n = Physics.OverlapSphereNonAlloc(transform.position, Shape.HalfLength + 3f, Overlaps, BlockerMask, QueryTriggerInteraction.Ignore);
            var seen = new HashSet<UnityEngine.Object>();
            for (int i = 0; i < n; i++)
            {
                Collider c = Overlaps[i];
                if (c.attachedRigidbody == rb || c.transform.IsChildOf(transform)) continue;
                PhysGrabObject obj = c.GetComponentInParent<PhysGrabObject>();
                if (obj != null && cart.itemsInCart.Contains(obj)) continue;
                // A rigidbody with several colliders is listed once.
                UnityEngine.Object key = c.attachedRigidbody != null ? c.attachedRigidbody : c;
                if (!seen.Add(key)) continue;
                Vector3 closest = c.bounds.ClosestPoint(transform.position);
                sb.Append($"{Describe(c)}{(IsPushableItem(c) ? "(push)" : "")}{(IgnoreCollider(c) ? "(ignored)" : "")}@{PathPlanner.Flat(closest - transform.position).magnitude:F1},");
            }
            return sb.ToString();
        }

        private string Room()
        {
            // Includes triggers, since room volumes are only found that way.
            int n = Physics.OverlapSphereNonAlloc(transform.position, 0.2f, Overlaps, -1, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                RoomVolume room = Overlaps[i].GetComponentInParent<RoomVolume>();
                if (room == null) continue;
                Module module = room.GetComponentInParent<Module>();
                string label = (module != null ? module.name : room.name).Replace("(Clone)", "").Trim().Replace(' ', '_');
                // Uses the first room volume found, tagged for truck or extraction rooms.
                if (room.Truck) return label + "(truck)";
                return room.Extraction ? label + "(extraction)" : label;
            }
            return "?";
        }

        private void DiagTick()
        {
            // Cargo is checked every active step, and the tick entry is written once per second.
            CargoWatch();
            if ((diagTickTimer -= Time.fixedDeltaTime) > 0f) return;
            diagTickTimer = 1f;
            Diag("tick", "");
        }

        // Logs cargo that falls out of the cart while driving.
        private void CargoWatch()
        {
            // Counts current items and total valuable value.
            int count = 0;
            float value = 0f;
            foreach (PhysGrabObject item in cart.itemsInCart)
            {
                if (item == null) continue;
                count++;
                ValuableObject val = item.GetComponent<ValuableObject>();
                if (val != null) value += val.dollarValueCurrent;
            }

            // A gap of more than 0.2 s since the last call, such as time spent parked, skips the
            // comparison so changes made while parked are not reported.
            bool stale = Time.time - cargoSeen > 0.2f;
            cargoSeen = Time.time;
            // A loss is a lower item count, or a value more than 1 lower.
            bool lost = !stale && (count < cargoCount || value < cargoValue - 1f);
            cargoLogCooldown -= Time.fixedDeltaTime;
            // During the cooldown the baseline is not updated either, so a loss is later reported
            // against the state before it.
            if (lost && cargoLogCooldown > 0f) return;

            if (lost)
            {
                cargoLogCooldown = 0.5f;
                var left = new StringBuilder();
                // Items from the baseline that are destroyed or no longer in the cart are listed
                // with their distance from it.
                foreach (PhysGrabObject item in cargoBefore)
                {
                    if (item == null) left.Append("(destroyed),");
                    else if (!cart.itemsInCart.Contains(item))
                        left.Append($"{item.name.Replace("(Clone)", "")}@{PathPlanner.Flat(item.transform.position - transform.position).magnitude:F1}m,");
                }
                Diag("CARGO", $"items {cargoCount}->{count} value {cargoValue:F0}->{value:F0} left=[{left}] spin={rb.angularVelocity.y * Mathf.Rad2Deg:F0}deg/s speed={PathPlanner.Flat(rb.velocity).magnitude:F2}");
            }

            // The current load becomes the baseline for the next call.
            cargoCount = count;
            cargoValue = value;
            cargoBefore.Clear();
            cargoBefore.AddRange(cart.itemsInCart);
        }

        private void OnCollisionEnter(Collision c)
        {
            // Logs only while active with a log path set, at most once per ScanInterval, for
            // impacts of 1.5 m/s or more. Items in the cart are skipped.
            if (state == State.Idle || DiagLog.FilePath == null || Time.time < hitLogCooldown) return;
            float speed = c.relativeVelocity.magnitude;
            if (speed < 1.5f) return;
            PhysGrabObject obj = c.collider.GetComponentInParent<PhysGrabObject>();
            if (obj != null && cart.itemsInCart.Contains(obj)) return;
            hitLogCooldown = Time.time + ScanInterval;
            // Falls back to the other body's position when the collision has no contacts.
            Vector3 at = c.contactCount > 0 ? c.GetContact(0).point : c.transform.position;
            Diag("HIT", $"{Describe(c.collider)} relSpeed={speed:F2} impulse={c.impulse.magnitude:F1} at=({at.x:F1},{at.y:F1},{at.z:F1})");
        }

        /// <summary>
        /// Casts from 1.8 m above p down to the expected drop plus MaxDrop below it.
        /// </summary>
        private static bool Floor(Vector3 p, float expectedDrop) =>
            Physics.Raycast(p + Vector3.up * 1.8f, Vector3.down, 1.8f + expectedDrop + MaxDrop, FloorMask, QueryTriggerInteraction.Ignore);
    }
}
