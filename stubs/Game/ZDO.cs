// Stand-in for the game's ZDO (Valheim): a networked object's id, place and values (kept by name
// hash), and its connections to other ZDOs.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    public readonly ZDOID m_uid;
    /// <summary>
    /// Position and rotation are fixed when the stub is constructed and nothing here can change
    /// them, unlike the game's ZDO, which has setters for both.
    /// </summary>
    private readonly Vector3 m_position;
    private readonly Quaternion m_rotation;
    public long m_owner;
    /// Counts the changes of the values (a reader reloads when it moved on).
    public uint DataRevision;

    public ZDO(ZDOID uid, Vector3 position, Quaternion rotation)
    {
        m_uid = uid;
        m_position = position;
        m_rotation = rotation;
    }

    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out var id) ? id : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => m_connections[type] = target;

    /// The stable hash of a value name (what the game's GetStableHashCode gives).
    public static int Hash(string name)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < name.Length && name[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ name[i];
                if (i == name.Length - 1 || name[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ name[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;

    public void Set(int hash, int value) { m_values[hash] = value; DataRevision++; }
    public void Set(int hash, float value) { m_values[hash] = value; DataRevision++; }
    public void Set(int hash, long value) { m_values[hash] = value; DataRevision++; }
    public void Set(int hash, string value) { m_values[hash] = value; DataRevision++; }
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, int value) => Set(Hash(name), value);
    public void Set(string name, float value) => Set(Hash(name), value);
    public void Set(string name, long value) => Set(Hash(name), value);
    public void Set(string name, string value) => Set(Hash(name), value);

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public int GetInt(string name, int defaultValue = 0) => GetInt(Hash(name), defaultValue);
    public float GetFloat(string name, float defaultValue = 0) => GetFloat(Hash(name), defaultValue);
    public long GetLong(string name, long defaultValue = 0) => GetLong(Hash(name), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(Hash(name), defaultValue);

    public bool IsOwner() => m_owner == ZNet.GetUID();
    public void SetOwner(long uid) => m_owner = uid;
    public long GetOwner() => m_owner;
}
