using UnityEngine;

namespace EquivalentExchange.Portals
{
    /// <summary>Куда ведёт портал и как далеко.</summary>
    public static class PortalDistance
    {
        /// <summary>Позиция связанного портала; false, если портал не связан.</summary>
        public static bool TryGetDestination(TeleportWorld portal, out Vector3 destination)
        {
            var target = portal != null ? portal.GetTarget() : null;
            destination = target != null ? target.transform.position : Vector3.zero;
            return target != null;
        }

        public static float Between(Vector3 from, Vector3 to) => Vector3.Distance(from, to);
    }
}
