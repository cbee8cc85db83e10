// Stand-in for the game's ZDOMan, ZDOID and ZDOExtraData (Valheim): the world's ZDOs by id, and the
// kinds of connection between two ZDOs (a portal's to the portal it is linked to).
using System.Collections.Generic;
using UnityEngine;

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;
}

public static class ZDOExtraData
{
    public enum ConnectionType : byte { None, Portal }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid;

    public ZDOMan() => instance = this;

    public ZDO CreateNewZDO(Vector3 position, Quaternion rotation)
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++m_nextUid), position, rotation);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}
