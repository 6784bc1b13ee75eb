using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Unity.AI.Navigation;

namespace PrivoNex.Cart
{
    /// Cart-resolution NavMeshes.
    ///
    /// The game's NavMesh is baked for its own agents. This bakes three extra meshes from the
    /// same build sources at the cart's own clearances, so queries against them mean what they
    /// say for the cart's body.
    ///
    /// Small floor gaps the cart can roll straight across are found on the game mesh and joined
    /// by NavMesh links on the cart meshes; both are only live while a Scope is open.
    internal static class CartNavMesh
    {
        private static readonly Layer Comfortable = new Layer { Name = "comfortable" };
        private static readonly Layer Tight = new Layer { Name = "tight" };
        private static readonly Layer Squeeze = new Layer { Name = "squeeze" };
        private static readonly Layer[] Layers = { Comfortable, Tight, Squeeze };

        private class Layer
        {
            public string Name;
            public float Radius;
            public int AgentTypeId = -1;
            public NavMeshData Data;
            public NavMeshDataInstance Instance;
            public AsyncOperation Op;
        }

        // Cart-placed temporary blockade: a stuck cart marks a box as not walkable on the cart
        // meshes so planning routes around it until it expires.
        private struct BlockedArea { public Vector3 Pos; public float Radius; public float Expires; }
        private static readonly List<BlockedArea> Blocked = new List<BlockedArea>();

        /// <summary>
        /// -1 never matches a real radius, so the first call always bakes.
        /// </summary>
        private static float bakedRadius = -1f, bakedExtra = -1f;

        private static NavMeshData bakedFromGameData;
        private static NavMeshData gapsFromGameData;
        /// <summary>
        /// Number of open scopes; cart data is in the NavMesh world while it is above zero.
        /// </summary>
        private static int useDepth;
        private static bool pendingRebuild;
        private static List<NavMeshBuildSource> baseSources;
        private static Bounds baseBounds;

        /// <summary>
        /// Bound to non-public NavMeshSurface methods so the cart bake collects the same sources
        /// and bounds as the game's surface.
        /// </summary>
        private static readonly Func<NavMeshSurface, List<NavMeshBuildSource>> CollectSources =
            AccessTools.MethodDelegate<Func<NavMeshSurface, List<NavMeshBuildSource>>>(
                AccessTools.Method(typeof(NavMeshSurface), "CollectSources"));
        private static readonly Func<NavMeshSurface, List<NavMeshBuildSource>, Bounds> CalculateWorldBounds =
            AccessTools.MethodDelegate<Func<NavMeshSurface, List<NavMeshBuildSource>, Bounds>>(
                AccessTools.Method(typeof(NavMeshSurface), "CalculateWorldBounds"));

        internal static bool Busy => Array.Exists(Layers, l => IsRunning(l.Op));
        internal static bool Ready => !Busy && Array.TrueForAll(Layers, l => l.Data != null);

        internal static NavMeshQueryFilter ComfortableFilter => Filter(Comfortable);
        internal static NavMeshQueryFilter TightFilter => Filter(Tight);
        internal static NavMeshQueryFilter SqueezeFilter => Filter(Squeeze);

        internal static float TightRadius => Tight.Radius;

        internal static float RadiusOf(NavMeshQueryFilter f)
        {
            if (f.agentTypeID == Comfortable.AgentTypeId) return Comfortable.Radius;
            if (f.agentTypeID == Squeeze.AgentTypeId) return Squeeze.Radius;
            if (f.agentTypeID == Tight.AgentTypeId) return Tight.Radius;
            // Any other agent type, such as the game's, takes its radius from the NavMesh
            // settings.
            return NavMesh.GetSettingsByID(f.agentTypeID).agentRadius;
        }

        private static NavMeshQueryFilter Filter(Layer l)
            => new NavMeshQueryFilter { agentTypeID = l.AgentTypeId, areaMask = ~0 };

        /// The game's own agent type over all areas.
        internal static NavMeshQueryFilter GameFilter
        {
            get
            {
                var surface = GameSurface();
                return new NavMeshQueryFilter
                {
                    agentTypeID = surface != null ? surface.agentTypeID : 0,
                    areaMask = ~0,
                };
            }
        }

        private static bool IsRunning(AsyncOperation op) => op != null && !op.isDone;

