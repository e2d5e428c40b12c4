/*
 * Drives statue blessings through the console and the hover text in the shared "game" world. A
 * blessing shows up as a status effect on the local player once frames are stepped, and it lapses
 * some steps after the player leaves range. Peace adds an EffectArea child, which clear removes.
 * Admin mode and the hovered piece carry over between tests, so each test sets them before it
 * relies on them.
 */
using UnityEngine;
using Xunit;

namespace RenriTro.Tests
{
  [Collection("game")]
  public class BlessingTests
  {
    /// <summary>
    /// Gives an empty string when the player has no effects, so one comparison checks the whole
    /// set.
    /// </summary>
    static string Effects() { return string.Join(", ", Game.Me.GetSEMan().GetStatusEffects().ConvertAll(se => se.m_name)); }

    static void Seconds(int n) { for (int i = 0; i < n; i++) Engine.Frame(1f); }

    [Fact]
    public void ABlessingBuffsThePlayerInRangeRunsOutAndPeaceKeepsASphere()
    {
      var stride = (SE_Stats)ObjectDB.instance.GetStatusEffect("VS_stride".GetStableHashCode());
      Assert.Equal((0.1f, 100f, 1f), (stride.m_speedModifier, stride.m_addMaxCarryWeight, stride.m_healthRegenMultiplier));
      var wisdom = (SE_Stats)ObjectDB.instance.GetStatusEffect("VS_wisdom".GetStableHashCode());
      Assert.Equal((0.5f, Skills.SkillType.All, Skills.SkillType.All), (wisdom.m_raiseSkillModifier, wisdom.m_raiseSkill, wisdom.m_modifyAttackSkill));

      StatueBuff sb = Game.Place("ForestTroll", new Vector3(0f, 0f, 5f));
      Game.Admin(true);
      Game.Run("vstatue bless vigor");
      Seconds(1);
      Assert.Equal("Blessing of Vigor", Effects());
      // The player is now 35 m from the statue at z 5. The buff is still there 4 steps later and
      // gone 2 steps after that.
      Game.Me.transform.position = new Vector3(0f, 0f, 40f);
      Seconds(4);
      Assert.Equal("Blessing of Vigor", Effects());
      Seconds(2);
      Assert.Equal("", Effects());
      Game.Me.transform.position = Vector3.zero;

      Game.Run("vstatue bless peace");
      Seconds(1);
      EffectArea area = sb.GetComponentInChildren<EffectArea>();
      Assert.Equal(EffectArea.Type.NoMonsters | EffectArea.Type.PlayerBase, area.m_type);
      SphereCollider sphere = area.GetComponent<SphereCollider>();
      Assert.True(sphere.isTrigger);
      Assert.Equal(30f, sphere.radius);
      Game.Run("vstatue clear");
      Seconds(1);
      Assert.Null(sb.GetComponentInChildren<EffectArea>());
    }

    [Fact]
    public void HoverTextShowsTheLabelThenTheBlessingOrTheAdminHint()
    {
      StatueBuff sb = Game.Place("ForestTroll", new Vector3(400f, 0f, 0f));
      Game.Admin(true);
      Assert.Equal("<color=orange>A forest troll</color>\n<color=grey>vstatue bless <name></color>", sb.GetHoverText());
      Game.Admin(false);
      Assert.Equal("<color=orange>A forest troll</color>", sb.GetHoverText());
      sb.SetBlessing("wisdom");
      // SetBlessing needs no admin. The 0.5 is wisdom's m_raiseSkillModifier, checked in the first
      // test.
      Assert.Equal("<color=orange>A forest troll</color>\nBlessing of Wisdom: skillgain 0.5, 30 m", sb.GetHoverText());
    }

    [Fact]
    public void TheConsoleListsFindsAndLetsOnlyAnAdminBless()
    {
      Assert.Equal(5, Game.Run("vstatue list").Split('\n').Length);
      // Matching ignores case, since 'tro' finds Troll. Carved statue prefabs, whose names also
      // hold Troll, are not counted as creatures.
      Assert.Equal("1 creatures matching 'tro': Troll", Game.Run("vstatue find tro"));
      Assert.Contains("vigor", Terminal.commands["vstatue"].GetTabOptions());
      Assert.Contains("bless", Terminal.commands["vstatue"].GetTabOptions());
      // Clears any statue left hovered by an earlier test, so info has none to report.
      Game.Me.m_hoveringPiece = null;
      Assert.Equal("Look at a Draravo statue first.", Game.Run("vstatue info"));

      StatueBuff sb = Game.Place("ForestTroll", new Vector3(500f, 0f, 0f));
      Game.Admin(false);
      Assert.Equal("Only a Draravo admin (devcommands) can bless a statue.", Game.Run("vstatue bless vigor"));
      Assert.Equal("", sb.Current);
      // devcommands toggles, so after Admin(false) this turns admin back on.
      Game.Run("devcommands");
      Assert.Equal("Unknown blessing 'gold'. vstatue list shows them.", Game.Run("vstatue bless gold"));
      Assert.StartsWith("Blessed with vigor", Game.Run("vstatue bless vigor"));
      Assert.Equal("vigor", sb.Current);
      Assert.Equal(sb.GetHoverText(), Game.Run("vstatue info"));
    }
  }
}
