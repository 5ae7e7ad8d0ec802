// Stand-in for the game's start-up (no game on this machine): builds the content, then wakes the
// scene, the item database, weather and terrain, the local player and the console in the game's
// order, and runs console lines.
using System;
using UnityEngine;

public static class World
{
    private static bool s_started;

    /// The game's console, once started.
    public static Terminal Console { get; private set; }

    /// Once per process; later calls return at once.
    public static void Start()
    {
        if (s_started) return;
        s_started = true;
        Vanilla.Build();
        Wake<ZNetScene>("_NetScene", 0, zs => zs.m_prefabs.AddRange(Vanilla.ScenePrefabs()));
        Wake<ObjectDB>("_ObjectDB", 0, db => db.m_items.AddRange(new[] { Vanilla.Wood, Vanilla.Stone, Vanilla.Hammer }));
        Wake<EnvMan>("_EnvMan", 0, env => env.m_raining = false);
        Wake<ZoneSystem>("_ZoneSystem", 0, zone => zone.m_waterLevel = 0f);
        Wake<Heightmap>("_Terrain", LayerMask.NameToLayer("terrain"), null);
        Vanilla.AddWords(Localization.instance);
        WakePlayer();
        Console = Wake<Terminal>("_Console", 0, null);
    }

    /// Runs one console line (starting the world first if needed).
    public static void Run(string line)
    {
        Start();
        Console.TryRunCommand(line);
    }

    /// A new object with the component, filled while inactive and then activated, so Awake sees the fields.
    private static T Wake<T>(string name, int layer, Action<T> fill) where T : Component
    {
        GameObject go = new GameObject(name);
        go.layer = Math.Max(layer, 0);
        go.SetActive(false);
        T c = go.AddComponent<T>();
        if (fill != null) fill(c);
        go.SetActive(true);
        return c;
    }

    /// The player on land at the origin, facing the sea (+z), with the main camera at eye height.
    private static void WakePlayer()
    {
        GameObject go = new GameObject("Player");
        go.layer = LayerMask.NameToLayer("character");
        go.SetActive(false);
        go.transform.position = new Vector3(0f, 1f, 0f);
        Player player = go.AddComponent<Player>();
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.radius = 0.4f;
        body.height = 1.8f;
        GameObject eye = new GameObject("Main Camera");
        eye.tag = "MainCamera";
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        eye.AddComponent<Camera>().fieldOfView = 65f;
        player.m_eye = eye.transform;
        go.SetActive(true);
    }
}
