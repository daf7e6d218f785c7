// The game's part for the tests, as the host example does it: one stand-in world and one plug-in
// for every test, with settings in a temporary folder that starts as a v0.1.0 file, loaded after
// the multishot and archery mods.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AmmoVariants;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace AmmoVariants.Tests
{
    /// <summary>
    /// xUnit builds this fixture once for the "host" collection, so the constructor's setup,
    /// including the plug-in start and the Projectile.Setup patch, happens a single time for every
    /// test class.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// SetupTests reads this file back to check that the old settings were migrated and
        /// rewritten.
        /// </summary>
        internal static string ConfigFile;
        /// Projectiles set up since the last shot began.
        internal static readonly List<Projectile> Spawned = new List<Projectile>();

        /// <summary>
        /// The order matters. The settings file and world must exist, and the other mods must be
        /// listed, before the Plugin component is added.
        /// </summary>
        public Host()
        {
            // A random folder name means each run starts from the old-version file written below
            // rather than from settings left by an earlier run.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "AmmoVariants-tests-" + Path.GetRandomFileName());
            Directory.CreateDirectory(Paths.ConfigPath);
            ConfigFile = Path.Combine(Paths.ConfigPath, Plugin.ModGuid + ".cfg");
            // The file holds BowDamageShare 0.15 and ScatterYield 20 under an old header.
            // SetupTests expects 0.3 and 10 after loading, so this text must be written before the
            // plug-in starts.
            File.WriteAllText(ConfigFile, "## Settings file was created by plugin AmmoVariants v0.1.0\n\n[Scatter]\nBowDamageShare = 0.15\n\n[Recipes]\nScatterYield = 20\n");
            World.Build();
            // The loader lists the other mods before it starts this one.
            Chainloader.PluginInfos[Shots.BsmGuid] = new PluginInfo { Instance = new GameObject("bsm").AddComponent<BowSecondaryMultishot.BowSecondaryMultishotPlugin>() };
            // The archery mod is registered under the GUID the plug-in checks, alongside the
            // multishot mod registered above.
            Chainloader.PluginInfos[AmmoCompatibility.BetterArcheryGuid] = new PluginInfo { Instance = new GameObject("ba").AddComponent<BetterArchery.BetterArcheryPlugin>() };
            // Adding the Plugin component is what starts the plug-in. It has to come after the
            // world is built and the other mods are listed.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // Raising Jotunn's two events by hand lets the plug-in's registration run. SetupTests
            // counts the items and recipes that result.
            PrefabManager.InvokeVanillaPrefabsAvailable();
            ItemManager.InvokeItemsRegistered();
            // A postfix on Projectile.Setup records every projectile set up from here on. Fire
            // returns them from the Spawned list.
            new Harmony("tests").Patch(AccessTools.Method(typeof(Projectile), nameof(Projectile.Setup)),
                postfix: new HarmonyMethod(typeof(Host), nameof(Record)));
        }

        private static void Record(Projectile __instance) => Spawned.Add(__instance);

        internal static ItemDrop.ItemData Ammo(string name, int stack = 20)
        {
            // Cloning the prefab's item data lets each test set its own stack and durability on
            // the copy it gets.
            var data = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_stack = stack;
            return data;
        }

        internal static ItemDrop.ItemData Weapon(bool crossbow)
        {
            var weapon = new ItemDrop.ItemData();
            // The ammo type picks arrows or bolts, and the skill type is what Shots.IsCrossbow
            // reads.
            weapon.m_shared.m_ammoType = crossbow ? "$ammo_bolts" : "$ammo_arrows";
            weapon.m_shared.m_skillType = crossbow ? Skills.SkillType.Crossbows : Skills.SkillType.Bows;
            // The weapon's 10 pierce is the bow share that ShotTests adds to the ammo's pierce
            // when it works out pellet damage.
            weapon.m_shared.m_damages.m_pierce = 10f;
            return weapon;
        }

        internal static Player NewPlayer()
        {
            var player = new GameObject("Player").AddComponent<Player>();
            // The player is given the Players faction. ShotTests' blast check also creates a
            // second player that is expected to stay unhurt.
            player.m_faction = Character.Faction.Players;
            return player;
        }

        internal static Character Enemy(Vector3 at)
        {
            var body = new GameObject("Greyling");
            body.transform.position = at;
            var enemy = body.AddComponent<Character>();
            // Every enemy starts at 1000 health, so the tests read the damage taken as 1000 minus
            // m_health.
            enemy.m_health = enemy.m_maxHealth = 1000f;
            // The collider goes on a child object, which is why ColliderOf searches with
            // GetComponentInChildren.
            new GameObject("collider").AddComponent<CapsuleCollider>().transform.SetParent(body.transform, false);
            return enemy;
        }

        internal static Collider ColliderOf(Component owner) => owner.GetComponentInChildren<Collider>();

        /// Starts an attack with the held weapon and ammo and fires it; the projectiles it set up.
        internal static List<Projectile> Fire(Player player, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, float draw = 1f)
        {
            // The item is added only if it is missing, so firing the same item again does not put
            // it in the inventory twice.
            if (!player.GetInventory().ContainsItem(ammo)) player.GetInventory().m_inventory.Add(ammo);
            player.m_rightItem = weapon;
            player.m_ammoItem = ammo;
            // Cloning the weapon's attack keeps m_bowDraw and the rest of the attack state out of
            // the shared weapon data. The default draw of 1 is a full draw.
            var attack = weapon.m_shared.m_attack.Clone();
            attack.m_bowDraw = true;
            // The list is cleared before the shot and copied after it, so the result holds only
            // this shot's projectiles and later shots leave it unchanged.
            Spawned.Clear();
            // If Start refuses, as it does for a Yondu arrow that is flying or worn, nothing is
            // triggered and the list comes back empty.
            if (attack.Start(player, weapon, draw)) attack.ProjectileAttackTriggered();
            return Spawned.ToList();
        }

        internal static void Step(Projectile projectile) => Call(projectile, "FixedUpdate");

        /// <summary>
        /// OnHit is given the collider, the hit point, the water flag and an upward normal, in that
        /// order.
        /// </summary>
        internal static void Hit(Projectile projectile, Collider collider, Vector3 point, bool water = false) =>
            Call(projectile, "OnHit", collider, point, water, Vector3.up);

        /// <summary>
        /// AccessTools.Method also finds private members. The invoke result is returned, which lets
        /// ShotTests read OnHit's bool.
        /// </summary>
        internal static object Call(object target, string method, params object[] args) =>
            AccessTools.Method(target.GetType(), method).Invoke(target, args);

        internal static T Field<T>(object target, string field) => (T)AccessTools.Field(target.GetType(), field).GetValue(target);
    }

    /// <summary>
    /// This binds the "host" collection name used by every test class to the single Host fixture.
    /// </summary>
    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<Host> { }
}
