// Stand-in for the game's item, recipe and object-database classes (host program, not rebuilt).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23 }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public GameObject m_dropPrefab;
        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); return c; }
        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, 0f);
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes d = m_shared.m_damages;
            if (quality > 1) d.Add(m_shared.m_damagesPerLevel, quality - 1);
            return d;
        }
        /// The item's tooltip: its description, then its damage lines.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1) =>
            item.m_shared.m_description + "\n" + item.GetDamage(qualityLevel, worldLevel).GetTooltipString(item.m_shared.m_skillType);
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public float m_weight = 1f;
            public string m_ammoType = "";
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public bool m_useDurability;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_durabilityDrain = 1f;
            public float m_useDurabilityDrain;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_hitEffect = new EffectList();
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int m_extraAmountOnlyOneIngredient;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (var s in m_allStations)
            if (s && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild) return s;
        return null;
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Ride = 110, All = 999 }
    /// Skill levels 0..100 per skill; a host sets them directly.
    public readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    public float GetSkillFactor(SkillType skill) => m_levels.TryGetValue(skill, out var v) ? Mathf.Clamp01(v / 100f) : 0f;
    public void GetRandomSkillRange(out float min, out float max, SkillType skillType)
    {
        float f = GetSkillFactor(skillType);
        min = Mathf.Lerp(0.4f, 1f, f * 0.5f);
        max = Mathf.Lerp(0.4f, 1f, f);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public GameObject GetItemPrefab(string name)
    {
        foreach (var g in m_items) if (g && g.name == name) return g;
        return null;
    }
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (var r in m_recipes) if (r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public GameObject GetPrefab(string name)
    {
        foreach (var g in m_prefabs) if (g && g.name == name) return g;
        foreach (var g in m_nonNetViewPrefabs) if (g && g.name == name) return g;
        return null;
    }
    public GameObject GetPrefab(int hash)
    {
        foreach (var g in m_prefabs) if (g && g.name.GetStableHashCode() == hash) return g;
        return null;
    }
}
