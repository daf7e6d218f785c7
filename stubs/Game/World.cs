// Stand-in for the game's loaded world (host program, not rebuilt): the object database, the
// network scene and the vanilla prefabs the mod clones or borrows from, as they stand when the
// game fires Jotunn's vanilla-prefabs event. Models are plain boxes; names, links, damages and
// recipes are what the mod reads. The host example and the tests build it before starting the mod.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public static class World
{
    public static readonly string[] Bolts = { "BoltBone", "BoltIron", "BoltBlackmetal", "BoltCarapace", "BoltCharred", "BoltBloodGold" };
    public static readonly string[] Arrows =
    {
        "ArrowWood", "ArrowBronze", "ArrowIron", "ArrowFlint", "ArrowObsidian", "ArrowCarapace", "ArrowCharred",
        "ArrowSilver", "ArrowNeedle", "ArrowFrost", "ArrowFire", "ArrowPoison", "ArrowBloodGold"
    };
    public static readonly string[] Materials =
    {
        "Wood", "Resin", "Flint", "Coal", "Bronze", "Iron", "Silver", "Obsidian", "Needle", "Carapace", "CharredBone",
        "Frostwood", "Gold", "BoneFragments", "BlackMetal", "Eitr", "OrbThunderBlood", "SulfurStone", "SurtlingCore", "Guck"
    };

    /// Builds the database, scene, stations and prefabs, replacing any earlier world.
    public static void Build()
    {
        ZNetScene.instance = new GameObject("_NetScene").AddComponent<ZNetScene>();
        ObjectDB.instance = new GameObject("_GameMain").AddComponent<ObjectDB>();
        Game.instance = ObjectDB.instance.gameObject.AddComponent<Game>();
        var workbench = Station("piece_workbench", "$piece_workbench");
        Station("blackforge", "$piece_blackforge");
        foreach (var name in Materials) Item(name, ItemDrop.ItemData.ItemType.Material);
        int tier = 0;
        foreach (var name in Bolts) Ammo(name, "$ammo_bolts", "arbalest_projectile_" + name, 30f + 12f * tier++, workbench);
        tier = 0;
        foreach (var name in Arrows) Ammo(name, "$ammo_arrows", "bow_projectile_" + name, 20f + 6f * tier++, workbench);
        tier = 0;
        foreach (var name in new[] { "TurretBoltWood", "TurretBoltBone", "TurretBolt", "TurretBoltFlametal", "TurretBoltBloodgold" })
            Ammo(name, "$ammo_turretbolt", "turretbolt_projectile_" + name, 60f + 20f * tier++, null);
        Add(Box("bow_projectile_charred", 0.8f));

        var blast = new GameObject("siegebomb_explosion");
        blast.AddComponent<Aoe>();
        Child(blast, "flash").AddComponent<ParticleSystem>();
        Child(blast, "sfx").AddComponent<ZSFX>();
        blast.AddComponent<Light>();
        Add(blast);
        Add(Box("bombdynamite_projectile", 0.5f, "bomb"));
        ObjectDB.instance.GetItemPrefab("SurtlingCore").transform.Find("model").gameObject.name = "core";
        var fireball = new GameObject("staff_fireball_projectile");
        Child(fireball, "flames").AddComponent<ParticleSystem>();
        Child(fireball, "flames_world").AddComponent<ParticleSystem>();
        Child(fireball, "Point light").AddComponent<Light>();
        Add(fireball);
        var mixer = new AudioMixerGroup { name = "SFX" };
        foreach (var name in new[] { "sfx_bow_fire", "sfx_arbalest_fire" })
        {
            var sound = new GameObject(name);
            sound.AddComponent<AudioSource>().outputAudioMixerGroup = mixer;
            sound.AddComponent<ZSFX>();
            Add(sound);
        }
        var krom = new GameObject("THSwordKrom");
        Child(krom, "trail").AddComponent<MeleeWeaponTrail>()._material = new Material(Shader.Find("Sprites/Default")) { name = "krom_trail" };
        Add(krom);
        var shockwave = new GameObject("fx_eikthyr_forwardshockwave");
        Child(shockwave, "lightning").AddComponent<ParticleSystem>();
        Add(shockwave);
        var sword = new GameObject("THSwordGold_BloodLightning");
        Child(Child(Child(sword, "attach"), "VFX"), "Sparcs").AddComponent<ParticleSystem>();
        Add(sword);
    }

    static void Add(GameObject prefab) => ZNetScene.instance.m_prefabs.Add(prefab);

    static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    /// A prefab with one box mesh of the given length along z, drawn by an enabled renderer.
    static GameObject Box(string name, float length, string model = "model")
    {
        var prefab = new GameObject(name);
        var part = Child(prefab, model);
        var mesh = new Mesh { name = name + "_mesh", bounds = new Bounds(Vector3.zero, new Vector3(0.05f, 0.05f, length)) };
        mesh.vertices = new[] { new Vector3(0, 0, -length / 2), new Vector3(0, 0, length / 2) };
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name + "_mat", color = new Color(0.6f, 0.5f, 0.3f) };
        return prefab;
    }

    static CraftingStation Station(string name, string label)
    {
        var piece = new GameObject(name);
        var station = piece.AddComponent<CraftingStation>();
        station.m_name = label;
        Add(piece);
        return station;
    }

    static ItemDrop Item(string name, ItemDrop.ItemData.ItemType type)
    {
        var prefab = Box(name, 0.3f);
        var drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_dropPrefab = prefab;
        ObjectDB.instance.m_items.Add(prefab);
        Add(prefab);
        return drop;
    }

    /// An ammo item firing its own projectile, with the vanilla recipe at the given station, if any.
    static void Ammo(string name, string ammoType, string projectileName, float pierce, CraftingStation station)
    {
        var projectile = Box(projectileName, ammoType == "$ammo_bolts" ? 0.6f : 0.9f);
        var shot = projectile.AddComponent<Projectile>();
        shot.m_damage.m_pierce = pierce;
        projectile.AddComponent<ZNetView>();
        Add(projectile);
        var drop = Item(name, ItemDrop.ItemData.ItemType.Ammo);
        var shared = drop.m_itemData.m_shared;
        shared.m_ammoType = ammoType;
        shared.m_maxStackSize = 100;
        shared.m_damages.m_pierce = pierce;
        shared.m_attack.m_attackProjectile = projectile;
        if (station == null) return;
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + name;
        recipe.m_item = drop;
        recipe.m_amount = 20;
        recipe.m_craftingStation = station;
        recipe.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 8 } };
        ObjectDB.instance.m_recipes.Add(recipe);
    }
}
