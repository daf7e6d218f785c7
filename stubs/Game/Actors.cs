// Stand-in for the game's character, player, AI, message and session classes (host program, not rebuilt).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }
    /// Live characters; a host adds the ones it spawns (Awake also does).
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 10f;
    public float m_maxHealth = 10f;
    public bool m_tamed;
    protected Vector3 m_lookDir = Vector3.forward;
    protected void Awake() { if (!s_characters.Contains(this)) s_characters.Add(this); }
    protected void OnDestroy() { s_characters.Remove(this); }
    public static List<Character> GetAllCharacters() => s_characters;
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (var c in s_characters)
            if (c && Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_health <= 0f;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public bool IsTamed() => m_tamed;
    public Faction GetFaction() => m_faction;
    /// <summary>
    /// Health drops by the raw total of every damage type, while the game's Damage also weighs the
    /// hit against the character's damage modifiers.
    /// </summary>
    public virtual void Damage(HitData hit) { m_health -= hit.m_damage.GetTotalDamage(); }
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir) => m_lookDir = dir;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    protected bool m_currentAttackIsSecondary;
    protected Attack m_currentAttack;
    protected Inventory m_inventory = new Inventory();
    /// Host hooks: what the humanoid holds; set directly in tests.
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_ammoItem;
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public virtual Vector3 GetAimDir(Vector3 fromPoint) => m_lookDir;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    public bool m_weaponLoaded;
    private Skills m_skills;
    public Skills GetSkills() => m_skills ??= gameObject != null ? (GetComponent<Skills>() ?? gameObject.AddComponent<Skills>()) : new Skills();
    /// Skill levels raised on this player, summed per skill.
    public readonly Dictionary<Skills.SkillType, float> m_raised = new Dictionary<Skills.SkillType, float>();
    /// <summary>
    /// Only the summed amounts are recorded and no skill level rises, unlike the game, where
    /// RaiseSkill feeds the player's Skills.
    /// </summary>
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) { m_raised.TryGetValue(skill, out var v); m_raised[skill] = v + value; }
    public override bool IsPlayer() => true;
    public bool IsWeaponLoaded() => m_weaponLoaded;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsRecipeKnown(string name) { return m_knownRecipes.Contains(name); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddKnownRecipe(Recipe recipe)
    {
        if (recipe != null && recipe.m_item != null) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null || IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name)) continue;
            bool seen = true;
            foreach (Piece.Requirement r in recipe.m_resources)
                if (r.m_resItem != null && !m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name)) seen = false;
            if (seen) AddKnownRecipe(recipe);
        }
    }
    /// Item names this player has seen; a recipe becomes known once all its materials are.
    public readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    /// Messages shown to this player, newest last.
    public readonly List<string> m_messages = new List<string>();
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(msg);
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void RemoveItem(ItemDrop.ItemData item, int amount)
    { item.m_stack -= amount; if (item.m_stack <= 0) m_inventory.Remove(item); }
}

public class BaseAI : MonoBehaviour
{
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        if (a.IsPlayer() || a.IsTamed()) fa = Character.Faction.Players;
        if (b.IsPlayer() || b.IsTamed()) fb = Character.Faction.Players;
        if (fa == fb) return false;
        return true;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) { m_shown.Add(text); }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public bool m_shuttingDown;
    public bool IsShuttingDown() { return m_shuttingDown; }
}
