using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace PrivoNex.Cart;

/// <summary>
/// Plans a route for the cart on the cart navigation meshes, then densifies, repairs and
/// validates it against the cart's real size before handing it to the mover.
/// </summary>
internal static class PathPlanner
{
    internal static readonly int WorldMask = LayerMask.GetMask("Default");
    internal static readonly int DoorMask = LayerMask.GetMask("PhysGrabObjectHinge");
    private static readonly NavMeshPath NavPath = new NavMeshPath();
    private static readonly NavMeshPath AltPath = new NavMeshPath();
    private const float DenseStep = 0.5f;
    private const float StepClearance = 0.3f;
    private const float StairsStepClearance = 0.45f; // higher box bottom on stair legs
    private const float MaxOffMeshLeg = 10f;
    private const float ChokeWidth = 0.5f;
    /// <summary>
    /// Sides alternate and the magnitude grows, so the smallest move is always tried first.
    /// </summary>
    private static readonly float[] NudgeOffsets = { 0.2f, -0.2f, 0.4f, -0.4f, 0.6f, -0.6f };

    /// <summary>
    /// Tries the meshes from most permissive to the game mesh and keeps the route whose end lies
    /// closest to the goal. The route is finished off-mesh when needed, pushed off walls,
    /// densified, rewritten for stairs, validated and marked for chokes.
    /// </summary>
    internal static PlanResult Plan(Vector3 from, Vector3 to, CartShape shape)
    {
        var r = new PlanResult();
        // Every NavMesh query below runs inside this scope.
        using (CartNavMesh.Use())
        {
            List<Vector3> raw = null;
            var usedFilter = CartNavMesh.TightFilter;
            string usedMeshName = null;
            // Starts at MaxValue so the first usable attempt is always taken.
            float partialLeft = float.MaxValue;

            var candidates = new List<(List<Vector3> corners, NavMeshQueryFilter f, string name, float length)>();
            var attempts = new[]
            {
                (CartNavMesh.ComfortableFilter, "comfortable"),
                (CartNavMesh.TightFilter, "tight"),
                (CartNavMesh.SqueezeFilter, "squeeze"),
                (CartNavMesh.GameFilter, "game"),
            };
            foreach (var (f, mname) in attempts)
            {
                // Both ends must sample onto this filter's mesh, or the mesh is skipped.
                if (!Sample(from, f, out var a) || !Sample(to, f, out var b)) continue;
                if (!NavMesh.CalculatePath(a, b, f, NavPath) || NavPath.status == NavMeshPathStatus.PathInvalid || NavPath.corners.Length < 2) continue;
                var corners = new List<Vector3>(NavPath.corners);
                if (NavPath.status == NavMeshPathStatus.PathComplete) { candidates.Add((corners, f, mname, Length(corners))); continue; }
                TryStartsAround(from, b, f, mname, candidates);
                // Leftover is the straight 3D distance from the route's end to the requested goal.
                float left = (to - NavPath.corners[^1]).magnitude;
                // Keep the route that ends closest to the goal.
                if (candidates.Count == 0 && left < partialLeft)
                {
                    partialLeft = left;
                    raw = new List<Vector3>(NavPath.corners);
                    usedFilter = f;
                    usedMeshName = mname;
                    r.Partial = true;
                }
            }

            if (candidates.Count > 0)
            {
                // First candidate whose route length is within 25% plus 4m of the shortest one.
                float shortest = float.MaxValue;
                foreach (var c in candidates) shortest = Mathf.Min(shortest, c.length);
                var best = candidates.Find(c => c.length <= shortest * 1.25f + 4f);
                raw = best.corners;
                usedFilter = best.f;
                usedMeshName = best.name;
                r.Partial = false;
                partialLeft = 0f;
            }
            // Null only when no mesh produced a usable path.
            if (raw == null)
            {
                r.Error = "start or goal is too far from any walkable area";
                return r;
            }
            Verbose($"Base path on {usedMeshName} mesh: {raw.Count} corners{(r.Partial ? $" (partial, {partialLeft:F1}m short)" : "")}");

            // A partial route may gain an off-mesh final leg before the other passes run.
            if (r.Partial) TryOffMeshFinish(raw, to, shape, r);
            PushCornersOffWalls(raw, usedFilter);
            // Dense waypoints, heights snapped to the mesh where it lies right below them.
            var path = Densify(raw, usedFilter);

            // Runs after Densify because it works on waypoints, not corners.
            StairsRewriter.Rewrite(path, shape, usedFilter);

            // Close the gap between the cart and the mesh start with a straight leg.
            var gap = Flat(path[0].Pos - from);
            // A gap of 0.3m or less is left alone. Longer legs start at the cart itself, which the
            // validator skips when under 1.5m.
            if (gap.magnitude > StepClearance) path.Insert(0, new Waypoint(from));

            // On rejection no Path is set, and FailPoint is the midpoint of the blocked segment.
            if (!ValidateAndRepair(path, shape, usedFilter, out var failAt, out var tooNarrow)) { r.Error = $"segment blocked for a cart this size near {failAt}"; r.FailPoint = failAt; r.TooNarrow = tooNarrow; return r; }

            // Runs last, so waypoints inserted by repairs are marked too.
            MarkChokes(path, shape, usedFilter);
            r.Path = path;
        }
        return r;
    }

