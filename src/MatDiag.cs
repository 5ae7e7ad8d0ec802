/*
 * Keeps a registry of the mod's own materials and meshes, recording each material's authored
 * keywords, properties and main-texture filter the first time Track sees it, and each mesh's
 * vertex hash when TrackMesh sees it. Bind must run first for the config overrides to apply: Track
 * applies them once per material, straight after capture. The vrh_mat command (Run) toggles one
 * setting across every tracked material, or puts the captured values back, then reports counts
 * read from the live materials. The vrh_probe command (Probe) reports on the nearest VRH_ piece,
 * comparing its meshes and materials against both registries. DumpOnce logs full property lists
 * only when DumpMaterials is on.
 */
namespace TelneRex;

using System;
using System.Collections.Generic;
using HarmonyLib;

// Material diagnostics: console toggles for shader keywords and properties on our own
// materials only, live and in memory; `vrh_mat reset` puts the authored look back.
internal static class MatDiag
{
    // Authored state of a material, captured the first time it is tracked.
    private sealed class Orig
    {
        /// <summary>
        /// Keyword states as captured; the restore paths re-enable a keyword only where its flag is
        /// set here.
        /// </summary>
        internal bool Parallax, Gloss, Snow, NoiseKw;
        /// <summary>
        /// NaN means the material had no such property when captured, so the restore paths fall
        /// back to a default instead.
        /// </summary>
        internal float ValueNoise = float.NaN, ValueNoiseVertex = float.NaN;
        internal float Triplanar = float.NaN;
        /// <summary>
        /// Null when the material has no _MetallicTex; SetGloss(on) rebinds whatever was captured,
        /// including null.
        /// </summary>
        internal UnityEngine.Texture GlossTex;
        internal UnityEngine.FilterMode Filter;
        /// <summary>
        /// False when there was no main texture at capture time; reset then leaves the filter
        /// alone, and Filter keeps its Point default.
        /// </summary>
        internal bool HasTex;
    }

    /// <summary>
    /// Materials in tracking order, walked by every vrh_mat subcommand; Run drops destroyed entries
    /// before each use.
    /// </summary>
    private static readonly List<UnityEngine.Material> s_ours = new List<UnityEngine.Material>();
    /// <summary>
    /// Being a key here marks a material as ours for Probe and stops Track from capturing it a
    /// second time.
    /// </summary>
    private static readonly Dictionary<UnityEngine.Material, Orig> s_orig = new Dictionary<UnityEngine.Material, Orig>();

    /// <summary>
    /// All five entries are null until Bind runs; Track checks for null and skips the matching
    /// override in that case.
    /// </summary>
    internal static BepInEx.Configuration.ConfigEntry<bool> Parallax;
    internal static BepInEx.Configuration.ConfigEntry<bool> ValueNoise;
    internal static BepInEx.Configuration.ConfigEntry<bool> Triplanar;
    internal static BepInEx.Configuration.ConfigEntry<string> Filter;
    internal static BepInEx.Configuration.ConfigEntry<bool> DumpMaterials;

    // Bind the material settings; safe before Track ever runs.
    internal static void Bind(BepInEx.Configuration.ConfigFile c)
    {
        // The default of true means no override; false makes Track turn the keyword off on each
        // material as it is tracked.
        Parallax = c.Bind("Materials", "Parallax", true, "Keep the vanilla _PARALLAXMAP keyword on Roundhouse materials (0.5.10 look). Warp test: false. Restart to apply; vrh_mat parallax off tries it live.");
        ValueNoise = c.Bind("Materials", "ValueNoise", true, "Keep the vanilla world-space value noise on Roundhouse materials (0.5.10 look). Restart to apply; vrh_mat noise off tries it live.");
        Triplanar = c.Bind("Materials", "Triplanar", true, "Keep the vanilla _TriplanarMap value on Roundhouse materials (0.5.10 look). false forces the authored UVs. Restart to apply; vrh_mat triplanar off tries it live.");
        DumpMaterials = c.Bind("Materials", "DumpMaterials", false,
            "0.5.16: write every shader property of the Roundhouse base and bound materials to the log at startup (warp-test diagnostic, about 475 lines). Off by default.");
        // An empty value means no override; any other value goes to SetFilter, which ignores
        // strings it does not recognise.
        Filter = c.Bind("Materials", "Filter", "", "Override texture filtering of bound textures: empty = as authored (Point), or Bilinear / Point. Restart to apply; vrh_mat filter tries it live.");
    }

