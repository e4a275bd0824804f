// Starts the plugin as BepInEx does, hosts a world with one portal per tag given on the command
// line, links them, runs a few seconds of frames and prints the minimap's pins and the portal list
// of the first portal's tag window; then saves and ends.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

string[] tags = args.Length > 0 ? args : new[] { "Home", "Home", "Mine" };
string saves = Path.Combine(Path.GetTempPath(), "portalpins-example-" + Guid.NewGuid().ToString("N"));
Host host = Host.Start(saves);
ZDO[] portals = tags.Select((tag, i) => host.AddPortal(tag, i * 100f, 50f)).ToArray();
Game.instance.ConnectPortals();
host.Run(3f);

Console.WriteLine("Minimap pins:");
foreach (Minimap.PinData pin in Minimap.instance.m_pins)
{
    Console.WriteLine($"  {pin.m_name} at {pin.m_pos}");
}

TextInput.instance.RequestText(host.Spawn(portals[0]), "$piece_portal_tag", 10);
Console.WriteLine($"Portal list in the tag window of \"{tags[0]}\":");
foreach (Button row in TextInput.instance.m_panel.GetComponentsInChildren<Button>(true).Where(b => b.gameObject.name == "Row"))
{
    Console.WriteLine($"  {row.gameObject.GetComponentsInChildren<Text>(true)[0].text}{(row.interactable ? "" : "  [not pickable]")}");
}

TextInput.instance.Hide();
host.Net.Save();
Console.WriteLine("Saved " + ZNet.World.GetDBPath());
host.Stop();
