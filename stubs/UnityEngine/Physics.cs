// Stand-in for Unity's physics (no physics engine here): colliders with world bounds from their transform, remembered ignored collider pairs, and the project's layer table.
using System.Collections.Generic;

namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly } }
// An empty namespace leaves no trace in the assembly, so each holds one internal marker type.
namespace UnityEngine.AddressableAssets { internal static class Marker { } }
namespace UnityEngine.Assertions { internal static class Marker { } }

namespace UnityEngine
{
    // A disabled collider, or one on an inactive object, has empty bounds, as in Unity.
    public class Collider : Component
    {
        public bool enabled = true;
        public Bounds bounds => enabled && gameObject.activeInHierarchy ? Box : default;
        internal virtual Bounds Box => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds Box => Renderer.WorldBox(transform, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds Box
        {
            get { Vector3 s = transform.lossyScale; float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r)); }
        }
    }

    public static class Physics
    {
        static readonly HashSet<(int, int)> ignored = new();
        static (int, int) Pair(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (!collider1 || !collider2) { Debug.LogError("Ignore collision failed. Both colliders need to be activated when calling this IgnoreCollision"); return; }
            if (ignore) ignored.Add(Pair(collider1, collider2)); else ignored.Remove(Pair(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => collider1 && collider2 && ignored.Contains(Pair(collider1, collider2));
    }

    public struct LayerMask
    {
        // Stand-in: the project's layer table (Unity's built-in layers and the game's own); unnamed slots are null.
        public static readonly string[] layerNames = new string[32];
        static LayerMask()
        {
            string[] named = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "World", "Ragdoll", "Debris",
                "CollideWithCharacterHullOnly", "CommandBodyOnly", "EntityPrecise", "Projectile", "Pickups", "NoCollision", "FakeActor" };
            named.CopyTo(layerNames, 0);
        }
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? layerNames[layer] ?? "" : "";
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : System.Array.IndexOf(layerNames, layerName);
    }
}
