/*
 * After the player's known recipe list is rebuilt, and only while UnlockAllRecipes is on, each
 * recipe in the object database whose name is in Items.Recipes is added through the private
 * AddKnownRecipe method, unless the player already knows it.
 */
using System.Reflection;
using HarmonyLib;

namespace AmmoVariants;

[HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
internal static class PlayerKnownRecipesPatch
{
    private static readonly MethodInfo AddKnown = AccessTools.Method(typeof(Player), "AddKnownRecipe");

    private static void Postfix(Player __instance)
    {
        if (!Plugin.UnlockAllRecipes.Value) return;
        ObjectDB db = ObjectDB.instance;
        if (db == null) return;
        foreach (Recipe recipe in db.m_recipes)
        {
            if (recipe == null || recipe.m_item == null) continue;
            if (!Items.Recipes.Contains(recipe.name)) continue;
            string key = recipe.m_item.m_itemData.m_shared.m_name;
            if (!__instance.IsRecipeKnown(key)) AddKnown.Invoke(__instance, new object[] { recipe });
        }
    }
}