        /// True once every layer is baked and queries can run; false means "no nav context".
        /// Regenerating the level swaps the game's NavMeshData object, and this rebakes on the
        /// next call (Busy keeps guarding until the running bake is done).
        internal static bool EnsureBaked(float radius, float maxGap)
        {
            var surface = GameSurface();
            if (surface == null || surface.navMeshData == null) return false;
            // Extra clearance for the comfortable layer.
            float extra = Cfg.PreferredExtraClearance;
            // A new game NavMeshData object or a changed radius means a full rebake.
            if (surface.navMeshData != bakedFromGameData
                || !Mathf.Approximately(radius, bakedRadius) || !Mathf.Approximately(extra, bakedExtra))
            {
                if (Busy) return false; // a stale bake is still running; retried every tick
                // Blockades are tied to the map they were found in; fresh data means a fresh level.
                if (surface.navMeshData != bakedFromGameData) Blocked.Clear();
                bakedFromGameData = surface.navMeshData;
                bakedRadius = radius;
                bakedExtra = extra;
                Comfortable.Radius = radius + extra;
                Tight.Radius = radius;
                // Half the cart radius, but never under 0.25: r 0.4 gives 0.25, r 0.8 gives 0.4.
                Squeeze.Radius = Mathf.Max(0.25f, radius * 0.5f);
                // Rebuild then creates new NavMeshData, and Ready stays false until every layer
                // has data again.
                foreach (var l in Layers) l.Data = null; // unusable while the rebuild runs
                // Link ends sit a layer radius back from each gap, so they are sampled again.
                linksResolved = false;
                // Sources and bounds are sampled once per bake; later rebuilds reuse them.
                baseSources = CollectSources(surface);
                // CollectObjects.All bakes inside the surface's own box; Abs keeps a negative size
                // usable. Other modes take bounds from the sources.
                baseBounds = surface.collectObjects == CollectObjects.All
                    ? new Bounds(surface.center, new Vector3(
                          Mathf.Abs(surface.size.x), Mathf.Abs(surface.size.y), Mathf.Abs(surface.size.z)))
                    : CalculateWorldBounds(surface, baseSources);
                Rebuild(surface);
                Plugin.Log.LogInfo($"Baking cart NavMesh (tight r={Tight.Radius:F2}, " +
                                   $"comfortable r={Comfortable.Radius:F2})...");
                return false;
            }
            // CalculateTriangulation covers every loaded NavMesh, so an open scope would mix cart
            // triangles into the game mesh.
            if (Ready && useDepth == 0) // gaps are found on the game mesh alone: only with no scope open
            {
                if (gapsFromGameData != bakedFromGameData || !Mathf.Approximately(maxGap, gapsMax))
                {
                    gapsFromGameData = bakedFromGameData;
                    gapsMax = maxGap;
                    FindGaps(maxGap);
                }
            }
            return Ready;
        }

        /// <summary>
        /// Quantised so nearly coincident vertices match: x = 1.234 gives 61.7, which rounds to
        /// cell 62.
        /// </summary>
        private static Vector3Int Key(Vector3 p) => Vector3Int.RoundToInt(p * 50f); // 2 cm cells

        /// Is there floor under this spot, near a given height?
        private static bool FloorAt(Vector3 p, float y, out float hitY)
        {
            hitY = 0f;
            // Ray from 0.5 above y, 0.8 long: it finds floor between y+0.5 and y-0.3.
            if (!Physics.Raycast(new Vector3(p.x, y + 0.5f, p.z), Vector3.down, out var h, 0.8f,
                    PathPlanner.WorldMask, QueryTriggerInteraction.Ignore))
                return false;
            hitY = h.point.y;
            return true;
        }

        private static float gapsMax = -1f;

        private struct Gap { public Vector3 A, B, Out; }
        private static readonly List<Gap> Gaps = new List<Gap>();

        private static bool linksResolved;

