using System;
using System.IO;
using System.Linq;
using BepInEx;
using RenriTro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenriTro.Tests
{
  // The host's part, once per process as in the game: BepInEx loads the plugin from a config
  // that names a retired statue and a kept one, then the stand-in world loads.
  public sealed class Game
  {
    /// <summary>
    /// A fresh directory per process, so a config or model left by an earlier run can never reach
    /// the plugin.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "renritro-tests-" + Guid.NewGuid().ToString("N"));
    public static string Models => Path.Combine(Paths.ConfigPath, "RenriTro", "models");
    public static string ConfigText => File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"));

    public Game()
    {
      // These steps run in order: the config path and file must exist before the plugin is added,
      // and the plugin must patch before World.Load runs the Awake methods it hooks.
      Paths.ConfigPath = Path.Combine(Root, "config");
      Directory.CreateDirectory(Models);
      File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"),
        "[Statues]\nFigures = Odin:odin:Odin, the Allfather:1; ForestTroll:Troll:A forest troll:1\n");
      new GameObject("BepInEx_Manager").AddComponent<Plugin>();
      World.Load();
    }

    public static Player Me => Player.m_localPlayer;

    // Runs an F5-console line and returns what it printed.
    public static string Run(string line)
    {
      // Only lines printed after this count are returned.
      int before = Console.instance.m_chatBuffer.Count;
      Console.instance.TryRunCommand(line);
      return string.Join("\n", Console.instance.m_chatBuffer.Skip(before));
    }

    public static void Admin(bool on)
    {
      // devcommands toggles, so it runs only when the state differs.
      if (Console.instance.IsCheatsEnabled() != on) Run("devcommands");
    }

    // Places a carved statue and has the player look at it.
    internal static StatueBuff Place(string key, Vector3 at)
    {
      GameObject placed = Me.PlacePiece(Plugin.s_pieces[Plugin.Prefix + key], at);
      Me.m_hoveringPiece = placed.GetComponent<Piece>();
      return placed.GetComponent<StatueBuff>();
    }

    public static GameObject Make(string key, string creature, string pose = "", string parts = "")
    {
      return Carve.MakePiece(ObjectDB.instance, ZNetScene.instance, ZNetScene.instance.GetPrefab("stone_wall_2x1"), key, creature, key, 1f, pose, parts, new Piece.Requirement[0]);
    }

    public static MeshRenderer[] Figure(GameObject piece)
    {
      // Inactive children count too; only renderers named "statue_" make up the figure.
      return piece.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name.StartsWith("statue_")).ToArray();
    }

    public static Bounds FigureBox(GameObject piece)
    {
      MeshRenderer[] parts = Figure(piece);
      // Starting from the first part keeps the world origin out of the box; a piece without figure
      // parts throws here.
      Bounds box = parts[0].bounds;
      foreach (MeshRenderer r in parts) box.Encapsulate(r.bounds);
      return box;
    }

    // What the plugin logs while action runs.
    public static string Logged(Action action)
    {
      // Restored in finally, so a throwing action still gives output back to the console.
      TextWriter before = System.Console.Out;
      var log = new StringWriter();
      System.Console.SetOut(log);
      try { action(); }
      finally { System.Console.SetOut(before); }
      return log.ToString();
    }
  }

  [CollectionDefinition("game")]
  public class GameCollection : ICollectionFixture<Game> { }
}
