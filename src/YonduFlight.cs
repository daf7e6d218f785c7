/*
 * Turns one reusable arrow into a guided round that is not used up when fired. A patched
 * ammo-consumption path calls Reserve, which books a per-player slot instead of removing the ammo.
 * Begin then claims that booking for the spawned projectile. The owner drives the flight by
 * calling Tick each physics step, which moves through a ballistic launch, hunting and searching
 * for targets, and a return to the shooter. Each guided strike takes one durability point. Finish
 * or OnDestroy frees the slot so the next shot can be reserved.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using HarmonyLib;
using UnityEngine;

namespace AmmoVariants
{
    public sealed class YonduFlight : MonoBehaviour
    {
        internal const string BaseItem = "ArrowBloodGold";
        internal const string ItemName = "ArrowBloodGoldYondu";
        internal const int ItemCount = 1;
        internal const float BodyLength = 1.25f;
        internal static float MaxDurability => Plugin.YonduDurability.Value;
        internal static readonly Color StreakColor = new Color(1f, 0.06f, 0.10f, 0.85f);
        internal static readonly Color RibbonColor = new Color(1f, 0.19f, 0.23f, 0.75f);
        internal const float LaunchSeconds = 0.5f;
        internal const float SearchSeconds = 0.25f;
        internal const float SearchRadius = 50f;
        internal const int MaxStrikes = 10;
        internal const float BasePierce = 90f;
        internal const float RepeatDamageFactor = 0.9f;
        private const float HuntSpeed = 50f;
        private const float SearchSpeed = 34f;
        private const float ReturnSpeed = 65f;
        private const float CatchDistance = 0.75f;
        private const float ReservationSeconds = 10f;
        private const float MaximumFlightSeconds = 45f;
        private const string WhistleRpc = "AmmoVariants.Yondu.Whistle";
        /// <summary>
        /// One booking per player; the weak table lets an entry go away with its Player object.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, Slot> Slots = new ConditionalWeakTable<Player, Slot>();
        /// <summary>
        /// Field accessors reach private game fields by name, so a renamed field fails when these
        /// statics are initialised.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> Attacker = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> SelectedAmmo = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_ammoItem");
        private static readonly AccessTools.FieldRef<Projectile, Skills.SkillType> Skill = AccessTools.FieldRefAccess<Projectile, Skills.SkillType>("m_skill");
        private static readonly AccessTools.FieldRef<Projectile, float> SkillRaise = AccessTools.FieldRefAccess<Projectile, float>("m_raiseSkillAmount");
        private enum Phase { Launch, Hunt, Search, Return }
        /// <summary>
        /// Shared between Reserve and the flight: Deadline and Reservation cover the gap before
        /// Begin, and Round marks the arrow in the air.
        /// </summary>
        private sealed class Slot
        {
            internal float Deadline;
            internal Attack Reservation;
            internal ItemDrop.ItemData Ammo;
            internal YonduFlight Round;
        }
        private readonly List<Character> candidates = new List<Character>();
        /// <summary>
        /// Counts hits per target for the whole flight, which drives the damage falloff.
        /// </summary>
        private readonly Dictionary<Character, int> struck = new Dictionary<Character, int>();
        /// <summary>
        /// Targets hit in the current round-robin cycle; it is cleared when every eligible target
        /// has had a turn.
        /// </summary>
        private readonly HashSet<Character> cycleStruck = new HashSet<Character>();
        private readonly HashSet<Character> launchStruck = new HashSet<Character>();
        /// <summary>
        /// Targets the arrow reached without its sweep registering a hit; they are never picked
        /// again this flight.
        /// </summary>
        private readonly HashSet<Character> missed = new HashSet<Character>();
        private ZNetView view;
        private Projectile projectile;
        private Player shooter;
        private ItemDrop.ItemData firedAmmo;
        private Slot slot;
        private Character target, lastTarget;
        private Vector3 launchVelocity;
        private Phase phase;
        private float elapsed, phaseTime;
        private int strikes;
        private bool finished;
        /// <summary>
        /// Both gates must be open. For example, a booking made at time 100 blocks until 110,
        /// unless Begin resets the deadline to 0 sooner.
        /// </summary>
        internal static bool CanReserve(bool active, float deadline, float now) =>
            !active && now >= deadline;
        internal static bool CanStrike(int strikes) => strikes < MaxStrikes;
        /// <summary>
        /// Each earlier hit on the same target multiplies by 0.9: 0 earlier hits gives 1, and 2
        /// gives 0.81.
        /// </summary>
        internal static float GuidedDamageShare(int previousHits) =>
            (float)Math.Pow(RepeatDamageFactor, previousHits);
        internal static IEnumerable<CodeInstruction> GuardAmmo(
            IEnumerable<CodeInstruction> instructions,
            ILGenerator generator)
        {
            var code = new List<CodeInstruction>(instructions);
            var itemType = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_itemType));
            // The first load of the item-type field marks where consumption starts. The three
            // instructions before it must load the by-ref ammo argument, or the patch throws
            // instead of applying wrongly.
            int itemTypeLoad = code.FindIndex(instruction => instruction.LoadsField(itemType));
            if (itemTypeLoad < 3 || code[itemTypeLoad - 3].opcode != OpCodes.Ldarg_1
                || code[itemTypeLoad - 2].opcode != OpCodes.Ldind_Ref)
                throw new InvalidOperationException("yondu ammo consumption guard could not find the selected ammo");

            var load = code[itemTypeLoad - 3];
            var consume = generator.DefineLabel();
            // Labels move to the new first instruction, so existing jumps to this point also run
            // the check.
            var check = new CodeInstruction(OpCodes.Ldarg_1).MoveLabelsFrom(load);
            // A non-reusable item branches to the original load and follows the untouched
            // consumption code.
            load.labels.Add(consume);
            // A reusable item returns Reserve's result right away and skips the consumption code
            // entirely, so the arrow stays in the inventory.
            code.InsertRange(itemTypeLoad - 3, new[]
            {
                check,
                new CodeInstruction(OpCodes.Ldind_Ref),
                new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(YonduFlight), nameof(IsReusableAmmo))),
                new CodeInstruction(OpCodes.Brfalse, consume),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldind_Ref),
                new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(YonduFlight), nameof(Reserve))),
                new CodeInstruction(OpCodes.Ret),
            });
            return code;
        }

        private static bool IsReusableAmmo(ItemDrop.ItemData ammo) =>
            Items.KindOf(ammo) == Items.AmmoKind.Yondu;
        private static bool Reserve(Attack attack, ItemDrop.ItemData ammo)
        {
            // Only players can reserve; any other attacker gets false.
            if (!(Attacker(attack) is Player player)) return false;
            var booking = Slots.GetValue(player, _ => new Slot());
            if (!CanReserve(booking.Round != null, booking.Deadline, Time.time))
            {
                player.Message(MessageHud.MessageType.Center,
                    booking.Round != null ? "Yondu Arrow is still flying." : "Yondu Arrow is already being launched.");
                return false;
            }
            // The same durability threshold of 1 is checked again by HasUsableArrow during flight.
            if (ammo.m_durability < 1f)
            {
                if (Plugin.LogCounters.Value)
                    Plugin.Log.LogInfo($"yondu launch blocked, durability {ammo.m_durability:F0}");
                player.Message(MessageHud.MessageType.Center,
                    "Repair this Yondu Arrow at the Black Forge.");
                return false;
            }
            // The ten-second window lets Begin find this booking; once it passes, an unused
            // booking no longer blocks a new shot.
            booking.Deadline = Time.time + ReservationSeconds;
            booking.Reservation = attack;
            booking.Ammo = ammo;
            // Writes the chosen ammo into the attack, since the skipped code no longer does so.
            SelectedAmmo(attack) = ammo;
            return true;
        }
        internal static void AddSparks(GameObject projectile)
        {
            var source = PrefabManager.Instance.GetPrefab("THSwordGold_BloodLightning");
            // Any missing prefab or child leaves the projectile without sparks rather than
            // failing.
            var sparks = source != null ? source.transform.Find("attach/VFX/Sparcs") : null;
            if (sparks == null || sparks.GetComponent<ParticleSystem>() == null) return;

            var clone = UnityEngine.Object.Instantiate(sparks.gameObject, projectile.transform, false);
            clone.name = "AmmoLightning";
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            var effect = clone.GetComponent<ParticleSystem>();
            // The copy starts stopped and cleared, and does not play on awake. World space leaves
            // emitted particles behind as the arrow moves.
            effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = effect.main;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
        }

        private void Awake()
        {
            projectile = GetComponent<Projectile>();
            view = GetComponent<ZNetView>();
            // Registered on every peer with a valid view, so non-owners can hear whistles.
            if (view != null && view.IsValid())
                view.Register<int, Vector3>(WhistleRpc, HearWhistle);
        }

        internal void Begin(Player player, Attack attack, Vector3 velocity, float draw)
        {
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            // The projectile is destroyed unless it belongs to this exact attack, no round is
            // flying and the booking has not expired.
            if (player == null || attack == null || !Slots.TryGetValue(player, out var reserved)
                || reserved.Round != null || !ReferenceEquals(reserved.Reservation, attack) || reserved.Deadline <= Time.time)
            { view.Destroy(); return; }
            shooter = player;
            firedAmmo = reserved.Ammo;
            launchVelocity = velocity;
            slot = reserved;
            // The booking is consumed here, so a failed usability check below still leaves the
            // slot free.
            slot.Reservation = null;
            slot.Ammo = null;
            slot.Deadline = 0f;
            if (!HasUsableArrow())
            {
                slot = null;
                view.Destroy();
                return;
            }
            slot.Round = this;
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo($"yondu launch durability {firedAmmo.m_durability:F0}/{MaxDurability:F0}, draw {draw:F3}, speed {velocity.magnitude:F1} m/s, range {SearchRadius:F0} m, as fired [{Shots.Describe(projectile.m_damage)}]");
            Whistle(0);
        }

        internal void Tick()
        {
            // The finished flag stops further steps between Finish and the actual destroy.
            if (finished || view == null || !view.IsValid() || !view.IsOwner()) return;
            if (shooter == null || shooter.IsDead() || elapsed >= MaximumFlightSeconds)
            { Finish(false); return; }
            // Checked before moving, so an arrow that is worn out or has left the inventory turns
            // home mid-hunt.
            if (phase != Phase.Return && !HasUsableArrow())
                StartReturn();
            float dt = Time.fixedDeltaTime;
            elapsed += dt;
            phaseTime += dt;
            switch (phase)
            {
                case Phase.Launch:
                    // The last launch step is cut to the time left. With dt 0.02 and phaseTime
                    // going from 0.49 to 0.51, the arrow moves only 0.01 s more before acquiring.
                    Launch(Mathf.Clamp(LaunchSeconds - (phaseTime - dt), 0f, dt));
                    if (phaseTime >= LaunchSeconds)
                        Acquire(false);
                    break;
                case Phase.Hunt:
                    Hunt(dt);
                    break;
                case Phase.Search:
                    // Searching rises straight up for 0.25 s at 34 m/s, about 8.5 m, and then
                    // tries once more before returning.
                    Move(transform.position + Vector3.up * (SearchSpeed * dt));
                    if (phaseTime >= SearchSeconds) Acquire(true);
                    break;
                case Phase.Return:
                    Vector3 home = shooter.GetCenterPoint();
                    Move(Vector3.MoveTowards(transform.position, home, ReturnSpeed * dt));
                    // Catching compares squared distances, so the arrow is caught within 0.75 m of
                    // the shooter's centre.
                    if ((transform.position - home).sqrMagnitude <= CatchDistance * CatchDistance) Finish(true);
                    break;
            }
        }

        /// <summary>
        /// The range is measured from the shooter, not the arrow, so targets stay within 50 m of
        /// the player.
        /// </summary>
        private bool Eligible(Character character) =>
            character != null && !character.IsDead() && !(character is Player) &&
            !character.IsTamed() &&
            ((character.transform.position - shooter.transform.position).sqrMagnitude <= SearchRadius * SearchRadius) &&
            BaseAI.IsEnemy(shooter, character);

        private bool HasUsableArrow() =>
            firedAmmo != null && firedAmmo.m_durability >= 1f &&
            (shooter.GetInventory()?.ContainsItem(firedAmmo) ?? false);

        /// <summary>
        /// The candidate list is reused across calls and cleared first. Finding no target after a
        /// search sends the arrow home; otherwise the arrow goes searching.
        /// </summary>
        private void Acquire(bool afterSearch)
        {
            candidates.Clear();
            Character.GetCharactersInRange(shooter.transform.position, SearchRadius, candidates);
            target = SelectTarget(afterSearch);
            phaseTime = 0f;
            if (target != null)
            { phase = Phase.Hunt; Whistle(1 + strikes % 3); }
            else if (afterSearch) StartReturn();
            else phase = Phase.Search;
        }

        /// <summary>
        /// Returns the nearest target not yet struck this cycle. When none is left, it starts a new
        /// cycle with the nearest target other than the last one. With enemies A and B, hits go A,
        /// B, A, and so on. A lone enemy is skipped right after being hit; the arrow searches, and
        /// only after that search is lastTarget allowed again.
        /// </summary>
        private Character SelectTarget(bool afterSearch)
        {
            Vector3 here = shooter.transform.position;
            Character nearest = null, fresh = null;
            float nearestDistance = float.PositiveInfinity, freshDistance = float.PositiveInfinity;
            bool returnToLast = false;
            foreach (var candidate in candidates)
            {
                if (!Eligible(candidate) || missed.Contains(candidate)) continue;
                if (candidate == lastTarget) { returnToLast = true; continue; }
                float distance = (candidate.transform.position - here).sqrMagnitude;
                if (distance < freshDistance && !cycleStruck.Contains(candidate))
                { fresh = candidate; freshDistance = distance; }
                if (distance < nearestDistance) { nearest = candidate; nearestDistance = distance; }
            }
            if (fresh != null) return fresh;
            if (nearest == null && !(afterSearch && returnToLast)) return null;
            cycleStruck.Clear();
            return nearest != null ? nearest : lastTarget;
        }

        private RaycastHit[] Sweep(Vector3 origin, Vector3 end)
        {
            var offset = end - origin;
            float distance = offset.magnitude;
            // A zero-length move has no direction to divide by, so it returns no hits.
            if (distance <= 0f) return Array.Empty<RaycastHit>();
            var hits = Shots.EnergyHits(projectile, origin, offset / distance, distance, Shots.RayMask(projectile));
            // Sorted nearest first, so loops meet the closest collider before farther ones.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private void Launch(float dt)
        {
            // Gravity bends the launch velocity each step, giving a ballistic arc before homing
            // starts.
            launchVelocity += Vector3.down * (projectile.m_gravity * dt);
            var origin = transform.position;
            var end = origin + launchVelocity * dt;
            Move(end);
            foreach (var hit in Sweep(origin, end))
            {
                var enemy = Shots.CharacterOf(hit.collider);
                // Each enemy takes at most one full-damage hit during launch. Launch hits do not
                // wear the arrow or count as strikes.
                if (!Eligible(enemy) || !launchStruck.Add(enemy)) continue;
                ApplyDamage(enemy, hit, 1f, "launch hit");
            }
        }

        private void Hunt(float dt)
        {
            // A target that died, left range or stopped qualifying is replaced before moving.
            if (!Eligible(target)) { Acquire(false); return; }
            var origin = transform.position;
            var center = target.GetCenterPoint();
            var end = Vector3.MoveTowards(origin, center, HuntSpeed * dt);
            foreach (var hit in Sweep(origin, end))
                if (Shots.CharacterOf(hit.collider) == target)
                {
                    Move(hit.point);
                    Strike(hit);
                    return;
                }
            Move(end);
            // Reaching the centre point without the sweep hitting the target marks it missed, so
            // it is not chased again.
            if ((end - center).sqrMagnitude < 0.0001f)
            { missed.Add(target); phase = Phase.Search; phaseTime = 0f; }
        }

        private void Strike(RaycastHit collision)
        {
            // Rechecked because durability or the inventory may have changed since the last step.
            if (!HasUsableArrow())
            { StartReturn(); return; }
            // Each guided strike costs one durability point. The total strikes counter caps the
            // flight at 10, and the per-target count sets the falloff.
            firedAmmo.m_durability--;
            int previousHits;
            struck.TryGetValue(target, out previousHits);
            struck[target] = previousHits + 1;
            cycleStruck.Add(target);
            lastTarget = target;
            strikes++;
            ApplyDamage(target, collision, GuidedDamageShare(previousHits),
                $"guided strike {strikes}/{MaxStrikes}, hit {previousHits + 1} on target, durability {firedAmmo.m_durability:F0}");
            if (firedAmmo.m_durability < 1f)
            {
                shooter.Message(MessageHud.MessageType.Center,
                    "Yondu Arrow is worn out. Repair it at the Black Forge.");
                if (Plugin.LogCounters.Value)
                    Plugin.Log.LogInfo("yondu arrow worn out, returning");
            }
            // The flight carries on while strikes remain and the arrow is still usable; otherwise
            // it heads home.
            if (CanStrike(strikes) && HasUsableArrow()) Acquire(false);
            else StartReturn();
        }

        private void ApplyDamage(Character enemy, RaycastHit collision, float share, string label)
        {
            // Starts from the projectile's damage scaled by the share. Chop and pickaxe parts are
            // zeroed, so only the other damage types are sent.
            var damage = projectile.m_damage;
            damage.Modify(share);
            damage.m_chop = 0f;
            damage.m_pickaxe = 0f;
            var hit = new HitData
            {
                m_damage = damage,
                m_point = collision.point,
                m_dir = transform.forward,
                m_hitCollider = collision.collider,
                m_skill = Skill(projectile),
                m_skillRaiseAmount = SkillRaise(projectile),
                m_ranged = true,
                m_dodgeable = true,
                m_blockable = true
            };
            // Sets the shooter as attacker, so the hit is credited to the player who fired.
            hit.SetAttacker(shooter);
            enemy.Damage(hit);
            shooter.RaiseSkill(hit.m_skill, hit.m_skillRaiseAmount / MaxStrikes);
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo($"yondu {label}, target {enemy.m_name}, share {share:F4}, damage sent [{Shots.Describe(damage)}]");
        }

        private void StartReturn()
        { phase = Phase.Return; target = null; Whistle(4); }

        private void Move(Vector3 end)
        {
            var offset = end - transform.position;
            transform.position = end;
            // Tiny moves keep the current facing, since a near-zero vector gives no direction to
            // look along.
            if (offset.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(offset);
        }

        private void Whistle(int cue)
        {
            AmmoAssets.PlayYondu(cue, transform.position);
            // Sound plays locally first; the RPC carries the cue and position to the other peers.
            view.InvokeRPC(ZNetView.Everybody, WhistleRpc, cue, transform.position);
        }

        private void HearWhistle(long sender, int cue, Vector3 position)
        {
            // The owner already played the sound, and cues from anyone but the object's owner are
            // ignored.
            if (view.IsOwner() || sender != view.GetZDO().GetOwner()) return;
            AmmoAssets.PlayYondu(cue, position);
        }

        private void Finish(bool caught)
        {
            finished = true;
            if (caught) Whistle(5);
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo($"yondu {(caught ? "caught" : "expired")}, strikes {strikes}, {elapsed:F2} s");
            // The slot is released before destroy, and OnDestroy tries again. ReleaseSlot only
            // acts while this round still holds the slot, so the double call is harmless.
            ReleaseSlot();
            GetComponent<AmmoTrailLifetime>()?.Detach();
            view.Destroy();
        }

        private void ReleaseSlot()
        {
            // A slot whose Round is another flight, or a slot already released, is left untouched.
            if (slot == null || slot.Round != this) return;
            slot.Round = null;
            slot = null;
        }

        private void OnDestroy()
        {
            ReleaseSlot();
        }
    }
}
