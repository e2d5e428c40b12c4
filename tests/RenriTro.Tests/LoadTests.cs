/*
 * Checks what loading the plugin leaves behind: the config file the fixture's load rewrote and the
 * Harmony patches owned by the plugin id. It also checks a second load that migrates an old
 * shipped Figures default, and SafePatch.Apply, which warns about a patch whose target is missing
 * and still applies the others.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace RenriTro.Tests
{
  [Collection("game")]
  public class LoadTests
  {
    [Fact]
    public void LoadKeepsTheKeptFiguresWritesEveryDefaultAndPatches()
    {
      string cfg = Game.ConfigText;
      Assert.Contains("Figures = ForestTroll:Troll:A forest troll:1\n", cfg);
      // The fixture's config also named an Odin entry. Load drops it and keeps ForestTroll.
      Assert.DoesNotContain("Odin", cfg);
      Assert.Contains("Height = 10\n", cfg);
      Assert.Contains("PlinthMaterial = #4f4d4b,0,0.15\n", cfg);
      Assert.Contains("ClearGrass = true\n", cfg);
      Assert.Contains("[Blessings]\n", cfg);
      Assert.Contains("Definitions = " + Plugin.DefaultBlessings + "\n", cfg);
      foreach (var target in new[] { (typeof(ObjectDB), "Awake"), (typeof(ObjectDB), "CopyOtherDB"), (typeof(ZNetScene), "Awake"),
        (typeof(WearNTear), "Highlight"), (typeof(TerrainModifier), "RemoveOthers") })
        Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(target.Item1, target.Item2)).Owners);
    }

    [Fact]
    public void AnOldShippedDefaultMovesToTheCurrentOne()
    {
      // Snapshots Plugin's settable static fields so the second Plugin created below can be
      // undone. Readonly and const fields are left out.
      var statics = new List<(FieldInfo, object)>();
      foreach (FieldInfo f in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
        if (!f.IsInitOnly && !f.IsLiteral) statics.Add((f, f.GetValue(null)));
      string configPath = Paths.ConfigPath;
      // The second entry of the private OldFigureDefaults array, read by reflection.
      string old = ((string[])typeof(Plugin).GetField("OldFigureDefaults", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))[1];
      try
      {
        Paths.ConfigPath = Path.Combine(Game.Root, "old");
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"), "[Statues]\nFigures = " + old + "\n");
        // Removes the patches the fixture's plugin made under the same id before the new plugin
        // patches again.
        new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // The old default is replaced by the current one, which here is empty.
        Assert.Contains("Figures = \n", Game.ConfigText);
      }
      finally
      {
        Paths.ConfigPath = configPath;
        foreach (var (f, value) in statics) f.SetValue(null, value);
      }
    }

    public class Target
    {
      /// <summary>
      /// Without NoInlining, the JIT could inline Value into its caller, and the Harmony postfix
      /// would then not run.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      public int Value() { return 1; }
    }

    static class TwoPatches
    {
      [HarmonyPatch(typeof(Target), "Missing")]
      [HarmonyPrefix]
      static bool Gone() { return true; }

      [HarmonyPatch(typeof(Target), "Value")]
      [HarmonyPostfix]
      static void Twice(ref int __result) { __result *= 2; }
    }

    [Fact]
    public void SafePatchSkipsAMissingTargetAndAppliesTheRest()
    {
      var warnings = new List<string>();
      var notes = new List<string>();
      // A separate Harmony id keeps these test patches apart from the plugin's.
      SafePatch.Apply(new Harmony("renritro.tests"), typeof(TwoPatches), warnings.Add, notes.Add);
      Assert.Contains("Target.Missing", Assert.Single(warnings));
      Assert.Contains("Target.Value", Assert.Single(notes));
      // The postfix doubles the original 1 to 2.
      Assert.Equal(2, new Target().Value());
    }
  }
}
