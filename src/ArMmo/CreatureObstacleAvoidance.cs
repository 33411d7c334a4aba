/*
 * Moves a creature toward the player across the ground plane while steering around detected AR
 * planes. Every 0.3 seconds, Refresh turns tracked plane boundaries into world bounds, keeps those
 * within the creature's height band and widens them into rectangles. Step then plans a waypoint
 * route through CreaturePathPlanner and advances a capped distance along it. It returns the new
 * position with y unchanged. The planner treats obstacles as axis-aligned rectangles whose y
 * stands for world z, and routes through their corners with Dijkstra.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

namespace ArMmo
{
    /// <summary>Keeps AR creatures from wading through detected ARPlanes.
    /// ARPlane geometry can expire one by one, so obstacles are remembered until Unity
    /// reports an explicit removal and are re-read from the manager a few times a second.</summary>
    public sealed class CreatureObstacleAvoidance
    {
        private readonly ARPlaneManager planes;
        /// <summary>
        /// Entries survive loss of tracking. They are dropped only when the plane is subsumed or
        /// gone from the manager.
        /// </summary>
        private readonly Dictionary<TrackableId, Bounds> remembered = new Dictionary<TrackableId, Bounds>();
        /// <summary>
        /// Rebuilt from remembered on each Refresh. The route checks and the planner read this
        /// list.
        /// </summary>
        private readonly List<Rect> obstacles = new List<Rect>();
        private readonly List<Vector2> route = new List<Vector2>();
        /// <summary>
        /// Unscaled-time deadlines for the 0.3 second scans and the 0.6 second replan wait. Setting
        /// nextPlan to 0 lifts the wait.
        /// </summary>
        private float nextScan;
        private float nextPlan;
        /// <summary>
        /// Player position the current route was built for, and the index of the next waypoint in
        /// route.
        /// </summary>
        private Vector2 plannedGoal;
        private int waypoint;

        public bool Blocked { get; private set; }
        public bool ClearToPlayer { get; private set; }
        public int SurfaceCount => obstacles.Count;

        public CreatureObstacleAvoidance(ARPlaneManager manager)
        {
            planes = manager;
            // Changes the shared manager to detect both orientations. A null manager leaves the
            // creature with no obstacles.
            if (planes) planes.requestedDetectionMode = PlaneDetectionMode.Horizontal | PlaneDetectionMode.Vertical;
        }

        public Vector3 Step(Vector3 position, Vector3 player, float ground, float height, float radius, float dt)
        {
            // Positions are projected to x and z. Whenever the creature stops or is blocked, the
            // input position comes back unchanged.
            var point = new Vector2(position.x, position.z);
            var goal = new Vector2(player.x, player.z);
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.3f;
                Refresh(ground, height, radius);
                // A creature can brush a blocker while following a waypoint; if the
                // next edge is no longer convex-clear, build a fresh route immediately.
                var routeAt = point;
                for (int i = waypoint; i < route.Count; i++)
                {
                    if (!CreaturePathPlanner.Clear(routeAt, route[i], obstacles))
                    {
                        route.Clear();
                        nextPlan = 0;
                        break;
                    }
                    routeAt = route[i];
                }
            }
            ClearToPlayer = CreaturePathPlanner.Clear(point, goal, obstacles);

            // Stop when already in range with a clear line to the player.
            if (Vector2.Distance(point, goal) <= 2.4f && ClearToPlayer)
            {
                Blocked = false;
                return position;
            }

            // A squared distance of 0.25 means the player must move more than 0.5 units to force a
            // new route.
            bool changedGoal = (goal - plannedGoal).sqrMagnitude > 0.25f;
            if (changedGoal || waypoint >= route.Count)
            {
                // Until nextPlan passes, the creature waits in place and reports Blocked.
                if (Time.unscaledTime < nextPlan) { Blocked = true; return position; }
                plannedGoal = goal;
                nextPlan = Time.unscaledTime + 0.6f;
                waypoint = 0;
                // Find fails when either end is inside an obstacle or no corner route exists.
                if (!CreaturePathPlanner.Find(point, goal, obstacles, route))
                {
                    Blocked = true;
                    return position;
                }
            }
            // Waypoints within 0.05 units (0.0025 squared) count as reached.
            while (waypoint < route.Count && (route[waypoint] - point).sqrMagnitude < 0.0025f)
                waypoint++;
            // The last waypoint is the goal. Reaching it out of range stops this step, and the
            // next call replans because waypoint is past the end.
            if (waypoint >= route.Count)
            {
                Blocked = false;
                return position;
            }

            float distance = Vector2.Distance(point, goal);
            // Speed is 1.15 units per second with dt capped at 0.1, so one call moves at most
            // 0.115. At dt 0.016 the step is 0.0184.
            float maxStep = 1.15f * Mathf.Min(0.1f, Mathf.Max(0, dt));
            // With a clear line, the step stops 2.4 from the player. At distance 2.45 it is at
            // most 0.05.
            if (CreaturePathPlanner.Clear(point, goal, obstacles))
                maxStep = Mathf.Min(maxStep, Mathf.Max(0, distance - 2.4f));
            var to = Vector2.MoveTowards(point, route[waypoint], maxStep);
            // Final protection against a new obstacle appearing along the selected edge.
            if (!CreaturePathPlanner.Clear(point, to, obstacles))
            {
                // Resetting nextPlan lets the next call replan without waiting.
                route.Clear();
                nextPlan = 0;
                Blocked = true;
                return position;
            }
            Blocked = false;
            return new Vector3(to.x, position.y, to.y);
        }

        private void Refresh(float ground, float height, float radius)
        {
            if (planes)
            {
                foreach (var plane in planes.trackables)
                {
                    // A subsumed plane's area belongs to another plane, so its own bounds are
                    // forgotten.
                    if (plane.subsumedBy) { remembered.Remove(plane.trackableId); continue; }
                    // Non-tracking planes keep whatever bounds were last remembered.
                    if (plane.trackingState != TrackingState.Tracking) continue;
                    var boundary = plane.boundary;
                    if (!boundary.IsCreated || boundary.Length < 3) continue;
                    // Boundary points are in the plane's local XZ. Each is transformed to world
                    // space and encapsulated, so a horizontal plane gives a box flat in y.
                    var bounds = new Bounds(plane.transform.TransformPoint(
                        new Vector3(boundary[0].x, 0, boundary[0].y)), Vector3.zero);
                    for (int i = 1; i < boundary.Length; i++)
                        bounds.Encapsulate(plane.transform.TransformPoint(
                            new Vector3(boundary[i].x, 0, boundary[i].y)));
                    remembered[plane.trackableId] = bounds; // plane boundaries mutate
                }
                // Planes that Unity has removed no longer appear in the manager's collection.
                var current = planes.trackables;
                // Removals are collected first because a Dictionary cannot change while its keys
                // are enumerated.
                var removed = new List<TrackableId>();
                foreach (var id in remembered.Keys)
                    if (!current.TryGetTrackable(id, out _)) removed.Add(id);
                foreach (var id in removed) remembered.Remove(id);
            }
            obstacles.Clear();
            // Only surfaces in the height band count. Each is widened by the radius plus 0.12 so
            // the creature's centre can be planned as a point.
            foreach (var bounds in remembered.Values)
                if (CreaturePathPlanner.BlocksHeight(bounds, ground, height))
                    obstacles.Add(CreaturePathPlanner.Expand(bounds, radius + 0.12f));
        }
    }

    /// <summary>Small deterministic planner used by the live movement model and tests.
    /// It accepts only convex world-space safe areas, scans visibility edges, then runs
    /// Dijkstra. It returns no path instead of ever guessing across a boundary.</summary>
    public static class CreaturePathPlanner
    {
        /// <summary>
        /// Uses the slab test over t from 0 to 1, and inclusive edges count as blocked. For a =
        /// (0,0), b = (4,0) and a rect with x 1..2 and y -1..1, the x slab narrows t to 0.25..0.5
        /// and y is parallel and inside, so it returns false. Passing a == b tests whether a point
        /// lies in any rectangle.
        /// </summary>
        public static bool Clear(Vector2 a, Vector2 b, IReadOnlyList<Rect> obstacles)
        {
            foreach (var r in obstacles)
            {
                float t0 = 0, t1 = 1;
                var d = b - a;
                if (Slab(a.x, d.x, r.xMin, r.xMax, ref t0, ref t1) &&
                    Slab(a.y, d.y, r.yMin, r.yMax, ref t0, ref t1)) return false;
            }
            return true;
        }

        private static bool Slab(float p, float d, float min, float max, ref float lo, ref float hi)
        {
            // A near-zero direction is parallel to the slab, so only position matters. Otherwise
            // lo and hi shrink to the overlap of the entry and exit times.
            if (Mathf.Abs(d) < 1e-6f) return p >= min && p <= max;
            var a = (min - p) / d;
            var b = (max - p) / d;
            if (a > b) { var t = a; a = b; b = t; }
            lo = Mathf.Max(lo, a);
            hi = Mathf.Min(hi, b);
            return lo <= hi;
        }

        public static bool Find(Vector2 start, Vector2 goal, IReadOnlyList<Rect> obstacles,
            List<Vector2> route)
        {
            // route receives the waypoints after start, ending at goal. Nodes are start, goal and
            // each rectangle corner pushed out 0.04, kept only if outside every rectangle, which
            // gives at most 130 nodes. Dijkstra picks the cheapest unfinished node by linear scan
            // and tests visibility only for edges that would lower a cost.
            route.Clear();
            if (!Clear(start, start, obstacles) || !Clear(goal, goal, obstacles)) return false;
            if (Clear(start, goal, obstacles)) { route.Add(goal); return true; }
            if (obstacles.Count > 32) return false;

            var nodes = new List<Vector2> { start, goal };
            const float Margin = 0.04f;
            void Add(Vector2 p) { if (Clear(p, p, obstacles)) nodes.Add(p); }
            foreach (var r in obstacles)
            {
                Add(new Vector2(r.xMin - Margin, r.yMin - Margin));
                Add(new Vector2(r.xMin - Margin, r.yMax + Margin));
                Add(new Vector2(r.xMax + Margin, r.yMin - Margin));
                Add(new Vector2(r.xMax + Margin, r.yMax + Margin));
            }

            var cost = new float[nodes.Count];
            var previous = new int[nodes.Count];
            var done = new bool[nodes.Count];
            for (int i = 0; i < nodes.Count; i++) { cost[i] = float.PositiveInfinity; previous[i] = -1; }
            cost[0] = 0;
            for (int pass = 0; pass < nodes.Count; pass++)
            {
                int at = -1;
                float best = float.PositiveInfinity;
                for (int i = 0; i < nodes.Count; i++)
                    if (!done[i] && cost[i] < best) { at = i; best = cost[i]; }
                // No reachable node is left, so the goal is cut off.
                if (at < 0) return false;
                if (at == 1)
                {
                    // Walks previous back from the goal (index 1) to start (index 0), excluding
                    // start, then reverses.
                    for (int i = 1; i != 0; i = previous[i]) route.Add(nodes[i]);
                    route.Reverse();
                    return true;
                }
                done[at] = true;
                for (int i = 0; i < nodes.Count; i++)
                {
                    if (done[i]) continue;
                    float next = best + Vector2.Distance(nodes[at], nodes[i]);
                    if (next >= cost[i] || !Clear(nodes[at], nodes[i], obstacles)) continue;
                    cost[i] = next;
                    previous[i] = at;
                }
            }
            return false;
        }

        /// <summary>
        /// World x and z become the Rect's x and y.
        /// </summary>
        public static Rect Expand(Bounds bounds, float radius) =>
            Rect.MinMaxRect(bounds.min.x - radius, bounds.min.z - radius,
                bounds.max.x + radius, bounds.max.z + radius);

        /// <summary>
        /// With ground 0 and height 1.5, a floor at 0.05 does not block, a table at 0.75 does, and
        /// a ceiling at 2.4 does not.
        /// </summary>
        public static bool BlocksHeight(Bounds surface, float ground, float height) =>
            surface.max.y > ground + 0.2f &&
            surface.min.y < ground + height;
    }
}
