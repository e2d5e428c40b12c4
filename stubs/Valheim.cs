// Stand-in for the parts of Valheim (assembly_valheim) that the mod uses, which no registry
// serves, in the game's global namespace. The rules the mod leans on are real (prefab lookup by
// name hash, status effects that run out, terrain modifiers removing their like, the console);
// there is no network (one local peer owns every ZDO), no physics, no spawning and no UI.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // A fixed, deterministic hash (djb2).
    public static int GetStableHashCode(this string str)
    {
        // The game's own stable hash is not djb2 but keeps two interleaved running hashes, so the
        // values here differ from the game's.
        int hash = 5381;
        foreach (char c in str) hash = hash * 33 + c;
        return hash;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects) if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name)
    {
        GameObject prefab;
        return m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out prefab) ? prefab : null;
    }
}

public class ZDO
{
    readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    internal bool m_owned;

    public string GetString(string name, string defaultValue = "") { string v; return m_strings.TryGetValue(name, out v) ? v : defaultValue; }
    public void Set(string name, string value) { m_strings[name] = value; }
}

// A network object: its ZDO is made in Awake, so a prefab that never woke stays invalid.
public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;

    void Awake() { m_zdo = new ZDO(); }

    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.m_owned = true; }

    public void Destroy()
    {
        m_zdo = null;
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public PieceTable m_buildPieces;
        }
    }
}

public class WearNTear : MonoBehaviour
{
    public bool m_noSupportWear;
    public float m_health = 100f;

    // The hammer's highlight: tints the piece's renderers (the stand-in leaves the tint on).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Highlight()
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>()) r.material.SetColor("_EmissionColor", new Color(0.6f, 0.8f, 1f));
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }

    static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    public bool m_level, m_paintCleared;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
    }

    public void OnPlaced() { RemoveOthers(transform.position, m_paintRadius); }

    // The game's rule: a new modifier removes the ones of its kind in range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RemoveOthers(Vector3 point, float range)
    {
        var list = new List<TerrainModifier>();
        GetModifiers(point, range, list, this);
        foreach (TerrainModifier m in list)
            if (m.m_level == m_level && m.m_paintCleared == m_paintCleared && m.m_paintType == m_paintType && m.m_nview != null && m.m_nview.IsValid())
            {
                m.m_nview.ClaimOwnership();
                m.m_nview.Destroy();
            }
    }

    static void GetModifiers(Vector3 point, float range, List<TerrainModifier> modifiers, TerrainModifier ignore = null)
    {
        s_instances.RemoveAll(m => m == null);
        foreach (TerrainModifier m in s_instances)
            if (m != ignore && Vector3.Distance(point, m.transform.position) < range) modifiers.Add(m);
    }
}

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> m_chatBuffer = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public readonly string Command, Description;
        readonly ConsoleEvent m_action;
        readonly ConsoleOptionsFetcher m_optionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command;
            Description = description;
            m_action = action;
            m_optionsFetcher = optionsFetcher;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) { m_action(args); }
        public List<string> GetTabOptions() { return m_optionsFetcher != null ? m_optionsFetcher() : null; }
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }

    public void TryRunCommand(string text)
    {
        string[] args = text.Trim().Split(' ');
        ConsoleCommand command;
        if (commands.TryGetValue(args[0], out command)) command.RunAction(new ConsoleEventArgs { Args = args, Context = this });
        else if (args[0].Length > 0) AddString("Unknown command " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;
    bool m_cheat;

    void Awake()
    {
        instance = this;
        new ConsoleCommand("devcommands", "toggle cheats", args => { m_cheat = !m_cheat; args.Context.AddString("Dev commands: " + m_cheat); });
    }

    public bool IsCheatsEnabled() { return m_cheat; }
}

public class Character : MonoBehaviour { }

public class Player : Character
{
    public static Player m_localPlayer;
    // What the player looks at; the host sets it.
    public Piece m_hoveringPiece;
    readonly SEMan m_seman = new SEMan();

    public Piece GetHoveringPiece() { return m_hoveringPiece; }
    public SEMan GetSEMan() { return m_seman; }

    void Update() { m_seman.Update(Time.deltaTime); }

    public GameObject PlacePiece(GameObject piece, Vector3 position)
    {
        GameObject placed = Instantiate(piece, position, Quaternion.identity);
        foreach (TerrainModifier modifier in placed.GetComponentsInChildren<TerrainModifier>()) modifier.OnPlaced();
        return placed;
    }
}

public class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    // Adds the effect ObjectDB knows by that name hash, or, with resetTime, restarts the one running.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = 0)
    {
        foreach (StatusEffect running in m_statusEffects)
            if (running.NameHash() == nameHash)
            {
                if (resetTime) running.m_time = 0f;
                return running;
            }
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (se == null) return null;
        se = se.Clone();
        se.m_time = 0f;
        m_statusEffects.Add(se);
        return se;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects) se.m_time += dt;
        m_statusEffects.RemoveAll(se => se.m_ttl > 0f && se.m_time >= se.m_ttl);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl, m_time;

    public int NameHash() { return name.GetStableHashCode(); }
    public StatusEffect Clone() { return (StatusEffect)MemberwiseClone(); }
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public float m_addMaxCarryWeight, m_speedModifier, m_raiseSkillModifier, m_damageModifier;
    public Skills.SkillType m_raiseSkill, m_modifyAttackSkill, m_skillLevel, m_skillLevel2;
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, All }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class Localization
{
    public static readonly Localization instance = new Localization();

    // The stand-in ships no language files: text, $tokens included, stays as it is.
    public string Localize(string text) { return text; }
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, PlayerBase = 4, NoMonsters = 32 }

    public Type m_type;
}