    internal static float Length(List<Vector3> pts)
    {
        float s = 0f;
        for (int i = 1; i < pts.Count; i++) s += (pts[i] - pts[i - 1]).magnitude;
        return s;
    }

    /// <summary>
    /// Probes start points around the cart for a complete onward route to the goal.
    /// </summary>
    private static void TryStartsAround(Vector3 from, Vector3 goal, NavMeshQueryFilter f, string name,
        List<(List<Vector3> corners, NavMeshQueryFilter f, string name, float length)> candidates)
    {
        foreach (var rad in new[] { 1.5f, 3f })
            for (int deg = 0; deg < 8; deg++)
            {
                var p = from + Quaternion.Euler(0f, deg * 45f, 0f) * Vector3.forward * rad;
                if (!NavMesh.SamplePosition(p, out var hit, 1f, f)) continue;
                // Candidates more than 0.4m above or below the cart are on another floor.
                if (Mathf.Abs(hit.position.y - from.y) > 0.4f) continue;
                // Only start points visible from the cart are considered.
                if (Physics.Linecast(from + Vector3.up * 0.5f, hit.position + Vector3.up * 0.5f, WorldMask, QueryTriggerInteraction.Ignore)) continue;
                if (NavMesh.CalculatePath(hit.position, goal, f, AltPath) && AltPath.status == NavMeshPathStatus.PathComplete)
                {
                    var corners = new List<Vector3>(AltPath.corners);
                    candidates.Add((corners, f, name, Length(corners)));
                    return;
                }
            }
    }

    /// <summary>
    /// Finishes a partial route with a straight leg to the floor below the goal, when that leg
    /// is between the step clearance and <see cref="MaxOffMeshLeg"/> long and clear for the
    /// cart's size.
    /// </summary>
    private static void TryOffMeshFinish(List<Vector3> corners, Vector3 goal, CartShape shape, PlanResult r)
    {
        // The ray starts 0.5m above the goal and reaches 2.5m below it. Without a hit, the goal is
        // kept as given.
        if (Physics.Raycast(goal + Vector3.up * 0.5f, Vector3.down, out var floorHit, 3f, WorldMask, QueryTriggerInteraction.Ignore))
            goal = floorHit.point;
        var end = corners[^1];
        var d = Flat(goal - end).magnitude;
        // A leg of 0.3m or less is not worth adding, and one over 10m is not trusted without mesh.
        if (d < StepClearance || d > MaxOffMeshLeg) return;
        // No mesh backs the straight leg: check it with the cart's hull.
        if (!SegmentClear(end, goal, shape, StepClearance, 0.9f))
        {
            Verbose($"Off-mesh finish {end} -> {goal} blocked for the cart's size.");
            return;
        }
        corners.Add(goal);
        r.Partial = false;
        Verbose($"Off-mesh finish: +{d:F1}m straight to {goal}");
    }

