// Stand-in for the game's ZNetPeer (Valheim): a connected peer. All peers live in this process;
// each has its uid and its player.
public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public Player m_player;
    public ZRpc m_rpc;

    public ZNetPeer(long uid, string playerName)
    {
        m_uid = uid;
        m_playerName = playerName;
        m_rpc = new ZRpc(this);
    }
}
