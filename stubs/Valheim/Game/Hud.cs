// Stand-in for Valheim's Hud: the client's on-screen UI root (other UI is parented under it).
using UnityEngine;

public class Hud : MonoBehaviour
{
    private static Hud m_instance;

    public static Hud instance => m_instance;

    public void Awake()
    {
        m_instance = this;
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }
}
