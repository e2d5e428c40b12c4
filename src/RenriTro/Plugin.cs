/*
 * Carves statue build pieces out of creature models and adds the `vstatue` console command. Awake
 * binds the config and rewrites Figures: an exact old default is replaced and retired keys are
 * dropped. Harmony patching is its last step. The ObjectDB and ZNetScene patches all funnel into
 * OnObjectDB, which waits until both the item list and the scene exist. It then registers
 * blessings, carves one piece per Figures entry into s_pieces once, and adds those pieces to the
 * hammer and the scene's prefab lists. The `vstatue` command acts on the hovered piece's
 * StatueBuff, and `pose save` writes that statue's pose and size back into Figures.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace RenriTro
{
    // Adds stone statues of creatures you can place in the world and blessings an admin
    // can charge them with. Blessings are per statue and live on its ZDO (vs_bless).
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "fentetor.draravo.statues";
        public const string PluginName = "RenriTro";
        public const string PluginVersion = "0.4.1";

        /// <summary>
        /// IsStatue treats any object whose name starts with this, compared case-sensitively, as a
        /// statue, so the Highlight patch affects only objects named this way.
        /// </summary>
        internal const string Prefix = "DraravoStatue_";
        internal const string ZdoBless = "vs_bless";

        /// <summary>
        /// First choice for the prototype piece that statues are carved from; OnObjectDB falls back
        /// to stone_floor_2x2, then wood_wall.
        /// </summary>
        private const string BasePiece = "stone_wall_2x1";

        internal static Plugin Instance;
        internal static ConfigEntry<string> Figures;
        internal static ConfigEntry<float> Height;
        internal static ConfigEntry<string> Resources;
        internal static ConfigEntry<string> Material;
        internal static ConfigEntry<string> PlinthMaterial;
        internal static ConfigEntry<float> PlinthHeight;
        internal static ConfigEntry<bool> Indestructible;
        internal static ConfigEntry<string> Finish;
        internal static ConfigEntry<float> Detail;
        internal static ConfigEntry<float> PlinthRadius;
        internal static ConfigEntry<bool> ClearGrass;
        internal static ConfigEntry<string> Blessings;
        internal static ConfigEntry<bool> BlessAdminOnly;

        // key:creaturePrefab:displayName[:scaleTweak[:pose[:parts]]]. pose = a clip name (part of
        // it is fine), optionally clip@seconds or clip@50% (frozen part-way through), or 'bind' for
        // the model's rest pose. Empty picks the idle clip. parts = '+name substring' keeps a
        // hidden part whose name contains it (a stag's antlers), '-name' leaves parts out,
        // several joined by '|'.
        internal const string DefaultFigures =
            "";
        /// <summary>
        /// Each entry is compared with the whole trimmed Figures value. Only an exact match is
        /// replaced, so a config with any edit keeps its text and only loses retired keys.
        /// </summary>
        static readonly string[] OldFigureDefaults = {
            @"Odin:odin:Odin, the Allfather:1; Valkyrie:Valkyrie:A Valkyrie:1; Fenring:Fenring:Fenring, the night howler:1; Moder:Dragon:Moder, the frost dragon:1; Eikthyr:Eikthyr:Eikthyr, the horned one:1; Stag:Deer:A great stag:0.5::+antler|+horn; Drake:Hatchling:A drake:1; Troll:Troll:A forest troll:1; Elder:gd_king:The Elder:1.4; Yagluth:GoblinKing:Yagluth:1; Wolf:Wolf:A wolf:1; WolfSmall:Wolf:A wolf (small):0.25; Lox:Lox:A lox:1; JotunStone:StoneGolem:A stone jotun:0.5; JotunFire:Morgen:A fire jotun:0.5; JotunCharred:Charred_Melee|Charred_Warrior:A charred jotun warrior:0.5; JotunTroll:Troll:A troll jotun:0.5; JotunBrute:GoblinBrute:A fuling jotun:0.5",
            @"Odin:odin:Odin, the Allfather:1; Valkyrie:Valkyrie:A Valkyrie:1; Fenring:Fenring:Fenring, the night howler:1; Moder:Dragon:Moder, the frost dragon:1; Eikthyr:Eikthyr:Eikthyr, the horned one:1; Stag:Deer:A great stag:1; Drake:Hatchling:A drake:1; Troll:Troll:A forest troll:1; Elder:gd_king:The Elder:1; Yagluth:GoblinKing:Yagluth:1; Wolf:Wolf:A wolf:1; Lox:Lox:A lox:1",
            @"Odin:odin:Odin, the Allfather:1; Valkyrie:Valkyrie:A Valkyrie:1; Fenring:Fenring:Fenring, the night howler:1; Moder:Dragon:Moder, the frost dragon:1; Eikthyr:Eikthyr:Eikthyr, the horned one:1; Stag:Deer:A great stag:0.5::+antler|+horn; Drake:Hatchling:A drake:1; Troll:Troll:A forest troll:1; Elder:gd_king:The Elder:1; Yagluth:GoblinKing:Yagluth:1; Wolf:Wolf:A wolf:1; Lox:Lox:A lox:1",
            @"Odin:odin:Odin, the Allfather:1; Valkyrie:Valkyrie:A Valkyrie:1; Fenring:Fenring:Fenring, the night howler:1; Moder:Dragon:Moder, the frost dragon:1; Eikthyr:Eikthyr:Eikthyr, the horned one:1; Stag:Deer:A great stag:0.5::+antler|+horn; Drake:Hatchling:A drake:1; Troll:Troll:A forest troll:1; Elder:gd_king:The Elder:1.4; Yagluth:GoblinKing:Yagluth:1; Wolf:Wolf:A wolf:1; Lox:Lox:A lox:1",
            @"Odin:odin:Odin, the Allfather:1; Valkyrie:Valkyrie:A Valkyrie:1; Fenring:Fenring:Fenring, the night howler:1; Moder:Dragon:Moder, the frost dragon:1; Eikthyr:Eikthyr:Eikthyr, the horned one:1; Stag:Deer:A great stag:0.5::+antler|+horn; Drake:Hatchling:A drake:1; Troll:Troll:A forest troll:1; Elder:gd_king:The Elder:1.4; Yagluth:GoblinKing:Yagluth:1; Wolf:Wolf:A wolf:1; WolfSmall:Wolf:A wolf (small):0.25; Lox:Lox:A lox:1",
            @"OdinCarved:Odin_Stone_NoPlinth_v1.obj:Odin, the Allfather (sculpted):1; Odin:odin:Odin, the Allfather:1; Valkyrie:Valkyrie:A Valkyrie:1; Fenring:Fenring:Fenring, the night howler:1; Moder:Dragon:Moder, the frost dragon:1; Eikthyr:Eikthyr:Eikthyr, the horned one:1; Stag:Deer:A great stag:0.5::+antler|+horn; Drake:Hatchling:A drake:1; Troll:Troll:A forest troll:1; Elder:gd_king:The Elder:1.4; Yagluth:GoblinKing:Yagluth:1; Wolf:Wolf:A wolf:1; WolfSmall:Wolf:A wolf (small):0.25; Lox:Lox:A lox:1; JotunStone:StoneGolem:A stone jotun:0.5; JotunFire:Morgen:A fire jotun:0.5; JotunCharred:Charred_Melee|Charred_Warrior:A charred jotun warrior:0.5; JotunTroll:Troll:A troll jotun:0.5; JotunBrute:GoblinBrute:A fuling jotun:0.5",
        };
        // Statues no longer offered. Configs that still name them get them dropped at startup.
        internal static readonly string[] RetiredFigures = {
            "Odin", "Valkyrie", "Fenring", "Moder", "Eikthyr", "Stag", "Drake", "Troll", "Elder",
            "Yagluth", "Wolf", "WolfSmall", "Lox", "JotunStone", "JotunFire", "JotunCharred",
            "JotunTroll", "JotunBrute", "OdinCarved",
        };
        internal const string DefaultBlessings =
            "vigor: hpregen=1.5, stamregen=1.5, radius=30; stride: speed=0.1, carry=100, radius=30; "
            + "wisdom: skillgain=0.5, radius=30; peace: nospawn=1, radius=30; "
            + "allfather: hpregen=1.5, stamregen=1.5, carry=100, skillgain=0.3, nospawn=1, radius=40";

        /// <summary>
        /// Keyed by the carved piece's GameObject name. It is filled only while empty, so later
        /// ObjectDB loads reuse the same pieces and Figures edits need a relaunch.
        /// </summary>
        internal static readonly Dictionary<string, GameObject> s_pieces = new Dictionary<string, GameObject>();
        /// <summary>
        /// Lookups ignore case, so `vstatue bless Vigor` and `vstatue bless vigor` find the same
        /// entry.
        /// </summary>
        internal static readonly Dictionary<string, Blessing> s_blessings = new Dictionary<string, Blessing>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Created lazily by Holder and kept across scene loads.
        /// </summary>
        static GameObject s_holder;
        /// <summary>
        /// Guards Commands, because OnObjectDB runs on every ObjectDB or ZNetScene load.
        /// </summary>
        static bool s_commands;

        void Awake()
        {
            // Set first so Warn and Note can log even if a later step throws.
            Instance = this;
            // Patching is the last step inside this try, so an exception while binding leaves no
            // patches applied and the mod does nothing.
            try
            {
                Figures = Config.Bind("Statues", "Figures", DefaultFigures,
                    "Statues to offer, ';'-separated: key:creaturePrefab:displayName[:scaleTweak[:pose[:parts]]]. "
                    + "parts = '+name' keeps hidden parts whose name contains it (a stag's antlers), '-name' leaves parts out, "
                    + "several joined by '|'. pose = an animation clip name (part of it is enough) with an optional @seconds, "
                    + "or 'bind' for the model's rest pose; empty picks the creature's idle. The clip names of each creature are written to the log at world load. "
                    + "The creature's mesh is carved in stone; keys become piece names DraravoStatue_<key>.");
                // A config that still holds exactly an old shipped default moves to the current one.
                foreach (string old in OldFigureDefaults)
                {
                    if (Figures.Value.Trim() == old) { Figures.Value = DefaultFigures; Logger.LogInfo("Figures was an old default; moved to the 0.4.1 default."); }
                }
                // Drop retired statues (configs name them whole).
                var kept = new List<string>();
                // Counts the removed entries; Figures is rewritten only when this count is above
                // zero.
                int dropped = 0;
                foreach (string piece in Figures.Value.Split(';'))
                {
                    string s = piece.Trim();
                    // Blank pieces, such as one after a trailing ';', are skipped here and vanish
                    // from any rewritten value.
                    if (s.Length == 0) continue;
                    // Only the key field is checked. For example, 'Odin:odin:Odin, the
                    // Allfather:1; Foo:Bar:A foo' drops Odin, leaving dropped = 1 and Figures =
                    // 'Foo:Bar:A foo'.
                    string key = s.Split(':')[0].Trim();
                    if (Array.Exists(RetiredFigures, r => r.Equals(key, StringComparison.OrdinalIgnoreCase))) { dropped++; continue; }
                    kept.Add(s);
                }
                // A config with nothing retired keeps its own spacing and is not saved.
                if (dropped > 0)
                {
                    Figures.Value = string.Join("; ", kept.ToArray());
                    // Saved at once so the trimmed list is on disk even if the carving later
                    // fails.
                    Config.Save();
                    Logger.LogInfo("Figures: retired " + dropped + " creature-carved statue(s) (0.4.0: Odin + the two Guardians only).");
                }
                // BepInEx keeps the value inside the AcceptableValueRange, so Height stays between
                // 1 and 40 here.
                Height = Config.Bind("Statues", "Height", 10f, new ConfigDescription(
                    "Height of the figure in metres (the plinth comes on top of that).", new AcceptableValueRange<float>(1f, 40f)));
                Resources = Config.Bind("Statues", "Resources", "Stone:100,Wood:20",
                    "Build cost, Item:amount pairs separated by commas.");
                Material = Config.Bind("Statues", "Material", "#6a6866,0,0.2",
                    "Figure material: #rrggbb[,metallic,smoothness] solid colour, or a vanilla piece prefab to borrow its material (e.g. stone_wall_2x1).");
                PlinthMaterial = Config.Bind("Statues", "PlinthMaterial", "#4f4d4b,0,0.15",
                    "Plinth material, same format.");
                PlinthHeight = Config.Bind("Statues", "PlinthHeight", 1.2f, new ConfigDescription(
                    "Plinth height in metres (0 = no plinth).", new AcceptableValueRange<float>(0f, 6f)));
                Finish = Config.Bind("Statues", "Finish", "Carved",
                    "Carved = the creature's own surface detail (folds, fur, scales, faces) cut into the stone colour of Material; Flat = plain stone.");
                Detail = Config.Bind("Statues", "Detail", 1f, new ConfigDescription(
                    "How strongly the carved detail shows (0 = smooth stone).", new AcceptableValueRange<float>(0f, 3f)));
                PlinthRadius = Config.Bind("Statues", "PlinthRadius", 0f, new ConfigDescription(
                    "Plinth radius in metres; 0 = sized to the figure's feet.", new AcceptableValueRange<float>(0f, 15f)));
                ClearGrass = Config.Bind("Statues", "ClearGrass", true, "Clear grass and bushes under the plinth while the statue stands.");
                Indestructible = Config.Bind("Statues", "Indestructible", true,
                    "Statues cannot be damaged (the builder can still remove one with the hammer).");
                Blessings = Config.Bind("Blessings", "Definitions", DefaultBlessings,
                    "Blessings an admin can put on a statue (vstatue bless <name>), ';'-separated: "
                    + "name: key=value, ... Keys: hpregen (multiplier), stamregen, eitrregen, carry (kg), "
                    + "speed (fraction, 0.1 = +10%), skillgain (fraction), damage (fraction), nospawn (1 = no creature spawns or raids inside), radius (m).");
                BlessAdminOnly = Config.Bind("Blessings", "AdminOnly", true,
                    "Only players with devcommands active can set or clear a blessing.");

                SafePatch.Apply(new Harmony(PluginGuid), typeof(Patches), msg => Logger.LogWarning(msg), null);
                Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
            }
            catch (Exception e) { Logger.LogError("RenriTro: startup failed, mod inactive: " + e); }
        }

        /// <summary>
        /// Warn and Note stay silent until Awake has set Instance.
        /// </summary>
        internal static void Warn(string s) { if (Instance != null) Instance.Logger.LogWarning("RenriTro: " + s); }
        internal static void Note(string s) { if (Instance != null) Instance.Logger.LogInfo("RenriTro: " + s); }

        /// <summary>
        /// With AdminOnly off, everyone passes. Otherwise the game console must exist and report
        /// cheats enabled; without a console, the check fails.
        /// </summary>
        internal static bool IsAdmin() { return !BlessAdminOnly.Value || (Console.instance != null && Console.instance.IsCheatsEnabled()); }

        /// <summary>
        /// The holder is inactive, so children placed under it stay inactive in the hierarchy and
        /// are not destroyed on scene loads.
        /// </summary>
        internal static GameObject Holder()
        {
            if (s_holder == null) { s_holder = new GameObject("RenriTro_Prefabs"); s_holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(s_holder); }
            return s_holder;
        }

        /// <summary>
        /// Exact-name linear search of ObjectDB items only; build pieces are not items and are not
        /// found here.
        /// </summary>
        static GameObject FindItem(ObjectDB db, string name)
        {
            foreach (GameObject o in db.m_items) if (o != null && o.name == name) return o;
            return null;
        }

        /// <summary>
        /// Checks the scene's prefabs first. It then searches the build table of every item that
        /// has one and returns the first piece whose name matches exactly, or null.
        /// </summary>
        internal static GameObject FindPrefab(ObjectDB db, ZNetScene zs, string name)
        {
            if (zs != null) { GameObject prefab = zs.GetPrefab(name); if (prefab != null) return prefab; }
            foreach (GameObject o in db.m_items)
            {
                ItemDrop d = o != null ? o.GetComponent<ItemDrop>() : null;
                PieceTable tab = d != null && d.m_itemData != null && d.m_itemData.m_shared != null ? d.m_itemData.m_shared.m_buildPieces : null;
                if (tab == null) continue;
                foreach (GameObject p in tab.m_pieces) if (p != null && p.name == name) return p;
            }
            return null;
        }

        /// <summary>
        /// Turns 'Stone:100,Wood:20' into two requirements. Each one uses the same amount per level
        /// and refunds its resources when removed.
        /// </summary>
        static Piece.Requirement[] Reqs(ObjectDB db, string text)
        {
            var list = new List<Piece.Requirement>();
            foreach (string one in (text ?? string.Empty).Split(','))
            {
                string[] kv = one.Split(':');
                int amt;
                GameObject g = kv.Length == 2 ? FindItem(db, kv[0].Trim()) : null;
                // An entry that is not exactly Item:amount, names no known item, or has a
                // non-integer amount is warned about and skipped. For example, 'Stone:100,Wod:20'
                // yields only the Stone requirement.
                if (g == null || !int.TryParse(kv[1].Trim(), out amt)) { Warn("unknown material '" + one + "'."); continue; }
                list.Add(new Piece.Requirement { m_resItem = g.GetComponent<ItemDrop>(), m_amount = amt, m_amountPerLevel = amt, m_recover = true });
            }
            return list.ToArray();
        }

        internal static void OnObjectDB(ObjectDB db)
        {
            // The Wood check shows the item list is really loaded; an empty or partial ObjectDB is
            // ignored until a later call.
            if (db == null || db.m_items == null || db.m_items.Count == 0 || FindItem(db, "Wood") == null) return;
            ZNetScene zs = ZNetScene.instance;
            // Without ZNetScene the carving has to wait: ZNetScene.Awake calls back in.
            if (zs == null) return;

            // Runs on every qualifying call, unlike the carving below, which runs once.
            Blessing.Register(db);

            if (s_pieces.Count == 0)
            {
                GameObject proto = null;
                foreach (string bp in new[] { BasePiece, "stone_floor_2x2", "wood_wall" })
                {
                    // The prototype must carry both Piece and ZNetView.
                    GameObject g = FindPrefab(db, zs, bp); if (g != null && g.GetComponent<Piece>() != null && g.GetComponent<ZNetView>() != null) { proto = g; break; }
                }
                if (proto == null) { Warn("no usable base piece found."); return; }
                Note("base piece: " + proto.name);
                // One requirement array is parsed once and handed to every statue.
                Piece.Requirement[] reqs = Reqs(db, Resources.Value);
                int made = 0;
                foreach (string raw in Figures.Value.Split(';'))
                {
                    // Fields are split on ':', so a display name cannot contain a colon. Entries
                    // with fewer than three fields are skipped silently.
                    string[] p = raw.Trim().Split(':');
                    if (p.Length < 3) continue;
                    string key = p[0].Trim(), prefab = p[1].Trim(), label = p[2].Trim();
                    float tweak = 1f;
                    // Invariant culture makes '0.5' parse on comma-decimal systems. A failed parse
                    // leaves tweak at 0, which the next line turns into 1.
                    if (p.Length > 3) { float.TryParse(p[3].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out tweak); }
                    if (tweak <= 0f) tweak = 1f;
                    string pose = p.Length > 4 ? p[4].Trim() : "";
                    string parts = p.Length > 5 ? p[5].Trim() : "";
                    // Each statue gets its own try, so one bad entry is logged and the rest are
                    // still carved.
                    try
                    {
                        GameObject piece = Carve.MakePiece(db, zs, proto, key, prefab, label, tweak, pose, parts, reqs);
                        // A null result from MakePiece is neither stored nor counted.
                        if (piece != null) { s_pieces[piece.name] = piece; made++; }
                    }
                    catch (Exception e) { Warn("statue " + key + ": " + e); }
                }
                Note(made + " statues carved.");
            }

            GameObject hammerItem = FindItem(db, "Hammer");
            // Without a Hammer item, the statues are carved but not offered for building.
            PieceTable hammer = hammerItem != null ? hammerItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (hammer != null)
                foreach (GameObject src in s_pieces.Values) if (!hammer.m_pieces.Contains(src)) hammer.m_pieces.Add(src);
            OnZNetScene(zs);
            Commands();
        }

        /// <summary>
        /// Registers the statues as scene prefabs so the scene can find and instantiate them by
        /// name.
        /// </summary>
        internal static void OnZNetScene(ZNetScene zs)
        {
            if (zs == null || s_pieces.Count == 0) return;
            // Reads the private name-hash table through Traverse. If it is missing, only m_prefabs
            // is updated.
            var named = Traverse.Create(zs).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            foreach (GameObject g in s_pieces.Values)
            {
                if (!zs.m_prefabs.Contains(g)) zs.m_prefabs.Add(g);
                // Keyed by the stable hash of the piece name, so lookups by name or hash find the
                // statue.
                if (named != null) named[g.name.GetStableHashCode()] = g;
            }
            SupportWear.Recheck(s_pieces.Values);
        }

        internal static bool IsStatue(Component c) { return c != null && c.gameObject.name.StartsWith(Prefix, StringComparison.Ordinal); }

        static void Commands()
        {
            if (s_commands) return;
            s_commands = true;
            // The options fetcher supplies tab completion for the command.
            new Terminal.ConsoleCommand("vstatue", "bless <name> | clear | list | info | pose <clip>[@sec|@pct%] | pose clips | pose save | pose reset | size <x> | find <text> - look at a Draravo statue (admin)", Run, optionsFetcher: Options);
        }

        static List<string> Options()
        {
            // One flat list serves every argument position: top-level actions, the pose sub-words
            // and every blessing name.
            var opts = new List<string> { "bless", "clear", "list", "info", "pose", "size", "find", "clips", "save", "reset" };
            foreach (string k in s_blessings.Keys) opts.Add(k);
            return opts;
        }

        static void Run(Terminal.ConsoleEventArgs args)
        {
            // With no action given, `vstatue` behaves like `vstatue info`.
            string act = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "info";
            // `list` and `find` need neither a hovered statue nor admin rights.
            if (act == "list")
            {
                foreach (Blessing b in s_blessings.Values) args.Context.AddString(b.Name + ": " + b.Describe());
                return;
            }
            if (act == "find")
            {
                // Matches are by substring, ignoring case, among scene prefabs that have a
                // Character component. With no text, every such prefab is listed.
                string needle = args.Args.Length > 2 ? args.Args[2] : "";
                var hits = new List<string>();
                if (ZNetScene.instance != null)
                    foreach (GameObject m in ZNetScene.instance.m_prefabs)
                        if (m != null && m.GetComponent<Character>() != null && m.name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) hits.Add(m.name);
                hits.Sort();
                args.Context.AddString(hits.Count + " creatures" + (needle.Length > 0 ? " matching '" + needle + "'" : "") + ": " + string.Join(", ", hits.ToArray()));
                return;
            }
            Player player = Player.m_localPlayer;
            // The target is the piece under the player's crosshair; only pieces with a StatueBuff
            // qualify.
            Piece target = player != null ? player.GetHoveringPiece() : null;
            StatueBuff sb = target != null ? target.GetComponent<StatueBuff>() : null;
            if (sb == null) { args.Context.AddString("Look at a Draravo statue first."); return; }
            // `info` is open to everyone; all the actions below it pass the admin check first.
            if (act == "info") { args.Context.AddString(sb.GetHoverText()); return; }
            if (!IsAdmin()) { args.Context.AddString("Only a Draravo admin (devcommands) can bless a statue."); return; }
            if (act == "pose") { args.Context.AddString(PoseCommand(sb, args.Args)); return; }
            if (act == "size")
            {
                float v;
                // Accepts sizes above 0.05 up to 5. Anything else, or a missing value, prints the
                // current size instead.
                if (args.Args.Length < 3 || !float.TryParse(args.Args[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) || v <= 0.05f || v > 5f)
                    args.Context.AddString(sb.m_label + " size = " + sb.m_tweak.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " (x " + Height.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " m). vstatue size 1.4 makes it 40% bigger; vstatue pose save keeps it.");
                else
                {
                    // For example, `vstatue size 1.4` sets tweak to 1.4, and Repose rebuilds the
                    // statue with its current pose. Only SavePose writes the size to the config.
                    sb.m_tweak = v;
                    args.Context.AddString("Size " + v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ": " + Carve.Repose(sb, sb.m_pose) + " (only on your screen until vstatue pose save and a relaunch).");
                }
                return;
            }
            if (act == "clear") { sb.SetBlessing(""); args.Context.AddString("Blessing removed."); return; }
            if (act == "bless")
            {
                string p = args.Args.Length > 2 ? args.Args[2] : "";
                Blessing bl;
                // The lookup ignores case, and the blessing's own Name is what gets stored on the
                // statue.
                if (!s_blessings.TryGetValue(p, out bl)) { args.Context.AddString("Unknown blessing '" + p + "'. vstatue list shows them."); return; }
                sb.SetBlessing(bl.Name);
                args.Context.AddString("Blessed with " + bl.Name + " (" + bl.Describe() + ").");
                return;
            }
            // Reached for any unrecognised action.
            args.Context.AddString("vstatue bless <name> | clear | list | info");
        }

        static string PoseCommand(StatueBuff sb, string[] args)
        {
            // Joins every word after 'pose', so a clip name containing spaces arrives in one
            // piece.
            string what = args.Length > 2 ? string.Join(" ", args, 2, args.Length - 2).Trim() : "";
            if (what.Length == 0 || what.Equals("clips", StringComparison.OrdinalIgnoreCase))
                return sb.m_label + " (" + sb.m_creature + ") - now: " + (sb.m_pose.Length > 0 ? sb.m_pose : "auto idle")
                    + "\nClips: " + Carve.Clips(sb.m_creature)
                    + "\nTry: vstatue pose <clip>@50%   then: vstatue pose save";
            if (what.Equals("save", StringComparison.OrdinalIgnoreCase)) return SavePose(sb.m_key, sb.m_pose, sb.m_tweak);
            // `reset` reposes with no clip, which the info text calls auto idle.
            if (what.Equals("reset", StringComparison.OrdinalIgnoreCase)) what = "";
            return Carve.Repose(sb, what) + " (only on your screen until you save and relaunch).";
        }

        // Writes the statue back into Figures with the new pose, so every statue of that key uses it after a relaunch.
        static string SavePose(string key, string pose, float tweak)
        {
            // Every entry is kept in order. Only entries whose key matches, ignoring case, are
            // rebuilt, and every matching entry is rewritten.
            var pieces = new List<string>();
            bool found = false;
            foreach (string raw in Figures.Value.Split(';'))
            {
                string p = raw.Trim();
                if (p.Length == 0) continue;
                string[] bits = p.Split(':');
                if (bits.Length >= 3 && bits[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                    // Rounded to two decimals, so a tweak of 1.234 is saved as 1.23.
                    string t = tweak.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    string parts = bits.Length > 5 ? bits[5].Trim() : "";
                    // The pose field is written when a pose or parts exist, so parts stay in the
                    // sixth slot. For example, with tweak 1, pose 'idle@2' and no parts,
                    // 'Wolf:Wolf:A wolf' becomes 'Wolf:Wolf:A wolf:1:idle@2'.
                    p = bits[0].Trim() + ":" + bits[1].Trim() + ":" + bits[2].Trim() + ":" + t
                        + (pose.Length > 0 || parts.Length > 0 ? ":" + pose : "")
                        + (parts.Length > 0 ? ":" + parts : "");
                }
                pieces.Add(p);
            }
            // If no entry has this key, nothing is written or saved.
            if (!found) return "Statue '" + key + "' isn't in [Statues] Figures.";
            Figures.Value = string.Join("; ", pieces.ToArray());
            // Saved at once; the new value applies to carving only after a relaunch, because
            // s_pieces is filled once.
            Instance.Config.Save();
            return "Saved: " + key + " pose = " + (pose.Length > 0 ? pose : "auto idle") + ", size " + tweak.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ". Relaunch to see it on every " + key + " statue.";
        }

        [HarmonyPatch]
        internal static class Patches
        {
            /// <summary>
            /// Low priority makes this postfix run after others, so items added by other patches
            /// are already in the list when the Wood check runs.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "Awake")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Low)]
            static void ObjectDB_Awake(ObjectDB __instance) { try { Plugin.OnObjectDB(__instance); } catch (Exception e) { Plugin.Warn("content: " + e); } }

            /// <summary>
            /// Items can also arrive through CopyOtherDB, so it gets the same hook.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Low)]
            static void ObjectDB_Copy(ObjectDB __instance) { try { Plugin.OnObjectDB(__instance); } catch (Exception e) { Plugin.Warn("content: " + e); } }

            /// <summary>
            /// Covers the order where ObjectDB is ready before the scene exists: the earlier
            /// OnObjectDB call returned early. Calling OnZNetScene again adds no duplicates.
            /// </summary>
            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            [HarmonyPostfix]
            static void ZNetScene_Awake(ZNetScene __instance) { try { if (ObjectDB.instance != null) Plugin.OnObjectDB(ObjectDB.instance); Plugin.OnZNetScene(__instance); } catch (Exception e) { Plugin.Warn("content: " + e); } }

            [HarmonyPatch(typeof(WearNTear), "Highlight")]
            [HarmonyPrefix]
            static bool WearNTear_Highlight(WearNTear __instance) { return !Plugin.IsStatue(__instance); }

            [HarmonyPatch(typeof(TerrainModifier), "RemoveOthers")]
            [HarmonyPrefix]
            static bool TerrainModifier_RemoveOthers(TerrainModifier __instance, Vector3 point, float range)
            {
                // If the guard throws, returning true lets the game's own RemoveOthers run as
                // usual.
                try { return TerrainModifierGuard.RemoveOthers(__instance, point, range); }
                catch (Exception e) { Plugin.Warn("terrain guard: " + e.Message); return true; }
            }
        }
    }
}
