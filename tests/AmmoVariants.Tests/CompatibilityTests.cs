// The other mods, as the loader lists them before the plug-in starts: the archery mod's held arrow
// and recovery, and the multishot mod's secondary shots and piercing; and the loaded crossbow model.
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AmmoVariants.Tests
{
    /// <summary>
    /// Joining the "host" collection gives this class the single shared Host fixture, so it sees
    /// the same world, plug-in and settings as the other test classes, and xUnit does not run it
    /// alongside them.
    /// </summary>
    [Collection("host")]
    public class CompatibilityTests
    {
        [Fact]
        public void The_archery_mod_shows_variant_models_and_keeps_its_own_for_vanilla_ammo()
        {
            // The same scatter item is reused for both archery-mod checks, so each one compares a
            // variant against vanilla ArrowWood under identical conditions.
            var scatter = Host.Ammo("ArrowWoodScatter");
            // Unpatched, Build returns an object named "own". A variant coming back as
            // "BA_NockedArrow" shows the plug-in's patch takes over the held-arrow model for
            // variant ammo only.
            Assert.Equal("BA_NockedArrow", BetterArchery.NockedArrow.Build(scatter).name);
            Assert.Equal("own", BetterArchery.NockedArrow.Build(Host.Ammo("ArrowWood")).name);
            // Run returns whatever the archery mod's Prefix returns, which is false unless
            // patched. The test expects true for variant ammo and false for vanilla ammo.
            Assert.True(BetterArchery.RetrieveArrows.Run(scatter));
            Assert.False(BetterArchery.RetrieveArrows.Run(Host.Ammo("ArrowWood")));
        }

        [Fact]
        public void With_the_multishot_mod_a_secondary_shot_is_plain_and_its_piercing_replaces_ours()
        {
            // A fresh player is used, so the secondary-attack flag set below starts false and can
            // only leak within this test.
            var player = Host.NewPlayer();
            var bow = Host.Weapon(false);
            // As a primary attack, the flint scatter arrow still bursts into five pellets.
            Assert.Equal(5, Host.Fire(player, bow, Host.Ammo("ArrowFlintScatter")).Count);
            // The flag is private on Humanoid, so the test sets it by reflection to make the same
            // draw count as the multishot mod's secondary shot.
            var secondary = AccessTools.Field(typeof(Humanoid), "m_currentAttackIsSecondary");
            secondary.SetValue(player, true);
            var ammo = Host.Ammo("ArrowFlintScatter");
            var plain = Host.Fire(player, bow, ammo).Single();
            // The single shot carries the bow's total plus the ammo's total with no scatter share
            // applied. The tolerance of 3 is in decimal places.
            Assert.Equal(bow.GetDamage().GetTotalDamage() + ammo.GetDamage().GetTotalDamage(), plain.m_damage.GetTotalDamage(), 3);
            // Clearing the flag keeps the piercing check below a primary shot.
            secondary.SetValue(player, false);

            // This is the multishot mod's own setting and lives for the whole run. The finally
            // block puts it back so later piercing tests get this plug-in's behaviour.
            BowSecondaryMultishot.BowSecondaryMultishotPlugin.PierceNormalShots.Value = true;
            try
            {
                // The enemy sits behind the player at z = -300; it is struck through a direct
                // OnHit call, so its position does not decide whether the hit lands.
                var shot = Host.Fire(player, bow, Host.Ammo("ArrowIronPiercing")).Single();
                var enemy = Host.Enemy(new Vector3(0f, 1f, -300f));
                Host.Hit(shot, Host.ColliderOf(enemy), enemy.transform.position);
                // With the plug-in's own piercing, a first creature hit leaves m_didHit false.
                // Here one hit sets it, so the multishot mod's piercing has replaced ours.
                Assert.True(Host.Field<bool>(shot, "m_didHit"));
            }
            finally { BowSecondaryMultishot.BowSecondaryMultishotPlugin.PierceNormalShots.Value = false; }
        }

        [Fact]
        public void A_loaded_crossbow_shows_the_variant_model_in_place_of_its_bolt()
        {
            var player = Host.NewPlayer();
            // Both the held weapon and the loaded flag are set by hand, because nothing is fired
            // in this test.
            player.m_rightItem = Host.Weapon(true);
            player.m_weaponLoaded = true;
            // The hierarchy is a WeaponLoadState with an m_loaded child that holds the bolt. The
            // assertions look for the variant model under m_loaded and read the bolt's renderer.
            var state = new GameObject("crossbow").AddComponent<WeaponLoadState>();
            state.m_loaded = new GameObject("loaded");
            state.m_loaded.transform.SetParent(state.transform, false);
            var bolt = new GameObject("bolt");
            bolt.transform.SetParent(state.m_loaded.transform, false);
            // The two vertices give the bolt mesh bounds 0.02 wide and 0.6 long along z once
            // RecalculateBounds runs.
            var mesh = new Mesh { vertices = new[] { new Vector3(-0.01f, -0.01f, -0.3f), new Vector3(0.01f, 0.01f, 0.3f) } };
            mesh.RecalculateBounds();
            bolt.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = bolt.AddComponent<MeshRenderer>();
            // The owner is set before any Update so that Update can read the player's weapon and
            // ammo.
            state.SetOwner(player);

            // The loop runs twice. It swaps the variant out once for vanilla bolts and once for an
            // arrow variant, and each pass must first rebuild the variant model that the previous
            // pass removed.
            foreach (var other in new[] { "BoltIron", "ArrowWoodScatter" })
            {
                player.m_ammoItem = Host.Ammo("BoltIronScatter");
                Host.Call(state, "Update");
                // The first Update with a bolt variant loaded adds an AmmoLoadedVisual. It also
                // places a child named AmmoLoadedVariant under m_loaded and disables the bolt's
                // own renderer.
                Assert.NotNull(state.GetComponent<AmmoLoadedVisual>());
                Assert.True(state.m_loaded.transform.Find("AmmoLoadedVariant"));
                Assert.False(renderer.enabled);
                player.m_ammoItem = Host.Ammo(other);
                Host.Call(state, "Update");
                // Once the ammo is no longer a bolt variant, the child is expected to be gone and
                // the original bolt renderer enabled again.
                Assert.False(state.m_loaded.transform.Find("AmmoLoadedVariant"));
                Assert.True(renderer.enabled);
            }
        }
    }
}

// The other archery mod, as the loader holds it, with the two methods the compatibility patches
// find by name.
namespace BetterArchery
{
    /// <summary>
    /// Host lists this plug-in in Chainloader.PluginInfos under
    /// AmmoCompatibility.BetterArcheryGuid, which is how the compatibility patches decide the mod
    /// is present.
    /// </summary>
    [BepInEx.BepInPlugin("ishid4.mods.betterarchery", "BetterArchery", "1.0.0")]
    public class BetterArcheryPlugin : BepInEx.BaseUnityPlugin { }

    internal static class NockedArrow
    {
        /// <summary>
        /// NoInlining keeps BuildVisual a real call inside Build, so a Harmony patch on BuildVisual
        /// takes effect when the test calls Build.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static GameObject BuildVisual(ItemDrop.ItemData ammo) => new GameObject("own");
        internal static GameObject Build(ItemDrop.ItemData ammo) => BuildVisual(ammo);
    }

    internal static class RetrieveArrows
    {
        /// <summary>
        /// NoInlining serves the same purpose here, keeping Prefix patchable when it is reached
        /// through Run.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool Prefix(ItemDrop.ItemData ammo) => false;
        internal static bool Run(ItemDrop.ItemData ammo) => Prefix(ammo);
    }
}
