using UnityEngine;

namespace RenriTro
{
  // On the placed statue prefab: holds one synced blessing name and runs its vanilla
  // StatusEffect on the local player while near the statue, plus an optional peace
  // sphere (EffectArea NoMonsters | PlayerBase) that keeps monsters from spawning.
  // A copy without a valid ZNetView does nothing.
  internal class StatueBuff : MonoBehaviour, Hoverable
  {
    ZNetView m_nview;
    float    m_t;
    GameObject m_area;
    public string m_label = "Statue", m_key = "", m_creature = "", m_pose = "", m_parts = "";
    public float  m_tweak = 1f;
    string       m_current = "";

    void Awake() => m_nview = GetComponent<ZNetView>();
    bool Valid => m_nview != null && m_nview.IsValid();

    // the synced blessing name (written by "vstatue bless"); picked up by all clients
    internal string Current => Valid ? m_nview.GetZDO().GetString(Plugin.ZdoBless, "") : "";

    internal void SetBlessing(string name)
    {
      if (!Valid) return;
      // Writing the ZDO requires owning it.
      m_nview.ClaimOwnership();                             // must own the zdo to write it
      m_nview.GetZDO().Set(Plugin.ZdoBless, name ?? "");
    }

    void Update()
    {
      m_t += Time.deltaTime;
      // The blessing is checked at most once a second.
      if (m_t < 1f) return;
      m_t = 0f;
      if (!Valid) return;
      string name = Current;
      Blessing b;
      // b stays null for an empty or unknown name.
      Plugin.s_blessings.TryGetValue(name, out b);
      // The sphere is rebuilt only when the name changes; an empty or unknown name, or one without
      // nospawn, removes it.
      if (name != m_current)
      {
        m_current = name;
        Area(b != null && b.NoSpawn ? b.Radius : 0f);
      }
      if (b == null || b.Effect == null) return;
      Player pl = Player.m_localPlayer;
      if (pl == null) return;
      // The blessing's Radius also bounds the buff range, not only the sphere.
      if (Vector3.Distance(pl.transform.position, transform.position) > b.Radius) return;
      pl.GetSEMan().AddStatusEffect(b.Hash, true, 0, 0f, 0);  // refresh the ~5s buff
    }

    // Peace sphere: an EffectArea marked NoMonsters | PlayerBase inside a trigger collider.
    void Area(float radius)
    {
      // Any old sphere is removed before a new one is made, so at most one exists.
      if (m_area != null) { Destroy(m_area); m_area = null; }
      if (radius <= 0f) return;
      m_area = new GameObject("statue_peace");
      m_area.transform.SetParent(transform, false);
      m_area.layer = LayerMask.NameToLayer("character_trigger");
      var col = m_area.AddComponent<SphereCollider>();
      col.isTrigger = true;
      col.radius = radius;
      var ea = m_area.AddComponent<EffectArea>();
      ea.m_type = EffectArea.Type.NoMonsters | EffectArea.Type.PlayerBase;
    }

    public string GetHoverText()
    {
      string t = "<color=orange>" + m_label + "</color>";
      string b = Current;
      Blessing v;
      // The length check guards b[0] below.
      if (b.Length > 0 && Plugin.s_blessings.TryGetValue(b, out v))
        t += "\nBlessing of " + char.ToUpperInvariant(b[0]) + b.Substring(1) + ": " + v.Describe();
      else if (Plugin.IsAdmin())
        t += "\n<color=grey>vstatue bless <name></color>";
      return Localization.instance.Localize(t);
    }
    public string GetHoverName() => m_label;
    public float GetHoverOffset() => 0f;
  }
}