    // Remember a material's pristine state the first time it becomes one of ours, so
    // later calls can go back to authored, then apply the configured overrides.
    internal static void Track(UnityEngine.Material m)
    {
        // Returning on a repeat keeps the first capture, so values already changed by overrides
        // never become the new baseline.
        if (m == null || s_orig.ContainsKey(m))
        {
            return;
        }
        // The main texture is read once and feeds both HasTex and Filter.
        var main = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
        s_orig[m] = new Orig
        {
            Parallax = m.IsKeywordEnabled("_PARALLAXMAP"),
            Gloss = m.IsKeywordEnabled("_METALLICGLOSSMAP"),
            Snow = m.IsKeywordEnabled("_ADDSNOW_ON"),
            NoiseKw = m.IsKeywordEnabled("_VALUENOISEVERTEX_ON"),
            GlossTex = m.HasProperty("_MetallicTex") ? m.GetTexture("_MetallicTex") : null,
            ValueNoise = m.HasProperty("_ValueNoise") ? m.GetFloat("_ValueNoise") : float.NaN,
            ValueNoiseVertex = m.HasProperty("_ValueNoiseVertex") ? m.GetFloat("_ValueNoiseVertex") : float.NaN,
            Triplanar = m.HasProperty("_TriplanarMap") ? m.GetFloat("_TriplanarMap") : float.NaN,
            HasTex = main != null,
            Filter = main != null ? main.filterMode : UnityEngine.FilterMode.Point,
        };
        // Overrides run only after capture, so Orig keeps the authored values and reset can undo
        // them.
        s_ours.Add(m);
        if (Parallax != null && !Parallax.Value) SetParallax(m, false);
        if (ValueNoise != null && !ValueNoise.Value) SetNoise(m, false);
        if (Triplanar != null && !Triplanar.Value) SetTriplanar(m, false);
        if (Filter != null && !string.IsNullOrEmpty(Filter.Value)) SetFilter(m, Filter.Value);
    }

    // Our own loaded meshes, with a checksum of their vertex positions at load so
    // `vrh_probe` can report whether they have changed since.
    internal static void TrackMesh(UnityEngine.Mesh m)
    {
        if (m == null)
        {
            return;
        }
        // A mesh tracked twice appears twice in s_meshes, and its stored hash is replaced with the
        // newer one.
        s_meshes.Add(m);
        // Probe hashes the vertices again and compares against this value.
        s_vhash[m] = VHash(m.vertices);
    }

    private static readonly List<UnityEngine.Mesh> s_meshes = new List<UnityEngine.Mesh>();
    private static readonly Dictionary<UnityEngine.Mesh, int> s_vhash = new Dictionary<UnityEngine.Mesh, int>();

    // Order-sensitive hash of the vertex positions.
    private static int VHash(UnityEngine.Vector3[] v)
    {
        // Example: an empty vertex array leaves h at 17 and returns 17 ^ 0 = 17; for a single
        // point the result is (17 * 31 + hash) ^ 1.
        var h = 17;
        foreach (var p in v)
        {
            h = h * 31 + p.GetHashCode();
        }
        // Mixing in the length separates arrays whose running hash happens to match.
        return h ^ v.Length;
    }

