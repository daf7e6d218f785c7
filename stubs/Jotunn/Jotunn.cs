// Stand-in for Jotunn, the modding library the plugin registers its prefabs, items and recipes
// with (host library, not rebuilt). A host fires the two events in the game's order.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Configs
{
    /// The mod imports this namespace but uses none of its types; it holds this marker alone.
    internal static class Namespace { }
}

namespace Jotunn.Extensions
{
    /// The mod imports this namespace but uses none of its types; it holds this marker alone.
    internal static class Namespace { }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public bool FixReference { get; }
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab; ItemDrop = itemPrefab.GetComponent<ItemDrop>(); FixReference = fixReference;
        }
    }

    public class CustomRecipe
    {
        public Recipe Recipe { get; }
        public bool FixReference { get; }
        public bool FixRequirementReferences { get; }
        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences)
        {
            Recipe = recipe; FixReference = fixReference; FixRequirementReferences = fixRequirementReferences;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        /// Prefabs added by mods, in the order they were added.
        public readonly List<GameObject> Prefabs = new List<GameObject>();

        /// Host hook: the game's prefabs exist now (ObjectDB and ZNetScene are set up).
        public static void InvokeVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// Looks through the added prefabs, then the network scene, then the item database.
        public GameObject GetPrefab(string name) =>
            Prefabs.FirstOrDefault(p => p && p.name == name)
            ?? (ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null)
            ?? (ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null);

        public GameObject CreateClonedPrefab(string name, GameObject prefabToClone)
        {
            if (!prefabToClone) return null;
            var clone = UnityEngine.Object.Instantiate(prefabToClone);
            clone.name = name;
            return clone;
        }

        /// Adds the prefab and hands it to the network scene, which then knows it by name.
        public void AddPrefab(GameObject prefab)
        {
            if (!prefab || Prefabs.Any(p => p && p.name == prefab.name)) return;
            Prefabs.Add(prefab);
            if (ZNetScene.instance && !ZNetScene.instance.m_prefabs.Contains(prefab)) ZNetScene.instance.m_prefabs.Add(prefab);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnItemsRegistered;
        public readonly List<CustomItem> Items = new List<CustomItem>();
        public readonly List<CustomRecipe> Recipes = new List<CustomRecipe>();

        /// Refuses an item without an ItemDrop or with a name already added.
        public bool AddItem(CustomItem customItem)
        {
            if (customItem.ItemDrop == null || Items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name)) return false;
            Items.Add(customItem);
            return true;
        }

        /// Refuses a recipe without an item or with a name already added.
        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe.Recipe.m_item == null || Recipes.Any(r => r.Recipe.name == customRecipe.Recipe.name)) return false;
            Recipes.Add(customRecipe);
            return true;
        }

        /// Host hook, run when the item database wakes: puts every added item into the database and
        /// the network scene, then tells the mods.
        public static void InvokeItemsRegistered()
        {
            foreach (var item in Instance.Items)
            {
                if (ObjectDB.instance && !ObjectDB.instance.m_items.Contains(item.ItemPrefab)) ObjectDB.instance.m_items.Add(item.ItemPrefab);
                if (ZNetScene.instance && !ZNetScene.instance.m_prefabs.Contains(item.ItemPrefab)) ZNetScene.instance.m_prefabs.Add(item.ItemPrefab);
            }
            OnItemsRegistered?.Invoke();
        }
    }
}
