// Stand-in for the game's own content (no game on this machine): a few items, the Hammer's piece
// table, box-shaped vanilla pieces with the piece shader's materials, one ship, and a pretend mod's
// piece registered through the Jotunn stand-in, all of them dormant masters under one inactive root.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

internal static class Vanilla
{
    internal const int PieceLayer = 10;
    internal const int VehicleLayer = 28;
    /// The game keeps trigger volumes on a layer of their own, which no ray or overlap query asks for.
    internal const int TriggerLayer = 14;

    internal static Transform Root;
    internal static GameObject Wood, Stone, Hammer, Karve, Lantern;
    /// The vanilla pieces, in build-menu order.
    internal static readonly List<GameObject> Pieces = new List<GameObject>();

    private static Material s_wood, s_stone, s_straw, s_flame;
    private static readonly Dictionary<Vector3, Mesh> s_boxes = new Dictionary<Vector3, Mesh>();

    /// Builds everything once.
    internal static void Build()
    {
        if (Root != null) return;
        GameObject root = new GameObject("_GamePrefabs");
        root.SetActive(false);
        Root = root.transform;
        MakeMaterials();

        Wood = Item("Wood", "$item_wood", 50);
        Stone = Item("Stone", "$item_stone", 50);
        Hammer = Item("Hammer", "$item_hammer", 1);
        PieceTable table = Child(Root, "_HammerPieceTable", 0).AddComponent<PieceTable>();
        Hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        // The workbench comes first: the other pieces name it as their station.
        GameObject bench = NewPiece("piece_workbench", "$piece_workbench", s_wood, new Vector3(2f, 1f, 1f), new Vector3(0f, 0.5f, 0f), WearNTear.MaterialType.Wood, 300f);
        Station(bench, "$piece_workbench", false, 1f);
        Setup(bench, Piece.PieceCategory.Crafting, Piece.UsageTagFlags.Crafting, null, Cost(Wood, 10));
        Snaps(bench, BoxCorners(new Vector3(2f, 1f, 1f), new Vector3(0f, 0.5f, 0f)));
        CraftingStation wb = bench.GetComponent<CraftingStation>();

        GameObject wall = NewPiece("woodwall", "$piece_woodwall", s_wood, new Vector3(2f, 2f, 0.2f), new Vector3(0f, 1f, 0f), WearNTear.MaterialType.Wood, 400f);
        Setup(wall, Piece.PieceCategory.Building, Piece.UsageTagFlags.Building, wb, Cost(Wood, 2));
        Snaps(wall, new Vector3(-1f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(-1f, 2f, 0f), new Vector3(1f, 2f, 0f));

        GameObject stoneWall = NewPiece("stone_wall_1x1", "$piece_stonewall1x1", s_stone, Vector3.one, new Vector3(0f, 0.5f, 0f), WearNTear.MaterialType.Stone, 1500f);
        Setup(stoneWall, Piece.PieceCategory.Building, Piece.UsageTagFlags.Building, wb, Cost(Stone, 3));
        Snaps(stoneWall, BoxCorners(Vector3.one, new Vector3(0f, 0.5f, 0f)));

        // Floors hang below their pivot, which is the walking surface.
        GameObject floor = NewPiece("wood_floor", "$piece_woodfloor", s_wood, new Vector3(2f, 0.2f, 2f), new Vector3(0f, -0.1f, 0f), WearNTear.MaterialType.Wood, 300f);
        Setup(floor, Piece.PieceCategory.Building, Piece.UsageTagFlags.Building, wb, Cost(Wood, 2));
        Snaps(floor, new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(-1f, 0f, 1f), new Vector3(1f, 0f, 1f));

        // A 26.57 degree slab rising toward +z: 2 m across, 1 m up.
        GameObject roof = NewPiece("wood_roof", "$piece_woodroof", s_straw, new Vector3(2f, 0.1f, 2.236f), new Vector3(0f, 0.5f, 0f), WearNTear.MaterialType.Wood, 200f,
            Quaternion.Euler(-26.565f, 0f, 0f));
        Setup(roof, Piece.PieceCategory.Building, Piece.UsageTagFlags.Building, wb, Cost(Wood, 2));
        Snaps(roof, new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(-1f, 1f, 1f), new Vector3(1f, 1f, 1f));

        GameObject pole = NewPiece("wood_pole2", "$piece_woodpole2", s_wood, new Vector3(0.2f, 2f, 0.2f), new Vector3(0f, 1f, 0f), WearNTear.MaterialType.Wood, 250f);
        Setup(pole, Piece.PieceCategory.Building, Piece.UsageTagFlags.Building, wb, Cost(Wood, 1));
        Snaps(pole, Vector3.zero, new Vector3(0f, 2f, 0f));

        GameObject beam = NewPiece("wood_beam", "$piece_woodbeam", s_wood, new Vector3(2f, 0.2f, 0.2f), Vector3.zero, WearNTear.MaterialType.Wood, 250f);
        Setup(beam, Piece.PieceCategory.Building, Piece.UsageTagFlags.Building, wb, Cost(Wood, 1));
        Snaps(beam, new Vector3(-1f, 0f, 0f), new Vector3(1f, 0f, 0f));

        GameObject stair = NewPiece("stone_stair", "$piece_stonestair", s_stone, new Vector3(2f, 1f, 2f), new Vector3(0f, 0.5f, 0f), WearNTear.MaterialType.Stone, 1000f);
        Setup(stair, Piece.PieceCategory.Building, Piece.UsageTagFlags.Building, wb, Cost(Stone, 6));
        Snaps(stair, new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(-1f, 1f, 1f), new Vector3(1f, 1f, 1f));

        GameObject door = NewPiece("wood_door", "$piece_wooddoor", s_wood, new Vector3(1.2f, 2f, 0.1f), new Vector3(0f, 1f, 0f), WearNTear.MaterialType.Wood, 400f);
        door.AddComponent<Door>().m_name = "$piece_wooddoor";
        Setup(door, Piece.PieceCategory.Building, Piece.UsageTagFlags.Building, wb, Cost(Wood, 4));
        Snaps(door, new Vector3(-0.6f, 0f, 0f), new Vector3(0.6f, 0f, 0f));

        GameObject firePit = FirePit();
        GameObject chair = Chair(wb);

        GameObject cauldron = NewPiece("piece_cauldron", "$piece_cauldron", s_stone, new Vector3(0.8f, 0.6f, 0.8f), new Vector3(0f, 0.5f, 0f), WearNTear.MaterialType.Iron, 200f);
        Station(cauldron, "$piece_cauldron", true, 0.5f);
        Setup(cauldron, Piece.PieceCategory.Crafting, Piece.UsageTagFlags.Crafting, wb, Cost(Stone, 10));

        Pieces.AddRange(new[] { wall, stoneWall, floor, roof, pole, beam, stair, door, firePit, chair, cauldron, bench });
        table.m_pieces.AddRange(Pieces);

        Karve = Ship(wb);
        Lantern = PretendLantern(wb);
        table.m_pieces.Add(Lantern);
    }

    /// What ZNetScene can spawn: the vanilla pieces, the ship and the items (not the mod's lantern).
    internal static List<GameObject> ScenePrefabs()
    {
        List<GameObject> all = new List<GameObject>(Pieces);
        all.Add(Karve);
        all.Add(Wood);
        all.Add(Stone);
        all.Add(Hammer);
        return all;
    }

    internal static void AddWords(Localization loc)
    {
        string[] words =
        {
            "item_wood", "Wood", "item_stone", "Stone", "item_hammer", "Hammer",
            "piece_woodwall", "Wood wall", "piece_stonewall1x1", "Stone wall 1x1", "piece_woodfloor", "Wood floor 2x2",
            "piece_woodroof", "Wood roof", "piece_woodpole2", "Wood pole 2m", "piece_woodbeam", "Wood beam 2m",
            "piece_stonestair", "Stone stair", "piece_wooddoor", "Wood door", "piece_firepit", "Campfire",
            "piece_chair", "Chair", "piece_cauldron", "Cauldron", "piece_workbench", "Workbench",
            "ship_karve", "Karve", "ship_rudder", "Rudder", "ship_ladder", "Ladder", "ship_bench", "Bench",
        };
        for (int i = 0; i < words.Length; i += 2) loc.AddWord(words[i], words[i + 1]);
    }

    // ------------------------------------------------------------------ materials and meshes

    private static void MakeMaterials()
    {
        // This Shader constructor, taking a name and its property list, exists only in this stub;
        // Unity's Shader class has no public constructor, and shaders are found with Shader.Find
        // or loaded from assets.
        Shader piece = new Shader("Custom/Piece",
            ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_BumpMap", ShaderPropertyType.Texture),
            ("_BumpScale", ShaderPropertyType.Float), ("_Cutoff", ShaderPropertyType.Range), ("_ValueNoise", ShaderPropertyType.Float),
            ("_ValueNoiseVertex", ShaderPropertyType.Float), ("_TriplanarMap", ShaderPropertyType.Float), ("_MetallicTex", ShaderPropertyType.Texture),
            ("_AddSnow", ShaderPropertyType.Int), ("_RippleDistance", ShaderPropertyType.Float));
        Texture2D normal = Tex("flat_normal", (x, y) => new Color32(128, 128, 255, 255));

        s_wood = PieceMat(piece, "wood", Tex("wood_albedo", (x, y) => y % 4 == 0 ? new Color32(92, 62, 35, 255) : new Color32((byte)(140 + (x * 7) % 20), 98, 58, 255)), normal);
        s_wood.SetFloat("_ValueNoise", 0.5f);
        s_wood.SetFloat("_ValueNoiseVertex", 1f);
        s_wood.EnableKeyword("_PARALLAXMAP");
        s_wood.EnableKeyword("_VALUENOISEVERTEX_ON");

        s_stone = PieceMat(piece, "stone", Tex("stone_albedo", (x, y) => { byte g = (byte)(110 + ((x * 31 + y * 17) % 40)); return new Color32(g, g, (byte)(g + 5), 255); }), normal);
        s_stone.SetTexture("_MetallicTex", Tex("stone_metallic", (x, y) => new Color32(0, 0, 0, (byte)(40 + 10 * ((x + y) % 3)))));
        s_stone.SetFloat("_ValueNoise", 0.3f);
        s_stone.SetFloat("_TriplanarMap", 1f);
        s_stone.EnableKeyword("_PARALLAXMAP");
        s_stone.EnableKeyword("_METALLICGLOSSMAP");

        s_straw = PieceMat(piece, "straw", Tex("straw_albedo", (x, y) => new Color32((byte)(190 + (x % 3) * 10), (byte)(160 + (y % 2) * 12), 80, (byte)(x % 4 == 3 ? 0 : 255))), null);
        s_straw.SetFloat("_Cutoff", 0.5f);
        s_straw.SetFloat("_RippleDistance", 1.5f);
        s_straw.EnableKeyword("_VALUENOISEVERTEX_ON");

        s_flame = new Material(new Shader("Custom/Flame", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture)));
        s_flame.name = "flame";
        s_flame.SetColor("_Color", new Color(1f, 0.55f, 0.1f));
    }