    internal static List<string> Probe()
    {
        var lines = new List<string>();
        var pl = Player.m_localPlayer;
        if (pl == null)
        {
            // Nothing can be probed without a local player to measure distances from.
            lines.Add("vrh_probe: no local player.");
            return lines;
        }
        Piece best = null;
        // bestD holds a squared distance: 400 is 20 m squared, so only pieces closer than 20 m
        // qualify, and the nearest of them wins.
        var bestD = 400f;
        foreach (var p in UnityEngine.Object.FindObjectsByType<Piece>(UnityEngine.FindObjectsSortMode.None))
        {
            // Only pieces whose GameObject name starts with "VRH_" are considered, matched
            // ordinally and so case-sensitively.
            if (p == null || !p.gameObject.name.StartsWith("VRH_", StringComparison.Ordinal))
            {
                continue;
            }
            var d = (p.transform.position - pl.transform.position).sqrMagnitude;
            if (d < bestD) { bestD = d; best = p; }
        }
        if (best == null)
        {
            lines.Add("vrh_probe: no Roundhouse piece within 20 m.");
            return lines;
        }
        var root = best.transform;
        lines.Add($"vrh_probe 0.5.25: {root.name} at {root.position.ToString("F3")} rot {root.rotation.eulerAngles.ToString("F2")} lossyScale {root.lossyScale.ToString("F4")} parent {(root.parent != null ? root.parent.name : "none")}");
        var n = 0;
        // Passing false skips inactive children; disabled renderers are skipped on the next line.
        foreach (var r in root.GetComponentsInChildren<UnityEngine.Renderer>(false))
        {
            if (!r.enabled) continue;
            // The post-increment compares first, so enabled renderers numbered 0 through 12 are
            // listed, which is up to 13 lines.
            if (n++ <= 12)
            {
                var mf = r.GetComponent<UnityEngine.MeshFilter>();
                var mesh = mf != null ? mf.sharedMesh : null;
                // A mesh found in s_vhash is hashed again and compared with its load-time hash; a
                // mesh missing from it is flagged NOT OUR MESH. Flags for vertex colours and
                // non-readable meshes are appended.
                var mi = mesh == null ? "no mesh" : $"{mesh.name} v{mesh.vertexCount}" + (s_vhash.ContainsKey(mesh) ? (VHash(mesh.vertices) == s_vhash[mesh] ? " vertices=as loaded" : " VERTICES CHANGED") : " NOT OUR MESH")
                    + (mesh.colors != null && mesh.colors.Length > 0 ? " vcolor" : "") + (mesh.isReadable ? "" : " unreadable");
                var mat = r.sharedMaterial;
                // The material counts as ours only when it is a key in s_orig, meaning it went
                // through Track.
                var ms = mat == null ? "no material" : $"{mat.name} [{(mat.shader != null ? mat.shader.name : "?")}] {(s_orig.ContainsKey(mat) ? "ours" : "NOT OURS")} kw: {string.Join(" ", mat.shaderKeywords)}";
                lines.Add($"  {r.GetType().Name} {r.name} ls {r.transform.lossyScale.ToString("F4")} static {r.gameObject.isStatic} | {mi} | {ms}" + (r.sharedMaterials.Length > 1 ? $" (+{r.sharedMaterials.Length - 1} more)" : ""));
            }
        }
        // Also list the components on the piece's root.
        foreach (var c in root.GetComponents<UnityEngine.Component>())
        {
            if (c != null)
            {
                lines.Add($"  component {c.GetType().FullName}");
            }
        }
        // Every line goes to the log as well as being returned for the console.
        foreach (var line in lines)
        {
            Plugin.Note(line);
        }
        return lines;
    }

    // Repaint every tracked mesh's vertex colours ("none" clears them); returns the count.
    private static int VColor(string v)
    {
        UnityEngine.Color c;
        var clear = false;
        // Only these names are accepted; anything else returns 0 and leaves every mesh untouched.
        switch (v)
        {
            case "black":
                c = UnityEngine.Color.black;
                break;
            case "white":
                c = UnityEngine.Color.white;
                break;
            case "grey":
            case "gray":
                // Grey uses 0.5 alpha as well as 0.5 RGB.
                c = new UnityEngine.Color(0.5f, 0.5f, 0.5f, 0.5f);
                break;
            case "none":
                c = UnityEngine.Color.clear;
                clear = true;
                break;
            default:
                return 0;
        }
        var n = 0;
        foreach (var m in s_meshes)
        {
            if (m == null)
            {
                continue;
            }
            if (clear)
            {
                // Setting null removes the vertex colour array from the mesh.
                m.colors = null;
            }
            else
            {
                // One entry per vertex, all set to the same colour.
                var colors = new UnityEngine.Color[m.vertexCount];
                for (var i = 0; i < colors.Length; i++)
                {
                    colors[i] = c;
                }
                m.colors = colors;
            }
            // Only live meshes that were repainted are counted; destroyed ones are skipped and not
            // counted.
            n++;
        }
        return n;
    }

    // Write a material's shader properties to the log, once per label and material name,
    // when DumpMaterials is on. Read only.
    internal static void DumpOnce(string what, UnityEngine.Material m)
    {
        if (DumpMaterials == null || !DumpMaterials.Value)
        {
            return;
        }
        // HashSet.Add returns false for a key it already holds, so each "label|name" pair is
        // dumped once. Two materials with the same name under the same label produce only one
        // dump.
        if (m == null || m.shader == null || !s_dumped.Add(what + "|" + m.name))
        {
            return;
        }
        // Any exception from Describe is logged as a warning and does not reach the caller.
        try
        {
            Plugin.Note("material " + what + ": " + Describe(m, true));
        }
        catch (Exception e)
        {
            Plugin.Warn("material dump " + what + ": " + e.Message);
        }
    }

