// Stand-in for the game's ZRoutedRpc (Valheim): named calls routed to peers. Every peer lives in
// this process, so a call is delivered at once to each addressed peer (target 0 = everybody,
// the sender included), run as that peer, with its own copy of each ZPackage. A call whose one
// parameter is a ZPackage also goes, as bytes, to the other games on ZNet's wire.
using System;
using System.Collections.Generic;
using System.Reflection;

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public ZRoutedRpc(bool server)
    {
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long sender = ZNet.GetUID();
        Receive(sender, targetPeerID, methodName, parameters);
        if (ZNet.instance != null && parameters.Length == 1 && parameters[0] is ZPackage data)
            ZNet.instance.SendToOtherGames(sender, targetPeerID, methodName, data.GetArray());
    }

    /// Delivers a call to the addressed peers of this game.
    public void Receive(long sender, long targetPeerID, string methodName, object[] parameters)
    {
        if (ZNet.instance == null || !m_functions.TryGetValue(methodName, out var f)) return;
        foreach (var peer in ZNet.instance.GetAllPeers().ToArray())
        {
            if (targetPeerID != Everybody && peer.m_uid != targetPeerID) continue;
            var args = new object[parameters.Length + 1];
            args[0] = sender;
            for (int i = 0; i < parameters.Length; i++)
                args[i + 1] = parameters[i] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : parameters[i];
            // A handler that throws is logged, as the game's network layer does, and the others still run.
            try { ZNet.RunAs(peer, () => f.DynamicInvoke(args)); }
            catch (TargetInvocationException e) { ZLog.LogError(e.InnerException); }
        }
    }
}
