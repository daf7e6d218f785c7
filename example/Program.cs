// Host example: does the game's part for the plug-in. It builds the stand-in world, lets BepInEx
// create the plug-in (Awake runs on AddComponent), fires Jotunn's vanilla-prefabs and
// items-registered events, and prints what the mod registered.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "AmmoVariants-example");
Directory.CreateDirectory(Paths.ConfigPath);
World.Build();
new GameObject("BepInEx_Manager").AddComponent<AmmoVariants.Plugin>();
PrefabManager.InvokeVanillaPrefabsAvailable();
ItemManager.InvokeItemsRegistered();

Console.WriteLine($"items ({ItemManager.Instance.Items.Count}):");
foreach (var item in ItemManager.Instance.Items)
    Console.WriteLine($"  {item.ItemPrefab.name,-24} {item.ItemDrop.m_itemData.m_shared.m_name,-28} fires {item.ItemDrop.m_itemData.m_shared.m_attack.m_attackProjectile.name}");
Console.WriteLine($"recipes ({ItemManager.Instance.Recipes.Count}):");
foreach (var recipe in ItemManager.Instance.Recipes.Select(r => r.Recipe))
    Console.WriteLine($"  {recipe.name,-31} x{recipe.m_amount,-3} at {recipe.m_craftingStation.m_name,-17} from " +
        string.Join(", ", recipe.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}")));
Console.WriteLine($"projectiles and effects added to the scene: {PrefabManager.Instance.Prefabs.Count}");
