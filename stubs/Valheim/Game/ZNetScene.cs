// Stand-in for Valheim's ZNetScene: holds the registered prefabs (the host fills m_prefabs).
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;

    public static ZNetScene instance => s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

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

    /// <summary>
    /// Scans the list on each call; the game looks names up in a dictionary built in Awake.
    /// </summary>
    public GameObject GetPrefab(string name)
    {
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null && prefab.name == name)
            {
                return prefab;
            }
        }
        return null;
    }
}
