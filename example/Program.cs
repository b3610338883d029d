// The start: does the host's part and no more. It builds the stand-in world, loads the plug-in
// the way BepInEx does, raises the vanilla-prefabs moment, gives the local player a kit, then runs
// each line of standard input through the game console, advancing the engine a few frames after
// each. A line ending in a Tab character is Tab pressed on that text.
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(System.AppContext.BaseDirectory, "Runecarved.dll")));
GameWorld.Start();
PrefabManager.RaiseVanillaPrefabsAvailable();
GameWorld.SpawnPlayer(Vector3.zero);
Engine.Frames(5);
Terminal.m_cheat = true;

string line;
while ((line = System.Console.ReadLine()) != null)
{
    if (line.EndsWith("\t"))
    {
        Console.instance.m_input.text = line.TrimEnd('\t');
        Console.instance.OnTab();
        System.Console.WriteLine("search: " + Console.instance.m_search.text);
        System.Console.WriteLine("input: " + Console.instance.m_input.text);
    }
    else
    {
        System.Console.WriteLine("> " + line);
        Console.instance.TryRunCommand(line);
    }
    Engine.Frames(5);
}
