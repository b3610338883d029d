using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Runecarved.Tests;

/// <summary>
/// The stand-in game as the example starts it, once per test run: the plug-in is loaded through
/// the loader before the world starts, then the vanilla-prefabs moment is raised.
/// </summary>
internal static class TestWorld
{
    private static bool started;

    internal static string ConfigFile => Path.Combine(Paths.ConfigPath, Runecarved.PluginGUID + ".cfg");

    internal static void Start()
    {
        if (started) return;
        started = true;
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "runecarved-tests-" + Environment.ProcessId);
        Chainloader.LoadPlugins(typeof(Runecarved).Assembly);
        GameWorld.Start();
        PrefabManager.RaiseVanillaPrefabsAvailable();
        Terminal.m_cheat = true;
    }

    /// <summary>A fresh local player with the kit; the previous one and every creature are removed.</summary>
    internal static Player NewPlayer(Vector3 position = default)
    {
        Start();
        foreach (Character character in Character.GetAllCharacters().ToArray()) ZNetScene.instance.Destroy(character.gameObject);
        Engine.Step();
        Player player = GameWorld.SpawnPlayer(position);
        Engine.Step();
        return player;
    }

    /// <summary>Runs a console line and returns what the console printed for it.</summary>
    internal static List<string> Run(string line)
    {
        int before = Console.instance.GetOutput().Count;
        Console.instance.TryRunCommand(line);
        return Console.instance.GetOutput().Skip(before).ToList();
    }

    internal static T Spawn<T>(string prefab, Vector3 position) where T : Component =>
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity).GetComponent<T>();

    internal static ItemDrop.ItemData Item(Player player, string prefab) =>
        player.GetInventory().GetAllItems().First(item => item.m_dropPrefab.name == prefab);
}

[CollectionDefinition("World", DisableParallelization = true)]
public class WorldCollection
{
}
