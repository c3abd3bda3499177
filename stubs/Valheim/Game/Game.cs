// Stand-in for Valheim's Game: spawns the local player on a client once connected (and again
// after a death, m_respawnDelay seconds later), and shuts the network down on quit.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    private static Game m_instance;

    public static Game instance => m_instance;

    // Seconds between death and respawn (the game waits ~10 s; kept short here).
    public static float m_respawnDelay = 3f;

    private bool m_requestRespawn;
    private float m_respawnAt;
    private bool m_shuttingDown;

    public void Awake()
    {
        m_instance = this;
        RequestRespawn(0f);
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_requestRespawn = true;
        m_respawnAt = Time.unscaledTime + delay;
    }

    public void Update()
    {
        if (!m_requestRespawn || m_shuttingDown || Time.unscaledTime < m_respawnAt)
        {
            return;
        }
        if (ZNet.instance == null || ZNet.instance.IsServer())
        {
            m_requestRespawn = false;
            return;
        }
        if (ZNet.instance.IsConnectedToServer())
        {
            m_requestRespawn = false;
            SpawnPlayer();
        }
    }

    // Creates the local player the first time, revives it after that; either way it gets a new
    // character id that is sent to the server.
    public Player SpawnPlayer()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            player = new GameObject("Player").AddComponent<Player>();
            player.SetLocalPlayer();
        }
        player.SetPlayerName(UserInfo.GetLocalUser().Name);
        player.m_name = player.GetPlayerName();
        player.OnSpawned();
        Debug.Log("Game: spawned player " + player.GetPlayerName() + " as " + player.GetZDOID());
        ZNet.instance?.SetCharacterID(player.GetZDOID());
        return player;
    }

    public void Shutdown()
    {
        if (m_shuttingDown)
        {
            return;
        }
        m_shuttingDown = true;
        ZNet.instance?.Shutdown();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnApplicationQuit()
    {
        Debug.Log("Game - OnApplicationQuit");
        Shutdown();
    }
}
