/*
 * Builds the statue build pieces. MakePiece copies the base piece, strips its renderers and
 * colliders, and may add a grass-clearing TerrainModifier; it then hands the copy to Figure, and
 * destroys it and returns null if Figure fails. Figure gathers meshes, their placements relative
 * to the creature root and their materials. These come either from an OBJ model or from a creature
 * prefab posed by sampling a clip on a temporary clone; Figure then scales them to Height times
 * tweak, sets them on a plinth and sizes a BoxCollider. MakePiece stores the inputs on a
 * StatueBuff, which Repose feeds back into Figure with a new pose. s_proto is set by MakePiece and
 * read by the plinth code and Look, so MakePiece must run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace RenriTro
{
  // Carves the statue pieces: a creature's meshes (or a custom model), posed, scaled to Height and
  // set in stone on a plinth, on a copy of the base piece. Repose rebuilds one placed statue.
  internal static class Carve
  {
    const string FigureName = "figure";
    const string PlinthName = "plinth";

    // The base piece: its mesh makes the plinth, its material the stone.
    static GameObject s_proto;

    internal static GameObject MakePiece(ObjectDB db, ZNetScene zs, GameObject proto, string key, string prefab, string label,
      float tweak, string pose, string parts, Piece.Requirement[] reqs)
    {
      // s_proto is static and overwritten by each call, so later plinths and hex-colour materials,
      // Repose's included, come from the proto of the most recent MakePiece.
      s_proto = proto;
      GameObject piece = UnityEngine.Object.Instantiate(proto, Plugin.Holder().transform);
      piece.name = Plugin.Prefix + key;
      // Every Renderer and Collider goes, inactive children included, so the copy keeps none of
      // the base piece's look or shape; Figure adds its own figure, plinth and BoxCollider.
      foreach (Component look in piece.GetComponentsInChildren<Component>(true))
        if (look is Renderer || look is Collider) UnityEngine.Object.DestroyImmediate(look);
      if (Plugin.ClearGrass.Value)
      {
        // The paint radius is left at its default here; Figure sets it to the plinth radius once
        // that is known.
        TerrainModifier ground = piece.AddComponent<TerrainModifier>();
        ground.m_level = false;
        ground.m_paintCleared = true;
      }

      string said;
      // atLoad is true, so a clip name that matches nothing only warns and the rest pose is carved
      // instead.
      string from = Figure(db, zs, piece, prefab, pose, parts, tweak, true, out said);
      if (from == null)
      {
        Plugin.Warn("statue " + key + ": " + said);
        UnityEngine.Object.DestroyImmediate(piece);
        return null;
      }
      Plugin.Note("statue " + key + " carved from " + from + ": " + said);

      Piece p = piece.GetComponent<Piece>();
      p.m_name = label;
      p.m_description = "A statue of " + from + ", carved in stone.";
      p.m_resources = reqs;
      Sprite icon = Icon.Render(piece, key);
      if (icon != null) p.m_icon = icon;   // else it keeps the base piece's icon

      WearNTear wear = piece.GetComponent<WearNTear>();
      if (wear != null)
      {
        wear.m_noSupportWear = SupportWear.Off();
        // float.MaxValue health is used as a value no damage total can bring down to zero in
        // practice.
        if (Plugin.Indestructible.Value) wear.m_health = float.MaxValue;
      }

      // The buff keeps every input to Figure except the two lookup tables, which Repose takes from
      // the live instances, so a placed statue can be rebuilt exactly with only the pose changed.
      StatueBuff sb = piece.AddComponent<StatueBuff>();
      sb.m_label = label;
      sb.m_key = key;
      sb.m_creature = prefab;
      sb.m_pose = pose;
      sb.m_parts = parts;
      sb.m_tweak = tweak;
      return piece;
    }

    internal static string Repose(StatueBuff sb, string pose)
    {
      string said;
      // m_pose changes only when Figure succeeds, while said is returned either way, giving the
      // caller either the summary or the reason for failure.
      if (Figure(ObjectDB.instance, ZNetScene.instance, sb.gameObject, sb.m_creature, pose, sb.m_parts, sb.m_tweak, false, out said) != null)
        sb.m_pose = pose;
      return said;
    }

    internal static string Clips(string creature)
    {
      // An OBJ model carries no Animator, so it has no clips to list.
      if (ObjModel.IsObj(creature)) return "none (a custom model)";
      GameObject source = Find(ObjectDB.instance, ZNetScene.instance, creature);
      return source != null ? Names(ClipsOf(source)) : "none (" + creature + " not found)";
    }

    // Builds the figure, its plinth and the collider around both on piece, and returns the name of
    // what was carved, with what was done in said; or null, with why in said, leaving piece as it was.
    // At load an unknown clip falls back to the rest pose; later it changes nothing.
    static string Figure(ObjectDB db, ZNetScene zs, GameObject piece, string creature, string pose, string parts, float tweak, bool atLoad, out string said)
    {
      var meshes = new List<Mesh>();
      var places = new List<Matrix4x4>();
      var looks = new List<Material>();
      var names = new List<string>();
      // done stays "rest pose" unless a clip is actually sampled below.
      string from, done = "rest pose";
      if (ObjModel.IsObj(creature))
      {
        Mesh model = ObjModel.Load(creature);
        if (model == null) { said = "model " + creature + " not found or unreadable."; return null; }
        from = creature;
        meshes.Add(model);
        places.Add(Matrix4x4.identity);
        looks.Add(null);
        names.Add(model.name);
      }
      else
      {
        GameObject source = Find(db, zs, creature);
        if (source == null) { said = "creature " + creature + " not found."; return null; }
        from = source.name;
        AnimationClip[] clips = ClipsOf(source);
        if (atLoad) Plugin.Note(source.name + " clips: " + Names(clips));
        float time;
        AnimationClip clip = Pose(clips, pose, out time);
        // An empty pose that finds no idle clip, or "bind", quietly gives the rest pose; any other
        // unmatched name is an error. At load it only warns, while from Repose it returns before
        // piece is touched.
        if (clip == null && pose.Length > 0 && !pose.Equals("bind", StringComparison.OrdinalIgnoreCase))
        {
          said = "no clip '" + pose + "' on " + source.name + "; clips: " + Names(clips) + ".";
          if (!atLoad) return null;
          Plugin.Warn(said + " Using the rest pose.");
        }
        GameObject body = source;
        if (clip != null)
        {
          // The clip is sampled on a clone so the prefab's own transforms stay unposed; the clone
          // is destroyed once its meshes are read.
          body = UnityEngine.Object.Instantiate(source, Plugin.Holder().transform);
          clip.SampleAnimation(body, time);
          done = clip.name + " at " + time.ToString("0.##", CultureInfo.InvariantCulture) + " s";
        }
        // toBody times each renderer's world matrix gives its placement relative to the creature
        // root, so wherever the prefab or clone sits in the world does not affect the result.
        Matrix4x4 toBody = body.transform.worldToLocalMatrix;
        foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
        {
          SkinnedMeshRenderer skin = r as SkinnedMeshRenderer;
          MeshFilter filter = r.GetComponent<MeshFilter>();
          Mesh mesh = skin != null ? skin.sharedMesh : filter != null ? filter.sharedMesh : null;
          if (mesh == null || !Keep(r, body.transform, parts)) continue;
          // Only the posed clone gets its skinned meshes baked into new meshes; with no clip the
          // shared mesh is used unbaked, giving the unposed shape.
          if (skin != null && body != source) { mesh = new Mesh { name = mesh.name }; skin.BakeMesh(mesh); }
          meshes.Add(mesh);
          places.Add(toBody * r.transform.localToWorldMatrix);
          looks.Add(r.sharedMaterial);
          names.Add(r.gameObject.name);
        }
        if (body != source) UnityEngine.Object.DestroyImmediate(body);
      }

      var points = new List<Vector3>();
      for (int i = 0; i < meshes.Count; i++)
        foreach (Vector3 v in meshes[i].vertices) points.Add(places[i].MultiplyPoint3x4(v));
      if (points.Count == 0) { said = from + " has no mesh to carve."; return null; }
      var box = new Bounds(points[0], Vector3.zero);
      foreach (Vector3 v in points) box.Encapsulate(v);
      float tall = Plugin.Height.Value * tweak;
      // Scale maps the figure's full height to the target: Height 2 and tweak 1.5 give tall 3, and
      // a box 1.2 high gives scale 2.5. The 0.001 floor keeps a flat model from dividing by zero.
      float scale = tall / Mathf.Max(box.size.y, 0.001f);
      // the feet: the widest reach of the figure's lowest tenth
      float feet = 0f;
      // With min.y 0 and size.y 2, only points with y at or below 0.2 count; feet is the largest x
      // or z distance of any of them from the box centre.
      foreach (Vector3 v in points)
        if (v.y <= box.min.y + box.size.y * 0.1f) feet = Mathf.Max(feet, Mathf.Max(Mathf.Abs(v.x - box.center.x), Mathf.Abs(v.z - box.center.z)));
      // A PlinthRadius of zero or less means fit the feet. For example, feet 0.4 at scale 2.5
      // gives 1.0, plus a 0.5 margin, for a radius of 1.5.
      float radius = Plugin.PlinthRadius.Value > 0f ? Plugin.PlinthRadius.Value : feet * scale + 0.5f;
      float plinth = Plugin.PlinthHeight.Value;

      // The child list is copied first because destroying a child detaches it during enumeration;
      // clearing the old figure and plinth makes Repose replace them rather than add a second set.
      foreach (Transform old in piece.transform.Cast<Transform>().ToList())
        if (old.name == FigureName || old.name == PlinthName) UnityEngine.Object.DestroyImmediate(old.gameObject);
      Material stone = Stone(Plugin.Material, "Material");
      // Carved needs both Finish set to "Carved" (any case) and a Detail above zero; otherwise
      // every part gets the plain stone.
      bool carved = Plugin.Finish.Value.Equals("Carved", StringComparison.OrdinalIgnoreCase) && Plugin.Detail.Value > 0f;
      Transform figure = Part(piece.transform, FigureName, null, null);
      figure.localScale = Vector3.one * scale;
      // This centres the figure over the piece origin and puts its lowest point on the plinth top.
      // Centre x 0.2 at scale 2.5 gives x −0.5; min.y −0.1 with a plinth of 0.5 gives y 0.75, and
      // the lowest vertex lands at 0.75 − 0.25 = 0.5.
      figure.localPosition = new Vector3(-box.center.x * scale, plinth - box.min.y * scale, -box.center.z * scale);
      for (int i = 0; i < meshes.Count; i++)
      {
        Transform part = Part(figure, "statue_" + names[i], meshes[i], carved ? Detailed(stone, looks[i]) : stone);
        // Each part takes its renderer's placement relative to the creature root, split into
        // position, rotation and scale, inside the uniformly scaled figure.
        part.localPosition = places[i].GetColumn(3);
        part.localRotation = places[i].rotation;
        part.localScale = places[i].lossyScale;
      }
      if (plinth > 0f)
      {
        // The plinth reuses the first MeshFilter mesh of the base piece, so its shape is whatever
        // that block is.
        Mesh block = s_proto.GetComponentInChildren<MeshFilter>(true).sharedMesh;
        Transform stand = Part(piece.transform, PlinthName, block, Stone(Plugin.PlinthMaterial, "PlinthMaterial"));
        // The scale makes the block's bounds span 2 × radius across and plinth in height; for
        // example, a 1-unit block with a radius of 1.5 is scaled by 3 in x and z.
        stand.localScale = new Vector3(2f * radius / block.bounds.size.x, plinth / block.bounds.size.y, 2f * radius / block.bounds.size.z);
        // The block is shifted by its scaled bounds centre so that its middle sits at plinth/2 and
        // its bottom on y 0. A block centred at y 0.5 with plinth 0.5 ends at localPosition y 0.25
        // − 0.25 = 0.
        stand.localPosition = new Vector3(0f, plinth * 0.5f, 0f) - Vector3.Scale(block.bounds.center, stand.localScale);
      }

      BoxCollider collider = piece.GetComponent<BoxCollider>();
      if (collider == null) collider = piece.AddComponent<BoxCollider>();
      // The collider is as wide as the plinth or the figure's widest scaled extent, whichever is
      // larger, and runs from the ground to the top of the figure.
      float wide = Mathf.Max(2f * radius, Mathf.Max(box.size.x, box.size.z) * scale);
      collider.center = new Vector3(0f, (plinth + tall) * 0.5f, 0f);
      collider.size = new Vector3(wide, plinth + tall, wide);
      TerrainModifier ground = piece.GetComponent<TerrainModifier>();
      // The cleared patch matches the plinth radius, and this only applies if ClearGrass added a
      // modifier at load.
      if (ground != null) ground.m_paintRadius = radius;
      said = done + ", " + tall.ToString("0.0", CultureInfo.InvariantCulture) + " m tall";
      return from;
    }

    static Transform Part(Transform parent, string name, Mesh mesh, Material look)
    {
      var part = new GameObject(name) { layer = parent.gameObject.layer };
      part.transform.SetParent(parent, false);
      if (mesh != null)
      {
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = look;
      }
      return part.transform;
    }

    // Default: the parts that are active and enabled. '+name' also keeps a hidden part whose name
    // contains name, '-name' leaves out the parts whose name contains it.
    static bool Keep(Renderer r, Transform root, string parts)
    {
      // A part is kept by default when its renderer is enabled and every object from it up to the
      // root, the root itself excluded, is active.
      bool keep = r.enabled;
      for (Transform t = r.transform; t != root; t = t.parent) keep &= t.gameObject.activeSelf;
      foreach (string raw in parts.Split('|'))
      {
        string one = raw.Trim();
        // Entries shorter than two characters are skipped; the rest match as a case-insensitive
        // substring of the renderer's object name.
        if (one.Length < 2 || r.gameObject.name.IndexOf(one.Substring(1), StringComparison.OrdinalIgnoreCase) < 0) continue;
        // A matching '-' entry rejects at once, even if an earlier '+' matched; with
        // "+helmet|-cape" a hidden helmet is kept and any cape dropped.
        if (one[0] == '-') return false;
        if (one[0] == '+') keep = true;
      }
      return keep;
    }

    // The clip a pose names (exact, else the first that contains it) and the time in it from
    // @seconds or @pct%; empty picks the idle clip.
    static AnimationClip Pose(AnimationClip[] clips, string pose, out float time)
    {
      time = 0f;
      // An empty pose takes the first clip whose name contains "idle", or null, meaning the rest
      // pose.
      if (pose.Length == 0) return Array.Find(clips, c => c.name.IndexOf("idle", StringComparison.OrdinalIgnoreCase) >= 0);
      int at = pose.IndexOf('@');
      string name = (at >= 0 ? pose.Substring(0, at) : pose).Trim();
      AnimationClip clip = Array.Find(clips, c => c.name.Equals(name, StringComparison.OrdinalIgnoreCase));
      // An exact name match wins first; otherwise the first clip containing the name is used, and
      // an empty name such as "@50%" matches nothing.
      if (clip == null) clip = Array.Find(clips, c => name.Length > 0 && c.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
      if (clip == null || at < 0) return clip;
      string when = pose.Substring(at + 1).Trim();
      bool pct = when.EndsWith("%");
      float v;
      float.TryParse(when.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
      time = pct ? clip.length * v / 100f : v;
      return clip;
    }

    static AnimationClip[] ClipsOf(GameObject creature)
    {
      Animator animator = creature.GetComponentInChildren<Animator>(true);
      // A creature with no Animator or no controller has no clips, so only the rest pose is
      // possible.
      return animator != null && animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.animationClips : new AnimationClip[0];
    }

    static string Names(AnimationClip[] clips)
    {
      return clips.Length == 0 ? "none (no animations)" : string.Join(", ", Array.ConvertAll(clips, c => c.name));
    }

    static GameObject Find(ObjectDB db, ZNetScene zs, string creature)
    {
      // The creature setting may list alternatives separated by '|'; the first one found wins.
      foreach (string name in creature.Split('|'))
      {
        GameObject found = Plugin.FindPrefab(db, zs, name.Trim());
        if (found != null) return found;
      }
      return null;
    }

    // "#rrggbb[,metallic,smoothness]" on a copy of the base piece's material, or a vanilla piece
    // whose material is borrowed; a value that can't be read gives the default colour.
    static Material Stone(ConfigEntry<string> setting, string name)
    {
      Material look = Look(setting.Value.Trim());
      if (look != null) return look;
      Plugin.Warn(name + " '" + setting.Value + "' can't be read; using " + setting.DefaultValue + ".");
      // If the default can't be read either, Look's null is what is returned.
      return Look((string)setting.DefaultValue);
    }

    static Material Look(string text)
    {
      // A piece name borrows its first renderer's shared material directly, without copying it.
      if (!text.StartsWith("#"))
      {
        GameObject prefab = Plugin.FindPrefab(ObjectDB.instance, ZNetScene.instance, text);
        Renderer r = prefab != null ? prefab.GetComponentInChildren<Renderer>(true) : null;
        return r != null ? r.sharedMaterial : null;
      }
      string[] bits = text.Split(',');
      int rgb;
      float metallic = 0f, smoothness = 0f;
      // The text must be '#' plus six hex digits; metallic and smoothness are optional and default
      // to 0. For example, "#808080,0,0.2" gives grey at about 0.5 with smoothness 0.2.
      if (bits[0].Length != 7 || !int.TryParse(bits[0].Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb)
        || (bits.Length > 1 && !float.TryParse(bits[1], NumberStyles.Float, CultureInfo.InvariantCulture, out metallic))
        || (bits.Length > 2 && !float.TryParse(bits[2], NumberStyles.Float, CultureInfo.InvariantCulture, out smoothness)))
        return null;
      // Copying the base material means the colour change leaves the base piece's own material
      // untouched.
      var stone = new Material(s_proto.GetComponentInChildren<Renderer>(true).sharedMaterial);
      stone.color = new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
      stone.SetFloat("_Metallic", metallic);
      stone.SetFloat("_Glossiness", smoothness);
      return stone;
    }

    // Finish Carved: the creature material's normal map cut into the stone, at strength Detail.
    static Material Detailed(Material stone, Material creature)
    {
      // A null material, as with OBJ models, or one with no _BumpMap leaves the plain shared
      // stone.
      Texture bump = creature != null && creature.HasProperty("_BumpMap") ? creature.GetTexture("_BumpMap") : null;
      if (bump == null) return stone;
      // A copy is made so the normal map doesn't spread to every part sharing the stone material.
      var carved = new Material(stone);
      carved.SetTexture("_BumpMap", bump);
      carved.SetFloat("_BumpScale", Plugin.Detail.Value);
      return carved;
    }
  }
}
