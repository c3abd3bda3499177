// Stand-in for Valheim's Player: the local player. On death it asks Game to respawn it; the
// respawn gives it a new character id, which ZNet sends to the server ("CharacterID").
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private string m_playerName = "";

    public string GetPlayerName() => m_playerName;

    public void SetPlayerName(string name) => m_playerName = name;

    public void SetLocalPlayer() => m_localPlayer = this;

    // Back to full health with a new object id (the game spawns a new player object).
    public void OnSpawned()
    {
        m_dead = false;
        m_health = 100f;
        m_zdoid = NewZDOID();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        Debug.Log("Player " + m_playerName + " died (" + (m_lastHit?.m_hitType.ToString() ?? "no hit") + ")");
        if (m_localPlayer == this && Game.instance != null)
        {
            Game.instance.RequestRespawn(Game.m_respawnDelay, true);
        }
    }
}
