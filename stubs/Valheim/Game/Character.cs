// Stand-in for Valheim's Character / Humanoid: a creature with a name, health and a network id;
// Damage(hit) records m_lastHit and calls OnDeath when health runs out.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    private static uint s_nextId = 1;

    public string m_name = "";
    public float m_health = 100f;
    public HitData m_lastHit;
    public Vector3 m_headPoint = new Vector3(0f, 1.8f, 0f);
    protected ZDOID m_zdoid;
    protected bool m_dead;

    public static List<Character> GetAllCharacters() => s_characters;

    public void Awake()
    {
        s_characters.Add(this);
        m_zdoid = NewZDOID();
    }

    public void OnDestroy()
    {
        s_characters.Remove(this);
        if (Player.m_localPlayer == this)
        {
            Player.m_localPlayer = null;
        }
    }

    // A fresh object id owned by this session (as ZDOMan hands out).
    protected static ZDOID NewZDOID() => new ZDOID(ZNet.GetUID(), s_nextId++);

    public ZDOID GetZDOID() => m_zdoid;

    public string GetHoverName() => m_name;

    public float GetHealth() => m_health;

    public bool IsDead() => m_dead;

    public Vector3 GetHeadPoint() => m_headPoint;

    public void Damage(HitData hit)
    {
        if (m_dead)
        {
            return;
        }
        m_lastHit = hit;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
        {
            m_dead = true;
            OnDeath();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        Debug.Log(m_name + " died");
    }
}

public class Humanoid : Character
{
}
