// Stand-in for Valheim's ZNet: the network manager (server or client) over loopback TCP.
// Set up before the ZNet object is created: server: ZNet.SetServer(true, serverName, worldName)
// and ZNet.m_hostPort (0 = any free port); client: ZNet.SetServer(false, ...),
// ZNet.SetServerHost(host, port) and ZNet.SetLocalUser(playerName, platformId).
// Handshake: the client sends "PeerInfo" (uid, version, position, player name, platform id);
// the server stores it on the peer, answers with its own PeerInfo, and the client then sends
// "CharacterID" once its player spawns. "Disconnect" ends a connection; a closed socket ends in
// Disconnect(peer). All RPCs are handled in Update on the main thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Splatform;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public struct CrossNetworkUserInfo
    {
        public PlatformUserID m_id;
        public string m_displayName;
    }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
        public string m_serverAssignedDisplayName;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorConnectFailed,
        ErrorDisconnected,
        ErrorKicked
    }

    public const string GameVersion = "0.220.5";

    private static ZNet m_instance;
    private static long s_uid;

    public static ZNet instance => m_instance;

    public static string m_ServerName = "";
    public static string m_worldName = "Dedicated";
    public static bool m_isServer = true;
    public static int m_hostPort = 2456;
    public static string m_serverHost = "127.0.0.1";
    public static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    private static UserInfo s_localUser = new UserInfo { Name = "Stranger", UserId = new PlatformUserID("Steam_0") };

    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private ZRoutedRpc m_routedRpc;
    private ZSocket2 m_hostSocket;
    private double m_netTime = 2040.0;
    private ZDOID m_characterID = ZDOID.None;
    private bool m_haveStopped;
    private float m_periodicSendTimer;

    public static void SetServer(bool server, string serverName, string worldName)
    {
        m_isServer = server;
        m_ServerName = serverName ?? "";
        if (!string.IsNullOrEmpty(worldName))
        {
            m_worldName = worldName;
        }
    }

    public static void SetServerHost(string host, int port)
    {
        m_serverHost = host;
        m_hostPort = port;
    }

    // Stand-in for the platform's local user (name from the player profile, id from Steam).
    public static void SetLocalUser(string playerName, string platformId)
    {
        s_localUser = new UserInfo { Name = playerName, UserId = new PlatformUserID(platformId) };
    }

    public static UserInfo GetLocalUserInfo() => new UserInfo { Name = s_localUser.Name, UserId = s_localUser.UserId };

    public static long GetUID()
    {
        if (s_uid == 0L)
        {
            long uid = 0L;
            while (uid == 0L)
            {
                uid = Math.Abs(BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) % 4000000000L);
            }
            s_uid = uid;
        }
        return s_uid;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_instance = this;
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(GetUID());
        if (m_isServer)
        {
            LoadWorld();
            m_hostSocket = ZSocket2.StartHost(m_hostPort);
            m_hostPort = m_hostSocket.GetHostPort();
            m_connectionStatus = ConnectionStatus.Connected;
            Debug.Log("ZNet: server '" + m_ServerName + "' listening on 127.0.0.1:" + m_hostPort);
        }
        else
        {
            Connect();
        }
    }

    private void Connect()
    {
        m_connectionStatus = ConnectionStatus.Connecting;
        // Unlike the game, which connects in the background while frames keep running, this blocks
        // Awake for up to 20 tries 0.5 s apart (about 10 s) before giving up with
        // ErrorConnectFailed.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                ZSocket2 socket = ZSocket2.Connect(m_serverHost, m_hostPort, s_localUser.UserId.ToString());
                Debug.Log("ZNet: connected to " + m_serverHost + ":" + m_hostPort);
                ZNetPeer peer = new ZNetPeer(socket, true);
                OnNewConnection(peer);
                // The game first runs a ServerHandshake/ClientHandshake exchange, with the
                // password check, before PeerInfo; here the client sends PeerInfo at once on
                // connect.
                SendPeerInfo(peer.m_rpc);
                return;
            }
            catch (Exception ex)
            {
                if (attempt == 19)
                {
                    Debug.LogError("ZNet: failed to connect to " + m_serverHost + ":" + m_hostPort + ": " + ex.Message);
                }
                Thread.Sleep(500);
            }
        }
        m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
    }

    private void SendPeerInfo(ZRpc rpc)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(GameVersion);
        pkg.Write(Vector3.zero);
        if (m_isServer)
        {
            pkg.Write(m_ServerName);
            pkg.Write(m_worldName);
            pkg.Write(m_netTime);
        }
        else
        {
            pkg.Write(s_localUser.Name);
            pkg.Write(s_localUser.UserId.ToString());
        }
        rpc.Invoke("PeerInfo", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null)
        {
            return;
        }
        long uid = pkg.ReadLong();
        // The version is read only for the log, and no ban list, permitted list, password or
        // player-count check follows; the game refuses a peer that fails any of these.
        string version = pkg.ReadString();
        Vector3 refPos = pkg.ReadVector3();
        string name = pkg.ReadString();
        peer.m_refPos = refPos;
        peer.m_uid = uid;
        peer.m_playerName = name;
        if (m_isServer)
        {
            string platformId = pkg.ReadString();
            (peer.m_socket as ZSocket2)?.SetHostName(platformId);
            Debug.Log("ZNet: got PeerInfo from " + name + " (" + peer.m_socket.GetHostName() + ", uid " + uid + ", version " + version + ")");
            rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
            SendPeerInfo(rpc);
            m_routedRpc.AddPeer(peer);
            UpdatePlayerList();
        }
        else
        {
            m_worldName = pkg.ReadString();
            m_netTime = pkg.ReadDouble();
            m_connectionStatus = ConnectionStatus.Connected;
            Debug.Log("ZNet: connected to server '" + name + "' world '" + m_worldName + "' (server uid " + uid + ")");
            m_routedRpc.AddPeer(peer);
        }
    }

    // Client: announces the local player's character (sent on each spawn).
    public void SetCharacterID(ZDOID id)
    {
        m_characterID = id;
        if (!m_isServer)
        {
            GetServerPeer()?.m_rpc.Invoke("CharacterID", id);
        }
    }

    public ZDOID GetCharacterID() => m_characterID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null)
        {
            peer.m_characterID = characterID;
            Debug.Log("ZNet: got character ZDOID from " + peer.m_playerName + " : " + characterID);
            UpdatePlayerList();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null)
        {
            if (peer.m_server)
            {
                m_connectionStatus = ConnectionStatus.ErrorDisconnected;
            }
            Disconnect(peer);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        Debug.Log("ZNet: disconnect " + (peer.m_server ? "server" : peer.m_playerName + " (" + peer.m_socket?.GetHostName() + ")"));
        m_peers.Remove(peer);
        m_routedRpc.RemovePeer(peer);
        peer.Dispose();
        if (peer.m_server)
        {
            if (m_connectionStatus != ConnectionStatus.ErrorKicked)
            {
                m_connectionStatus = ConnectionStatus.ErrorDisconnected;
            }
        }
        else if (m_isServer)
        {
            UpdatePlayerList();
        }
    }

    // Server: console "kick" (by player name, host name or uid).
    public void Kick(string user)
    {
        // Unlike the game, no "Error" RPC with the kicked status goes to the client first, so the
        // kicked client sees only a closed socket and ends in ErrorDisconnected, never
        // ErrorKicked.
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (peer.m_playerName == user || peer.m_socket.GetHostName() == user || peer.m_uid.ToString() == user)
            {
                Debug.Log("ZNet: kicking " + peer.m_playerName);
                Disconnect(peer);
                return;
            }
        }
        Debug.Log("ZNet: no player '" + user + "' to kick");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerList()
    {
        m_players.Clear();
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.IsReady())
            {
                m_players.Add(new PlayerInfo
                {
                    m_name = peer.m_playerName,
                    m_host = peer.m_socket.GetHostName(),
                    m_characterID = peer.m_characterID,
                    m_publicPosition = peer.m_publicRefPos,
                    m_position = peer.m_refPos,
                    m_serverAssignedDisplayName = peer.m_serverAssignedDisplayName,
                    m_userInfo = new CrossNetworkUserInfo
                    {
                        m_id = new PlatformUserID(peer.m_socket.GetHostName()),
                        m_displayName = peer.m_playerName
                    }
                });
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_haveStopped)
        {
            return;
        }
        if (m_isServer || m_connectionStatus == ConnectionStatus.Connected)
        {
            // Each side runs its own clock; after the PeerInfo value a client gets no more time
            // from the server, whereas the game's server keeps sending it NetTime updates.
            m_netTime += Time.deltaTime;
        }
        if (m_hostSocket != null)
        {
            ISocket socket;
            while ((socket = m_hostSocket.Accept()) != null)
            {
                Debug.Log("ZNet: new connection from " + socket.GetHostName());
                OnNewConnection(new ZNetPeer(socket, false));
            }
        }
        if (m_isServer)
        {
            // The game refreshes the player list every 2 s (SendPlayerList).
            m_periodicSendTimer += Time.deltaTime;
            if (m_periodicSendTimer >= 2f)
            {
                m_periodicSendTimer = 0f;
                UpdatePlayerList();
            }
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (!m_peers.Contains(peer))
            {
                continue;
            }
            bool connected = peer.m_rpc.Update();
            if (!connected && m_peers.Contains(peer))
            {
                Disconnect(peer);
            }
        }
    }

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isServer && Application.isBatchMode;

    public List<ZNetPeer> GetPeers() => m_peers;

    public int GetNrOfPlayers() => m_players.Count;

    public ZNetPeer GetPeer(ZRpc rpc)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_rpc == rpc)
            {
                return peer;
            }
        }
        return null;
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_uid == uid)
            {
                return peer;
            }
        }
        return null;
    }

    public ZNetPeer GetPeerByPlayerName(string name)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.IsReady() && peer.m_playerName == name)
            {
                return peer;
            }
        }
        return null;
    }

    public ZNetPeer GetServerPeer()
    {
        if (m_isServer)
        {
            return null;
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_server)
            {
                return peer;
            }
        }
        return null;
    }

    public bool IsConnectedToServer()
    {
        ZNetPeer peer = GetServerPeer();
        return peer != null && peer.IsReady();
    }

    public int GetHostPort() => m_hostPort;

    public double GetTimeSeconds() => m_netTime;

    public void SetNetTime(double time) => m_netTime = time;

    public string GetWorldName() => m_worldName;

    private string GetWorldFile()
    {
        // The game keeps worlds_local under its save directory (the user's persistent data folder
        // by default), not under the game root.
        string root = BepInEx.Paths.GameRootPath;
        if (string.IsNullOrEmpty(root))
        {
            root = Directory.GetCurrentDirectory();
        }
        return Path.Combine(root, "worlds_local", m_worldName + ".db");
    }

    // Server: reads the world's saved time (a new world starts on day 1).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadWorld()
    {
        string file = GetWorldFile();
        if (File.Exists(file))
        {
            try
            {
                // Only the name and time are read; the game's world .db also holds a format
                // version and every saved object.
                ZPackage pkg = new ZPackage(File.ReadAllBytes(file));
                pkg.ReadString();
                m_netTime = pkg.ReadDouble();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("ZNet: world file " + file + " unreadable: " + ex.Message);
            }
        }
        Debug.Log("ZNet: loaded world '" + m_worldName + "' (time " + m_netTime.ToString("0") + " s)");
    }

    public void Save(bool sync)
    {
        if (m_isServer)
        {
            SaveWorld(sync);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        // sync is ignored: the file is always written at once on this thread, whereas the game
        // saves on a background thread when sync is false.
        string file = GetWorldFile();
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        ZPackage pkg = new ZPackage();
        pkg.Write(m_worldName);
        pkg.Write(m_netTime);
        File.WriteAllBytes(file, pkg.GetArray());
        Debug.Log("ZNet: world saved (" + file + ")");
    }

    // Game shutdown: saves (server), tells every peer, closes every socket.
    public void Shutdown(bool save = true)
    {
        Debug.Log("ZNet: shutdown");
        if (save)
        {
            Save(true);
        }
        StopAll();
    }

    private void StopAll()
    {
        if (m_haveStopped)
        {
            return;
        }
        m_haveStopped = true;
        foreach (ZNetPeer peer in m_peers)
        {
            peer.m_rpc.Invoke("Disconnect");
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            m_routedRpc.RemovePeer(peer);
            peer.Dispose();
        }
        m_peers.Clear();
        m_hostSocket?.Close();
        m_hostSocket = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        StopAll();
        if (m_instance == this)
        {
            m_instance = null;
        }
    }
}
