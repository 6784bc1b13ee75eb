using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace PrivoNex.Cart
{
    internal enum Destination { Player, Extraction, Truck, ExtractionOpen }

    // One point on the computed path. Pos is on the navmesh; the flags mark stairs,
    // choke points and doors, and Room is the free space around the point.
    internal struct Waypoint
    {
        public Vector3 Pos;
        public bool Stairs, Choke, Door;
        public float Room;
        public Waypoint(Vector3 pos) { Pos = pos; Stairs = Choke = Door = false; Room = 2.0f; }
    }

    // Stair handling: finds the steep runs in a planned path and rewrites each one
    // onto the stair's centre axis, midway between the flanking navmesh edges, with
    // an entry point before the foot and an exit point past the top.
    internal static class StairsRewriter
    {
        const float SlopeDeg = 15f;
        const float MinRise = 0.4f;
        const int SlopeWindow = 2;    // flag a waypoint if the upcoming rise over two steps is steep

        // Rewrites every stair run in the path, last first so indices stay valid.
        internal static void Rewrite(List<Waypoint> path, CartShape shape, NavMeshQueryFilter f)
        {
            var runs = FindRuns(path);
            for (int i = runs.Count - 1; i >= 0; i--)
                RewriteRun(path, runs[i].s, runs[i].e, shape, f);
        }

        // Runs are maximal stretches of steep-ahead waypoints with a vertical rise.
        static List<(int s, int e)> FindRuns(List<Waypoint> path)
        {
            var runs = new List<(int, int)>();
            int start = -1, last = -1;
            Vector3 runDir = Vector3.zero;
            // Paths with fewer than three waypoints yield no runs.
            for (int i = 0; i + SlopeWindow < path.Count; i++)
            {
                Vector3 d = path[i + SlopeWindow].Pos - path[i].Pos;
                float hd = PathPlanner.Flat(d).magnitude;
                // Example: 0.3 m of rise over 1 m horizontal is about 16.7°, so it counts as
                // steep.
                bool steep = hd > 0.01f && Mathf.Atan2(Mathf.Abs(d.y), hd) * Mathf.Rad2Deg > SlopeDeg;
                Vector3 heading = PathPlanner.Flat(d).normalized;
                // A change of heading by more than 35° starts a new run.
                if (steep && start >= 0 && Vector3.Angle(heading, runDir) <= 35f)
                    last = i + SlopeWindow;
                else
                {
                    if (steep && start < 0) { start = i; runDir = heading; last = i + SlopeWindow; }
                    else if (steep && Vector3.Angle(heading, runDir) > 35f)
                    { AddRun(path, runs, start, i); start = i + 1; runDir = heading; last = i + SlopeWindow; }
                    else if (start >= 0 && i > last + 1) { AddRun(path, runs, start, last); start = -1; }
                }
            }
            if (start >= 0) AddRun(path, runs, start, last);
            return runs;
        }

        static void AddRun(List<Waypoint> path, List<(int s, int e)> runs, int s, int e)
        {
            // A run must actually gain height to be stairs.
            if (Mathf.Abs(path[e].Pos.y - path[s].Pos.y) >= MinRise) runs.Add((s, e));
        }

        // The stair band the run covers: centered on the axis (the midpoint
        // between the flanking walls), spanning along the run's travel line.
        static void RewriteRun(List<Waypoint> path, int s, int e, CartShape shape, NavMeshQueryFilter f)
        {
            Vector3 runStart = path[s].Pos, runEnd = path[e].Pos;
            Vector3 mid = (runStart + runEnd) * 0.5f;

            // Travel direction from the ground's own geometry, measured around the
            // run's midpoint and pointed the way the run goes.
            Vector3 travel = UphillDirection(mid, runEnd - runStart);
            // UphillDirection always points uphill; this turns it the run's way for descending
            // runs.
            if (Vector3.Dot(PathPlanner.Flat(runEnd - runStart), travel) < 0f) travel = -travel;
            // The straight run's chord is the authority when the measured direction
            // strays too far from it.
            Vector3 chord = PathPlanner.Flat(runEnd - runStart);
            if (chord.magnitude > 0.5f && Vector3.Angle(travel, chord) > 45f)
                travel = chord.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, travel);
            // A side with no navmesh edge within 6 m counts as 6. Example: toN 0.6, toP 1.4 moves
            // the centre 0.4 m toward +side.
            float toN = NavMesh.Raycast(mid, mid - side * 6f, out NavMeshHit nHit, f) ? nHit.distance : 6f;
            float toP = NavMesh.Raycast(mid, mid + side * 6f, out NavMeshHit pHit, f) ? pHit.distance : 6f;
            Vector3 center = mid + side * ((toP - toN) * 0.5f);

            float Along(Vector3 p) => Vector3.Dot(PathPlanner.Flat(p - center), travel);
            Vector3 At(float a, float y)
            {
                Vector3 p = center + travel * a;
                p.y = y;
                return p;
            }

            // With HalfLength 1.2, entry sits 2.0 m before the foot and exit 1.7 m past the top.
            float footAlong = Along(runStart), align = shape.HalfLength + 0.8f;
            float topAlong = Along(runEnd), exit = shape.HalfLength + 0.5f;
            // Run waypoints at the foot's height move the span's start up to them,
            // those at the landing's height move its end back to them.
            for (int i = s; i <= e; i++)
            {
                float a = Along(path[i].Pos);
                // The last foot-height point and the first landing-height point, within 0.15 m,
                // bound the span.
                if (Mathf.Abs(path[i].Pos.y - runStart.y) < 0.15f) footAlong = Mathf.Max(footAlong, a);
                if (Mathf.Abs(path[i].Pos.y - runEnd.y) < 0.15f) topAlong = Mathf.Min(topAlong, a);
            }
            // Measured-span sanity: if the span is too short for the rise, fall back
            // to the run's endpoints; if that is still too short, only flag the run.
            float rise = Mathf.Abs(runEnd.y - runStart.y);
            // Example: a 2 m rise needs at least 1.6 m of span.
            if (topAlong - footAlong < rise * 0.8f)
            {
                footAlong = Along(runStart);
                topAlong = Along(runEnd);
            }
            if (topAlong - footAlong < rise * 0.8f) { Flag(path, s, e); return; }

            // The wrapper spans the run plus entry/exit along the axis; neighbouring
            // waypoints inside it are replaced together with the run.
            float yMin = Mathf.Min(runStart.y, runEnd.y) - 0.3f, yMax = Mathf.Max(runStart.y, runEnd.y) + 0.3f;
            bool OnWrapper(Vector3 p)
            {
                float a = Along(p);
                return a >= footAlong - align - 0.25f && a <= topAlong + exit + 0.25f
                    && Mathf.Abs(Vector3.Dot(PathPlanner.Flat(p - center), side)) < 1.5f
                    && p.y >= yMin && p.y <= yMax;
            }
            var curve = new List<(float a, float y, float off, bool fixedPt, Vector3 src)>();
            curve.Add((footAlong - align, runStart.y, -align, true, default));
            for (int i = s; i <= e; i++)
                curve.Add((Along(path[i].Pos), path[i].Pos.y, 0f, false, path[i].Pos));
            curve.Add((topAlong + exit, runEnd.y, exit, true, default));

            // The first and last waypoints are never replaced; the replaced range can only grow
            // outward while neighbours lie inside the wrapper.
            int rs = Mathf.Max(s, 1), re = Mathf.Min(e, path.Count - 2);
            while (rs > 1 && OnWrapper(path[rs - 1].Pos)) rs--;
            while (re < path.Count - 2 && OnWrapper(path[re + 1].Pos)) re++;

            // Clip limits exist only when the replaced range reaches a path endpoint, so no
            // written point lands more than 0.1 m beyond that endpoint along the axis.
            float clipLo = rs - 1 == 0 ? Along(path[0].Pos) : float.MinValue;
            float clipHi = re + 1 == path.Count - 1 ? Along(path[path.Count - 1].Pos) : float.MaxValue;

            // Run waypoints are snapped onto the axis; the entry and exit points are
            // placed as far out as the mesh and a clear segment to the run allow.
            var written = new List<Waypoint>();
            foreach (var (a, y, off, fixedPt, src) in curve)
            {
                if (a < clipLo - 0.1f || a > clipHi + 0.1f) continue; // beyond the path's own start or end
                if (!fixedPt)
                {
                    // The snapped axis point is used only within 0.5 m of the original height;
                    // otherwise the original point is kept.
                    written.Add(new Waypoint(Snap(At(a, y), f, out Vector3 stepAxis)
                        && Mathf.Abs(stepAxis.y - y) < 0.5f ? stepAxis : src) { Stairs = true });
                }
                else
                {
                    // wrapA is the foot or top position on the axis, since off is -align for the
                    // entry and exit for the exit.
                    float wrapA = a - off;
                    Vector3 wrapAxis = At(wrapA, y);
                    // Tries the full offset, then 60% and 30% of it; if no candidate snaps within
                    // 0.3 m and has a clear segment, that entry or exit point is left out.
                    foreach (float frac in new[] { 1f, 0.6f, 0.3f })
                    {
                        Vector3 cand = At(wrapA + off * frac, y);
                        if (!Snap(cand, f, out Vector3 wp)
                            || PathPlanner.Flat(wp - cand).magnitude > 0.3f) continue;
                        // The segment always runs in travel order: entry to foot, or top to exit.
                        bool clear = off < 0f
                            ? PathPlanner.SegmentClear(wp, wrapAxis, shape, 0.3f, 0.9f)
                            : PathPlanner.SegmentClear(wrapAxis, wp, shape, 0.3f, 0.9f);
                        if (!clear) continue;
                        written.Add(new Waypoint(wp) { Stairs = true });
                        break;
                    }
                }
            }

            // With both endpoints held fixed the clamped range can come out empty; then the path
            // is left unchanged.
            if (rs > re) return;
            path.RemoveRange(rs, re - rs + 1);
            path.InsertRange(rs, written);
            PathPlanner.Verbose($"Stairs {(runEnd.y > runStart.y ? "up" : "down")}: {written.Count} centered waypoints, rise {rise:F1}m, run {topAlong - footAlong:F1}m");
        }

        // Uphill direction of the ground around the run's midpoint: 24-direction
        // ring probe (0.8 m out, 2 m above, straight down). Downhill is the
        // diametric bearing, so one pass measures both ways.
        // The biggest drop wins; flat ground falls back to the run's own direction.
        static Vector3 UphillDirection(Vector3 mid, Vector3 fallback)
        {
            const int rays = 24;
            float[] h = new float[rays];
            for (int i = 0; i < rays; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, i * 360f / rays, 0f) * Vector3.forward;
                // Any probe that finds no ground within 4 m of its 2 m start falls back to the
                // run's direction.
                if (!Physics.Raycast(mid + dir * 0.8f + Vector3.up * 2f, Vector3.down,
                        out RaycastHit hit, 4f, PathPlanner.WorldMask, QueryTriggerInteraction.Ignore))
                    return Fallback(fallback);
                h[i] = hit.point.y;
            }
            int best = 0;
            float bestDrop = float.MinValue;
            for (int i = 0; i < rays; i++)
            {
                // Height at bearing i minus the opposite bearing; the largest difference gives the
                // uphill bearing.
                float drop = h[i] - h[(i + rays / 2) % rays];
                if (drop > bestDrop) { bestDrop = drop; best = i; }
            }
            // Needs at least 0.2 m across the 1.6 m probe diameter.
            return bestDrop >= 0.2f
                ? Quaternion.Euler(0f, best * 360f / rays, 0f) * Vector3.forward
                : Fallback(fallback);
        }

        static Vector3 Fallback(Vector3 d)
        {
            Vector3 flat = PathPlanner.Flat(d).normalized;
            // The fallback also points uphill, flipped when d descends.
            return d.y < 0f ? -flat : flat;
        }

        static bool Snap(Vector3 p, NavMeshQueryFilter f, out Vector3 onMesh)
        {
            bool hit = NavMesh.SamplePosition(p, out NavMeshHit nh, 1f, f);
            onMesh = nh.position;
            return hit;
        }

        static void Flag(List<Waypoint> path, int s, int e)
        {
            // Waypoint is a struct, so the list element is copied and must be written back.
            for (int i = s; i <= e; i++) { var w = path[i]; w.Stairs = true; path[i] = w; }
        }
    }
}