    /// <summary>Finds walkable floor on the game mesh at least 1m below the point.</summary>
    internal static bool FloorBelow(Vector3 p, out Vector3 floor)
    {
        using (CartNavMesh.Use())
        {
            foreach (var dist in new[] { 1.5f, 2.5f, 4f, 6f })
                if (NavMesh.SamplePosition(p + Vector3.down * dist, out var hit, 3f, CartNavMesh.GameFilter) && hit.position.y < p.y - 1f)
                { floor = hit.position; return true; }
        }
        floor = p;
        return false;
    }

    internal static bool Sample(Vector3 p, NavMeshQueryFilter f, out Vector3 onMesh)
    {
        // Radii 0.5, 1, 2, 4 and 8m. The 1.5m height limit rejects mesh on other floors.
        for (float rad = 0.5f; rad <= 8f; rad *= 2f)
            if (NavMesh.SamplePosition(p, out var hit, rad, f) && Mathf.Abs(hit.position.y - p.y) < 1.5f) { onMesh = hit.position; return true; }
        onMesh = p;
        return false;
    }

    /// <summary>
    /// Moves interior corners away from the mesh border, as long as each step gains distance to
    /// the border and the legs to the neighbouring corners stay on the mesh.
    /// </summary>
    private static void PushCornersOffWalls(List<Vector3> corners, NavMeshQueryFilter f)
    {
        const float inset = 0.35f;
        // The first and last corners are never moved.
        for (int i = 1; i < corners.Count - 1; i++)
        {
            var c = corners[i];
            for (int iter = 0; iter < 3; iter++)
            {
                if (!NavMesh.FindClosestEdge(c, out var wall, f)) break;
                if (wall.distance >= inset) break;
                // Step the corner off the border and snap it back onto the mesh.
                if (!NavMesh.SamplePosition(c + wall.normal * (inset - wall.distance), out var snap, StepClearance, f)) break;
                // Each step must strictly increase the distance to the border, or the loop stops.
                if (!NavMesh.FindClosestEdge(snap.position, out var snapEdge, f) || snapEdge.distance <= wall.distance) break;
                // Both legs to the neighbouring corners must stay on the mesh.
                if (NavMesh.Raycast(corners[i - 1], snap.position, out _, f) || NavMesh.Raycast(snap.position, corners[i + 1], out _, f)) break;
                c = snap.position;
            }
            // Written back once, after at most three steps.
            corners[i] = c;
        }
    }

    /// <summary>Corners -> waypoint chain at <see cref="DenseStep"/>m, heights re-snapped to the mesh where it lies right below.</summary>
    private static List<Waypoint> Densify(List<Vector3> corners, NavMeshQueryFilter f)
    {
        var path = new List<Waypoint> { new Waypoint(corners[0]) };
        for (int i = 1; i < corners.Count; i++)
        {
            var a = corners[i - 1]; var b = corners[i];
            // For example, a 1.2m leg gives ceil(2.4) = 3 steps of 0.4m. A vertical or zero-length
            // leg still adds one point.
            int n = Mathf.Max(1, Mathf.CeilToInt(Flat(b - a).magnitude / DenseStep));
            for (int s = 1; s <= n; s++)
            {
                var p = Vector3.Lerp(a, b, (float)s / n);
                // The last point (s == n) is the corner and keeps its height. Snapping needs under
                // 0.2m of horizontal drift, so mesh on another level is not used.
                if (s < n && NavMesh.SamplePosition(p, out var hit, 1f, f) && Flat(hit.position - p).magnitude < 0.2f)
                    p.y = hit.position.y;
                path.Add(new Waypoint(p));
            }
        }
        return path;
    }

