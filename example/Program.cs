// The start: does the host's part and no more. BepInEx loads the plugin, the stand-in world
// loads, each carved statue is placed in front of the player (who looks at the first), and each
// line typed is run as an F5-console command, followed by one second of frames.
using System.Collections.Generic;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<RenriTro.Plugin>();
World.Load();

Player player = Player.m_localPlayer;
float x = 0f;
foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
{
    if (!prefab.name.StartsWith("DraravoStatue_")) continue;
    GameObject statue = player.PlacePiece(prefab, new Vector3(x, 0f, 6f));
    System.Console.WriteLine("Placed " + statue.GetComponent<Piece>().m_name + " at " + statue.transform.position);
    if (player.m_hoveringPiece == null) player.m_hoveringPiece = statue.GetComponent<Piece>();
    x += 15f;
}

string line;
while ((line = System.Console.ReadLine()) != null)
{
    Console.instance.TryRunCommand(line);
    Engine.Frame(1f);
    var effects = new List<string>();
    foreach (StatusEffect se in player.GetSEMan().GetStatusEffects()) effects.Add(se.m_name);
    System.Console.WriteLine("Status effects: " + (effects.Count > 0 ? string.Join(", ", effects) : "none"));
}
