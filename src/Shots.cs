/*
 * Shapes each shot of special arrows and bolts, from firing to impact. Patched attack code asks
 * ProjectileCount for the burst size and sends release effects through a wrapper, while BeginBurst
 * and EndBurst bracket each burst and hold its secondary flag, draw percentage and one-time sound.
 * OnSetup runs once per projectile: it rewrites damage, speed and spread for the ammo kind and
 * stores a ShotState keyed by that projectile. BeforeHit, AfterHit, BeforeUpdate and the patched
 * physics scans then read that state to count pierced creatures, fade energy damage with distance,
 * arm explosive fuses and end flights. Tooltip reuses the same per-projectile formulas to print
 * item damage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace AmmoVariants
{
    /// <summary>
    /// Ammunition behaviour for arrows and bolts. Ordinary ammunition passes through every hook unchanged, so the original
    /// projectile physics are untouched. Every special ammunition changes its shot inside a prefix or a suffix when it
    /// fires, and the matching shot state is then carried by the projectile component while it flies.
    /// </summary>
    internal static class Shots
    {
        /// <summary>
        /// Plugin identifier looked up in the loader's plugin table to decide whether the secondary
        /// multishot plugin's piercing settings apply.
        /// </summary>
        internal const string BsmGuid = "com.example.bowsecondarymultishot";

        /// <summary>True while the bow currently being drawn is fired by its secondary attack.</summary>
        internal static bool FiringSecondary;

        /// <summary>True when BowSecondaryMultishot is installed.</summary>
        internal static bool BsmInstalled;
        /// <summary>
        /// Static config-entry fields of the multishot plugin. They are found by reflection on
        /// first use and cached, so the assembly scan runs only until both are found.
        /// </summary>
        private static FieldInfo bsmPiercingArrows, bsmPierceNormal;

        /// <summary>
        /// Set by BeginBurst and cleared by the first ConsumeSound, so only the first projectile of
        /// a burst gets a burst sound code.
        /// </summary>
        static bool burstSoundPending;

        /// <summary>
        /// ZDO key holding the sound code, which lets other peers replay the cue. The origin is
        /// stored under the same prefix.
        /// </summary>
        internal const string SoundKey = "AmmoVariants.Sound";
        /// <summary>
        /// Lets Whole ignore float noise just above an integer. For example, 12.0004 rounds to 12
        /// and not 13.
        /// </summary>
        const float WholeSlack = 0.001f;
        /// <summary>
        /// Colour of the bracketed equipped-weapon values in tooltips.
        /// </summary>
        const string BracketColor = "#8FD3FF";

        /// <summary>
        /// Setup log count per ammo name, capped by VariantLogLimitPerAmmo.
        /// </summary>
        static readonly Dictionary<string, int> VariantLogs = new Dictionary<string, int>();
        /// <summary>
        /// Hit log count per ammo kind, capped by HitLogLimitPerKind.
        /// </summary>
        static readonly Dictionary<Items.AmmoKind, int> HitLogs = new Dictionary<Items.AmmoKind, int>();
        const int OrdinaryLogLimit = 15;
        const int VariantLogLimitPerAmmo = 20;
        const int HitLogLimitPerKind = 30;
        /// <summary>
        /// One shared counter for ordinary arrow and bolt setups, capped by OrdinaryLogLimit.
        /// </summary>
        static int ordinaryLogs;

        /// <summary>
        /// Must run after other plugins are registered with the loader, because it only reads the
        /// loader's plugin table once.
        /// </summary>
        internal static void Init()
        {
            BsmInstalled = Chainloader.PluginInfos.ContainsKey(BsmGuid);
            Plugin.Log.LogInfo(BsmInstalled
                ? "BowSecondaryMultishot found, piercing is checked per shot"
                : "BowSecondaryMultishot not installed");
            // This plugin is only reported in the log. Nothing here changes how scatter cones
            // combine with its spread and velocity.
            if (Chainloader.PluginInfos.ContainsKey("Searica.Valheim.ProjectileTweaks"))
            {
                // The stock weapon spread and projectile velocity stay
                // enabled together with the scatter cone.
                Plugin.Log.LogInfo("ProjectileTweaks found, original weapon spread and velocity remain active alongside the scatter cone");
            }
        }

        /// <summary>
        /// Reads the multishot plugin's piercing toggle. The secondary entry is read for secondary
        /// shots and the normal-shot entry otherwise. It returns false when that plugin is absent,
        /// and true when its fields can't be found. Through OnSetup, a true result turns off this
        /// file's own piercing for the shot.
        /// </summary>
        internal static bool BsmPierces(bool secondary)
        {
            if (!BsmInstalled) return false;
            if (!FindBsmFields()) return true;
            // The field holds a config entry object, and its Value property is read by reflection
            // so no compile-time reference to that plugin is needed.
            object entry = (secondary ? bsmPiercingArrows : bsmPierceNormal).GetValue(null);
            object value = entry.GetType().GetProperty("Value").GetValue(entry, null);
            // A non-bool Value counts as not piercing.
            return value is bool && (bool)value;
        }

        /// <summary>
        /// Scans loaded assemblies for the plugin assembly by simple name. It fills both cached
        /// fields and returns whether both exist.
        /// </summary>
        static bool FindBsmFields()
        {
            if (bsmPiercingArrows != null && bsmPierceNormal != null) return true;
            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name != "BowSecondaryMultishot") continue;
                Type cls = assembly.GetType("BowSecondaryMultishot.BowSecondaryMultishotPlugin");
                // Stops at the first assembly with the matching name, even when the class is
                // missing there.
                if (cls == null) return false;
                bsmPiercingArrows = cls.GetField("PiercingArrows", flags);
                bsmPierceNormal = cls.GetField("PierceNormalShots", flags);
                return bsmPiercingArrows != null && bsmPierceNormal != null;
            }
            return false;
        }

        /// <summary>
        /// While a secondary multishot burst fires, every ammo counts as ordinary, so secondary
        /// shots keep native behaviour.
        /// </summary>
        internal static Items.AmmoKind KindOf(ItemDrop.ItemData ammo) => FiringSecondary ? Items.AmmoKind.None : Items.KindOf(ammo);

        /// <summary>
        /// Personal attacks are queried from their humanoid; structures hand over the item's own secondary entry.
        /// </summary>
        internal static bool IsSecondary(Attack attack)
        {
            // Taken from a private Attack field. A null value means the attack has no humanoid.
            Humanoid character = CharacterRef(attack);
            if (character != null) return SecondaryRef(character);
            ItemDrop.ItemData weapon = WeaponRef(attack);
            // Reference equality is required: the attack counts as secondary only when it is the
            // exact instance stored as the item's secondary attack.
            return weapon != null && weapon.m_shared != null && ReferenceEquals(weapon.m_shared.m_secondaryAttack, attack);
        }

        /// <summary>
        /// Call before a burst spawns its projectiles and pair it with EndBurst afterwards. OnSetup
        /// reads FiringSecondary, burstSoundPending and BurstDraw in between.
        /// </summary>
        internal static void BeginBurst(Attack attack)
        {
            // Secondary detection matters only when the multishot plugin is present. Otherwise
            // every burst counts as primary.
            FiringSecondary = BsmInstalled && IsSecondary(attack);
            BurstAttack = attack;
            burstSoundPending = true;
            // Non-drawn attacks count as full draw (1). Explosive blast damage scales with this
            // value.
            BurstDraw = attack.m_bowDraw ? DrawRef(attack) : 1f;
        }

        /// <summary>
        /// Resets the burst state to its defaults, so a later non-burst setup sees a primary shot
        /// at full draw with no pending sound.
        /// </summary>
        internal static void EndBurst()
        {
            FiringSecondary = false;
            BurstAttack = null;
            burstSoundPending = false;
            BurstDraw = 1f;
        }

        /// <summary>
        /// Chooses the burst sound once per burst; every later projectile of the same burst gets the plain sound.
        /// </summary>
        internal static int ConsumeSound(Items.AmmoKind kind, bool crossbow)
        {
            // With a kind whose enum value is k, the first projectile gets 2 + (k-1)*2, plus 1 for
            // a crossbow. For k = 1 a bow gets 2 and a crossbow 3; for k = 2 a bow gets 4. Later
            // projectiles, and Yondu rounds, which play their own whistle, always get 1. OnSetup
            // may add a tier offset afterwards.
            int sound = burstSoundPending && kind != Items.AmmoKind.Yondu ? 2 + ((int)kind - 1) * 2 + (crossbow ? 1 : 0) : 1;
            burstSoundPending = false;
            return sound;
        }

        /// <summary>
        /// Scatter replaces the stock multi-shot count; secondary shots and other ammo keep the stock count.
        /// </summary>
        internal static int ProjectileCount(Attack attack) => FiringSecondary || Items.KindOf(AmmoItemRef(attack)) != Items.AmmoKind.Scatter
            ? attack.m_projectiles
            : IsCrossbow(WeaponRef(attack)) ? Plugin.ScatterPellets.Value : Plugin.ScatterBowPellets.Value;

        /// <summary>
        /// Replaces every read of the attack's projectile count with <see cref="ProjectileCount"/>, then wraps the release effects.
        /// </summary>
        internal static IEnumerable<CodeInstruction> TranspileBurst(IEnumerable<CodeInstruction> instructions)
        {
            // Each ldfld of m_projectiles already has the Attack on the stack, so swapping it for
            // a static call passes that Attack as ProjectileCount's argument with no other change
            // to the stack.
            var projectiles = AccessTools.Field(typeof(Attack), nameof(Attack.m_projectiles));
            var count = AccessTools.Method(typeof(Shots), nameof(ProjectileCount));
            var matcher = new CodeMatcher(instructions);
            matcher.MatchStartForward(new CodeMatch(OpCodes.Ldfld, projectiles));
            while (matcher.IsValid)
            {
                matcher.Set(OpCodes.Call, count);
                // Keeps searching from the replaced position until no ldfld of the field remains.
                matcher.MatchStartForward(new CodeMatch(OpCodes.Ldfld, projectiles));
            }
            // The count-patched body is then run through TranspileRelease, so one transpiler
            // applies both rewrites.
            return TranspileRelease(matcher.InstructionEnumeration());
        }

        /// <summary>
        /// Energy shots fired without character facing always fly along the humanoid's own aim.
        /// </summary>
        internal static void AimEnergy(Attack attack, Vector3 spawnPoint, ref Vector3 aimDir)
        {
            // Secondary bursts return early here too, because KindOf reports None while
            // FiringSecondary is set.
            if (attack.m_useCharacterFacing || KindOf(AmmoItemRef(attack)) != Items.AmmoKind.Energy) return;
            Humanoid character = CharacterRef(attack);
            if (character == null) return;
            Vector3 aim = character.GetAimDir(spawnPoint);
            // Logs only when the correction exceeds 0.01 degrees, which keeps the log free of tiny
            // differences.
            if (Plugin.LogCounters.Value && Vector3.Angle(aim, aimDir) > 0.01f) Plugin.Log.LogInfo($"energy aim reset by {Vector3.Angle(aim, aimDir):F2} degrees");
            aimDir = aim;
        }

        /// <summary>
        /// True for special ammo, unless the multishot plugin is installed and the attack is
        /// secondary.
        /// </summary>
        internal static bool IsVariantAttack(Attack attack) => (!BsmInstalled || !IsSecondary(attack))
            && Items.KindOf(AmmoItemRef(attack)) != Items.AmmoKind.None;

        /// <summary>
        /// Routes every <see cref="EffectList"/> Create call through <see cref="AmmoAssets.CreateRelease"/>, which also receives the attack.
        /// </summary>
        internal static IEnumerable<CodeInstruction> TranspileRelease(IEnumerable<CodeInstruction> instructions)
        {
            // Each Create call on an instance is turned into a static call. The original arguments
            // stay on the stack and the Attack is pushed after them, so CreateRelease takes the
            // same arguments followed by the Attack.
            var target = AccessTools.Method(typeof(EffectList), nameof(EffectList.Create));
            var wrapper = AccessTools.Method(typeof(AmmoAssets), nameof(AmmoAssets.CreateRelease));
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(target))
                {
                    // Labels move onto the inserted ldarg_0, so a branch that targeted the call
                    // now also pushes the Attack first and the stack stays balanced.
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = wrapper;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Patches a projectile update method in two passes. Each read of the static solid-ray mask
        /// becomes RayMask(this). Then each Physics.RaycastAll or SphereCastAll call gets the
        /// projectile appended as a last argument and is redirected to this file's wrapper of the
        /// same name.
        /// </summary>
        internal static IEnumerable<CodeInstruction> TranspileUpdate(IEnumerable<CodeInstruction> instructions)
        {
            var mask = AccessTools.Method(typeof(Shots), nameof(RayMask));
            var matcher = new CodeMatcher(instructions);
            matcher.MatchStartForward(new CodeMatch(OpCodes.Ldsfld, RaySolids));
            while (matcher.IsValid)
            {
                // Set swaps the ldsfld for the call, and Insert then puts ldarg_0 before it. The
                // projectile is therefore on the stack when RayMask runs.
                matcher.Set(OpCodes.Call, mask);
                matcher.Insert(new CodeInstruction(OpCodes.Ldarg_0));
                matcher.MatchStartForward(new CodeMatch(OpCodes.Ldsfld, RaySolids));
            }

            var list = new List<CodeInstruction>(matcher.InstructionEnumeration());
            for (int i = 0; i < list.Count; i++)
            {
                var method = list[i].operand as MethodInfo;
                if (method == null || method.DeclaringType != typeof(Physics)) continue;
                string wrapper = method.Name == nameof(Physics.RaycastAll) ? nameof(RaycastAll)
                    : method.Name == nameof(Physics.SphereCastAll) ? nameof(SphereCastAll)
                    : null;
                if (wrapper == null) continue;
                // The ldarg_0 goes in before the call, and i++ moves the index onto the call so
                // its operand can be changed. The next loop pass starts after it.
                list.Insert(i++, new CodeInstruction(OpCodes.Ldarg_0));
                // The opcode stays call. Only the target changes, to a static wrapper taking the
                // same Physics arguments plus the Projectile.
                list[i].operand = AccessTools.Method(typeof(Shots), wrapper);
            }
            return list;
        }

        /// <summary>
        /// Native ray scan for every projectile. Energy shots drop all hits without a Character,
        /// and then piercing and energy shots are widened.
        /// </summary>
        internal static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float distance, int mask, Projectile projectile)
        {
            RaycastHit[] hits = Physics.RaycastAll(origin, direction, distance, mask);
            if (States.TryGetValue(projectile, out var st) && st.Kind == Items.AmmoKind.Energy)
            {
                // Energy shots keep only the creature hits of the ray.
                return Widen(projectile, origin, direction, distance, mask,
                    Array.FindAll(hits, hit => CharacterOf(hit.collider) != null));
            }
            return Widen(projectile, origin, direction, distance, mask, hits);
        }

        internal static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float distance, int mask, Projectile projectile)
        {
            // Ordinary shots keep the native sphere sweep with its radius.
            if (States.TryGetValue(projectile, out var st) && (st.Pierce || st.Kind == Items.AmmoKind.Energy))
            {
                // Energy shots use the same ray scan as their raycast.
                if (st.Kind == Items.AmmoKind.Energy)
                {
                    return RaycastAll(origin, direction, distance, mask, projectile);
                }
                // Piercing shots replace the swept sphere by a widened zero-radius scan.
                return Widen(projectile, origin, direction, distance, mask,
                    Physics.RaycastAll(origin, direction, distance, mask));
            }
            return Physics.SphereCastAll(origin, radius, direction, distance, mask);
        }

        /// <summary>
        /// Returns the hits unchanged unless the shot pierces or is energy. Otherwise it passes
        /// them to PiercingCollision.Expand with the kind's enemy radius and two tests. The first
        /// test accepts colliders of characters that are enemies of the projectile's owner and
        /// valid targets for it. The second accepts any character collider.
        /// </summary>
        static RaycastHit[] Widen(Projectile projectile, Vector3 origin, Vector3 direction, float distance, int mask, RaycastHit[] hits)
        {
            if (!States.TryGetValue(projectile, out var st) || (!st.Pierce && st.Kind != Items.AmmoKind.Energy)) return hits;
            return Widen(projectile, origin, direction, distance, mask, hits, st.Kind == Items.AmmoKind.Energy);
        }

        // The energy scan without a stored shot: creature hits of the ray, widened by the energy radius.
        internal static RaycastHit[] EnergyHits(Projectile projectile, Vector3 origin, Vector3 direction, float distance, int mask) =>
            Widen(projectile, origin, direction, distance, mask, Array.FindAll(Physics.RaycastAll(origin, direction, distance, mask), hit => CharacterOf(hit.collider) != null), true);

        static RaycastHit[] Widen(Projectile projectile, Vector3 origin, Vector3 direction, float distance, int mask, RaycastHit[] hits, bool energy)
        {
            Character owner = OwnerRef(projectile);
            return PiercingCollision.Expand(origin, direction, distance, mask, hits,
                energy ? Plugin.EnergyEnemyRadius.Value : Plugin.PierceEnemyRadius.Value,
                collider =>
                {
                    Character character = CharacterOf(collider);
                    // A projectile without an owner never passes the enemy test.
                    return character != null && owner != null && BaseAI.IsEnemy(owner, character) && ValidTarget(projectile, character);
                },
                collider => CharacterOf(collider) != null, energy);
        }

        /// <summary>
        /// A weapon counts as a crossbow by bolt ammo type or crossbow skill. A null weapon is a
        /// bow.
        /// </summary>
        internal static bool IsCrossbow(ItemDrop.ItemData weapon) => weapon != null
            && (weapon.m_shared.m_ammoType == "$ammo_bolts" || weapon.m_shared.m_skillType == Skills.SkillType.Crossbows);

        // Static because the game reads the mask off a static field.
        internal static int RayMask(Projectile projectile) => (int)RaySolids.GetValue(null);

        /// <summary>
        /// Runs once per spawned projectile. It restarts the attached effect helpers and rewrites
        /// the projectile for its ammo kind. It then stores a fresh ShotState, and on the owning
        /// peer it publishes and plays the burst sound.
        /// </summary>
        internal static void OnSetup(Projectile projectile, ItemDrop.ItemData ammo, ItemDrop.ItemData weapon)
        {
            var native = projectile.GetComponent<AmmoNativeEffects>();
            if (native != null) native.Begin();
            var trailLifetime = projectile.GetComponent<AmmoTrailLifetime>();
            if (trailLifetime != null) trailLifetime.Begin();
            // Damage the game already set on the projectile, with skill and other native modifiers
            // applied. It is compared with the unmodified base shot below.
            HitData.DamageTypes fired = projectile.m_damage;
            Items.AmmoKind kind = KindOf(ammo);
            // Ordinary ammo keeps native behaviour, and any state left from an earlier use of this
            // projectile is dropped.
            if (kind == Items.AmmoKind.None)
            {
                LogSetup(ammo, weapon, kind, fired, fired);
                States.Remove(projectile);
                return;
            }
            // Origin is the spawn position. Energy range, energy falloff and the sound cue are
            // measured from it.
            var st = new ShotState { Kind = kind, Origin = projectile.transform.position };
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo($"setup {ammo?.m_shared?.m_name} kind {kind}");
            HitData.DamageTypes shot = BaseShot(weapon, ammo?.GetDamage() ?? default);
            // Native modifiers are carried into the variant formulas as one ratio. A base combat
            // damage of 50 fired as 60 gives 1.2, so each per-projectile value is multiplied by
            // 1.2. A ratio of 0 means the base had no combat damage, and the fired damage is then
            // reshaped directly.
            float ratio = FiredFactor(fired, shot);
            switch (kind)
            {
                case Items.AmmoKind.Energy:
                    // Energy shots pass through everything except terrain. Range and per-creature
                    // hits are handled in BeforeHit.
                    projectile.m_onlyStopOnTerrain = true;
                    projectile.m_damage = ratio > 0f
                        ? Scaled(PerProjectile(kind, shot, false), ratio)
                        : EnergyDamage(projectile.m_damage, Plugin.EnergyLightningShare.Value,
                            Plugin.EnergyPierceShare.Value, Plugin.EnergyFireShare.Value);
                    break;
                case Items.AmmoKind.Scatter:
                {
                    bool crossbow = IsCrossbow(weapon);
                    float share = crossbow ? Plugin.ScatterShareCrossbow.Value : Plugin.ScatterShareBow.Value;
                    projectile.m_damage = ratio > 0f ? Scaled(PerProjectile(kind, shot, crossbow), ratio)
                        : Scaled(projectile.m_damage, share);
                    // Skill gain and adrenaline are divided by the pellet count, so a whole burst
                    // gives about what one normal shot gives. With 5 pellets, each pellet grants a
                    // fifth.
                    projectile.m_raiseSkillAmount /= crossbow ? Plugin.ScatterPellets.Value : Plugin.ScatterBowPellets.Value;
                    projectile.m_attackForce *= share;
                    projectile.m_adrenaline /= crossbow ? Plugin.ScatterPellets.Value : Plugin.ScatterBowPellets.Value;
                    Vector3 v = Vel(projectile);
                    float speed = v.magnitude;
                    // Only the direction is redrawn, inside the cone around the current heading,
                    // and the speed stays the same. A projectile with zero velocity is left alone.
                    if (speed > 0f) Vel(projectile) = Cone(v / speed, crossbow ? Plugin.ScatterConeHalfAngle.Value : Plugin.ScatterBowConeHalfAngle.Value) * speed;
                    break;
                }
                case Items.AmmoKind.Explosive:
                    // The tier comes from the ammo's attack projectile prefab. With no tier, the
                    // shot is a bolt only when its ammo type is bolts.
                    st.Tier = Explosive.TierOf(ammo?.m_shared?.m_attack?.m_attackProjectile);
                    st.Bolt = st.Tier?.Bolt ?? ammo?.m_shared?.m_ammoType == "$ammo_bolts";
                    st.Owner = OwnerRef(projectile);
                    st.Ammo = ammo;
                    // Blast damage is fixed here from the draw at burst start and stored for the
                    // explosion. The impact damage on the projectile is computed separately.
                    st.BlastDamage = ratio > 0f
                        ? Scaled(BlastBase(shot), ratio * Explosive.FullDrawFactor(BurstDraw))
                        : Explosive.BlastDamage(Scaled(fired, Explosive.FullDrawFactor(BurstDraw)),
                            Plugin.ExplosiveBlastBluntShare.Value, Plugin.ExplosiveBlastFireShare.Value,
                            Plugin.ExplosiveBlastChopShare.Value, Plugin.ExplosiveBlastPickaxeShare.Value);
                    projectile.m_damage = ratio > 0f ? Scaled(PerProjectile(kind, shot, st.Bolt), ratio)
                        : Explosive.ImpactDamage(fired, Plugin.ExplosiveImpactPierceShare.Value,
                            Plugin.ExplosiveImpactFireShare.Value, Plugin.ExplosiveImpactToolShare.Value);
                    // The projectile stays 2 seconds longer than the fuse, so the fuse can run out
                    // while it is stuck.
                    projectile.m_stayTTL = Plugin.ExplosiveFuse.Value + Explosive.StayAfterFuse;
                    // The speed factor is chosen by kind: bolt, then early arrow, then plains
                    // arrow, then any other arrow.
                    Vel(projectile) = Vel(projectile) * (st.Bolt ? Plugin.ExplosiveBoltSpeedFactor.Value
                        : st.Tier != null && st.Tier.Early ? Plugin.ExplosiveEarlyArrowSpeedFactor.Value
                        : st.Tier != null && st.Tier.Plains ? Plugin.ExplosivePlainsArrowSpeedFactor.Value
                        : Plugin.ExplosiveArrowSpeedFactor.Value);
                    projectile.m_gravity = st.Bolt ? Plugin.ExplosiveBoltGravity.Value : Plugin.ExplosiveArrowGravity.Value;
                    if (Plugin.LogCounters.Value) Plugin.Log.LogInfo($"explosive setup {(st.Tier != null && st.Tier.Early ? "early " : st.Tier != null && st.Tier.Plains ? "plains " : "")}{(st.Bolt ? "bolt" : "arrow")}, draw {BurstDraw:F2}, speed {Vel(projectile).magnitude:F1} m/s, gravity {projectile.m_gravity:F1}, blast [{Describe(st.BlastDamage)}]");
                    break;
                case Items.AmmoKind.Piercing:
                    // Piercing applies only when the multishot plugin doesn't already pierce
                    // normal shots. Otherwise the shot keeps its native damage.
                    st.Pierce = !BsmPierces(false);
                    if (st.Pierce)
                    {
                        projectile.m_onlyStopOnTerrain = true;
                        // Fresh hits use this first share.
                        projectile.m_damage = ratio > 0f ? Scaled(PerProjectile(kind, shot, false), ratio)
                            : PiercingDamage(projectile.m_damage, Plugin.PierceDamageShare.Value);
                        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo($"pierce initial damage share {Plugin.PierceDamageShare.Value:F2}, limit {Plugin.PierceMaxCreatures.Value}, creature loss {Plugin.PierceLossPerCreature.Value:F2}");
                    }
                    break;
            }
            // Stored after all rewrites. Energy falloff always scales from this value, so repeated
            // hits don't compound.
            st.BaseDamage = projectile.m_damage;
            LogSetup(ammo, weapon, kind, fired, st.BaseDamage);

            // Removed first because ConditionalWeakTable.Add throws on a key that already exists.
            States.Remove(projectile);
            States.Add(projectile, st);

            // The owner records the shot origin and a sound key, so other
            // peers can replay the same burst cue.
            var zview = projectile.GetComponent<ZNetView>();
            // Only the owning peer consumes and writes the sound code. Other peers read it from
            // the ZDO.
            if (zview != null && zview.IsValid() && zview.IsOwner())
            {
                // A projectile with no valid owning view never consumes the pending sound, so the
                // next projectile of the burst that has one gets the burst code.
                int sound = ConsumeSound(kind, IsCrossbow(weapon));
                // Early and plains tiers use their own burst sounds.
                if (sound >= 2 && st.Tier != null && st.Tier.Early) sound += 2;
                else if (sound >= 2 && st.Tier != null && st.Tier.Plains) sound += 4;
                zview.GetZDO().Set(SoundKey, sound);
                if (sound >= 2) zview.GetZDO().Set(SoundKey + ".Origin", st.Origin);
                // The owner plays the cue at once and marks the flight as played.
                if (sound >= 2) { AmmoAssets.Play(sound, st.Origin); var flight = projectile.GetComponent<AmmoFlight>(); if (flight != null) flight.Played(); }
            }
        }

        /// <summary>
        /// Decides how a hit is handled from the stored state and marks whether it is new. It
        /// returns false for a creature already counted by a piercing or energy shot, and for an
        /// energy hit beyond range. It returns true otherwise, including for projectiles without
        /// state.
        /// </summary>
        internal static bool BeforeHit(Projectile projectile, Collider collider, Vector3 hitPoint, bool water)
        {
            if (!States.TryGetValue(projectile, out var st))
            {
                if (Plugin.LogCounters.Value && Items.KindOf(AmmoOf(projectile)) != Items.AmmoKind.None) Plugin.Log.LogWarning($"hit on {(collider != null ? collider.name : "nothing")} without a shot state");
                return true;
            }
            HashSet<Collider> seen = HitList(projectile);
            // A collider already in the projectile's native hit list isn't a new hit. A missing
            // list counts every hit as new.
            st.NewHit = seen == null || !seen.Contains(collider);
            Character creature = collider != null ? CharacterOf(collider) : null;
            if ((st.Pierce || st.Kind == Items.AmmoKind.Energy) && creature != null)
            {
                // One hit per creature, reported or skipped, otherwise each of
                // its colliders would count separately.
                if (st.Creatures.Contains(creature)) return false;
                // Invalid targets complete their native hit but never count
                // as a passed creature.
                if (!ValidTarget(projectile, creature))
                {
                    st.NewHit = false;
                    return true;
                }
                // HashSet.Add returns false for a known creature, so NewHit stays true only for
                // the first valid collider of each creature.
                st.NewHit &= st.Creatures.Add(creature);
            }
            // The shot stops on a non-creature, or on the creature that reaches the limit. With a
            // limit of 3 and 2 creatures passed, the next new creature gives PierceEnds(3, 3), so
            // the shot stops there.
            if (st.Pierce && st.NewHit && (creature == null || PierceEnds(st.Passed + 1, Plugin.PierceMaxCreatures.Value)))
                projectile.m_onlyStopOnTerrain = false;
            // Only the first hit arms the explosive. Water makes it a dud, and any other hit
            // sticks it and starts the fuse at the hit point.
            if (st.Kind == Items.AmmoKind.Explosive && !st.Stuck && !st.Dud)
            {
                st.Dud = water; st.Stuck = !water; st.Fuse = Plugin.ExplosiveFuse.Value; st.LastPosition = hitPoint;
                if (st.Stuck) Explosive.Heard(projectile);
                if (Plugin.LogCounters.Value) Plugin.Log.LogInfo(water ? "explosive dud, the shot hit water" : $"explosive fuse {st.Fuse:F2} s, stuck in {(creature != null ? creature.m_name : collider != null ? collider.name : "nothing")}");
            }
            if (st.Kind != Items.AmmoKind.Energy) { LogHit(projectile, st, creature); return true; }
            float distance = Vector3.Distance(hitPoint, st.Origin);
            // Energy hits beyond the range are rejected.
            if (distance > Plugin.EnergyRange.Value) return false;
            // With a range of 20, a damage factor at range of 0.5 and a hit at 10 m, the factor is
            // 1 + (0.5 - 1) * 0.5 = 0.75.
            float factor = EnergyFactor(distance, Plugin.EnergyRange.Value, Plugin.EnergyDamageAtRange.Value);
            projectile.m_damage = Scaled(st.BaseDamage, factor);
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo($"energy hit at {distance:F1} m, factor {factor:F2}, fire {projectile.m_damage.m_fire:F1}");
            LogHit(projectile, st, creature);
            return true;
        }

        /// <summary>
        /// Runs after a hit is handled, and only for new hits of piercing shots. Each creature
        /// passed lowers the damage. Reaching the creature limit, or hitting anything that isn't a
        /// creature, sets the native m_didHit flag so the flight ends.
        /// </summary>
        internal static void AfterHit(Projectile projectile, Collider collider)
        {
            if (!States.TryGetValue(projectile, out var st) || !st.Pierce || !st.NewHit) return;
            Character creature = CharacterOf(collider);
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo($"pierce hit on {(collider != null ? collider.name : "nothing")}, creature {creature != null}, passed {st.Passed}");
            if (creature != null)
            {
                st.Passed++;
                // The loss compounds. With a loss of 0.25, damage goes 100, 75, 56.25 over three
                // creatures.
                projectile.m_damage = Scaled(projectile.m_damage, 1f - Plugin.PierceLossPerCreature.Value);
                if (PierceEnds(st.Passed, Plugin.PierceMaxCreatures.Value)) DidHit(projectile) = true;
            }
            else DidHit(projectile) = true;
            // The trail is detached when the flight ends.
            if (DidHit(projectile)) projectile.GetComponent<AmmoTrailLifetime>()?.Detach();
        }

        /// <summary>
        /// Finds the Character owning a collider, first among its parents and then on its attached
        /// rigidbody. It returns null for a null collider.
        /// </summary>
        internal static Character CharacterOf(Collider collider)
        {
            if (collider == null) return null;
            Character root = collider.GetComponentInParent<Character>();
            if (root != null) return root;
            // Otherwise look on the object of the attached rigidbody.
            Rigidbody body = collider.attachedRigidbody;
            return body != null ? body.GetComponent<Character>() : null;
        }

        static ItemDrop.ItemData AmmoOf(Projectile projectile) => AmmoOfRef(projectile);

        /// <summary>
        /// True once the projectile has hit, or when it has at most one physics step of life left.
        /// </summary>
        internal static bool FlightEnded(Projectile projectile) => DidHit(projectile) || projectile.m_ttl <= Time.fixedDeltaTime;

        /// <summary>
        /// Per-step work for special shots. It detaches the trail on the final step, ticks
        /// explosives, and ends energy shots once they pass the range.
        /// </summary>
        internal static void BeforeUpdate(Projectile projectile)
        {
            if (!States.TryGetValue(projectile, out var st)) return;
            if (projectile.m_ttl <= Time.fixedDeltaTime) projectile.GetComponent<AmmoTrailLifetime>()?.Detach();
            if (st.Kind == Items.AmmoKind.Explosive) { Explosive.Tick(projectile, st); return; }
            if (st.Kind != Items.AmmoKind.Energy) return;
            if (EnergyEnded(Vector3.Distance(projectile.transform.position, st.Origin), Plugin.EnergyRange.Value))
            {
                projectile.GetComponent<AmmoTrailLifetime>()?.Detach();
                // A tiny positive lifetime, so the projectile expires through the game's own
                // lifetime check.
                projectile.m_ttl = .0001f;
            }
        }

        /// <summary>
        /// Runs only for explosive shots with stored state.
        /// </summary>
        internal static void ExplosiveRemoved(Projectile projectile)
        {
            if (States.TryGetValue(projectile, out var st) && st.Kind == Items.AmmoKind.Explosive) Explosive.Removed(projectile, st);
        }

        /// <summary>
        /// Falls linearly from 1 at the origin to atRange at the range, and holds at atRange beyond
        /// it. The ratio is clamped to 0..1.
        /// </summary>
        internal static float EnergyFactor(float distance, float range, float atRange) => 1f + (atRange - 1f) * Math.Min(Math.Max(distance / range, 0f), 1f);

        internal static bool EnergyEnded(float distance, float range) => distance >= range;

        internal static bool PierceEnds(int passed, int maxCreatures) => passed >= maxCreatures;

        /// <summary>
        /// Scales every damage type by the factor with DamageTypes.Modify and returns the result.
        /// </summary>
        internal static HitData.DamageTypes Scaled(HitData.DamageTypes damage, float factor)
        {
            var modified = damage;
            modified.Modify(factor);
            return modified;
        }

        internal static HitData.DamageTypes EnergyDamage(HitData.DamageTypes damage, float lightningShare, float pierceShare, float fireShare)
        {
            // Chop and pickaxe are left out, so only combat damage is redistributed.
            float sum = damage.m_damage + damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_fire
                + damage.m_frost + damage.m_lightning + damage.m_poison + damage.m_spirit + damage.m_nonPlayer;
            // Every other type becomes zero. With a sum of 40 and shares 0.5, 0.3 and 0.2, the
            // result is 20 lightning, 12 pierce and 8 fire.
            return new HitData.DamageTypes { m_lightning = sum * lightningShare, m_pierce = sum * pierceShare, m_fire = sum * fireShare };
        }

        internal static HitData.DamageTypes PiercingDamage(HitData.DamageTypes damage, float factor)
        {
            // Tool damage is kept unscaled.
            var modified = Scaled(damage, factor);
            modified.m_chop = damage.m_chop;
            modified.m_pickaxe = damage.m_pickaxe;
            return modified;
        }

        /// <summary>
        /// Unmodified weapon and ammunition damage added together.
        /// </summary>
        internal static HitData.DamageTypes BaseShot(ItemDrop.ItemData weapon, HitData.DamageTypes ammo)
        {
            // A null weapon gives the ammo damage alone, as the tooltip uses without an equipped
            // weapon.
            var shot = weapon?.GetDamage() ?? default;
            shot.Add(ammo);
            return shot;
        }

        /// <summary>
        /// Rounds every positive damage type up to a whole number.
        /// </summary>
        internal static HitData.DamageTypes Whole(HitData.DamageTypes damage)
        {
            // Zero and negative values stay unchanged. With the slack, 12.3 becomes 13 and 12.0004
            // becomes 12.
            float Up(float value) => value > 0f ? (float)Math.Ceiling(value - WholeSlack) : value;
            return new HitData.DamageTypes
            {
                m_damage = Up(damage.m_damage), m_blunt = Up(damage.m_blunt), m_slash = Up(damage.m_slash), m_pierce = Up(damage.m_pierce),
                m_chop = Up(damage.m_chop), m_pickaxe = Up(damage.m_pickaxe), m_fire = Up(damage.m_fire), m_frost = Up(damage.m_frost),
                m_lightning = Up(damage.m_lightning), m_poison = Up(damage.m_poison), m_spirit = Up(damage.m_spirit), m_nonPlayer = Up(damage.m_nonPlayer)
            };
        }

        /// <summary>
        /// Unmodified damage of one projectile for each kind, always rounded up to whole numbers.
        /// OnSetup multiplies it by the fired ratio, and Tooltip shows it as it is. Ordinary ammo
        /// returns the shot unchanged.
        /// </summary>
        internal static HitData.DamageTypes PerProjectile(Items.AmmoKind kind, HitData.DamageTypes shot, bool crossbow)
        {
            switch (kind)
            {
                case Items.AmmoKind.Scatter:
                    return Whole(Scaled(shot, crossbow ? Plugin.ScatterShareCrossbow.Value : Plugin.ScatterShareBow.Value));
                case Items.AmmoKind.Piercing:
                    return Whole(PiercingDamage(shot, Plugin.PierceDamageShare.Value));
                case Items.AmmoKind.Energy:
                    return Whole(EnergyDamage(shot, Plugin.EnergyLightningShare.Value, Plugin.EnergyPierceShare.Value, Plugin.EnergyFireShare.Value));
                case Items.AmmoKind.Explosive:
                    return Whole(Explosive.ImpactDamage(shot, Plugin.ExplosiveImpactPierceShare.Value, Plugin.ExplosiveImpactFireShare.Value, Plugin.ExplosiveImpactToolShare.Value));
                default:
                    return shot;
            }
        }

        /// <summary>
        /// Unmodified blast damage, rounded up. OnSetup scales it by the fired ratio and the draw
        /// factor.
        /// </summary>
        internal static HitData.DamageTypes BlastBase(HitData.DamageTypes shot) => Whole(Explosive.BlastDamage(shot, Plugin.ExplosiveBlastBluntShare.Value,
            Plugin.ExplosiveBlastFireShare.Value, Plugin.ExplosiveBlastChopShare.Value, Plugin.ExplosiveBlastPickaxeShare.Value));

        /// <summary>Ratio of the fired combat damage to the base shot's, or 0 when the base shot has none.</summary>
        internal static float FiredFactor(HitData.DamageTypes fired, HitData.DamageTypes shot)
        {
            // With no base combat damage this returns 0, which sends OnSetup to its fallback
            // formulas.
            float denominator = Explosive.Combat(shot);
            return denominator > 0f ? Explosive.Combat(fired) / denominator : 0f;
        }

        /// <summary>
        /// Replaces the native damage lines of variant ammunition with per-projectile values, the equipped weapon's values
        /// in brackets and, for explosives, the blast damage and radius.
        /// </summary>
        internal static string Tooltip(ItemDrop.ItemData item, int quality, float worldLevel, string text)
        {
            // Ordinary ammo and empty text pass through unchanged.
            Items.AmmoKind kind = Items.KindOf(item);
            if (kind == Items.AmmoKind.None || string.IsNullOrEmpty(text)) return text;

            var damage = item.GetDamage(quality, worldLevel);
            string tag = damage.GetTooltipString(item.m_shared.m_skillType);
            // The native damage block is found by exact match. If the game's damage string is
            // empty or missing from the text, the tooltip stays unchanged.
            int at = string.IsNullOrEmpty(tag) ? -1 : text.IndexOf(tag, StringComparison.Ordinal); if (at < 0) return text;
            Player player = Player.m_localPlayer;
            // The equipped weapon is used only when it fires this ammo type. Otherwise no
            // bracketed values are shown.
            var weapon = player ? player.GetCurrentWeapon() : null; if (weapon != null && weapon.m_shared.m_ammoType != item.m_shared.m_ammoType) weapon = null;
            bool bolt = item.m_shared.m_ammoType == "$ammo_bolts";
            float low = 1f, high = 1f;
            // Without a local player, the shown range is 1 to 1, so it repeats the base value.
            if (player) player.GetSkills().GetRandomSkillRange(out low, out high, item.m_shared.m_skillType);
            var shot = BaseShot(null, damage);
            var pellet = PerProjectile(kind, shot, bolt);
            // A zero struct when no weapon matches. Line then prints no bracket, because the
            // bracket value isn't positive.
            var armed = weapon != null ? BaseShot(weapon, damage) : default;
            var armedPellet = weapon != null ? PerProjectile(kind, armed, IsCrossbow(weapon)) : default;
            string armedTag = weapon == null ? null : (IsCrossbow(weapon) ? "crossbow" : "bow");
            // The count in the tooltip follows the ammo's type, bolt or arrow. The pellet damage
            // uses the same choice.
            int count = kind == Items.AmmoKind.Scatter ? (bolt ? Plugin.ScatterPellets.Value : Plugin.ScatterBowPellets.Value) : 1;
            var lines = new System.Text.StringBuilder();
            DamageLines(lines, pellet, armedPellet, armedTag, count, low, high);
            if (kind == Items.AmmoKind.Explosive)
            {
                var tier = Explosive.TierOf(item.m_shared.m_attack.m_attackProjectile);
                bool early = tier != null && tier.Early, plains = tier != null && tier.Plains;
                bool boltTier = tier != null && tier.Bolt;
                // The core and full radii follow the same tier order as the speed factors: early,
                // then plains, then default. Each is split by bolt or arrow.
                float core = early ? (boltTier ? Plugin.ExplosiveEarlyBoltCoreRadius.Value : Plugin.ExplosiveEarlyArrowCoreRadius.Value)
                    : plains ? (boltTier ? Plugin.ExplosivePlainsBoltCoreRadius.Value : Plugin.ExplosivePlainsArrowCoreRadius.Value)
                    : (boltTier ? Plugin.ExplosiveBoltCoreRadius.Value : Plugin.ExplosiveArrowCoreRadius.Value);
                float radius = early ? (boltTier ? Plugin.ExplosiveEarlyBoltRadius.Value : Plugin.ExplosiveEarlyArrowRadius.Value)
                    : plains ? (boltTier ? Plugin.ExplosivePlainsBoltRadius.Value : Plugin.ExplosivePlainsArrowRadius.Value)
                    : (boltTier ? Plugin.ExplosiveBoltRadius.Value : Plugin.ExplosiveArrowRadius.Value);
                // The blast is shown as one combined combat value with count 1, plus the bracketed
                // value for the equipped weapon when there is one.
                Line(lines, "Blast", Explosive.Combat(BlastBase(shot)), weapon != null ? Explosive.Combat(BlastBase(armed)) : 0f, armedTag, 1, low, high);
                lines.Append("\nBlast radius: <color=orange>").Append(core.ToString("0.##")).Append('-').Append(radius.ToString("0.##")).Append(" m</color>");
            }
            // The native block is replaced where it was found, so the lines around it keep their
            // order.
            return text.Remove(at, tag.Length).Insert(at, lines.ToString());
        }

        /// <summary>
        /// One line per combat damage type. Chop, pickaxe and non-player damage are never listed.
        /// </summary>
        private static void DamageLines(System.Text.StringBuilder lines, HitData.DamageTypes damage, HitData.DamageTypes armed, string tag, int count, float low, float high)
        {
            Line(lines, "$inventory_damage", damage.m_damage, armed.m_damage, tag, count, low, high);
            Line(lines, "$inventory_blunt", damage.m_blunt, armed.m_blunt, tag, count, low, high);
            Line(lines, "$inventory_slash", damage.m_slash, armed.m_slash, tag, count, low, high);
            Line(lines, "$inventory_pierce", damage.m_pierce, armed.m_pierce, tag, count, low, high);
            Line(lines, "$inventory_fire", damage.m_fire, armed.m_fire, tag, count, low, high);
            Line(lines, "$inventory_frost", damage.m_frost, armed.m_frost, tag, count, low, high);
            Line(lines, "$inventory_lightning", damage.m_lightning, armed.m_lightning, tag, count, low, high);
            Line(lines, "$inventory_poison", damage.m_poison, armed.m_poison, tag, count, low, high);
            Line(lines, "$inventory_spirit", damage.m_spirit, armed.m_spirit, tag, count, low, high);
        }

        private static void Line(System.Text.StringBuilder lines, string label, float value, float armed, string tag, int count, float low, float high)
        {
            // A line is printed when the item's own value is positive or a bracketed weapon value
            // is present.
            bool bracket = tag != null && armed > 0f;
            if (value <= 0f && !bracket) return;
            lines.Append('\n').Append(label).Append(": ");
            // Prints the count, the rounded value and the skill range. A value of 7.4 with count
            // 5, low 0.8 and high 1.2 gives "5 x 7 (6-9)".
            if (value > 0f) lines.Append("<color=orange>").Append(count > 1 ? count + " x " : "").Append(Mathf.RoundToInt(value))
                .Append("</color> <color=yellow>(").Append(Mathf.RoundToInt(value * low)).Append('-').Append(Mathf.RoundToInt(value * high)).Append(") </color>");
            if (bracket) lines.Append("<color=").Append(BracketColor).Append(">[").Append(tag).Append(' ')
                .Append(value <= 0f && count > 1 ? count + " x " : "").Append(Mathf.RoundToInt(armed)).Append("]</color>");
        }

        /// <summary>Limits one repeated native message without counting unrelated ammunition.</summary>
        static bool WithinLimit<T>(Dictionary<T, int> counts, T key, int limit)
        {
            // A missing key starts at 0. The counter stops rising once the limit is reached.
            counts.TryGetValue(key, out int count);
            if (count >= limit) return false;
            counts[key] = count + 1;
            return true;
        }

        /// <summary>
        /// One line for the log, listing each nonzero type with one decimal, then the combat total
        /// (excluding chop and pickaxe) and the full total.
        /// </summary>
        internal static string Describe(HitData.DamageTypes damage)
        {
            var text = new System.Text.StringBuilder();
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            // Trace formatting must not depend on the game's selected language.
            void Add(string label, float value) { if (value != 0f) text.Append(label).Append(' ').Append(value.ToString("F1", invariant)).Append(' '); }
            Add("damage", damage.m_damage); Add("blunt", damage.m_blunt); Add("slash", damage.m_slash); Add("pierce", damage.m_pierce);
            Add("chop", damage.m_chop); Add("pickaxe", damage.m_pickaxe); Add("fire", damage.m_fire); Add("frost", damage.m_frost);
            Add("lightning", damage.m_lightning); Add("poison", damage.m_poison); Add("spirit", damage.m_spirit); Add("nonPlayer", damage.m_nonPlayer);
            float total = damage.GetTotalDamage();
            return text.Append("combat ").Append((total - damage.m_chop - damage.m_pickaxe).ToString("F1", invariant))
                .Append(" total ").Append(total.ToString("F1", invariant)).ToString();
        }

        /// <summary>
        /// Logs the damage before and after setup. For ordinary ammo it logs only arrows and bolts,
        /// up to 15 lines in total. For special ammo it allows up to 20 lines per ammo name. It
        /// does nothing when counters are off.
        /// </summary>
        static void LogSetup(ItemDrop.ItemData ammo, ItemDrop.ItemData weapon, Items.AmmoKind kind, HitData.DamageTypes native, HitData.DamageTypes final)
        {
            if (!Plugin.LogCounters.Value) return;
            string stock = ammo?.m_shared?.m_ammoType;
            if (kind == Items.AmmoKind.None)
            {
                if (stock != "$ammo_arrows" && stock != "$ammo_bolts") return;
                // The post-increment counts only the calls that pass the type check, so the first
                // 15 of them are logged.
                if (ordinaryLogs++ >= OrdinaryLogLimit) return;
            }
            else if (!WithinLimit(VariantLogs, ammo?.m_shared?.m_name ?? "", VariantLogLimitPerAmmo)) return;
            Plugin.Log.LogInfo($"damage setup {ammo?.m_shared?.m_name} kind {kind} weapon {weapon?.m_shared?.m_name} native [{Describe(native)}] final [{Describe(final)}]");
        }

        static void LogHit(Projectile projectile, ShotState st, Character creature)
        {
            // Logs only new hits on creatures, up to 30 per ammo kind.
            if (!Plugin.LogCounters.Value || creature == null || !st.NewHit || !WithinLimit(HitLogs, st.Kind, HitLogLimitPerKind)) return;
            Plugin.Log.LogInfo($"damage hit {st.Kind} on {creature.m_name} id {creature.GetInstanceID()} health {creature.GetHealth():F0} of {creature.GetMaxHealth():F0} [{Describe(projectile.m_damage)}]");
        }

        // Uniformly distributed direction inside a cone around 'direction'.
        static Vector3 Cone(Vector3 direction, float halfAngle) => ConeDirection(direction, halfAngle, UnityEngine.Random.value, UnityEngine.Random.value);

        /// <summary>
        /// Tilts the direction by the square root of u times the half angle and rolls it by v full turns, so samples
        /// spread evenly over the cone's disc. Deterministic for given u and v.
        /// </summary>
        internal static Vector3 ConeDirection(Vector3 direction, float halfAngle, float u, float v)
        {
            // A perpendicular axis for the tilt. The direction is crossed with world up, or with
            // world X when it points almost straight up or down and that cross product nearly
            // vanishes.
            Vector3 ortho = Cross(direction, new Vector3(0f, 1f, 0f));
            if (ortho.x * ortho.x + ortho.y * ortho.y + ortho.z * ortho.z < .0001f) ortho = Cross(direction, new Vector3(1f, 0f, 0f));
            float len = (float)Math.Sqrt(ortho.x * ortho.x + ortho.y * ortho.y + ortho.z * ortho.z);
            ortho = new Vector3(ortho.x / len, ortho.y / len, ortho.z / len);
            // The square root spreads samples evenly over the cone's area. With u = 0.25 and a
            // half angle of 10 degrees, the tilt is 5 degrees.
            float tilt = (float)Math.Sqrt(u) * halfAngle;
            float roll = v * 360f;
            // Tilts about the perpendicular axis, then rolls the result about the original
            // direction, so the angle from the direction stays equal to tilt.
            return Rotate(Rotate(direction, ortho, tilt), direction, roll);
        }

        static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        /// <summary>
        /// Rotation about a unit axis by the given degrees with Rodrigues' formula, computed in
        /// double precision.
        /// </summary>
        static Vector3 Rotate(Vector3 v, Vector3 axis, float degrees)
        {
            double radians = degrees * Math.PI / 180.0, cos = Math.Cos(radians), sin = Math.Sin(radians);
            double dot = axis.x * v.x + axis.y * v.y + axis.z * v.z;
            Vector3 cross = Cross(axis, v);
            return new Vector3(
                (float)(v.x * cos + cross.x * sin + axis.x * dot * (1.0 - cos)),
                (float)(v.y * cos + cross.y * sin + axis.y * dot * (1.0 - cos)),
                (float)(v.z * cos + cross.z * sin + axis.z * dot * (1.0 - cos)));
        }

        /// <summary>
        /// Shot state per projectile. Weak keys let an entry disappear with its projectile, so no
        /// cleanup is needed when a projectile is destroyed.
        /// </summary>
        static readonly ConditionalWeakTable<Projectile, ShotState> States = new ConditionalWeakTable<Projectile, ShotState>();
        /// <summary>
        /// Native flag that ends the flight. AfterHit sets it when a piercing shot stops.
        /// </summary>
        static readonly AccessTools.FieldRef<Projectile, bool> DidHit = AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");
        static readonly AccessTools.FieldRef<Projectile, Vector3> Vel = AccessTools.FieldRefAccess<Projectile, Vector3>("m_vel");
        /// <summary>
        /// Native set of colliders already hit. BeforeHit uses it to mark new hits.
        /// </summary>
        static readonly AccessTools.FieldRef<Projectile, HashSet<Collider>> HitList = AccessTools.FieldRefAccess<Projectile, HashSet<Collider>>("m_hitList");
        static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AmmoItemRef = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_ammoItem");
        static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> WeaponRef = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        static readonly AccessTools.FieldRef<Attack, Humanoid> CharacterRef = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        static readonly AccessTools.FieldRef<Attack, float> DrawRef = AccessTools.FieldRefAccess<Attack, float>("m_attackDrawPercentage");
        /// <summary>
        /// Draw fraction of the current burst, set by BeginBurst and reset to full draw by
        /// EndBurst.
        /// </summary>
        internal static float BurstDraw = 1f;
        /// <summary>The attack whose burst is firing, for the Yondu round to claim its booking.</summary>
        internal static Attack BurstAttack;
        static readonly AccessTools.FieldRef<Humanoid, bool> SecondaryRef = AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");
        /// <summary>
        /// The static solid-ray mask that TranspileUpdate replaces with RayMask.
        /// </summary>
        static readonly FieldInfo RaySolids = AccessTools.Field(typeof(Projectile), "s_rayMaskSolids");
        static readonly AccessTools.FieldRef<Projectile, Character> OwnerRef = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
        /// <summary>
        /// Bound to the game's private target check, which is called with an explicit projectile
        /// for each candidate.
        /// </summary>
        static readonly Func<Projectile, IDestructible, bool> ValidTarget = AccessTools.MethodDelegate<Func<Projectile, IDestructible, bool>>(AccessTools.Method(typeof(Projectile), "IsValidTarget"));
        static readonly AccessTools.FieldRef<Projectile, ItemDrop.ItemData> AmmoOfRef = AccessTools.FieldRefAccess<Projectile, ItemDrop.ItemData>("m_ammo");
    }
}
