/*
 * Finds where a portal leads by following its ZDO's portal connection to the linked portal's ZDO.
 * It also gives the straight-line distance that PortalHoverPatch uses to price a teleport.
 */
using UnityEngine;

namespace EquivalentExchange.Portals
{
    /// <summary>Куда ведёт портал и как далеко.</summary>
    public static class PortalDistance
    {
        /// <summary>Позиция связанного портала; false, если портал не связан.</summary>
        public static bool TryGetDestination(TeleportWorld portal, out Vector3 destination)
        {
            var nview = portal != null ? portal.GetComponent<ZNetView>() : null;
            // A missing or invalid view, or a portal with no link, leaves target null; destination
            // is then Vector3.zero and the result is false.
            var target = nview != null && nview.IsValid()
                ? ZDOMan.instance.GetZDO(nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal))
                : null;
            destination = target != null ? target.GetPosition() : Vector3.zero;
            return target != null;
        }

        public static float Between(Vector3 from, Vector3 to) => Vector3.Distance(from, to);
    }
}
