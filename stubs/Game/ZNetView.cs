// Stand-in for the game's ZNetView (Valheim): ties an object to its ZDO and owner, and runs the
// object's named RPCs (in this process, at once).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    private ZNetView m_self;
    private ZDO m_zdo;
    private Dictionary<string, Delegate> m_functions;
    private bool m_destroyed;

    private void Awake() => Init();

    // A clone copies the prefab's fields; it gets its own ZDO and handlers here.
    private void Init()
    {
        if (m_self == this) return;
        m_self = this;
        m_destroyed = false;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, transform.rotation);
        m_zdo.SetOwner(ZNet.GetUID());
        m_functions = new Dictionary<string, Delegate>();
    }

    public ZDO GetZDO()
    {
        Init();
        return m_destroyed ? null : m_zdo;
    }

    public bool IsValid() => GetZDO() != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZNet.GetUID()); }

    /// Stand-in extra: marks the ZDO gone (ZNetScene.Destroy).
    public void ResetZDO()
    {
        if (IsValid()) ZDOMan.instance.DestroyZDO(m_zdo);
        m_destroyed = true;
    }

    public void Register(string name, Action<long> f) { Init(); m_functions[name] = f; }
    public void Register<T>(string name, Action<long, T> f) { Init(); m_functions[name] = f; }
    public void Register<T, U>(string name, Action<long, T, U> f) { Init(); m_functions[name] = f; }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { Init(); m_functions[name] = f; }
    public void Unregister(string name) { Init(); m_functions.Remove(name); }

    /// Runs this object's handler of that name, from the current peer.
    public void InvokeRPC(string method, params object[] parameters)
    {
        Init();
        if (!IsValid() || !m_functions.TryGetValue(method, out var f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZNet.GetUID();
        for (int i = 0; i < parameters.Length; i++)
            args[i + 1] = parameters[i] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : parameters[i];
        f.DynamicInvoke(args);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters) => InvokeRPC(method, parameters);
}
