// Stand-in for the Unity engine (UnityEngine): physics reduced to a flat ground plane at
// Physics.GroundHeight on the "terrain" layer; colliders and rigidbodies hold their settings.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        /// <summary>Stand-in helper: height of the flat ground plane that rays hit.</summary>
        public static float GroundHeight = 0f;

        /// <summary>Hits the ground plane when the mask holds the "terrain" layer; the hit has no collider.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            var dir = direction.normalized;
            if ((layerMask & (1 << LayerMask.NameToLayer("terrain"))) == 0 || dir.y == 0f) return false;
            float t = (GroundHeight - origin.y) / dir.y;
            if (t < 0f || t > maxDistance) return false;
            hitInfo.point = origin + dir * t;
            return true;
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }

        public Collider collider { get { return m_Collider; } }
    }

    public struct LayerMask
    {
        /// <summary>Unity's built-in layers; other names get the next free layer from 8 on first use.</summary>
        private static readonly List<string> s_Names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };

        public static int NameToLayer(string layerName)
        {
            int i = s_Names.IndexOf(layerName);
            if (i >= 0) return i;
            if (s_Names.Count >= 32) return -1;
            s_Names.Add(layerName);
            return s_Names.Count - 1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public class Collider : Component
    {
    }

    public class SphereCollider : Collider
    {
    }

    public class BoxCollider : Collider
    {
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
    }
}
