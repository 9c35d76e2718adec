// Stand-in for Unity's physics (no physics engine here): colliders with world bounds from their transform, remembered ignored collider pairs, and the project's layer table.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly } }
// An empty namespace leaves no trace in the assembly, so each holds one internal marker type.
namespace UnityEngine.AddressableAssets { internal static class Marker { } }
namespace UnityEngine.Assertions { internal static class Marker { } }

namespace UnityEngine
{
    // A disabled collider, or one on an inactive object, has empty bounds, as in Unity.
    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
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

    // direction: 0 X, 1 Y, 2 Z, the capsule's long axis.
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Bounds Box
        {
            get
            {
                float d = 2f * radius, l = Mathf.Max(height, d);
                return Renderer.WorldBox(transform, center, new Vector3(direction == 0 ? l : d, direction == 1 ? l : d, direction == 2 ? l : d));
            }
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;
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
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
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
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }
}