    private static Material PieceMat(Shader shader, string name, Texture2D albedo, Texture2D normal)
    {
        Material m = new Material(shader);
        m.name = name;
        m.SetColor("_Color", Color.white);
        m.SetTexture("_MainTex", albedo);
        m.SetTexture("_BumpMap", normal);
        m.SetFloat("_BumpScale", normal != null ? 1f : 0f);
        if (normal != null) m.EnableKeyword("_NORMALMAP");
        m.SetInteger("_AddSnow", 0);
        return m;
    }

    /// An 8 x 8 texture painted by the function.
    private static Texture2D Tex(string name, Func<int, int, Color32> paint)
    {
        Texture2D t = new Texture2D(8, 8, TextureFormat.RGBA32, true);
        Color32[] px = new Color32[64];
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++) px[y * 8 + x] = paint(x, y);
        t.SetPixels32(px);
        t.Apply();
        t.name = name;
        t.filterMode = FilterMode.Bilinear;
        return t;
    }

    /// A box of the given size around its origin: four vertices a face, outward normals, UVs in metres.
    private static Mesh Box(Vector3 size)
    {
        Mesh mesh;
        if (s_boxes.TryGetValue(size, out mesh)) return mesh;
        Vector3 h = size * 0.5f;
        List<Vector3> verts = new List<Vector3>(), normals = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        List<int> tris = new List<int>();
        Vector3[] faces = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        foreach (Vector3 n in faces)
        {
            Vector3 v = Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
            Vector3 u = Vector3.Cross(n, v);   // u x v = -n: corners in this order wind clockwise seen from outside
            float su = Mathf.Abs(Vector3.Dot(u, size)), sv = Mathf.Abs(Vector3.Dot(v, size));
            Vector3 c = Vector3.Scale(n, h), du = Vector3.Scale(u, h), dv = Vector3.Scale(v, h);
            int b = verts.Count;
            verts.Add(c - du - dv); uvs.Add(new Vector2(0f, 0f));
            verts.Add(c - du + dv); uvs.Add(new Vector2(0f, sv));
            verts.Add(c + du + dv); uvs.Add(new Vector2(su, sv));
            verts.Add(c + du - dv); uvs.Add(new Vector2(su, 0f));
            for (int i = 0; i < 4; i++) normals.Add(n);
            tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
        }
        mesh = new Mesh();
        mesh.name = "box_" + size.x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "x"
            + size.y.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "x"
            + size.z.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        mesh.SetVertices(verts);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        s_boxes[size] = mesh;
        return mesh;
    }

    // ------------------------------------------------------------------ building blocks

    /// A child object on the layer; made under its parent first, so under the root it never wakes.
    private static GameObject Child(Transform parent, string name, int layer)
    {
        GameObject go = new GameObject(name);
        go.layer = layer;
        go.transform.SetParent(parent, false);
        return go;
    }

    private static GameObject Shape(Transform parent, string name, int layer, Mesh mesh, Material material, Vector3 pos, Quaternion rot)
    {
        GameObject go = Child(parent, name, layer);
        go.transform.localPosition = pos;
        go.transform.localRotation = rot;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        return go;
    }

    private static BoxCollider BoxCol(Transform parent, string name, int layer, Vector3 size, Vector3 pos, Quaternion rot)
    {
        GameObject go = Child(parent, name, layer);
        go.transform.localPosition = pos;
        go.transform.localRotation = rot;
        BoxCollider col = go.AddComponent<BoxCollider>();
        col.size = size;
        return col;
    }

    private static GameObject Item(string name, string label, int stack)
    {
        GameObject go = Child(Root, name, 0);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = label;
        drop.m_itemData.m_shared.m_maxStackSize = stack;
        return go;
    }

    /// Piece, ZNetView and WearNTear on the root, the look in child "new", one box collider.
    private static GameObject NewPiece(string name, string label, Material look, Vector3 size, Vector3 center, WearNTear.MaterialType material, float health)
    {
        return NewPiece(name, label, look, size, center, material, health, Quaternion.identity);
    }

    private static GameObject NewPiece(string name, string label, Material look, Vector3 size, Vector3 center, WearNTear.MaterialType material, float health, Quaternion rot)
    {
        GameObject go = Child(Root, name, PieceLayer);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = label;
        piece.m_description = label + "_description";
        go.AddComponent<ZNetView>();
        WearNTear wnt = go.AddComponent<WearNTear>();
        wnt.m_materialType = material;
        wnt.m_health = health;
        wnt.m_new = Shape(go.transform, "new", PieceLayer, Box(size), look, center, rot);
        wnt.m_fragmentRoots = new[] { wnt.m_new };
        BoxCol(go.transform, "collider", PieceLayer, size, center, rot);
        return go;
    }

    private static void Setup(GameObject go, Piece.PieceCategory category, Piece.UsageTagFlags usage, CraftingStation station, Piece.Requirement[] cost)
    {
        Piece piece = go.GetComponent<Piece>();
        piece.m_category = category;
        piece.m_usage = usage;
        piece.m_craftingStation = station;
        piece.m_resources = cost;
    }

    private static Piece.Requirement[] Cost(GameObject item, int amount)
    {
        return new[] { new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = amount, m_recover = true } };
    }

    private static void Snaps(GameObject go, params Vector3[] points)
    {
        foreach (Vector3 p in points)
        {
            GameObject s = Child(go.transform, "_snappoint", PieceLayer);
            s.tag = "snappoint";
            s.transform.localPosition = p;
        }
    }

    private static Vector3[] BoxCorners(Vector3 size, Vector3 center)
    {
        Vector3 h = size * 0.5f;
        List<Vector3> list = new List<Vector3>();
        for (int i = 0; i < 8; i++)
            list.Add(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
        return list.ToArray();
    }

    /// A CraftingStation on the piece with its roof-check, connection, fire, in-use and area-marker children.
    private static void Station(GameObject go, string label, bool needsFire, float height)
    {
        CraftingStation st = go.AddComponent<CraftingStation>();
        st.m_name = label;
        st.m_useDistance = 2f;
        st.m_craftRequireRoof = true;
        st.m_craftRequireFire = needsFire;
        st.m_discoverRange = 4f;
        st.m_roofCheckPoint = Child(go.transform, "roof_check", PieceLayer).transform;
        st.m_roofCheckPoint.localPosition = new Vector3(0f, height + 0.1f, 0f);
        st.m_connectionPoint = Child(go.transform, "connection", PieceLayer).transform;
        st.m_connectionPoint.localPosition = new Vector3(0f, height, 0f);
        st.m_haveFireObject = Child(go.transform, "have_fire", PieceLayer);
        st.m_haveFireObject.SetActive(false);
        st.m_inUseObject = Child(go.transform, "in_use", PieceLayer);
        st.m_inUseObject.SetActive(false);
        st.m_areaMarker = Child(go.transform, "area_marker", PieceLayer);
        st.m_areaMarker.SetActive(false);
    }

    // ------------------------------------------------------------------ the special pieces

    /// Stone ring with a fire: flame holder, smoke spawner and a warm trigger sphere.
    private static GameObject FirePit()
    {
        GameObject go = NewPiece("fire_pit", "$piece_firepit", s_stone, new Vector3(1.4f, 0.25f, 1.4f), new Vector3(0f, 0.125f, 0f), WearNTear.MaterialType.Stone, 150f);
        Setup(go, Piece.PieceCategory.Misc, Piece.UsageTagFlags.Building, null, new[] { Cost(Stone, 5)[0], Cost(Wood, 2)[0] });
        Piece piece = go.GetComponent<Piece>();
        piece.m_comfort = 1;
        piece.m_comfortGroup = Piece.ComfortGroup.Fire;
        piece.m_groundOnly = true;
        Fireplace fire = go.AddComponent<Fireplace>();
        fire.m_name = "$piece_firepit";
        fire.m_startFuel = 3f;
        fire.m_maxFuel = 10f;
        fire.m_enabledObject = Child(go.transform, "_enabled", PieceLayer);
        fire.m_enabledObject.transform.localPosition = new Vector3(0f, 0.25f, 0f);
        Shape(fire.m_enabledObject.transform, "flame", PieceLayer, Box(new Vector3(0.4f, 0.6f, 0.4f)), s_flame, new Vector3(0f, 0.3f, 0f), Quaternion.identity);
        GameObject smoke = Child(go.transform, "smoke", PieceLayer);
        smoke.transform.localPosition = new Vector3(0f, 1.2f, 0f);
        fire.m_smokeSpawner = smoke.AddComponent<SmokeSpawner>();
        GameObject area = Child(go.transform, "effect_area", TriggerLayer);
        SphereCollider sphere = area.AddComponent<SphereCollider>();
        sphere.isTrigger = true;
        sphere.radius = 3f;
        area.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
        Snaps(go, new Vector3(-0.7f, 0f, -0.7f), new Vector3(0.7f, 0f, -0.7f), new Vector3(-0.7f, 0f, 0.7f), new Vector3(0.7f, 0f, 0.7f));
        return go;
    }

    /// A seat box whose top is 0.1 m above the attach point, and a back rest behind it.
    private static GameObject Chair(CraftingStation wb)
    {
        GameObject go = NewPiece("piece_chair", "$piece_chair", s_wood, new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0f, 0.25f, 0f), WearNTear.MaterialType.Wood, 100f);
        Setup(go, Piece.PieceCategory.Furniture, Piece.UsageTagFlags.Decoration, wb, Cost(Wood, 4));
        Piece piece = go.GetComponent<Piece>();
        piece.m_comfort = 1;
        piece.m_comfortGroup = Piece.ComfortGroup.Chair;
        Shape(go.GetComponent<WearNTear>().m_new.transform, "back", PieceLayer, Box(new Vector3(0.5f, 0.8f, 0.05f)), s_wood, new Vector3(0f, 0.65f, -0.225f), Quaternion.identity);
        BoxCol(go.transform, "collider_back", PieceLayer, new Vector3(0.5f, 0.8f, 0.05f), new Vector3(0f, 0.9f, -0.225f), Quaternion.identity);
        Chair chair = go.AddComponent<Chair>();
        chair.m_name = "$piece_chair";
        chair.m_useDistance = 2f;
        chair.m_attachAnimation = "attach_chair";
        chair.m_detachOffset = new Vector3(0f, 0.5f, 0.6f);
        chair.m_attachPoint = Child(go.transform, "attach", PieceLayer).transform;
        chair.m_attachPoint.localPosition = new Vector3(0f, 0.4f, 0f);
        Snaps(go, new Vector3(-0.25f, 0f, -0.25f), new Vector3(0.25f, 0f, -0.25f), new Vector3(-0.25f, 0f, 0.25f), new Vector3(0.25f, 0f, 0.25f));
        return go;
    }

    /// The small ship: bow toward +z, the root at the water line.
    private static GameObject Ship(CraftingStation wb)
    {
        GameObject go = Child(Root, "Karve", VehicleLayer);
        Ship ship = go.AddComponent<Ship>();
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$ship_karve";
        piece.m_description = "$ship_karve_description";
        piece.m_category = Piece.PieceCategory.Misc;
        piece.m_usage = Piece.UsageTagFlags.None;
        piece.m_craftingStation = wb;
        piece.m_resources = Cost(Wood, 30);
        piece.m_waterPiece = true;

        GameObject hull = Shape(go.transform, "hull", VehicleLayer, Box(new Vector3(2.4f, 1f, 7f)), s_wood, Vector3.zero, Quaternion.identity);
        hull.AddComponent<BoxCollider>().size = new Vector3(2.4f, 1f, 7f);
        BoxCollider floatBox = BoxCol(go.transform, "FloatCollider", VehicleLayer, new Vector3(2.2f, 0.6f, 6.6f), new Vector3(0f, -0.2f, 0f), Quaternion.identity);
        floatBox.isTrigger = true;
        ship.m_floatCollider = floatBox;
        Shape(go.transform, "mast", VehicleLayer, Box(new Vector3(0.2f, 5f, 0.2f)), s_wood, new Vector3(0f, 3f, 0.5f), Quaternion.identity);

        GameObject helm = Child(go.transform, "rudder_controls", VehicleLayer);
        helm.transform.localPosition = new Vector3(0f, 0.6f, -3f);
        ShipControlls controls = helm.AddComponent<ShipControlls>();
        controls.m_hoverText = "$ship_rudder";
        controls.m_attachPoint = Child(helm.transform, "attach", VehicleLayer).transform;
        controls.m_attachPoint.localPosition = new Vector3(0f, 0.1f, -0.3f);

        GameObject ladder = Shape(go.transform, "ladder", VehicleLayer, Box(new Vector3(0.1f, 1.2f, 0.4f)), s_wood, new Vector3(1.25f, 0f, -1f), Quaternion.identity);
        Ladder climb = ladder.AddComponent<Ladder>();
        climb.m_name = "$ship_ladder";
        climb.m_targetPos = Child(ladder.transform, "ladder_target", VehicleLayer).transform;
        climb.m_targetPos.localPosition = new Vector3(-0.7f, 0.7f, 0f);

        GameObject seat = Child(go.transform, "seat", VehicleLayer);
        seat.transform.localPosition = new Vector3(0f, 0.5f, 1.5f);
        seat.AddComponent<BoxCollider>().size = new Vector3(2f, 0.1f, 0.4f);
        Chair bench = seat.AddComponent<Chair>();
        bench.m_name = "$ship_bench";
        bench.m_inShip = true;
        bench.m_attachPoint = Child(seat.transform, "attach", VehicleLayer).transform;
        bench.m_attachPoint.localPosition = new Vector3(0f, -0.05f, 0f);
        return go;
    }

    /// Another mod's piece: known to Jotunn and in the Hammer's table, but not in ZNetScene.
    private static GameObject PretendLantern(CraftingStation wb)
    {
        GameObject go = NewPiece("piece_pretend_lantern", "Hanging lantern", s_wood, new Vector3(0.3f, 0.5f, 0.3f), new Vector3(0f, 0.25f, 0f), WearNTear.MaterialType.Wood, 100f);
        Setup(go, Piece.PieceCategory.Furniture, Piece.UsageTagFlags.Decoration, wb, Cost(Wood, 2));
        go.GetComponent<Piece>().m_description = "A lantern from a pretend mod.";
        Snaps(go, new Vector3(0f, 0.5f, 0f));
        // Here the owning mod is passed straight into the stub's CustomPiece. Jotunn's own
        // CustomPiece constructors take no plugin and fill SourceMod from the mod that calls them.
        // Its AddPiece also hands the prefab to Jotunn's prefab manager, while this stub's
        // AddPiece only stores the piece in its list.
        Jotunn.Managers.PieceManager.Instance.AddPiece(new Jotunn.Entities.CustomPiece(go, new BepInEx.BepInPlugin("pretend.lanterns", "PretendLanterns", "1.0.0")));
        return go;
    }
}
