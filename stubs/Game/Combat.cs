// Stand-in for the game's projectile, attack, damage and effect classes (host program, not rebuilt).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
#pragma warning disable CS0169, CS0414, CS0649

public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;
        public DamageTypes Clone() => this;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier; m_nonPlayer *= multiplier;
        }
        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier; m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier; m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier; m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier; m_nonPlayer += other.m_nonPlayer * multiplier;
        }
        public string GetTooltipString(Skills.SkillType skillType = Skills.SkillType.None)
        {
            var sb = new System.Text.StringBuilder();
            void Line(string name, float v) { if (v != 0f) sb.Append("\n$inventory_" + name + ": <color=orange>" + Mathf.RoundToInt(v) + "</color>"); }
            Line("damage", m_damage); Line("blunt", m_blunt); Line("slash", m_slash); Line("pierce", m_pierce); Line("fire", m_fire); Line("frost", m_frost);
            Line("lightning", m_lightning); Line("poison", m_poison); Line("spirit", m_spirit);
            return sb.ToString();
        }
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit + m_nonPlayer;
    }
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce;
    public int m_toolTier;
    public bool m_dodgeable, m_blockable, m_ranged;
    public Collider m_hitCollider;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public float m_healthReturn;
    private Character m_attacker;
    public HitData Clone() => (HitData)MemberwiseClone();
    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
}

public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_scale;
    }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    /// <summary>
    /// Each enabled prefab is placed at basePos, but scale, m_scale and the last argument are
    /// ignored, while the game's EffectList resizes effects whose m_scale is set.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID gamepadEffectsExclusiveToPlayer = default)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null || (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant)) continue;
            var g = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) g.transform.SetParent(baseParent);
            made.Add(g);
        }
        return made.ToArray();
    }
    public bool HasEffects() { foreach (var e in m_effectPrefabs) if (e != null && e.m_enabled && e.m_prefab != null) return true; return false; }
}

