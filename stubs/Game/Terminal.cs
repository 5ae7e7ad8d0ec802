// Stand-in for the game's console (no game on this machine): a static table of named commands, the
// argument split, the output buffer (echoed to standard output), and the game's own commands spawn,
// goto, use, wait and help.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Every Terminal's Awake registers the built-in commands in one static table that all Terminal
/// instances share, so a later registration under the same name replaces the earlier one.
/// TryRunCommand looks up the first word without regard to case and runs the command. Any exception
/// the command throws becomes an "X failed: message" line in the output. Spawn, goto and wait parse
/// numbers with the invariant culture. Without coordinates, spawn places the prefab 2 m along the
/// player's flattened facing, at ground height. Wait calls EngineLoop.Step once per 0.02 s frame,
/// so 0.05 s rounds to 2 frames.
/// </summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    /// One command line: the words split on spaces (Args[0] is the command).
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length { get { return Args.Length; } }
        public string this[int i] { get { return Args[i]; } }
    }

    /// Constructing a command registers it under its name (a later one of the same name replaces it).
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent m_action;

        /// The flags and the tab-options fetcher are the game's; nothing here reads them.
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool onlyAdmin = false,
            bool skipAllowedCheck = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            if (m_action != null) m_action(args);
        }
    }

    /// Every registered command by name (case-insensitive).
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    /// Every line printed, oldest first.
    public readonly List<string> m_chatBuffer = new List<string>();

    private void Awake()
    {
        InitTerminal();
    }

    /// Registers the game's own commands (plug-ins add theirs after this).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitTerminal()
    {
        new ConsoleCommand("help", "List the commands", args => Help(args.Context));
        new ConsoleCommand("spawn", "PREFAB [x y z [yaw]]: place a scene prefab (default: 2 m in front of you)", args => Spawn(args));
        new ConsoleCommand("goto", "x y z [yaw [pitch]]: move the player (positive pitch looks down)", args => Goto(args));
        new ConsoleCommand("use", "Show and use what the camera looks at (5 m)", args => Use(args.Context));
        new ConsoleCommand("wait", "SECONDS: let the world run in 0.02 s frames", args => Wait(args));
    }

    /// Prints the line and keeps it in m_chatBuffer.
    public void AddString(string text)
    {
        Console.Out.WriteLine(text);
        m_chatBuffer.Add(text);
    }

    /// Runs a command line; blank lines are ignored.
    public void TryRunCommand(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        ConsoleEventArgs args = new ConsoleEventArgs(line.Trim(), this);
        ConsoleCommand cmd;
        if (!commands.TryGetValue(args[0], out cmd))
        {
            AddString("Unknown command: " + args[0]);
            return;
        }
        try { cmd.RunAction(args); }
        catch (Exception e) { AddString(args[0] + " failed: " + e.Message); }
    }

    // ------------------------------------------------------------------ the game's commands

    private static bool Num(string s, out float v)
    {
        return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }

    private static void Help(Terminal t)
    {
        List<string> names = new List<string>(commands.Keys);
        names.Sort(StringComparer.Ordinal);
        foreach (string n in names) t.AddString(n + " - " + commands[n].Description);
    }

    private static void Spawn(ConsoleEventArgs args)
    {
        Terminal t = args.Context;
        if (args.Length < 2) { t.AddString("Usage: spawn PREFAB [x y z [yaw]]"); return; }
        string name = args[1];
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        if (prefab == null) { t.AddString("Missing object " + name); return; }
        Vector3 pos;
        float yaw = 0f;
        if (args.Length >= 5)
        {
            float x, y, z;
            if (!Num(args[2], out x) || !Num(args[3], out y) || !Num(args[4], out z) || (args.Length >= 6 && !Num(args[5], out yaw)))
            {
                t.AddString("Usage: spawn PREFAB [x y z [yaw]]");
                return;
            }
            pos = new Vector3(x, y, z);
        }
        else
        {
            Player p = Player.m_localPlayer;
            if (p == null) { t.AddString("spawn: no player to spawn in front of; give x y z."); return; }
            Vector3 ahead = p.transform.forward;
            ahead.y = 0f;
            pos = p.transform.position + (ahead.sqrMagnitude > 0f ? ahead.normalized : Vector3.forward) * 2f;
            if (ZoneSystem.instance != null) pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            yaw = p.transform.eulerAngles.y;
        }
        UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, yaw, 0f));
        t.AddString("Spawned " + name + " at " + pos);
    }

    private static void Goto(ConsoleEventArgs args)
    {
        Terminal t = args.Context;
        Player p = Player.m_localPlayer;
        float x, y, z, yaw = 0f, pitch = 0f;
        if (args.Length < 4 || !Num(args[1], out x) || !Num(args[2], out y) || !Num(args[3], out z)
            || (args.Length >= 5 && !Num(args[4], out yaw)) || (args.Length >= 6 && !Num(args[5], out pitch)))
        {
            t.AddString("Usage: goto x y z [yaw [pitch]]");
            return;
        }
        if (p == null) { t.AddString("goto: no player."); return; }
        p.transform.position = new Vector3(x, y, z);
        if (args.Length >= 5) p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        if (args.Length >= 6 && p.m_eye != null) p.m_eye.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        float shownPitch = p.m_eye != null ? Mathf.DeltaAngle(0f, p.m_eye.localEulerAngles.x) : 0f;
        t.AddString("Player at " + p.transform.position + ", yaw " + p.transform.eulerAngles.y.ToString("0.#", CultureInfo.InvariantCulture)
            + ", pitch " + shownPitch.ToString("0.#", CultureInfo.InvariantCulture));
    }

    private static void Use(Terminal t)
    {
        Camera cam = Camera.main;
        Player p = Player.m_localPlayer;
        if (cam == null || p == null) { t.AddString("use: no player camera."); return; }
        int mask = LayerMask.GetMask("Default", "piece", "piece_nonsolid", "static_solid", "vehicle");
        RaycastHit[] hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, 5f, mask);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit h in hits)
        {
            if (h.collider == null || h.collider.GetComponentInParent<Player>() != null) continue;
            Hoverable hover = h.collider.GetComponentInParent<Hoverable>();
            Interactable use = h.collider.GetComponentInParent<Interactable>();
            if (hover == null && use == null) break;   // the nearest thing hides what lies behind it
            if (hover != null)
                foreach (string line in hover.GetHoverText().Split('\n')) t.AddString(line);
            if (use != null) t.AddString(use.Interact(p, false, false) ? "Used." : "Nothing happened.");
            return;
        }
        t.AddString("Nothing to use.");
    }

    private static void Wait(ConsoleEventArgs args)
    {
        Terminal t = args.Context;
        float seconds;
        if (args.Length < 2 || !Num(args[1], out seconds) || seconds < 0f) { t.AddString("Usage: wait SECONDS"); return; }
        int frames = Mathf.RoundToInt(seconds / 0.02f);
        for (int i = 0; i < frames; i++) EngineLoop.Step(0.02f);
        t.AddString("Waited " + (frames * 0.02f).ToString("0.##", CultureInfo.InvariantCulture) + " s (" + frames + " frames).");
    }
}
