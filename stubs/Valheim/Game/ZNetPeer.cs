// Stand-in for Valheim's ZNetPeer: one connected peer (its socket, RPC channel and identity).
using UnityEngine;

public class ZNetPeer : System.IDisposable
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public string m_serverAssignedDisplayName = "";

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(m_socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0L;

    public void Dispose()
    {
        m_socket.Dispose();
    }
}