public class Attack
{
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileAccuracy = 10f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public bool m_useCharacterFacing;
    public bool m_bowDraw;
    public float m_attackHitNoise = 30f;
    public EffectList m_triggerEffect = new EffectList();
    protected Humanoid m_character;
    protected ItemDrop.ItemData m_weapon;
    protected ItemDrop.ItemData m_ammoItem;
    protected float m_attackDrawPercentage;
    public Attack Clone() => (Attack)MemberwiseClone();
    /// Host hook: binds the attack to its user and weapon as starting an attack does; an attack
    /// whose weapon takes ammo starts only when UseAmmo finds and spends one.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, float drawPercentage = 1f)
    { m_character = character; m_weapon = weapon; m_attackDrawPercentage = drawPercentage; return UseAmmo(out m_ammoItem); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        ammoItem = m_character.GetAmmoItem();
        if (ammoItem == null || !m_character.GetInventory().ContainsItem(ammoItem)) return false;
        if (ammoItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return false;
        m_character.GetInventory().RemoveItem(ammoItem, 1);
        m_ammoItem = ammoItem;
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProjectileAttackTriggered()
    {
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        m_weapon.m_shared.m_triggerEffect.Create(spawnPoint, Quaternion.LookRotation(aimDir));
        m_triggerEffect.Create(spawnPoint, Quaternion.LookRotation(aimDir));
        FireProjectileBurst();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        ItemDrop.ItemData ammo = m_ammoItem;
        GameObject prefab = ammo != null && ammo.m_shared.m_attack.m_attackProjectile != null ? ammo.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        // All projectiles leave on the same aim line at m_projectileVel, and m_projectileAccuracy,
        // m_projectileBursts and the draw percentage are not applied, whereas the game spreads its
        // shots by accuracy.
        for (int i = 0; i < m_projectiles; i++)
        {
            if (prefab == null) break;
            GameObject shot = UnityEngine.Object.Instantiate(prefab, spawnPoint, Quaternion.LookRotation(aimDir));
            HitData hit = new HitData();
            hit.m_damage = m_weapon.GetDamage();
            if (ammo != null) hit.m_damage.Add(ammo.GetDamage());
            hit.m_skill = m_weapon.m_shared.m_skillType;
            shot.GetComponent<Projectile>()?.Setup(m_character, aimDir * m_projectileVel, m_attackHitNoise, hit, m_weapon, ammo);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform t = m_character != null ? m_character.transform : null;
        spawnPoint = t != null ? t.position + Vector3.up : Vector3.zero;
        aimDir = m_character != null ? m_character.GetAimDir(spawnPoint) : Vector3.forward;
    }
}

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_dodgeable, m_blockable;
    public float m_attackForce;
    public float m_gravity;
    public float m_rayRadius;
    public float m_ttl = 4f;
    public float m_hitNoise = 50f;
    public float m_adrenaline;
    public bool m_stayAfterHitStatic, m_stayAfterHitDynamic;
    public float m_stayTTL = 1f;
    public bool m_attachToClosestBone;
    public bool m_stopEmittersOnHit = true;
    public bool m_onlyStopOnTerrain;
    public GameObject m_spawnOnHit;
    public GameObject m_visual;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    /// <summary>
    /// With -1 the casts test every layer, while the game narrows them to its solid layers.
    /// </summary>
    private static int s_rayMaskSolids = -1;
    private Character m_owner;
    private Vector3 m_vel;
    private bool m_didHit;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;
    private Skills.SkillType m_skill;
    public float m_raiseSkillAmount = 1f;
    private readonly HashSet<Collider> m_hitList = new HashSet<Collider>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity; m_weapon = item; m_ammo = ammo;
        if (hitNoise >= 0f) m_hitNoise = hitNoise;
        if (hitData != null) { m_damage = hitData.m_damage; m_skill = hitData.m_skill; m_raiseSkillAmount = hitData.m_skillRaiseAmount; }
    }
    public Vector3 GetVelocity() => m_vel;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 pos = transform.position;
        Vector3 step = m_vel * dt;
        RaycastHit[] hits = m_rayRadius == 0f
            ? Physics.RaycastAll(pos, m_vel.normalized, step.magnitude, s_rayMaskSolids)
            : Physics.SphereCastAll(pos, m_rayRadius, m_vel.normalized, step.magnitude, s_rayMaskSolids);
        foreach (RaycastHit hit in hits)
        {
            OnHit(hit.collider, hit.point, false, hit.normal);
            if (m_didHit) return;
        }
        transform.position = pos + step;
        m_ttl -= dt;
        if (m_ttl < 0f) UnityEngine.Object.Destroy(gameObject);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsValidTarget(IDestructible destructible)
    {
        Character character = destructible as Character;
        if (character == null) return destructible != null;
        if (character == m_owner) return false;
        return m_owner == null || BaseAI.IsEnemy(m_owner, character);
    }
    /// <summary>
    /// Neither m_spawnOnHit nor m_aoe is used on a hit here, while the game's projectile spawns
    /// m_spawnOnHit at the hit and deals area damage when m_aoe is above zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (collider != null && !m_hitList.Add(collider)) return;
        IDestructible target = collider != null ? collider.GetComponentInParent<IDestructible>() : null;
        if (target != null && IsValidTarget(target))
        {
            HitData hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = m_vel.normalized, m_hitCollider = collider, m_skill = m_skill, m_skillRaiseAmount = m_raiseSkillAmount, m_dodgeable = m_dodgeable, m_blockable = m_blockable, m_ranged = true };
            target.Damage(hit);
        }
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        // A shot that stops only on terrain flies on through what it damages.
        if (m_onlyStopOnTerrain && target != null) return;
        m_didHit = true;
        transform.position = hitPoint;
        m_vel = Vector3.zero;
    }
}