    /// <summary>
    /// Verifies every segment fits with the cart's box hull; tries small side nudges first and a
    /// square line-up to a passable gap after that. A segment nothing repairs rejects the route,
    /// flagged too narrow when the measured gap is smaller than the cart. Returns the offending
    /// segment point for logging.
    /// </summary>
    private static bool ValidateAndRepair(List<Waypoint> path, CartShape shape, NavMeshQueryFilter f, out Vector3 failAt, out bool tooNarrow)
    {
        failAt = default;
        tooNarrow = false;
        for (int i = 0; i < path.Count - 1; i++)
        {
            // Stair legs use a higher box bottom and a narrower box.
            bool stepSeg = path[i].Stairs || path[i + 1].Stairs;
            float stepClear = stepSeg ? StairsStepClearance : StepClearance;
            float stepScale = stepSeg ? 0.8f : 0.9f;
            if (SegmentClear(path[i].Pos, path[i + 1].Pos, shape, stepClear, stepScale)) continue;
            // A short first leg starts at the cart itself and is not checked.
            if (i == 0 && Flat(path[1].Pos - path[0].Pos).magnitude < 1.5f) continue;

            // Moves the far end first, then the near end. Nudges check with the default clearance
            // and width.
            if (TryNudge(path, i + 1, shape, f)) continue;
            if (TryNudge(path, i, shape, f)) continue;
            // Recast to get the hit point for the line-up pivot and the warning.
            SegmentHit(path[i].Pos, path[i + 1].Pos, shape, out var hitInfo, stepClear, stepScale);

            if (TryStraighten(path, i, hitInfo.point, shape, f, stepClear, stepScale, out float gap)) continue;

            // A gap of 0 means no opening was measured, so the route is not flagged narrow. For
            // example, HalfWidth 0.6 at scale 0.9 is too narrow below 1.08m.
            tooNarrow = gap > 0f && gap < 2f * shape.HalfWidth * stepScale;
            failAt = (path[i].Pos + path[i + 1].Pos) * 0.5f;
            Plugin.Log.LogWarning($"Route rejected: segment {i} ({path[i].Pos} -> {path[i + 1].Pos}) hits '{(hitInfo.collider ? hitInfo.collider.name : "?")}' at {hitInfo.point}"
                + (gap > 0f ? $", gap {gap:F2}m for a {2f * shape.HalfWidth:F2}m cart." : "."));
            return false;
        }
        return true;
    }

