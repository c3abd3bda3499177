// Stand-in for Valheim's HitData: one hit (damage by type, hit type, attacker).
public class HitData
{
    public enum HitType : byte
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Water,
        Smoke,
        EdgeOfWorld,
        Impact,
        Cart,
        Tree,
        Self,
        Structural,
        Turret,
        Boat,
        Stalagtite,
        Catapult,
        CinderFire,
        AshlandsOcean
    }

    /// <summary>
    /// Holds seven damage kinds; the game's struct also has chop, pickaxe, lightning and spirit
    /// damage.
    /// </summary>
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;
        public float m_frost;
        public float m_poison;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_poison;
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    // The live character whose id is m_attacker, or null.
    public Character GetAttacker()
    {
        if (m_attacker.IsNone())
        {
            return null;
        }
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character != null && character.GetZDOID() == m_attacker)
            {
                return character;
            }
        }
        return null;
    }
}
