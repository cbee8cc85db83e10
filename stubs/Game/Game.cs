// Stand-in for the game's Game (Valheim): the running world session and its world level. As the
// game does, it links portals by their tags: a portal's ZDO is connected to another portal's with
// the same tag, and the connection is cleared when there is none.
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static int m_worldLevel;

    private void Update()
    {
        var portals = new List<ZDO>();
        foreach (var portal in FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
        {
            var nview = portal.GetComponent<ZNetView>();
            if (nview.IsValid()) portals.Add(nview.GetZDO());
        }
        foreach (var zdo in portals)
        {
            var target = portals.Find(other => other != zdo && other.GetString(ZDOVars.s_tag) == zdo.GetString(ZDOVars.s_tag));
            zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, target != null ? target.m_uid : ZDOID.None);
        }
    }
}
