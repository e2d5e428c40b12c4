/*
 * Checks how figures become hammer build pieces. The fixture's kept ForestTroll entry is carved at
 * load, while Game.Make calls Carve.MakePiece directly to try poses, part lists, model files,
 * missing sources, materials and the icon fallback. Later tests place statues to check the
 * Highlight and RemoveOthers patches and the vstatue pose and size commands. Tests that change
 * Plugin config entries put them back in finally blocks, because every test shares one loaded
 * world.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace RenriTro.Tests
{
  [Collection("game")]
  public class CarveTests
  {
    [Fact]
    public void AFiguresEntryBecomesAHammerPieceStandingHeightMetresOnItsPlinth()
    {
      GameObject piece = ZNetScene.instance.GetPrefab("DraravoStatue_ForestTroll");
      PieceTable hammer = ObjectDB.instance.m_items.Find(i => i.name == "Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
      Assert.Contains(piece, hammer.m_pieces);
      Piece p = piece.GetComponent<Piece>();
      Assert.Equal("A forest troll", p.m_name);
      Assert.Equal(new[] { "Stone 100", "Wood 20" }, p.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
      // The helmet is inactive on the Troll prefab and is left out when parts is empty, so only
      // Body and club are carved, each named with a statue_ prefix.
      Assert.Equal(new[] { "statue_Body", "statue_club" }, Game.Figure(piece).Select(r => r.name));
      Bounds box = Game.FigureBox(piece);
      // The 3.2 m troll is scaled by 10 / 3.2 = 3.125 to the default Height of 10 m, and its feet
      // rest 1.2 m up, on top of the plinth.
      Assert.Equal(10f, box.size.y, 3);
      Assert.Equal(1.2f, box.min.y, 3);
      Assert.True(piece.GetComponent<WearNTear>().m_noSupportWear);
      StatueBuff sb = piece.GetComponent<StatueBuff>();
      Assert.Equal(("A forest troll", "ForestTroll", "Troll", "", "", 1f), (sb.m_label, sb.m_key, sb.m_creature, sb.m_pose, sb.m_parts, sb.m_tweak));
    }

    [Fact]
    public void PartsAndPoseChooseWhatIsCarvedAndAnUnknownClipFallsBackToRest()
    {
      Mesh body = ZNetScene.instance.GetPrefab("Troll").GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh;
      GameObject posed = null;
      // attack@50% matches the Attack clip despite the case and samples it at half of 1.6 s, which
      // is 0.8 s. +helmet brings in the inactive part and -club drops one.
      string log = Game.Logged(() => posed = Game.Make("Helmeted", "Troll", "attack@50%", "+helmet|-club"));
      Assert.Contains("Attack at 0.8 s", log);
      Assert.Equal(new[] { "statue_Body", "statue_helmet" }, Game.Figure(posed).Select(r => r.name));
      Assert.NotSame(body, Game.Figure(posed)[0].GetComponent<MeshFilter>().sharedMesh);

      GameObject rest = null;
      log = Game.Logged(() => rest = Game.Make("Dancer", "Troll", "dance"));
      // An unknown clip is logged with the clips that exist, and the figure keeps the unposed
      // shared mesh.
      Assert.Contains("no clip 'dance' on Troll; clips: Idle, Walk, Attack", log);
      Assert.Same(body, Game.Figure(rest)[0].GetComponent<MeshFilter>().sharedMesh);
    }

    [Fact]
    public void CustomModelsAreCarvedAndMissingOnesGiveNoPiece()
    {
      File.WriteAllText(Path.Combine(Game.Models, "tri.obj"), "v 1 0 0\nv 0 2 0\nv 0 0 1\nf 1 2 3\n");
      Mesh obj = Game.Figure(Game.Make("Tri", "tri.obj"))[0].GetComponent<MeshFilter>().sharedMesh;
      Assert.Equal(new Vector3(-1f, 0f, 0f), obj.vertices[0]);   // x mirrored
      Assert.Equal(new Vector3(0f, 0f, 1f), obj.vertices[1]);    // winding reversed

      var vsm = new MemoryStream();
      var w = new BinaryWriter(vsm);
      w.Write(new byte[] { 0x56, 0x53, 0x4D, 0x31 });
      w.Write(0u); w.Write(3u); w.Write(3u);
      foreach (float f in new[] { 0f, 0f, 0f, 1f, 0f, 0f, 0f, 3f, 0f }) w.Write(f);
      foreach (ushort i in new ushort[] { 0, 1, 2 }) w.Write(i);
      File.WriteAllBytes(Path.Combine(Game.Models, "slab.vsm"), vsm.ToArray());
      // Only slab.vsm exists, yet asking for slab.obj still finds it, and its 3 m tall triangle is
      // scaled to the 10 m height.
      GameObject slab = Game.Make("Slab", "slab.obj");
      Assert.Equal(10f, Game.FigureBox(slab).size.y, 3);

      // A missing model gives no piece, and the log names it without its extension.
      string log = Game.Logged(() => Assert.Null(Game.Make("Ghost", "ghost.obj")));
      Assert.Contains("model ghost not found", log);
      log = Game.Logged(() => Assert.Null(Game.Make("Nobody", "Nobody|NoOne")));
      Assert.Contains("creature Nobody|NoOne not found", log);
    }

    [Fact]
    public void MaterialsAreAColourABorrowedPieceMaterialOrPlainStone()
    {
      try
      {
        // A colour followed by two numbers: the first, 0.5, is read back as _Metallic, and the 80
        // in the hex colour gives a green of 128 / 255.
        Plugin.Material.Value = "#ff8000,0.5,0.25";
        Plugin.PlinthMaterial.Value = "woodwall";
        GameObject carved = Game.Make("Orange", "Troll");
        Material body = Game.Figure(carved)[0].sharedMaterial;
        Assert.Equal(new Color(1f, 128f / 255f, 0f), body.color);
        Assert.Equal(0.5f, body.GetFloat("_Metallic"));
        Assert.Equal("troll_n", body.GetTexture("_BumpMap").name);
        Material woodwall = ZNetScene.instance.GetPrefab("woodwall").GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Same(woodwall, carved.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "plinth").sharedMaterial);

        Plugin.Finish.Value = "Flat";
        Plugin.Material.Value = "marble";
        GameObject flat = null;
        // An unreadable material is logged and falls back to plain grey stone, and the Flat finish
        // drops the normal map property.
        Assert.Contains("Material 'marble' can't be read", Game.Logged(() => flat = Game.Make("Flat", "Troll")));
        Material plain = Game.Figure(flat)[0].sharedMaterial;
        Assert.False(plain.HasProperty("_BumpMap"));
        Assert.Equal(new Color(0x6a / 255f, 0x68 / 255f, 0x66 / 255f), plain.color);
      }
      finally
      {
        // Restores the defaults, since later tests in the shared world carve with them.
        Plugin.Material.Value = (string)Plugin.Material.DefaultValue;
        Plugin.PlinthMaterial.Value = (string)Plugin.PlinthMaterial.DefaultValue;
        Plugin.Finish.Value = (string)Plugin.Finish.DefaultValue;
      }
    }

    [Fact]
    public void TheIconIsRenderedOrWithoutAGraphicsDeviceTheBasePiecesIcon()
    {
      Assert.Equal("statue_icon_ForestTroll", Plugin.s_pieces["DraravoStatue_ForestTroll"].GetComponent<Piece>().m_icon.name);
      try
      {
        // With no graphics device, the new piece reuses the icon of stone_wall_2x1, the base piece
        // that Make passes.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        Assert.Same(ZNetScene.instance.GetPrefab("stone_wall_2x1").GetComponent<Piece>().m_icon, Game.Make("Dark", "Troll").GetComponent<Piece>().m_icon);
      }
      finally { SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan; }
    }

    [Fact]
    public void APlacedStatueIsNotHighlightedAndItsGroundClearingRemovesNoOther()
    {
      GameObject statue = Game.Place("ForestTroll", new Vector3(100f, 0f, 0f)).gameObject;
      GameObject wall = Game.Me.PlacePiece(ZNetScene.instance.GetPrefab("stone_wall_2x1"), new Vector3(110f, 0f, 0f));
      statue.GetComponent<WearNTear>().Highlight();
      wall.GetComponent<WearNTear>().Highlight();
      // The Highlight patch leaves every renderer of the statue without an emission colour, while
      // the plain wall still gets one.
      Assert.DoesNotContain(statue.GetComponentsInChildren<Renderer>(), r => r.sharedMaterial.HasProperty("_EmissionColor"));
      Assert.True(wall.GetComponent<Renderer>().sharedMaterial.HasProperty("_EmissionColor"));

      var assets = new GameObject("assets");
      assets.SetActive(false);
      var plain = new GameObject("plain");
      plain.transform.SetParent(assets.transform, false);
      plain.AddComponent<ZNetView>();
      TerrainModifier clear = plain.AddComponent<TerrainModifier>();
      clear.m_paintCleared = true;
      clear.m_paintRadius = 4f;
      GameObject first = Game.Me.PlacePiece(plain, new Vector3(200f, 0f, 0f));
      GameObject carved = Game.Place("ForestTroll", new Vector3(201f, 0f, 0f)).gameObject;
      // Compared with == because Unity reports a destroyed object as equal to null, which
      // Assert.Null, checking only the reference, would miss.
      Assert.True(first != null);
      // This second piece at 202 clears a 4 m radius that covers the first piece at 200 and the
      // statue at 201. Of the two, only the statue survives.
      Game.Me.PlacePiece(plain, new Vector3(202f, 0f, 0f));
      Assert.True(first == null);
      Assert.True(carved != null);
    }

    [Fact]
    public void AnAdminReposesResizesSavesAndResetsAPlacedStatue()
    {
      StatueBuff sb = Game.Place("ForestTroll", new Vector3(300f, 0f, 0f));
      string figures = Plugin.Figures.Value;
      try
      {
        Game.Admin(true);
        Assert.Contains("Clips: Idle, Walk, Attack", Game.Run("vstatue pose clips"));
        // Half of Attack's 1.6 s is 0.8 s, and the height stays 10 m.
        Assert.StartsWith("Attack at 0.8 s, 10.0 m tall", Game.Run("vstatue pose attack@50%"));
        Assert.Equal("attack@50%", sb.m_pose);
        Game.Run("vstatue size 1.4");
        Assert.Equal(14f, Game.FigureBox(sb.gameObject).size.y, 3);
        Assert.Equal(new[] { "figure", "plinth" }, sb.transform.Cast<Transform>().Select(t => t.name).Where(n => n == "figure" || n == "plinth"));
        // Save writes key, creature, label, size and pose into Figures and the config file.
        Game.Run("vstatue pose save");
        Assert.Equal("ForestTroll:Troll:A forest troll:1.4:attack@50%", Plugin.Figures.Value);
        Assert.Contains("Figures = ForestTroll:Troll:A forest troll:1.4:attack@50%\n", Game.ConfigText);
        Assert.StartsWith("Idle at 0 s", Game.Run("vstatue pose reset"));
        Assert.Equal("", sb.m_pose);
        // An unknown clip is refused, and the empty pose stays.
        Assert.StartsWith("no clip 'dance'", Game.Run("vstatue pose dance"));
        Assert.Equal("", sb.m_pose);
      }
      finally { Plugin.Figures.Value = figures; }
    }
  }
}