public class Aoe : MonoBehaviour
{
    public bool m_useAttackSettings = true;
    public HitData.DamageTypes m_damage;
    public bool m_scaleDamageByDistance;
    public AnimationCurve m_distanceScaleCurve = new AnimationCurve();
    public bool m_dodgeable, m_blockable;
    public int m_toolTier;
    public float m_attackForce;
    public bool m_hitOwner, m_hitFriendly = true, m_hitProps = true, m_hitTerrain;
    public GameObject m_spawnOnHitTerrain;
    public Skills.SkillType m_skill;
    public float m_hitNoise;
    public float m_radius = 4f;
    /// <summary>
    /// m_ttl is never counted down, so the blast object stays in the scene, while the game's Aoe
    /// removes itself once its time runs out.
    /// </summary>
    public float m_ttl = 4f;
    private Character m_owner;
    private ItemDrop.ItemData m_ammo;
    private ItemDrop.ItemData m_weapon;
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_weapon = item; m_ammo = ammo;
        if (hitData != null && m_useAttackSettings) { m_damage = hitData.m_damage; m_toolTier = hitData.m_toolTier; m_skill = hitData.m_skill; }
    }
    private bool m_initRun = true;
    /// The first update hits each collider inside the radius once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!m_initRun) return;
        m_initRun = false;
        foreach (Collider collider in Physics.OverlapSphere(transform.position, m_radius, -1)) OnHit(collider, collider.ClosestPoint(transform.position));
    }
    /// One collider inside the blast: damage scaled by the distance curve, with the tool tier;
    /// without m_hitFriendly only enemies of the owner are hit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnHit(Collider collider, Vector3 hitPoint)
    {
        IDestructible target = collider.GetComponentInParent<IDestructible>();
        if (target == null || (!m_hitOwner && ReferenceEquals(target, m_owner))) return false;
        if (!m_hitFriendly && m_owner != null && target is Character character && !BaseAI.IsEnemy(m_owner, character)) return false;
        float scale = m_scaleDamageByDistance ? m_distanceScaleCurve.Evaluate(Mathf.Clamp01(Vector3.Distance(hitPoint, transform.position) / m_radius)) : 1f;
        HitData.DamageTypes damage = m_damage;
        damage.Modify(scale);
        target.Damage(new HitData { m_damage = damage, m_point = hitPoint, m_toolTier = m_toolTier, m_skill = m_skill, m_dodgeable = m_dodgeable, m_blockable = m_blockable });
        return true;
    }
}

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, All = 7 }

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public int m_minToolTier;
    public void Damage(HitData hit) { if (hit.m_toolTier >= m_minToolTier) m_health -= hit.m_damage.GetTotalDamage(); }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public int m_minToolTier;
    public void Damage(HitData hit) { if (hit.m_toolTier >= m_minToolTier) m_health -= hit.m_damage.m_chop; }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    /// <summary>
    /// m_minToolTier is not checked, unlike in TreeBase here and in the game's log, so chop damage
    /// of any tool tier lowers the log's health.
    /// </summary>
    public void Damage(HitData hit) { m_health -= hit.m_damage.m_chop; }
}

public class WeaponLoadState : MonoBehaviour
{
    public GameObject m_unloaded;
    public GameObject m_loaded;
    private Player m_owner;
    /// Host hook: the player whose weapon this visual follows.
    public void SetOwner(Player owner) => m_owner = owner;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_owner == null) return;
        bool loaded = m_owner.IsWeaponLoaded();
        if (m_loaded != null) m_loaded.SetActive(loaded);
        if (m_unloaded != null) m_unloaded.SetActive(!loaded);
    }
}

public class MeleeWeaponTrail : MonoBehaviour
{
    internal Material _material;
    public bool m_emit;
    public Color _color = Color.white;
}

public class CinderSpawner : MonoBehaviour
{
    public GameObject m_cinderPrefab;
    public float m_cinderInterval = 2f;
}
