// Stand-in for the game's ZRpc (Valheim): the connection to one peer.
public class ZRpc
{
    public ZNetPeer m_peer;

    public ZRpc(ZNetPeer peer)
    {
        m_peer = peer;
    }
}
