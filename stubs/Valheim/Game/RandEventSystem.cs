// Stand-in for Valheim's RandEventSystem / RandomEvent: the active world event (raid). An event
// ends by itself after its duration; SetActiveEvent(null, true) ends it early.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RandomEvent
{
    public string m_name = "";
    public float m_duration = 120f;
    public string m_startMessage = "";
    public string m_endMessage = "";
    public Vector3 m_pos = Vector3.zero;
    public float m_time;

    public RandomEvent Clone() => (RandomEvent)MemberwiseClone();

    public void OnActivate()
    {
        m_time = 0f;
        Debug.Log("Random event " + m_name + " started: " + m_startMessage);
    }

    public void OnDeactivate(bool end)
    {
        Debug.Log("Random event " + m_name + (end ? " ended: " + m_endMessage : " stopped"));
    }
}

public class RandEventSystem : MonoBehaviour
{
    private static RandEventSystem s_instance;

    public static RandEventSystem instance => s_instance;

    /// <summary>
    /// A fixed list with plain-text messages; in the game the events are set up on the
    /// RandEventSystem object and their messages are localization keys.
    /// </summary>
    public List<RandomEvent> m_events = new List<RandomEvent>
    {
        new RandomEvent { m_name = "army_eikthyr", m_startMessage = "Eikthyr rallies the creatures of the forest", m_endMessage = "The creatures are calming down" },
        new RandomEvent { m_name = "army_theelder", m_startMessage = "The forest is moving...", m_endMessage = "The forest rests again" },
        new RandomEvent { m_name = "foresttrolls", m_startMessage = "The ground is shaking", m_endMessage = "The trolls have found something else to do" },
        new RandomEvent { m_name = "skeletons", m_startMessage = "Skeleton surprise!", m_endMessage = "The dead rest again" },
        new RandomEvent { m_name = "blobs", m_startMessage = "A foul smell from the swamp", m_endMessage = "The smell is gone" },
        new RandomEvent { m_name = "wolves", m_startMessage = "You are being hunted", m_endMessage = "The hunt is over" },
        new RandomEvent { m_name = "surtlings", m_startMessage = "There's a smell of sulfur in the air", m_endMessage = "The fire is gone" }
    };

    private RandomEvent m_activeEvent;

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

    public void Update()
    {
        if (m_activeEvent != null)
        {
            // This clock runs every frame whether or not anyone is near; in the game an event can
            // pause while no player is in its area.
            m_activeEvent.m_time += Time.deltaTime;
            if (m_activeEvent.m_time > m_activeEvent.m_duration)
            {
                SetActiveEvent(null, true);
            }
        }
    }

    public RandomEvent GetActiveEvent() => m_activeEvent;

    // Console "event <name>": false when no event has that name.
    public bool SetRandomEventByName(string name, Vector3 pos)
    {
        foreach (RandomEvent ev in m_events)
        {
            if (ev.m_name == name)
            {
                RandomEvent clone = ev.Clone();
                clone.m_pos = pos;
                SetActiveEvent(clone);
                return true;
            }
        }
        return false;
    }

    // Console "stopevent".
    public void ResetRandomEvent()
    {
        SetActiveEvent(null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActiveEvent(RandomEvent ev, bool end = false)
    {
        if (ev != null && m_activeEvent != null && ev.m_name == m_activeEvent.m_name)
        {
            return;
        }
        if (m_activeEvent != null)
        {
            m_activeEvent.OnDeactivate(end);
            m_activeEvent = null;
        }
        if (ev != null)
        {
            m_activeEvent = ev;
            m_activeEvent.OnActivate();
        }
    }
}
