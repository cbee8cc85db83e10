// Stand-in for the game's ZNet (Valheim): the network session. All peers run in this process:
// the host's own peer and those added with AddPeer; RunAs makes another peer the current one
// (GetUID, Player.m_localPlayer). It keeps the game time and saves the world and the player
// profiles (<gameFolder>/characters/<name>.fch) through Player.Save.
// Another player's game can run beside it in its own AssemblyLoadContext (its own copy of the
// game and the mod, as a separate game process): while OpenWire is on, each ZNet joins the wire on
// Awake, lists the other games' peers as connected and takes their routed calls (ZRoutedRpc).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// Stand-in extra: the game folder the saves go to (set by GameWorld).
    public static string m_gameFolder;
    private static ZNetPeer s_current;
    private static long s_nextUid = 1000;

    private ZNetPeer m_hostPeer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private double m_netTime = 2040.0;
    // The wire between the games in this process (CoreLib types only, so every load context shares
    // it): each game's peer uids and its receiver of routed calls (sender, target, method, package).
    private const string WireKey = "ZNet.wire";
    private (Func<long[]> Peers, Action<long, long, string, byte[]> Receive) m_port;

    /// Stand-in extra: opens (or closes) the wire; games whose ZNet wakes while it is open join it.
    public static void OpenWire(bool open) =>
        AppDomain.CurrentDomain.SetData(WireKey, open ? new List<(Func<long[]>, Action<long, long, string, byte[]>)>() : null);

    private static List<(Func<long[]> Peers, Action<long, long, string, byte[]> Receive)> Wire =>
        AppDomain.CurrentDomain.GetData(WireKey) as List<(Func<long[]>, Action<long, long, string, byte[]>)>;

    private void Awake()
    {
        instance = this;
        var wire = Wire;
        if (wire != null)
        {
            // Uids stay unique across the games on the wire.
            foreach (var game in wire) foreach (long uid in game.Peers()) s_nextUid = Math.Max(s_nextUid, uid);
            m_port = (() => m_peers.ConvertAll(p => p.m_uid).ToArray(),
                (sender, target, method, data) => ZRoutedRpc.instance?.Receive(sender, target, method, new object[] { new ZPackage(data) }));
            wire.Add(m_port);
        }
        m_hostPeer = new ZNetPeer(++s_nextUid, "");
        m_peers.Add(m_hostPeer);
        s_current = m_hostPeer;
        new ZRoutedRpc(true);
        new ZDOMan();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        Wire?.Remove(m_port);
        instance = null;
        s_current = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public static long GetUID() => s_current != null ? s_current.m_uid : 0L;
    public bool IsServer() => s_current == m_hostPeer;
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;

    /// The peers connected to the current one (all others in this process, the other games' too).
    public List<ZNetPeer> GetConnectedPeers()
    {
        var list = new List<ZNetPeer>();
        foreach (var p in m_peers) if (p != s_current) list.Add(p);
        foreach (var game in Wire ?? new()) if (!game.Equals(m_port)) foreach (long uid in game.Peers()) list.Add(new ZNetPeer(uid, ""));
        return list;
    }

    /// Stand-in extra: hands a routed call on to the other games on the wire.
    public void SendToOtherGames(long sender, long target, string method, byte[] data)
    {
        var wire = Wire;
        if (wire != null) foreach (var game in wire.ToArray()) if (!game.Equals(m_port)) game.Receive(sender, target, method, data);
    }

    /// Stand-in extra: every peer, the host's own first.
    public List<ZNetPeer> GetAllPeers() => m_peers;
    public ZNetPeer GetHostPeer() => m_hostPeer;

    /// Stand-in extra: connects another peer (its player is set by GameWorld.AddPeer).
    public ZNetPeer AddPeer(string playerName)
    {
        var peer = new ZNetPeer(++s_nextUid, playerName);
        m_peers.Add(peer);
        return peer;
    }

    /// Stand-in extra: runs the action as that peer: GetUID and Player.m_localPlayer are its own.
    public static void RunAs(ZNetPeer peer, Action action)
    {
        var prevPeer = s_current;
        var prevPlayer = Player.m_localPlayer;
        s_current = peer;
        Player.m_localPlayer = peer.m_player;
        try { action(); }
        finally
        {
            s_current = prevPeer;
            Player.m_localPlayer = prevPlayer;
        }
    }

    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        SaveWorld(sync);
        SavePlayerProfile(Player.m_localPlayer);
        if (saveOtherPlayerProfiles)
            foreach (var peer in GetConnectedPeers()) RPC_SavePlayerProfile(peer.m_rpc);
    }

    public void SaveWorldAndPlayerProfiles()
    {
        Save(true, true);
    }

    private void SaveWorld(bool sync)
    {
        if (m_gameFolder == null) return;
        var pkg = new ZPackage();
        pkg.Write(m_netTime);
        pkg.Write(Game.m_worldLevel);
        string dir = Path.Combine(m_gameFolder, "worlds");
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "world.db"), pkg.GetArray());
    }

    private void RPC_SavePlayerProfile(ZRpc rpc)
    {
        if (rpc?.m_peer?.m_player != null) SavePlayerProfile(rpc.m_peer.m_player);
    }

    public static string GetProfilePath(string playerName) =>
        m_gameFolder == null ? null : Path.Combine(m_gameFolder, "characters", playerName + ".fch");

    /// Writes the character through Player.Save into its profile file.
    public static void SavePlayerProfile(Player player)
    {
        string path = player != null ? GetProfilePath(player.GetPlayerName()) : null;
        if (path == null) return;
        var pkg = new ZPackage();
        player.Save(pkg);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, pkg.GetArray());
    }

    /// Reads the character back through Player.Load when its profile file exists.
    public static bool LoadPlayerProfile(Player player)
    {
        string path = GetProfilePath(player.GetPlayerName());
        if (path == null || !File.Exists(path)) return false;
        player.Load(new ZPackage(File.ReadAllBytes(path)));
        return true;
    }

    /// Reads the saved world time back, if a world was saved.
    public void LoadWorld()
    {
        string path = m_gameFolder == null ? null : Path.Combine(m_gameFolder, "worlds", "world.db");
        if (path == null || !File.Exists(path)) return;
        var pkg = new ZPackage(File.ReadAllBytes(path));
        m_netTime = pkg.ReadDouble();
        Game.m_worldLevel = pkg.ReadInt();
    }
}
