/*
 * Turns the blessings config string into named Blessing records and stores them in
 * Plugin.s_blessings. Each record holds a table of parsed values, a radius, a no-spawn flag and a
 * generated SE_Stats effect. The string is parsed only while that dictionary is empty, so later
 * Register calls just add any missing effects to the given ObjectDB. Hash and the effect's object
 * name are both built from "VS_" plus the blessing name.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RenriTro
{
  // A statue's blessing: trigger a vanilla StatusEffect (shown on the status HUD),
  // optionally with a peace sphere that keeps monsters from spawning around the
  // statue. Values come from the config and are parsed once.
  internal class Blessing
  {
    internal string                 Name;
    internal bool                   NoSpawn;
    internal SE_Stats               Effect;
    internal readonly Dictionary<string, float> Values = new Dictionary<string, float>();
    internal float Radius = 30f;

    internal string Describe()
    {
      var parts = new List<string>();
      foreach (var kv in Values)
        if (kv.Key == "nospawn") parts.Add("no spawns");
        else if (kv.Key != "radius") parts.Add(kv.Key + " " + kv.Value.ToString("0.##", CultureInfo.InvariantCulture));
      // Example: Values {hpregen=1.5, radius=20} with Radius 20 gives "hpregen 1.5, 20 m". Radius
      // is left out of the list because it is printed at the end.
      return string.Join(", ", parts.ToArray()) + ", " + Radius.ToString("0", CultureInfo.InvariantCulture) + " m";
    }

    internal int Hash => ("VS_" + Name).GetStableHashCode();

    // Parse "name:key=v,key=v;name2:..." into Plugin.s_blessings and register the effects.
    internal static void Register(ObjectDB db)
    {
      // The config is parsed on the first call only; later edits to it are not read again.
      if (Plugin.s_blessings.Count == 0)
      {
        foreach (string block in Plugin.Blessings.Value.Split(';'))
        {
          int c = block.IndexOf(':');
          if (c < 0) continue;
          var b = new Blessing { Name = block.Substring(0, c).Trim().ToLowerInvariant() };
          if (b.Name.Length == 0) continue;
          // Example: "healer:hpregen=1.5,radius=20" gives name "healer" with hpregen 1.5 and
          // radius 20.
          foreach (string kv in block.Substring(c + 1).Split(','))
          {
            var p = kv.Split('=');
            float v;
            // Pairs without exactly one '=' or with a non-float value are skipped silently, and a
            // repeated key keeps its last value.
            if (p.Length == 2 && float.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
              b.Values[p[0].Trim().ToLowerInvariant()] = v;
          }
          float r;
          // Radius stays at the default 30 unless a positive radius is given.
          if (b.Values.TryGetValue("radius", out r) && r > 0f) b.Radius = r;
          float n; b.NoSpawn = b.Values.TryGetValue("nospawn", out n) && n > 0f;
          b.Effect = MakeEffect(b);
          // A repeated blessing name replaces the earlier one.
          Plugin.s_blessings[b.Name] = b;
        }

        Plugin.Note(Plugin.s_blessings.Count + " blessings defined.");
      }
      foreach (Blessing b in Plugin.s_blessings.Values)
      {
        // The Contains check keeps repeated Register calls from adding the same effect twice.
        if (b.Effect != null && !db.m_StatusEffects.Contains(b.Effect))
          db.m_StatusEffects.Add(b.Effect);
      }
    }

    static SE_Stats MakeEffect(Blessing b)
    {
      var se = ScriptableObject.CreateInstance<SE_Stats>();
      se.name = "VS_" + b.Name;
      se.m_name = "Blessing of " + Cap(b.Name);
      se.m_tooltip = "A statue's blessing: " + b.Describe();
      se.m_ttl = 5f; // refreshed continuously while in range; gone ~5s after leaving
      se.m_icon = Icon();

      float v;
      // Missing keys fall back to neutral values: 1 for the regen multipliers, 0 for the additive
      // modifiers.
      se.m_healthRegenMultiplier  = b.Values.TryGetValue("hpregen",   out v) ? v : 1f;
      se.m_staminaRegenMultiplier = b.Values.TryGetValue("stamregen",  out v) ? v : 1f;
      se.m_eitrRegenMultiplier    = b.Values.TryGetValue("eitrregen",  out v) ? v : 1f;
      se.m_addMaxCarryWeight      = b.Values.TryGetValue("carry",      out v) ? v : 0f;
      se.m_speedModifier          = b.Values.TryGetValue("speed",      out v) ? v : 0f;
      se.m_raiseSkillModifier     = b.Values.TryGetValue("skillgain",  out v) ? v : 0f;
      se.m_damageModifier         = b.Values.TryGetValue("damage",     out v) ? v : 0f;
      se.m_raiseSkill             = Skills.SkillType.All;
      se.m_modifyAttackSkill      = Skills.SkillType.All;
      se.m_skillLevel             = Skills.SkillType.None;
      se.m_skillLevel2            = Skills.SkillType.None;
      return se;
    }

    static Sprite Icon()
    {
      // Returns null if ObjectDB is missing or no "Rested" effect has an icon. The cache stays
      // empty in that case, so later calls search again.
      if (s_icon != null) return s_icon;
      ObjectDB db = ObjectDB.instance;
      if (db == null) return null;
      foreach (StatusEffect se in db.m_StatusEffects)                   // "Rested" has an icon
        if (se != null && se.name == "Rested" && se.m_icon != null) { s_icon = se.m_icon; break; }
      return s_icon;
    }

    static Sprite s_icon;

    /// <summary>
    /// Only the first character is uppercased, and an empty string is returned unchanged.
    /// </summary>
    static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
  }
}
