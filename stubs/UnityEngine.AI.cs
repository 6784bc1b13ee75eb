// Stand-in for Unity's navigation (UnityEngine.AI, Unity.AI.Navigation): one unbounded flat walkable
// floor at y = 0 for every agent type, straight-line paths, no edges. Plain: only what the plug-in
// and the host's part call.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }

    public struct NavMeshQueryFilter { public int agentTypeID; public int areaMask; }
    public struct NavMeshHit { public Vector3 position, normal; public float distance; public bool hit; }
    public struct NavMeshTriangulation { public Vector3[] vertices; public int[] indices; }
    public struct NavMeshBuildSettings { public int agentTypeID; public float agentRadius; }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape;
        public Matrix4x4 transform;
        public Vector3 size;
        public int area;
    }

    public struct NavMeshLinkData
    {
        public Vector3 startPosition, endPosition;
        public float width, costModifier;
        public bool bidirectional;
        public int area, agentTypeID;
    }

    public class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    public class NavMeshData : Object
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public NavMeshData() { }
        public NavMeshData(int agentTypeID) { }
    }

    public struct NavMeshDataInstance
    {
        internal object entry;
        public void Remove() => NavMesh.Loaded.Remove(entry);
    }

    public struct NavMeshLinkInstance
    {
        internal object entry;
        public void Remove() => NavMesh.Loaded.Remove(entry);
    }

    public static class NavMesh
    {
        internal static readonly List<object> Loaded = new List<object>();
        static readonly Dictionary<int, float> Radii = new Dictionary<int, float> { { 0, 0.5f } };

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            float d = Mathf.Abs(sourcePosition.y);
            // The filter is ignored here, and any point within maxDistance of y = 0 counts as a
            // hit. Unity samples only the areas and agent type that the filter names.
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z), normal = Vector3.up, distance = d, hit = d <= maxDistance };
            return hit.hit;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = targetPosition, distance = (targetPosition - sourcePosition).magnitude };
            return false;
        }

        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = sourcePosition, distance = float.PositiveInfinity };
            return false;
        }

        /// <summary>
        /// Always empty here, even though the floor is walkable. Unity returns the triangles of the
        /// loaded nav mesh.
        /// </summary>
        public static NavMeshTriangulation CalculateTriangulation() => new NavMeshTriangulation { vertices = new Vector3[0], indices = new int[0] };

        public static NavMeshBuildSettings CreateSettings()
        {
            int id = Radii.Count;
            Radii[id] = 0.5f;
            return new NavMeshBuildSettings { agentTypeID = id, agentRadius = 0.5f };
        }

        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) =>
            new NavMeshBuildSettings { agentTypeID = agentTypeID, agentRadius = Radii.TryGetValue(agentTypeID, out float r) ? r : 0f };

        internal static void SetRadius(int agentTypeID, float radius) => Radii[agentTypeID] = radius;

        public static NavMeshDataInstance AddNavMeshData(NavMeshData data)
        {
            var entry = new object();
            Loaded.Add(entry);
            return new NavMeshDataInstance { entry = entry };
        }

        public static NavMeshLinkInstance AddLink(NavMeshLinkData link)
        {
            var entry = new object();
            Loaded.Add(entry);
            return new NavMeshLinkInstance { entry = entry };
        }
    }

    public static class NavMeshBuilder
    {
        // Done at once: the floor is the same for every agent type.
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings,
            List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            // The sources and bounds are ignored and nothing is built into data. Unity builds the
            // mesh from the sources that fall within the bounds.
            NavMesh.SetRadius(buildSettings.agentTypeID, buildSettings.agentRadius);
            return new AsyncOperation();
        }
    }
}

namespace Unity.AI.Navigation
{
    public enum CollectObjects { All, Volume, Children, MarkedWithModifier }

    public class NavMeshSurface : MonoBehaviour
    {
        public int agentTypeID;
        public NavMeshData navMeshData;
        public CollectObjects collectObjects = CollectObjects.All;
        public Vector3 center, size = new Vector3(10f, 10f, 10f);

        public NavMeshBuildSettings GetBuildSettings() => NavMesh.GetSettingsByID(agentTypeID);
        List<NavMeshBuildSource> CollectSources() => new List<NavMeshBuildSource>();
        Bounds CalculateWorldBounds(List<NavMeshBuildSource> sources) => new Bounds(transform.position, size);
    }
}
