// Stand-in for Valheim's world load, in the game's global namespace: builds the vanilla content
// the mod reads (items, pieces, a status effect, a creature, the local player, the console) and
// wakes ObjectDB and ZNetScene as the game does, so that the mod's patches run. The prefabs sit
// under an inactive holder, as assets outside the scene, so they never wake.
using UnityEngine;

public static class World
{
    public static void Load()
    {
        var assets = new GameObject("Prefabs");
        assets.SetActive(false);
        var shader = new Shader { name = "Custom/Piece" };

        GameObject wood = Item(assets, "Wood"), stone = Item(assets, "Stone"), hammer = Item(assets, "Hammer");
        GameObject wall = Piece(assets, "stone_wall_2x1", "$piece_stonewall2x1", Box(2f, 1f, 0.5f), Look(shader, "stone", new Color(0.45f, 0.45f, 0.43f)));
        GameObject woodwall = Piece(assets, "woodwall", "$piece_woodwall", Box(2f, 2f, 0.25f), Look(shader, "wood", new Color(0.5f, 0.35f, 0.2f)));
        PieceTable table = Prefab(assets, "_HammerPieceTable").AddComponent<PieceTable>();
        table.m_pieces.Add(wall);
        table.m_pieces.Add(woodwall);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        var rested = ScriptableObject.CreateInstance<SE_Stats>();
        rested.name = "Rested";
        rested.m_name = "$se_rested_name";
        rested.m_icon = Icon("rested");
        rested.m_ttl = 480f;

        GameObject troll = Prefab(assets, "Troll");
        troll.AddComponent<Character>();
        troll.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController
        {
            animationClips = new[] { Clip("Idle", 2f), Clip("Walk", 1.2f), Clip("Attack", 1.6f) },
        };
        Material skin = Look(shader, "troll", new Color(0.3f, 0.4f, 0.6f));
        skin.SetTexture("_BumpMap", new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "troll_n" });
        Part(troll, "Body", Box(1.6f, 3.2f, 1.2f), skin, Vector3.zero, true);
        Part(troll, "club", Box(0.3f, 2f, 0.3f), skin, new Vector3(1.1f, 0.6f, 0.4f), false);
        Part(troll, "helmet", Box(1f, 0.6f, 1f), skin, new Vector3(0f, 3.2f, 0f), false).SetActive(false);

        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        new GameObject("Console").AddComponent<Console>();

        var main = new GameObject("_GameMain");
        main.SetActive(false);
        ObjectDB db = main.AddComponent<ObjectDB>();
        db.m_items.AddRange(new[] { wood, stone, hammer });
        db.m_StatusEffects.Add(rested);
        ZNetScene zs = main.AddComponent<ZNetScene>();
        zs.m_prefabs.AddRange(new[] { wood, stone, hammer, wall, woodwall, troll });
        main.SetActive(true);
    }

    static GameObject Prefab(GameObject assets, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(assets.transform, false);
        return go;
    }

    static GameObject Item(GameObject assets, string name)
    {
        GameObject go = Prefab(assets, name);
        go.AddComponent<ItemDrop>();
        return go;
    }

    static GameObject Piece(GameObject assets, string name, string label, Mesh mesh, Material look)
    {
        GameObject go = Prefab(assets, name);
        go.layer = LayerMask.NameToLayer("piece");
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = label;
        piece.m_icon = Icon(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<WearNTear>();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = look;
        go.AddComponent<BoxCollider>().size = mesh.bounds.size;
        return go;
    }

    static GameObject Part(GameObject creature, string name, Mesh mesh, Material look, Vector3 at, bool skinned)
    {
        var go = new GameObject(name);
        go.transform.SetParent(creature.transform, false);
        go.transform.localPosition = at;
        if (skinned)
        {
            SkinnedMeshRenderer skin = go.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh;
            skin.sharedMaterial = look;
        }
        else
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = look;
        }
        return go;
    }

    static Material Look(Shader shader, string name, Color color) { return new Material(shader) { name = name, color = color }; }

    static AnimationClip Clip(string name, float length) { return new AnimationClip { name = name, length = length }; }

    static Sprite Icon(string name)
    {
        Sprite icon = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
        icon.name = name;
        return icon;
    }

    // A box standing on its base, centred on x and z.
    static Mesh Box(float x, float y, float z)
    {
        var mesh = new Mesh { name = "box" };
        mesh.vertices = new Vector3[8];
        for (int i = 0; i < 8; i++) mesh.vertices[i] = new Vector3(((i & 1) - 0.5f) * x, ((i >> 1) & 1) * y, (((i >> 2) & 1) - 0.5f) * z);
        mesh.triangles = new[] { 0, 1, 2, 2, 1, 3, 4, 6, 5, 5, 6, 7, 0, 4, 1, 1, 4, 5, 2, 3, 6, 6, 3, 7, 0, 2, 4, 4, 2, 6, 1, 5, 3, 3, 5, 7 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
