// Stand-in for the game's text tables, weather and terrain (no game on this machine): $token
// localisation, the rain flag, the one loaded heightmap and the ground-height function of a shore
// whose sea lies toward +z.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// Replaces $tokens with the words it knows.
public class Localization
{
    private static Localization s_instance;
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    /// Made on first use.
    public static Localization instance
    {
        get { return s_instance ?? (s_instance = new Localization()); }
    }

    /// key without the '$'.
    public void AddWord(string key, string text)
    {
        m_words[key.TrimStart('$')] = text;
    }

    /// Each known $token replaced; unknown ones are left as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_token.Replace(text, m =>
        {
            string word;
            return m_words.TryGetValue(m.Value.Substring(1), out word) ? word : m.Value;
        });
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_raining;

    private void Awake()
    {
        instance = this;
    }

    /// Whether the weather wets things (rain).
    public static bool IsWet()
    {
        return instance != null && instance.m_raining;
    }
}

/// The terrain patch around the origin; points outside it are not loaded.
public class Heightmap : MonoBehaviour
{
    private const float LoadedHalfSize = 64f;
    private static Heightmap s_loaded;

    private void Awake()
    {
        s_loaded = this;
    }

    private void OnDestroy()
    {
        if (s_loaded == this) s_loaded = null;
    }

    /// The heightmap under the point, or null where nothing is loaded (|x| or |z| over 64).
    public static Heightmap FindHeightmap(Vector3 point)
    {
        if (s_loaded == null || Mathf.Abs(point.x) > LoadedHalfSize || Mathf.Abs(point.z) > LoadedHalfSize) return null;
        return s_loaded;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 0f;

    private void Awake()
    {
        instance = this;
    }

    /// Land at y 1 for z below 8; beyond, the seabed falls 0.3 m per metre of z, down to -8.
    public float GetGroundHeight(Vector3 p)
    {
        if (p.z < 8f) return 1f;
        return Mathf.Max(1f - 0.3f * (p.z - 8f), -8f);
    }
}
