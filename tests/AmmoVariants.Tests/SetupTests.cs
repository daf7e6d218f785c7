// Loading: registration of items and recipes, recipe settings, the settings migration, recipe
// unlocking and embedded assets.
using System;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace AmmoVariants.Tests
{
    /// <summary>
    /// The class shares the Host fixture, so the counts below include everything the plug-in
    /// registered when it started.
    /// </summary>
    [Collection("host")]
    public class SetupTests
    {
        [Fact]
        public void Loading_registers_every_variant_with_its_recipe_and_kind()
        {
            // There are 49 items and 49 recipes, one recipe for each variant.
            Assert.Equal(49, ItemManager.Instance.Items.Count);
            Assert.Equal(49, ItemManager.Instance.Recipes.Count);
            Assert.Equal(Items.AmmoKind.Scatter, Items.KindOf(Host.Ammo("ArrowWoodScatter")));
            Assert.Equal(Items.AmmoKind.Piercing, Items.KindOf(Host.Ammo("BoltIronPiercing")));
            Assert.Equal(Items.AmmoKind.Energy, Items.KindOf(Host.Ammo("ArrowCarapaceEnergy")));
            Assert.Equal(Items.AmmoKind.Explosive, Items.KindOf(Host.Ammo("BoltBoneExplosive")));
            Assert.Equal(Items.AmmoKind.Yondu, Items.KindOf(Host.Ammo("ArrowBloodGoldYondu")));
            Assert.Equal(Items.AmmoKind.None, Items.KindOf(Host.Ammo("ArrowWood")));
            // Only ObjectDB recipes whose names appear in Items.Recipes are checked, and each of
            // them must have a crafting station.
            Assert.All(ObjectDB.instance.m_recipes.Where(r => Items.Recipes.Contains(r.name)), r => Assert.NotNull(r.m_craftingStation));
        }

        [Fact]
        public void A_changed_yield_setting_rewrites_the_recipe()
        {
            // The recipe object is fetched once and read again after each change, so the setting
            // has to update it in place rather than replace it.
            var recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_ArrowWoodScatter");
            int before = Plugin.RecipeScatterYield.Value;
            try
            {
                // The recipe's m_amount must follow the new value right away, without a reload.
                Plugin.RecipeScatterYield.Value = before + 7;
                Assert.Equal(before + 7, recipe.m_amount);
            }
            finally { Plugin.RecipeScatterYield.Value = before; }
            Assert.Equal(before, recipe.m_amount);
        }

        [Fact]
        public void A_first_version_settings_file_moves_to_the_new_defaults()
        {
            // Host wrote 0.15 and 20. Loading is expected to move these to 0.3 and 10.
            Assert.Equal(0.3f, Plugin.ScatterShareBow.Value);
            Assert.Equal(10, Plugin.RecipeScatterYield.Value);
            string text = File.ReadAllText(Host.ConfigFile);
            // The old version header must be gone from the file after migration, and the new value
            // must be written out.
            Assert.DoesNotContain("v0.1.0", text);
            Assert.Contains("BowDamageShare = 0.3", text);
        }

        [Fact]
        public void Unlocking_all_recipes_makes_the_variants_known_without_materials()
        {
            var player = Host.NewPlayer();
            // UpdateKnownRecipesList is private and called by reflection. Run once with unlocking
            // off, it leaves the Yondu recipe unknown.
            Host.Call(player, "UpdateKnownRecipesList");
            Assert.False(player.IsRecipeKnown("Yondu Arrow"));
            // The setting is shared by all tests, so the finally block turns it off again once the
            // list has been rebuilt.
            Plugin.UnlockAllRecipes.Value = true;
            try { Host.Call(player, "UpdateKnownRecipesList"); }
            finally { Plugin.UnlockAllRecipes.Value = false; }
            Assert.True(player.IsRecipeKnown("Yondu Arrow"));
            // Vanilla wood arrows stay unknown, so unlocking only reaches the variant recipes.
            Assert.False(player.IsRecipeKnown("$item_arrowwood"));
        }

        [Fact]
        public void Icons_come_from_the_embedded_resources_and_an_unknown_one_fails()
        {
            Assert.NotNull(AmmoAssets.Icon("ArrowWoodScatter"));
            // Assert.Same shows that repeated Icon calls return one cached object and that it is
            // the icon the item uses.
            Assert.Same(AmmoAssets.Icon("ArrowWoodScatter"), Host.Ammo("ArrowWoodScatter").m_shared.m_icons[0]);
            // Asking for a resource name that is not embedded throws rather than returning null.
            Assert.ThrowsAny<Exception>(() => AmmoAssets.Bytes("no_such_resource.png"));
        }
    }
}