    /// <summary>Small lateral moves of the waypoint <paramref name="idx"/> so that both legs [<paramref name="idx"/>-1, <paramref name="idx"/>, <paramref name="idx"/>+1] clear (inner waypoints only).</summary>
    private static bool TryNudge(List<Waypoint> path, int idx, CartShape shape, NavMeshQueryFilter f)
    {
        // Endpoints are never moved.
        if (idx <= 0 || idx >= path.Count - 1) return false;
        var prev = path[idx - 1].Pos; var next = path[idx + 1].Pos;
        // The side direction is horizontal and perpendicular to the prev-to-next chord.
        var axis = Flat(next - prev).normalized;
        var side = Vector3.Cross(Vector3.up, axis);
        foreach (float off in NudgeOffsets)
        {
            var cand = path[idx].Pos + side * off;
            if (!NavMesh.SamplePosition(cand, out var hit, StepClearance, f)) continue;
            cand = hit.position;
            bool ok = !NavMesh.Raycast(prev, cand, out _, f)
                && !NavMesh.Raycast(cand, next, out _, f)
                && SegmentClear(prev, cand, shape) && SegmentClear(cand, next, shape);
            if (!ok) continue;
            var w = path[idx]; w.Pos = cand; path[idx] = w;
            Verbose($"Nudged waypoint {idx} by {off:F1}m for clearance");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Last resort for a blocked segment: measure the opening around the hit point and insert
    /// square line-up waypoints in front of and/or behind it, when the opening is wide enough
    /// for the cart and the new legs are clear.
    /// </summary>
    private static bool TryStraighten(List<Waypoint> path, int i, Vector3 hitPoint, CartShape shape, NavMeshQueryFilter f, float clear, float widthScale, out float gap)
    {
        gap = 0f;
        var a = path[i].Pos; var b = path[i + 1].Pos;
        var axis = b - a;
        // A zero hit point is what an unfilled RaycastHit carries, so it counts as no blocker.
        if (axis.sqrMagnitude < 0.01f || hitPoint == Vector3.zero) return false;
        // Pivot: the hit projected onto the segment, at a height between step clearance and 1.2m.
        var l = a + axis * Mathf.Clamp01(Vector3.Dot(hitPoint - a, axis) / axis.sqrMagnitude);
        // For example, with clearance 0.3 the pivot lies between 0.3m and 1.2m above the projected
        // point.
        var pivot = new Vector3(l.x, Mathf.Clamp(hitPoint.y, l.y + StepClearance, l.y + 1.2f), l.z);

        // Probe a fan of rays around the blocker to find the nearest surface in any direction.
        const int fan = 36;
        var dists = new Vector3?[fan];
        int nearestIdx = -1; float nearestDist = float.MaxValue;
        for (int d = 0; d < fan; d++)
        {
            // 36 rays, one every 10 degrees.
            float ang = d * Mathf.PI * 2f / fan;
            var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            // Rays reach 2m, so only openings up to about 4m wide can be measured.
            if (Physics.Raycast(pivot, dir, out var h, 2f, WorldMask, QueryTriggerInteraction.Ignore))
            {
                dists[d] = h.point;
                if (h.distance < nearestDist) { nearestDist = h.distance; nearestIdx = d; }
            }
        }
        if (nearestIdx < 0) return false;

        // Pick the nearest hit on the opposite side, outside a cone around the nearest one.
        const int halfCone = 13; // half cone width in rays (~130 deg)
        Vector3? opposite = null;
        float bestOpDist = float.MaxValue;
        for (int d = 0; d < fan; d++)
        {
            // Index distance wraps around the circle. For example, rays 35 and 1 are 2 steps
            // apart, not 34.
            int diff = Mathf.Abs(d - nearestIdx) % fan;
            if (Mathf.Min(diff, fan - diff) < halfCone) continue;
            if (!dists[d].HasValue) continue;
            var dd = Flat(dists[d].Value - pivot).magnitude;
            if (dd < bestOpDist) { bestOpDist = dd; opposite = dists[d]; }
        }
        if (!opposite.HasValue) return false;

        // The opening must be wide enough for the cart at this width scale.
        var near = dists[nearestIdx].Value; var far = opposite.Value;
        gap = Flat(far - near).magnitude;
        if (gap < 2f * shape.HalfWidth * widthScale) return false;

        var axisOpening = Flat(far - near).normalized;
        var right = Vector3.Cross(Vector3.up, axisOpening);
        // Points "right" along the segment, so -right is the approach side and +right the exit.
        if (Vector3.Dot(right, axis) < 0f) right = -right; // square-to far (side with forward progress)
        // Height comes from the segment's projection point, not from the wall hits.
        var center = (near + far) * 0.5f; center.y = l.y;

        // Square points sit half the cart length plus 0.4m or 0.9m off the opening, so the cart is
        // lined up before it enters.
        foreach (float sq in new[] { shape.HalfLength + 0.4f, shape.HalfLength + 0.9f })
        {
            // The near point must lie over 0.1m past a along right, and the far point over 0.1m
            // short of b.
            bool nearOk = SampleNear(center - right * sq, f, out var sqNear) && Vector3.Dot(sqNear - a, right) > 0.1f;
            bool farOk = SampleNear(center + right * sq, f, out var sqFar) && Vector3.Dot(b - sqFar, right) > 0.1f;
            // Prefer going through the opening, but one clear square point is useful progress.
            foreach (var sequence in new[] {
                nearOk && farOk ? new[] { sqNear, sqFar } : null,
                nearOk ? new[] { sqNear } : null,
                farOk ? new[] { sqFar } : null })
            {
                if (sequence == null) continue;
                bool ok = true; var prev = a;
                foreach (var sp in sequence) { ok &= SegmentClear(prev, sp, shape, clear, widthScale); prev = sp; }
                if (!ok || !SegmentClear(prev, b, shape, clear, widthScale)) continue;
                for (int k = 0; k < sequence.Length; k++)
                    path.Insert(i + 1 + k, new Waypoint(sequence[k]) { Stairs = path[i].Stairs });
                Verbose($"Lined up square to a {gap:F2}m gap with {sequence.Length} waypoint(s)");
                return true;
            }
        }
        return false;
    }

    private static bool SampleNear(Vector3 p, NavMeshQueryFilter f, out Vector3 onMesh)
    {
        // The sample must land within 0.3m horizontally of the requested point.
        bool ok = NavMesh.SamplePosition(p, out var hit, 0.5f, f) && Flat(hit.position - p).magnitude < StepClearance;
        onMesh = ok ? hit.position : p;
        return ok;
    }

    /// <summary>True when nothing is in the way of the cart's box along the segment.</summary>
    internal static bool SegmentClear(Vector3 a, Vector3 b, CartShape shape, float stepClearance = StepClearance, float widthScale = 0.9f)
        => !SegmentHit(a, b, shape, out _, stepClearance, widthScale);

    /// <summary>
    /// Box cast along the segment with the cart's half width scaled by
    /// <paramref name="widthScale"/>, from <paramref name="stepClearance"/> above the floor up to
    /// the cart's height; true when it hits the world.
    /// </summary>
    internal static bool SegmentHit(Vector3 a, Vector3 b, CartShape shape, out RaycastHit hit, float stepClearance = StepClearance, float widthScale = 0.9f)
    {
        hit = default;
        var axis = b - a;
        float len = axis.magnitude;
        // Legs under 1cm count as clear, which also keeps LookRotation away from a zero vector.
        if (len < 0.01f) return false;
        // For example, Height 1.0 and clearance 0.3 give halfH 0.35, a box from 0.3m to 1.0m above
        // a. The 0.1 minimum keeps a box when the cart is lower than the clearance.
        float halfH = Mathf.Max(0.1f, (shape.Height - stepClearance) * 0.5f);
        // The box is only 0.1m deep, since the cast distance covers the length.
        var half = new Vector3(shape.HalfWidth * widthScale, halfH, 0.05f);
        var center = a + Vector3.up * (stepClearance + halfH);
        return Physics.BoxCast(center, half, axis / len, out hit, Quaternion.LookRotation(axis), len, WorldMask, QueryTriggerInteraction.Ignore);
    }

    private static void MarkChokes(List<Waypoint> path, CartShape shape, NavMeshQueryFilter f)
    {
        // Adds twice the filter radius minus the cart half width to the measured room. For
        // example, radius 0.8 and half width 0.6 add 0.4m. A smaller radius subtracts.
        float reserve = 2f * (CartNavMesh.RadiusOf(f) - shape.HalfWidth);
        for (int i = 0; i < path.Count; i++)
        {
            var w = path[i];
            // Neighbours are clamped, so end waypoints use a one-sided direction.
            var axis = Flat(path[Mathf.Min(i + 1, path.Count - 1)].Pos - path[Mathf.Max(i - 1, 0)].Pos).normalized;
            w.Door = Physics.CheckSphere(w.Pos + Vector3.up * 0.8f, shape.HalfWidth + 0.4f, DoorMask, QueryTriggerInteraction.Ignore);
            // Coincident neighbours give a zero axis and get 2m. Room is never negative.
            w.Room = axis != Vector3.zero ? Mathf.Max(0f, SideRoom(w.Pos, Vector3.Cross(Vector3.up, axis), f) + reserve) : 2f;
            w.Choke = w.Door || w.Room < ChokeWidth;
            path[i] = w;
        }
    }

    private static float SideRoom(Vector3 p, Vector3 side, NavMeshQueryFilter f)
        => Room(p, side, f) + Room(p, -side, f);

    internal static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

    /// <summary>Route diagnostics: to the plugin log with "Debug Log" on, otherwise only to the
    /// session log file.</summary>
    internal static void Verbose(string msg)
    {
        // LogInfo also reaches the session file through the listener, tagged "log".
        if (Cfg.DebugLog.Value) Plugin.Log.LogInfo(msg);
        else DiagLog.Write("verbose", msg);
    }

    private static float Room(Vector3 p, Vector3 dir, NavMeshQueryFilter f)
    {
        // Each side is capped at 2m, so SideRoom is at most 4m.
        if (!NavMesh.Raycast(p, p + dir * 2f, out var hit, f)) return 2f;
        return hit.distance;
    }
}

internal class PlanResult
{
    public List<Waypoint> Path;
    public bool Partial;
    public string Error;
    public Vector3? FailPoint;
    public bool TooNarrow;
}