        /// Spots where the floor drops away past a boundary edge of the game mesh over a width
        /// the cart can roll clear across, with floor at the same height on the far side and
        /// nothing in the way at body height.
        private static void FindGaps(float maxGap)
        {
            Gaps.Clear();
            LinkData.Clear();
            // Forces links to be re-sampled on the next scope open, against the current gaps.
            linksResolved = false;
            // Below 0.2 m nothing is searched. gapsMax is still recorded, so the same value is not
            // retried.
            if (maxGap < 0.2f) return;
            var t = NavMesh.CalculateTriangulation();
            var verts = t.vertices;
            var idx = t.indices;
            var edges = new Dictionary<(Vector3Int, Vector3Int), (int a, int b, int opp, int n)>();
            for (int i = 0; i + 2 < idx.Length; i += 3)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = idx[i + k], b = idx[i + (k + 1) % 3], opp = idx[i + (k + 2) % 3];
                    var va = Key(verts[a]); var vb = Key(verts[b]);
                    // Endpoints are ordered so the two triangles sharing an edge produce the same
                    // key whichever way they wind it.
                    var e = va.x < vb.x || (va.x == vb.x && (va.y < vb.y || (va.y == vb.y && va.z < vb.z)))
                        ? (va, vb) : (vb, va);
                    if (edges.TryGetValue(e, out var found)) edges[e] = (found.a, found.b, found.opp, found.n + 1);
                    else edges[e] = (a, b, opp, 1);
                }
            }
            // Samples along each boundary edge, probing outward away from the triangle.
            foreach (var edge in edges.Values)
            {
                // Only one triangle uses this edge, so it borders open space.
                if (edge.n != 1) continue; // boundary edges only
                var p0 = verts[edge.a];
                var flat = PathPlanner.Flat(verts[edge.b] - p0);
                float len = flat.magnitude;
                if (len < 0.05f) continue;
                flat /= len;
                var cross = Vector3.Cross(Vector3.up, flat);
                // point away from the triangle's far vertex (winding-agnostic)
                if (Vector3.Dot(cross, PathPlanner.Flat(verts[edge.opp] - p0)) > 0) cross = -cross;
                // The first sample is at min(0.5, len/2), then every 1 m: a 3 m edge is probed at
                // 0.5, 1.5 and 2.5; a 0.6 m edge only at 0.3.
                float step = Mathf.Min(0.5f, len * 0.5f);
                for (float d = step; d < len; d += 1f)
                {
                    var p = p0 + flat * d;
                    // Floor at the sample's own height, a given distance outward.
                    bool Probe(float x, out float h) => FloorAt(p + cross * x, p.y, out h)
                        && Mathf.Abs(h - p.y) < 0.2f;
                    // Any floor 0.7 m out, from 0.5 above to 0.3 below the sample height, means
                    // there is no drop here.
                    if (FloorAt(p + cross * 0.7f, p.y, out _)) continue; // no gap: there is floor out there
                    float holeStart = -1f, holeEnd = -1f;
                    // The scan reaches past the widest allowed hole. With maxGap 1.0 it runs to
                    // 1.9 m in 0.1 m steps.
                    for (float x = 0f; x <= 0.7f + maxGap + 0.2f; x += 0.1f)
                    {
                        bool floor = Probe(x, out _);
                        if (holeStart < 0f) { if (!floor) holeStart = x; }
                        else if (floor) { holeEnd = x; break; }
                    }
                    // It needs both a hole and floor beyond it within range. A hole wider than
                    // maxGap is rejected.
                    if (holeStart < 0f || holeEnd < 0f || holeEnd - holeStart > maxGap) continue;
                    // Steps back 0.1 m onto the last floor sample before the hole.
                    var a = p + cross * Mathf.Max(0f, holeStart - 0.1f);
                    var b = p + cross * holeEnd;
                    // a wall across the gap at body height blocks the crossing
                    if (Physics.Linecast(a + Vector3.up * 0.4f, b + cross * 0.3f + Vector3.up * 0.4f,
                        PathPlanner.WorldMask, QueryTriggerInteraction.Ignore))
                        continue;
                    var mid = (a + b) * 0.5f;
                    // Gaps whose midpoints lie within 0.8 m of a kept one are dropped, so a gap
                    // found from several edges or samples is kept once.
                    if (Gaps.Exists(g => (((g.A + g.B) * 0.5f) - mid).sqrMagnitude < 0.8f * 0.8f))
                        continue;
                    Gaps.Add(new Gap { A = a, B = b, Out = cross });
                }
            }
            Plugin.Log.LogInfo($"Small floor gaps the cart can roll over: {Gaps.Count}");
            foreach (var g in Gaps)
                PathPlanner.Verbose($"Gap {g.A} -> {g.B} ({PathPlanner.Flat(g.B - g.A).magnitude:F2}m)");
        }

        private static readonly List<NavMeshLinkData> LinkData = new List<NavMeshLinkData>();
        private static readonly List<NavMeshLinkInstance> LinkInstances = new List<NavMeshLinkInstance>();

        private static void ResolveLinks()
        {
            linksResolved = true;
            LinkData.Clear();
            foreach (var layer in Layers)
            {
                var f = Filter(layer);
                foreach (var g in Gaps)
                {
                    // Cart meshes are eroded by the layer radius, so each end is pushed that far
                    // back from the gap, plus 0.2, before sampling within 0.5.
                    if (NavMesh.SamplePosition(g.A - g.Out * (layer.Radius + 0.2f),
                            out var hitA, 0.5f, f)
                        && NavMesh.SamplePosition(g.B + g.Out * (layer.Radius + 0.2f),
                            out var hitB, 0.5f, f))
                    {
                        LinkData.Add(new NavMeshLinkData
                        {
                            startPosition = hitA.position,
                            endPosition = hitB.position,
                            width = 0f,
                            bidirectional = true,
                            costModifier = -1f,
                            area = 0,
                            agentTypeID = layer.AgentTypeId,
                        });
                    }
                }
            }
            Plugin.Log.LogInfo($"Gap links on cart meshes: {LinkData.Count}");
        }

        internal static void AddBlockedArea(Vector3 pos, float radius)
        {
            Blocked.Add(new BlockedArea { Pos = pos, Radius = radius, Expires = Time.time + Cfg.BlockedAreaLifetime });
            Plugin.Log.LogInfo($"Blocked area at {pos} r={radius:F1} for {Cfg.BlockedAreaLifetime:F0}s");
            pendingRebuild = true;
            // When not Ready, the request stays pending for a later tick.
            Tick(); // start rebuilding now instead of on the next tick
        }

        internal static void Tick()
        {
            // Expired blockades trigger a rebuild without them.
            if (Blocked.RemoveAll(b => b.Expires < Time.time) > 0) pendingRebuild = true;
            // No new bake starts over a running one. pendingRebuild stays set, so a later tick
            // retries.
            if (!pendingRebuild || !Ready) return;
            var surface = GameSurface();
            if (surface == null) return;
            pendingRebuild = false;
            Rebuild(surface);
        }

        private static void Rebuild(NavMeshSurface surface)
        {
            // Copied so blockade boxes never accumulate in baseSources.
            var sources = new List<NavMeshBuildSource>(baseSources);
            foreach (var blocked in Blocked)
            {
                sources.Add(new NavMeshBuildSource
                {
                    shape = NavMeshBuildSourceShape.ModifierBox,
                    transform = Matrix4x4.Translate(blocked.Pos),
                    size = new Vector3(blocked.Radius * 2f, 4f, blocked.Radius * 2f),
                    area = 1, // not walkable
                });
            }
            var bounds = baseBounds;
            foreach (var layer in Layers)
            {
                // Each layer gets its own agent type once and keeps it across bakes.
                if (layer.AgentTypeId < 0)
                    layer.AgentTypeId = NavMesh.CreateSettings().agentTypeID;
                var settings = surface.GetBuildSettings();
                settings.agentTypeID = layer.AgentTypeId;
                settings.agentRadius = layer.Radius;
                // Blockade rebuilds update the existing data in place. Only a rebake after
                // EnsureBaked nulls it creates new data.
                if (layer.Data == null)
                {
                    layer.Data = new NavMeshData(layer.AgentTypeId)
                    {
                        position = surface.transform.position,
                        rotation = surface.transform.rotation,
                    };
                }
                layer.Op = NavMeshBuilder.UpdateNavMeshDataAsync(layer.Data, settings, sources, bounds);
            }
        }

        private static NavMeshSurface GameSurface()
        {
            var generator = LevelGenerator.Instance;
            if (generator == null || !generator.Generated) return null;
            return generator.GetComponent<NavMeshSurface>();
        }

        /// Puts the cart meshes and gap links into the NavMesh world until disposed.
        internal static Scope Use() => new Scope(true);

        internal readonly struct Scope : IDisposable
        {
            private readonly bool active;

            internal Scope(bool open)
            {
                active = Ready;
                // Only the outermost scope adds the meshes and links; nested scopes just count.
                // When the meshes are not Ready at open, active stays false and Dispose skips the
                // decrement, so useDepth stays balanced.
                if (!active || useDepth++ > 0) return;
                foreach (var layer in Layers)
                    layer.Instance = NavMesh.AddNavMeshData(layer.Data);
                // Links are resolved here, after the cart meshes are added, because sampling with
                // a cart filter only finds positions on loaded cart data.
                if (!linksResolved) ResolveLinks();
                foreach (var link in LinkData)
                    LinkInstances.Add(NavMesh.AddLink(link));
            }

            public void Dispose()
            {
                // The last scope to close removes links before meshes and clears LinkInstances, so
                // the next outermost open adds them afresh.
                if (!active || --useDepth > 0) return;
                foreach (var link in LinkInstances) link.Remove();
                LinkInstances.Clear();
                foreach (var layer in Layers) layer.Instance.Remove();
            }
        }
    }
}
