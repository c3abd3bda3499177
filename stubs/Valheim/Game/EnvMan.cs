// Stand-in for Valheim's EnvMan: the day cycle. The day fraction (0 = midnight, 0.25 = dawn)
// follows ZNet's time; Update calls UpdateTriggers(old, new) whenever it changes.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;

    public static EnvMan instance => s_instance;

    public long m_dayLengthSec = 1200L;
    public bool m_isMorning;
    private float m_prevDayFraction = -1f;

    public void Awake()
    {
        s_instance = this;
    }

    public void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public int GetDay(double time) => (int)(time / m_dayLengthSec);

    public int GetCurrentDay() => GetDay(ZNet.instance.GetTimeSeconds());

    public float GetDayFraction(double time) => (float)(time % m_dayLengthSec / m_dayLengthSec);

    public double GetMorningStartSec(int day) => day * m_dayLengthSec + m_dayLengthSec * 0.25;

    public void Update()
    {
        if (ZNet.instance == null)
        {
            return;
        }
        float fraction = GetDayFraction(ZNet.instance.GetTimeSeconds());
        if (m_prevDayFraction < 0f)
        {
            m_prevDayFraction = fraction;
            return;
        }
        if (fraction != m_prevDayFraction)
        {
            UpdateTriggers(m_prevDayFraction, fraction);
            m_prevDayFraction = fraction;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTriggers(float oldDayFraction, float newDayFraction)
    {
        if (oldDayFraction < 0.25f && newDayFraction >= 0.25f && newDayFraction < 0.5f)
        {
            m_isMorning = true;
            Debug.Log("EnvMan: morning of day " + GetCurrentDay());
        }
        else if (newDayFraction >= 0.5f || newDayFraction < 0.25f)
        {
            m_isMorning = false;
        }
    }

    // Stand-in helper for the host's `day`: sets the world time a few seconds before the next
    // dawn, so the clock then crosses dawn once.
    public void SkipToJustBeforeDawn(double secondsBefore = 2.0)
    {
        double now = ZNet.instance.GetTimeSeconds();
        double dawn = GetMorningStartSec(GetDay(now));
        if (dawn - secondsBefore <= now)
        {
            dawn += m_dayLengthSec;
        }
        ZNet.instance.SetNetTime(dawn - secondsBefore);
    }
}
