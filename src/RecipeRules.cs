/*
 * Supplies the default extra crafting materials for each vanilla arrow and bolt; Plugin.Awake
 * binds them into per-ammo config sections.
 */
using System.Collections.Generic;

namespace AmmoVariants;

/// <summary>
/// Extra materials per vanilla ammunition recipe, keyed by the ammunition item prefab name.
/// </summary>
internal sealed class RecipeRule
{
    /// <summary>
    /// Material fields hold item prefab names, and the amounts are counts per craft; scatter and
    /// piercing each have their own pair.
    /// </summary>
    internal readonly string ScatterMaterial;
    internal readonly int ScatterAmount;
    internal readonly string PierceMaterial;
    internal readonly int PierceAmount;

    internal RecipeRule(string scatterMaterial, int scatterAmount, string pierceMaterial, int pierceAmount)
    {
        ScatterMaterial = scatterMaterial;
        ScatterAmount = scatterAmount;
        PierceMaterial = pierceMaterial;
        PierceAmount = pierceAmount;
    }
}

internal static class RecipeRules
{
    /// <summary>
    /// Plugin.Awake turns each key into the config section "Recipe Materials - key", and
    /// Plugin.RecipeValue looks entries up by that same text. A renamed key therefore loses any
    /// value users set under the old section. Only ammunition listed here gets material entries.
    /// </summary>
    internal static readonly Dictionary<string, RecipeRule> Rules = new Dictionary<string, RecipeRule>
    {
        // Arrows
        { "ArrowWood",    new RecipeRule("Resin", 2, "Flint", 2) },
        { "ArrowFlint",   new RecipeRule("Resin", 2, "Flint", 2) },
        { "ArrowFire",    new RecipeRule("Resin", 2, "Flint", 2) },
        { "ArrowBronze",  new RecipeRule("Coal", 2, "Bronze", 1) },
        { "ArrowIron",    new RecipeRule("Coal", 2, "Iron", 1) },
        { "ArrowSilver",  new RecipeRule("Coal", 2, "Silver", 1) },
        { "ArrowObsidian", new RecipeRule("Obsidian", 1, "Obsidian", 2) },
        { "ArrowFrost",   new RecipeRule("Obsidian", 1, "Obsidian", 2) },
        { "ArrowPoison",  new RecipeRule("Obsidian", 1, "Obsidian", 2) },
        { "ArrowNeedle",  new RecipeRule("Needle", 1, "Needle", 2) },
        { "ArrowCarapace", new RecipeRule("Carapace", 1, "Carapace", 2) },
        { "ArrowCharred", new RecipeRule("CharredBone", 1, "CharredBone", 2) },
        { "ArrowBloodGold", new RecipeRule("Frostwood", 2, "Gold", 1) },
        // Bolts
        { "BoltBone",     new RecipeRule("Coal", 2, "BoneFragments", 2) },
        { "BoltIron",     new RecipeRule("Coal", 2, "Iron", 1) },
        { "BoltBlackmetal", new RecipeRule("Coal", 2, "BlackMetal", 1) },
        { "BoltCarapace", new RecipeRule("Carapace", 1, "Carapace", 2) },
        { "BoltCharred",  new RecipeRule("CharredBone", 1, "CharredBone", 2) },
        { "BoltBloodGold", new RecipeRule("Frostwood", 2, "Gold", 1) }
    };
}