    private static readonly HashSet<string> s_dumped = new HashSet<string>();

    /// <summary>
    /// With full set, lists every shader property with a value read according to its type; without
    /// it, gives only name, shader and keywords.
    /// </summary>
    private static string Describe(UnityEngine.Material m, bool full)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(m.name).Append(" (").Append(m.shader.name).Append(")");
        if (full)
        {
            var sh = m.shader;
            var n = sh.GetPropertyCount();
            for (var i = 0; i < n; i++)
            {
                var pn = sh.GetPropertyName(i);
                var pt = sh.GetPropertyType(i);
                string v = "";
                // If a getter throws, v stays empty and the property line is still written.
                try
                {
                    if (pt == UnityEngine.Rendering.ShaderPropertyType.Texture)
                    {
                        var t = m.GetTexture(pn);
                        v = t != null ? t.name + " " + t.width + "x" + t.height + " " + t.filterMode : "null";
                    }
                    else if (pt == UnityEngine.Rendering.ShaderPropertyType.Color)
                    {
                        v = m.GetColor(pn).ToString();
                    }
                    else if (pt == UnityEngine.Rendering.ShaderPropertyType.Vector)
                    {
                        v = m.GetVector(pn).ToString();
                    }
                    else if (pt == UnityEngine.Rendering.ShaderPropertyType.Int)
                    {
                        v = m.GetInteger(pn).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // Float and Range properties, and any other type, are read here as floats
                        // in invariant culture.
                        v = m.GetFloat(pn).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                catch
                {
                }
                sb.Append("\n  ").Append(pn).Append(" (").Append(pt).Append(") = ").Append(v);
            }
        }
        // The full form puts keywords on a line of their own; an empty keyword list prints as
        // "(none)".
        sb.Append(full ? "\n  keywords: " : " keywords: ").Append(m.shaderKeywords.Length == 0 ? "(none)" : string.Join(" ", m.shaderKeywords));
        return sb.ToString();
    }

    private static void SetParallax(UnityEngine.Material m, bool on)
    {
        if (on)
        {
            m.EnableKeyword("_PARALLAXMAP");
        }
        else
        {
            m.DisableKeyword("_PARALLAXMAP");
        }
    }

    // Off: metallic-gloss keyword off and the metallic texture unbound; on: both as authored.
    private static void SetGloss(UnityEngine.Material m, bool on)
    {
        Orig o;
        // o stays null for a material that was never tracked; then "on" enables the keyword
        // unconditionally and leaves the texture alone.
        s_orig.TryGetValue(m, out o);
        if (on)
        {
            if (o == null || o.Gloss) m.EnableKeyword("_METALLICGLOSSMAP");
            if (m.HasProperty("_MetallicTex") && o != null)
            {
                m.SetTexture("_MetallicTex", o.GlossTex);
            }
        }
        else
        {
            m.DisableKeyword("_METALLICGLOSSMAP");
            if (m.HasProperty("_MetallicTex"))
            {
                // Unbinding is undone by SetGloss(on), which rebinds the texture captured in
                // Orig.GlossTex.
                m.SetTexture("_MetallicTex", null);
            }
        }
    }

    private static void SetSnow(UnityEngine.Material m, bool on)
    {
        Orig o;
        s_orig.TryGetValue(m, out o);
        if (on)
        {
            if (o == null || o.Snow) m.EnableKeyword("_ADDSNOW_ON");
        }
        else
        {
            m.DisableKeyword("_ADDSNOW_ON");
        }
        if (m.HasProperty("_AddSnow"))
        {
            // The _AddSnow value follows the keyword: 1 only when turning on and snow was authored
            // or the material is untracked. Errors from SetInt are swallowed.
            try { m.SetInt("_AddSnow", on && (o == null || o.Snow) ? 1 : 0); } catch { }
        }
    }

    private static void SetNoise(UnityEngine.Material m, bool on)
    {
        Orig o;
        s_orig.TryGetValue(m, out o);
        if (m.HasProperty("_ValueNoise"))
        {
            // "On" puts back the captured value, or 0.9 when none was captured (NaN or untracked);
            // "off" writes 0.
            m.SetFloat("_ValueNoise", on ? (o != null && !float.IsNaN(o.ValueNoise) ? o.ValueNoise : 0.9f) : 0f);
        }
        if (m.HasProperty("_ValueNoiseVertex"))
        {
            m.SetFloat("_ValueNoiseVertex", on ? (o != null && !float.IsNaN(o.ValueNoiseVertex) ? o.ValueNoiseVertex : 0f) : 0f);
        }
        // The vertex-noise keyword is toggled along with the two float properties.
        SetVNoise(m, on);
    }

    private static void SetVNoise(UnityEngine.Material m, bool on)
    {
        Orig o;
        s_orig.TryGetValue(m, out o);
        if (on)
        {
            if (o == null || o.NoiseKw) m.EnableKeyword("_VALUENOISEVERTEX_ON");
        }
        else
        {
            m.DisableKeyword("_VALUENOISEVERTEX_ON");
        }
    }

    private static void SetTriplanar(UnityEngine.Material m, bool on)
    {
        Orig o;
        s_orig.TryGetValue(m, out o);
        if (m.HasProperty("_TriplanarMap"))
        {
            // "On" puts back the captured value or 0, so for an untracked material both directions
            // write 0.
            m.SetFloat("_TriplanarMap", on ? (o != null && !float.IsNaN(o.Triplanar) ? o.Triplanar : 0f) : 0f);
        }
    }

    // Filter mode of the main texture: point, bilinear or trilinear.
    private static void SetFilter(UnityEngine.Material m, string f)
    {
        var t = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
        if (t == null)
        {
            return;
        }
        // Names match case-insensitively; an unrecognised string leaves the filter mode as it is.
        if (string.Equals(f, "bilinear", StringComparison.OrdinalIgnoreCase)) t.filterMode = UnityEngine.FilterMode.Bilinear;
        else if (string.Equals(f, "point", StringComparison.OrdinalIgnoreCase)) t.filterMode = UnityEngine.FilterMode.Point;
        else if (string.Equals(f, "trilinear", StringComparison.OrdinalIgnoreCase)) t.filterMode = UnityEngine.FilterMode.Trilinear;
    }

    internal static List<string> Run(string[] args)
    {
        var res = new List<string>();
        // Unity's overloaded == treats destroyed materials as null, so this removes them before
        // any loop touches them.
        s_ours.RemoveAll(m => m == null);
        // args[0] is the command name itself; the subcommand and value are lower-cased so matching
        // ignores case.
        var sub = args.Length > 1 ? args[1].ToLowerInvariant() : "";
        var val = args.Length > 2 ? args[2].ToLowerInvariant() : "";
        // Only "on", "1" and "true" count as on. Example: "vrh_mat parallax" with no value gives
        // val "" and therefore turns parallax off.
        var on = val == "on" || val == "1" || val == "true";
        var hit = 0;
        switch (sub)
        {
            // No subcommand changes nothing and falls through to the summary and the name listing.
            case "":
                break;
            case "parallax":
                foreach (var m in s_ours) { SetParallax(m, on); hit++; }
                break;
            case "gloss":
                foreach (var m in s_ours) { SetGloss(m, on); hit++; }
                break;
            case "snow":
                foreach (var m in s_ours) { SetSnow(m, on); hit++; }
                break;
            case "noise":
                foreach (var m in s_ours) { SetNoise(m, on); hit++; }
                break;
            case "vnoise":
                foreach (var m in s_ours) { SetVNoise(m, on); hit++; }
                break;
            case "vcolor":
                // Repaint the vertex colours of our shared meshes.
                hit = VColor(val);
                break;
            case "triplanar":
                foreach (var m in s_ours) { SetTriplanar(m, on); hit++; }
                break;
            case "filter":
                // Every material is counted, even one with no main texture or when the value is
                // not recognised.
                foreach (var m in s_ours) { SetFilter(m, val); hit++; }
                break;
            case "reset":
                // Each setter called with true restores from Orig; parallax is set directly from
                // the captured flag. The filter is restored only when a main texture exists both
                // now and at capture.
                foreach (var m in s_ours)
                {
                    Orig o;
                    if (s_orig.TryGetValue(m, out o))
                    {
                        SetParallax(m, o.Parallax);
                        SetVNoise(m, true);
                        SetGloss(m, true);
                        SetSnow(m, true);
                        SetNoise(m, true);
                        SetTriplanar(m, true);
                        var main = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                        if (main != null && o.HasTex)
                        {
                            main.filterMode = o.Filter;
                        }
                        hit++;
                    }
                }
                break;
            case "all":
                foreach (var m in s_ours)
                {
                    if (on)
                    {
                        // Every entry in s_ours was added by Track together with its Orig record,
                        // so this indexer finds it.
                        SetParallax(m, s_orig[m].Parallax);
                        SetGloss(m, true);
                        SetSnow(m, true);
                    }
                    else
                    {
                        SetParallax(m, false);
                        SetGloss(m, false);
                        SetSnow(m, false);
                    }
                    // Noise, including its vertex keyword, and triplanar follow the flag in both
                    // directions; texture filtering is not touched by "all".
                    SetNoise(m, on);
                    SetTriplanar(m, on);
                    hit++;
                }
                break;
            default:
                res.Add("vrh_mat: unknown '" + sub + "'. Use: vrh_mat | parallax off|on | vnoise off|on | vcolor black|white|grey|none | gloss off|on | snow off|on | noise off|on | triplanar off|on | filter point|bilinear | all off|on | reset");
                return res;
        }
        // A log line is written only when a subcommand actually ran.
        if (sub.Length > 0)
        {
            Plugin.Note("vrh_mat " + sub + " " + val + " -> " + hit + " materials");
        }
        // The counts are read from the live materials after any change, not taken from the config.
        var par = 0;
        var noiseHits = 0;
        var triPl = 0;
        var bil = 0;
        var mg = 0;
        var sn = 0;
        var vn = 0;
        foreach (var m in s_ours)
        {
            if (m.IsKeywordEnabled("_PARALLAXMAP")) par++;
            if (m.IsKeywordEnabled("_METALLICGLOSSMAP")) mg++;
            if (m.IsKeywordEnabled("_VALUENOISEVERTEX_ON")) vn++;
            if (m.IsKeywordEnabled("_ADDSNOW_ON")) sn++;
            if (m.HasProperty("_ValueNoise") && m.GetFloat("_ValueNoise") > 0f) noiseHits++;
            if (m.HasProperty("_TriplanarMap") && m.GetFloat("_TriplanarMap") > 0f) triPl++;
            var tx = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
            // Any filter mode other than Point counts as smooth.
            if (tx != null && tx.filterMode != UnityEngine.FilterMode.Point) bil++;
        }
        res.Add("vrh_mat: " + (sub.Length > 0 ? sub + " " + val + " on " + hit + " materials. " : "") + s_ours.Count + " Roundhouse materials: parallax on " + par + ", value noise on " + noiseHits + ", triplanar on " + triPl + ", smooth filter " + bil + ".");
        if (sub.Length == 0)
        {
            // Lists up to 8 distinct material names; later materials with a name already seen are
            // skipped.
            var seen = new HashSet<string>();
            foreach (var m in s_ours)
            {
                var d = Describe(m, false);
                if (seen.Add(m.name))
                {
                    res.Add("  " + d);
                }
                if (seen.Count >= 8)
                {
                    break;
                }
            }
        }
        return res;
    }

    // Console commands, registered when the terminal initialises.
    internal static class Register
    {
        /// <summary>
        /// As a Harmony postfix this runs after Terminal.InitTerminal, and the commands are
        /// registered each time that method runs.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Each command is registered inside its own try, so a failure with one does not stop
            // the other.
            try
            {
                new Terminal.ConsoleCommand("vrh_mat", "Roundhouse warp test: vrh_mat | parallax/vnoise/gloss/snow/noise/triplanar off|on | vcolor black|white|grey|none | filter point|bilinear | all off | reset (our materials only, live)",
                    args =>
                    {
                        // Exceptions from Run are shown in the console and do not propagate out of
                        // the command handler.
                        try
                        {
                            foreach (var line in Run(args.Args))
                            {
                                args.Context.AddString(line);
                            }
                        }
                        catch (Exception e)
                        {
                            args.Context.AddString("vrh_mat failed: " + e.Message);
                        }
                    });
            }
            catch (Exception e)
            {
                Plugin.Warn("vrh_mat not registered: " + e.Message);
            }
            try
            {
                new Terminal.ConsoleCommand("vrh_probe", "Roundhouse warp test: report material, mesh and scale of the nearest placed Roundhouse piece (also written to the log)",
                    args =>
                    {
                        try
                        {
                            foreach (var line in Probe())
                            {
                                args.Context.AddString(line);
                            }
                        }
                        catch (Exception e)
                        {
                            args.Context.AddString("vrh_probe failed: " + e.Message);
                        }
                    });
            }
            catch (Exception e)
            {
                Plugin.Warn("vrh_probe not registered: " + e.Message);
            }
        }
    }
}
