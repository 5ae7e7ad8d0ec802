// Stand-in for the game's prefab registries and network objects (no game on this machine): the item
// database, the scene's prefab list with its name-hash lookup, network views with their synced data,
// the stable string hash and the prefab-name helper.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// The item prefabs of the game.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    /// Takes over the other database's items (the plug-in patches this).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
    }

    /// The item prefab with exactly this name, or null.
    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name == name) return item;
        return null;
    }
}

/// The prefabs the scene can spawn, looked up by the stable hash of their names.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs)
            if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    public GameObject GetPrefab(string name)
    {
        GameObject p;
        return name != null && m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out p) && p != null ? p : null;
    }
}

/// The object's synced data: ints and floats by key.
public class ZDO
{
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();

    public int GetInt(string key, int defaultValue = 0)
    {
        int v;
        return m_ints.TryGetValue(key, out v) ? v : defaultValue;
    }

    public float GetFloat(string key, float defaultValue = 0f)
    {
        float v;
        return m_floats.TryGetValue(key, out v) ? v : defaultValue;
    }

    public void Set(string key, int value) { m_ints[key] = value; }
    public void Set(string key, float value) { m_floats[key] = value; }
}

/// Gives a live object its ZDO when it wakes; a dormant prefab master never wakes, so it stays invalid.
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
    }

    private void OnDestroy()
    {
        m_zdo = null;
    }

    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }

    /// The ZDO of a component's live object, or null when it has no valid view.
    internal static ZDO LiveZdo(Component c)
    {
        ZNetView nview = c.GetComponent<ZNetView>();
        return nview != null && nview.IsValid() ? nview.GetZDO() : null;
    }
}

public static class StringExtensionMethods
{
    /// 32-bit FNV-1a over the UTF-16 code units: the same in every process (string.GetHashCode is not).
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s)
            {
                h = (h ^ (uint)(c & 0xFF)) * 16777619;
                h = (h ^ (uint)(c >> 8)) * 16777619;
            }
            return (int)h;
        }
    }
}

public static class Utils
{
    /// The object's name without "(Clone)", trimmed.
    public static string GetPrefabName(GameObject go)
    {
        return go.name.Replace("(Clone)", "").Trim();
    }
}
