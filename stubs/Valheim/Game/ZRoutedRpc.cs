// Stand-in for Valheim's ZRoutedRpc: RPCs addressed to a peer id (or Everybody = 0), carried in
// the "RoutedRPC" ZRpc call. The server forwards calls between clients; a call to Everybody or
// to the own id also runs on the sender.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    public const long Everybody = 0L;

    private static ZRoutedRpc s_instance;

    public static ZRoutedRpc instance => s_instance;

    private readonly bool m_server;
    private long m_id;
    private int m_rpcMsgID = 1;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, ZRpc.RpcMethod> m_functions = new Dictionary<int, ZRpc.RpcMethod>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        s_instance = this;
    }

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        if (!m_peers.Contains(peer))
        {
            m_peers.Add(peer);
            peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
        }
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Register(string name, Action<long> f) => Add(name, f);

    public void Register<T>(string name, Action<long, T> f) => Add(name, f, typeof(T));

    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f, typeof(T), typeof(U));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f, typeof(T), typeof(U), typeof(V));

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f, typeof(T), typeof(U), typeof(V), typeof(B));

    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => Add(name, f, typeof(T), typeof(U), typeof(V), typeof(B), typeof(K));

    private void Add(string name, Delegate f, params Type[] types)
    {
        m_functions[name.GetStableHashCode()] = new ZRpc.RpcMethod { m_name = name, m_action = f, m_types = types };
    }

    // To the server.
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = ZDOID.None,
            m_methodHash = methodName.GetStableHashCode()
        };
        ZRpc.Serialize(parameters, ref data.m_parameters);
        data.m_parameters.SetPos(0);
        if (targetPeerID == m_id || targetPeerID == Everybody)
        {
            HandleRoutedRPC(data);
            data.m_parameters.SetPos(0);
        }
        if (targetPeerID != m_id)
        {
            RouteRPC(data);
        }
    }

    public long GetServerPeerID()
    {
        if (m_server)
        {
            return m_id;
        }
        return m_peers.Count > 0 ? m_peers[0].m_uid : 0L;
    }

    private void RouteRPC(RoutedRPCData data)
    {
        ZPackage pkg = new ZPackage();
        data.Serialize(pkg);
        if (m_server)
        {
            foreach (ZNetPeer peer in m_peers.ToArray())
            {
                if (peer.IsReady() && peer.m_uid != data.m_senderPeerID
                    && (data.m_targetPeerID == Everybody || data.m_targetPeerID == peer.m_uid))
                {
                    peer.m_rpc.Invoke("RoutedRPC", pkg);
                }
            }
        }
        else
        {
            foreach (ZNetPeer peer in m_peers.ToArray())
            {
                if (peer.IsReady())
                {
                    peer.m_rpc.Invoke("RoutedRPC", pkg);
                }
            }
        }
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody)
        {
            HandleRoutedRPC(data);
            data.m_parameters.SetPos(0);
        }
        if (m_server && data.m_targetPeerID != m_id)
        {
            RouteRPC(data);
        }
    }

    private void HandleRoutedRPC(RoutedRPCData data)
    {
        // m_targetZDO is not consulted here; in the game, a call aimed at an object is handed to
        // that object's net view handlers rather than to the functions registered here.
        if (m_functions.TryGetValue(data.m_methodHash, out ZRpc.RpcMethod method))
        {
            method.Invoke(data.m_senderPeerID, data.m_parameters);
        }
    }
}
