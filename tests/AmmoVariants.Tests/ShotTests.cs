// Firing and hits: scatter bursts, piercing through creatures, energy falloff and range, explosive
// fuses and blasts, ballista trails, the ammo tooltip, and the rules these rest on.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AmmoVariants.Tests
{
    [Collection("host")]
    public class ShotTests
    {
        /// <summary>
        /// This static list is filled by a postfix on Aoe.Setup. Tests clear it just before the
        /// steps they want to count blasts for.
        /// </summary>
        static readonly List<Aoe> Blasts = new List<Aoe>();

        static ShotTests()
        {
            // The static constructor runs at most once, so Aoe.Setup is patched only a single time
            // however many tests use Blasts.
            new Harmony("tests.blasts").Patch(AccessTools.Method(typeof(Aoe), nameof(Aoe.Setup)),
                postfix: new HarmonyMethod(typeof(ShotTests), nameof(RecordBlast)));
        }

        static void RecordBlast(Aoe __instance) => Blasts.Add(__instance);

        [Fact]
        public void A_scatter_arrow_fires_five_weaker_pellets_inside_the_cone_for_one_arrow()
        {
            var player = Host.NewPlayer();
            var ammo = Host.Ammo("ArrowWoodScatter");
            var pellets = Host.Fire(player, Host.Weapon(false), ammo);

            Assert.Equal(5, pellets.Count);
            // The stack goes from 20 to 19, so the whole five-pellet burst costs one arrow.
            Assert.Equal(19, ammo.m_stack);
            // Each pellet's pierce is the rounded-up 0.3 share of bow plus ammo pierce. For
            // example, an ammo pierce of 22 gives ceil((10 + 22) × 0.3) = ceil(9.6) = 10.
            float pellet = (float)Math.Ceiling((10f + ammo.m_shared.m_damages.m_pierce) * 0.3f);
            Assert.All(pellets, p =>
            {
                Assert.Equal(pellet, p.m_damage.m_pierce, 3);
                // Each pellet raises the skill by 0.2, so the five pellets together give 1.0.
                Assert.Equal(0.2f, p.m_raiseSkillAmount, 3);
                // Every pellet flies within about 4 degrees of the forward aim. The 0.01 allows
                // for float error.
                Assert.InRange(Vector3.Angle(p.GetVelocity(), Vector3.forward), 0f, 4.01f);
            });
            var boar = Host.Enemy(new Vector3(0f, 1f, 8f));
            foreach (var p in pellets) Host.Hit(p, Host.ColliderOf(boar), boar.transform.position);
            // The boar's lost health equals the sum of all pellet damage, so no pellet hit is
            // reduced any further.
            Assert.Equal(pellets.Sum(p => p.m_damage.GetTotalDamage()), 1000f - boar.m_health, 2);
        }

        [Fact]
        public void A_piercing_bolt_loses_damage_per_creature_and_stops_at_the_limit_or_a_wall()
        {
            var player = Host.NewPlayer();
            // A crossbow is used here, the kind Shots.IsCrossbow accepts.
            var shot = Host.Fire(player, Host.Weapon(true), Host.Ammo("BoltIronPiercing")).Single();
            float first = shot.m_damage.GetTotalDamage();
            for (int i = 0; i < 4; i++)
            {
                // m_didHit stays false while the bolt may pass on, so the check runs before each
                // of the four hits.
                Assert.False(Host.Field<bool>(shot, "m_didHit"));
                var enemy = Host.Enemy(new Vector3(0f, 1f, 5f + i));
                Host.Hit(shot, Host.ColliderOf(enemy), enemy.transform.position);
                // The i-th creature takes first × 0.85^i. The multipliers run 1, 0.85, 0.7225 and
                // 0.614125.
                Assert.Equal(first * (float)Math.Pow(0.85, i), 1000f - enemy.m_health, 2);
            }
            // The fourth hit reaches the limit, matching PierceEnds(4, 4) being true, and the bolt
            // is stopped.
            Assert.True(Host.Field<bool>(shot, "m_didHit"));

            var next = Host.Fire(player, Host.Weapon(true), Host.Ammo("BoltIronPiercing")).Single();
            var wall = new GameObject("wall").AddComponent<BoxCollider>();
            // A bare collider with no creature on it stops a fresh bolt at its first hit.
            Host.Hit(next, wall, new Vector3(0f, 1f, 3f));
            Assert.True(Host.Field<bool>(next, "m_didHit"));
        }

        [Fact]
        public void Energy_damage_fades_with_distance_and_ends_at_the_range()
        {
            var player = Host.NewPlayer();
            var shot = Host.Fire(player, Host.Weapon(false), Host.Ammo("ArrowCarapaceEnergy")).Single();
            // Energy shots have zero gravity, so they fly straight.
            Assert.Equal(0f, shot.m_gravity);
            float full = shot.m_damage.GetTotalDamage();
            var near = Host.Enemy(new Vector3(0f, 1f, 100f));
            Host.Hit(shot, Host.ColliderOf(near), near.transform.position);
            // Damage falls linearly from 1 at the origin to 0.25 at 200 units. At 100 units that
            // gives 1 − 0.75 × 0.5 = 0.625.
            Assert.Equal(full * 0.625f, 1000f - near.m_health, 2);
            var far = Host.Enemy(new Vector3(0f, 1f, 250f));
            Host.Hit(shot, Host.ColliderOf(far), far.transform.position);
            // A creature at 250 units, beyond the range, takes nothing, and the hit does not end
            // the flight.
            Assert.Equal(1000f, far.m_health);
            Assert.False(Host.Field<bool>(shot, "m_didHit"));

            // The shot is put one unit past the 200-unit range. A single FixedUpdate is then
            // expected to bring m_ttl down to zero.
            shot.transform.position = new Vector3(0f, 1f, 201f);
            Host.Step(shot);
            Assert.True(shot.m_ttl <= 0.0001f);
        }

        [Fact]
        public void An_explosive_sticks_burns_its_fuse_and_blows_except_in_water()
        {
            var player = Host.NewPlayer();
            var shot = Host.Fire(player, Host.Weapon(false), Host.Ammo("ArrowFireExplosive")).Single();
            var enemy = Host.Enemy(new Vector3(0f, 1f, 10f));
            Host.Hit(shot, Host.ColliderOf(enemy), enemy.transform.position);
            // The sticking hit deals impact damage at once. This is recorded so the blast's extra
            // damage can be told apart.
            float impact = 1000f - enemy.m_health;
            Assert.True(impact > 0f);
            Blasts.Clear();
            // The fuse lasts more than 62 fixed steps and no more than 64. The blast appears where
            // the arrow stuck, not at the shot's own position.
            for (int i = 0; i < 62; i++) Host.Step(shot);
            Assert.Empty(Blasts);
            for (int i = 0; i < 2; i++) Host.Step(shot);
            var blast = Assert.Single(Blasts);
            Assert.Equal(enemy.transform.position, blast.transform.position);

            // A tamed creature and a second player stand at the blast point to check who the blast
            // spares.
            var tame = Host.Enemy(enemy.transform.position);
            tame.m_tamed = true;
            var friend = Host.NewPlayer();
            friend.transform.position = enemy.transform.position;
            friend.gameObject.AddComponent<CapsuleCollider>();
            // A single FixedUpdate on the blast applies its area damage. The enemy loses more than
            // the impact, while the tame creature and the friendly player are expected to keep
            // their health.
            Host.Call(blast, "FixedUpdate");
            Assert.True(1000f - enemy.m_health > impact);
            Assert.Equal(1000f, tame.m_health);
            Assert.Equal(10f, friend.m_health);
            var rock = new GameObject("rock").AddComponent<Destructible>();
            rock.m_health = 100f;
            // A minimum tool tier of 99 is far above any setting. OnHit still sets the blast's
            // m_toolTier to ExplosiveEarlyPickaxeTier for a Destructible.
            rock.m_minToolTier = 99;
            var tree = new GameObject("tree").AddComponent<TreeBase>();
            Host.Call(blast, "OnHit", rock.gameObject.AddComponent<BoxCollider>(), enemy.transform.position);
            Assert.Equal(Plugin.ExplosiveEarlyPickaxeTier.Value, blast.m_toolTier);
            // Hitting a tree switches m_toolTier to ExplosiveEarlyAxeTier, so the tier is chosen
            // per target.
            Host.Call(blast, "OnHit", tree.gameObject.AddComponent<BoxCollider>(), enemy.transform.position);
            Assert.Equal(Plugin.ExplosiveEarlyAxeTier.Value, blast.m_toolTier);

            var dud = Host.Fire(player, Host.Weapon(false), Host.Ammo("ArrowFireExplosive")).Single();
            Blasts.Clear();
            // A hit flagged as water turns the charge into a dud, and no blast follows even after
            // 100 steps.
            Host.Hit(dud, new GameObject("water").AddComponent<BoxCollider>(), Vector3.zero, water: true);
            for (int i = 0; i < 100; i++) Host.Step(dud);
            Assert.Empty(Blasts);
        }

        [Fact]
        public void A_charge_removed_during_its_fuse_blows_once_at_its_last_place_but_not_once_blown_or_a_dud()
        {
            var player = Host.NewPlayer();
            var enemy = Host.Enemy(new Vector3(0f, 1f, 10f));
            Collider water = new GameObject("water").AddComponent<BoxCollider>();
            // There are three cases. Removed 10 steps into the fuse, the charge blows once.
            // Removed after 64 steps, it has already blown, so it adds nothing. A water dud never
            // blows.
            foreach (var (at, steps, blasts) in new[] { (Host.ColliderOf(enemy), 10, 1), (Host.ColliderOf(enemy), 64, 0), (water, 10, 0) })
            {
                var shot = Host.Fire(player, Host.Weapon(false), Host.Ammo("ArrowFireExplosive")).Single();
                Host.Hit(shot, at, enemy.transform.position, water: at == water);
                for (int i = 0; i < steps; i++) Host.Step(shot);
                // Clearing here, after the steps but before Destroy, counts only blasts caused by
                // the removal itself.
                Blasts.Clear();
                UnityEngine.Object.Destroy(shot.gameObject);
                Assert.Equal(blasts, Blasts.Count);
                // Any blast caused by removal happens at the hit point where the charge stuck.
                Assert.All(Blasts, b => Assert.Equal(enemy.transform.position, b.transform.position));
            }
        }

        [Fact]
        public void A_blast_inside_a_workbench_range_spares_buildings_but_not_creatures()
        {
            var bench = new GameObject("piece_workbench").AddComponent<CraftingStation>();
            bench.m_name = "$piece_workbench";
            bench.transform.position = new Vector3(50f, 0f, 50f);
            // m_allStations is static and shared by every test, so the bench is removed in the
            // finally block.
            CraftingStation.m_allStations.Add(bench);
            try
            {
                var player = Host.NewPlayer();
                var shot = Host.Fire(player, Host.Weapon(true), Host.Ammo("BoltBoneExplosive")).Single();
                var wall = new GameObject("wall").AddComponent<BoxCollider>();
                wall.gameObject.AddComponent<Destructible>();
                // The hit point is 2 units from the bench at (50, 0, 50), inside its range.
                Host.Hit(shot, wall, new Vector3(50f, 1f, 52f));
                Blasts.Clear();
                // The test runs 70 steps, beyond the 64 that are enough for the fuse.
                for (int i = 0; i < 70; i++) Host.Step(shot);
                var blast = Assert.Single(Blasts);
                // OnHit returns false for the Destructible wall inside the bench range, and true
                // for a creature at the same spot.
                Assert.False((bool)Host.Call(blast, "OnHit", wall, wall.transform.position));
                var enemy = Host.Enemy(new Vector3(50f, 1f, 52f));
                Assert.True((bool)Host.Call(blast, "OnHit", Host.ColliderOf(enemy), enemy.transform.position));
            }
            finally { CraftingStation.m_allStations.Remove(bench); }
        }

        [Fact]
        public void The_tooltip_shows_per_pellet_damage_for_variants_only()
        {
            var scatter = Host.Ammo("ArrowWoodScatter");
            string text = ItemDrop.ItemData.GetTooltip(scatter, 1, false, 0f);
            // A variant's tooltip drops the usual damage line and shows the pellet count with each
            // pellet's damage instead.
            Assert.DoesNotContain(scatter.GetDamage().GetTooltipString(scatter.m_shared.m_skillType), text);
            // No weapon is involved, so the per-pellet figure is ceil of the ammo pierce × 0.3,
            // without the bow's 10.
            Assert.Contains("5 x " + Math.Ceiling(scatter.m_shared.m_damages.m_pierce * 0.3f), text);
            var plain = Host.Ammo("ArrowWood");
            // Vanilla ammo keeps the usual tooltip exactly: the description, a newline, then the
            // damage line.
            Assert.Equal(plain.m_shared.m_description + "\n" + plain.GetDamage().GetTooltipString(plain.m_shared.m_skillType),
                ItemDrop.ItemData.GetTooltip(plain, 1, false, 0f));
        }

        [Fact]
        public void A_ballista_bolt_draws_a_trail_tinted_for_it_and_names_itself_for_other_clients()
        {
            var tints = new List<Color>();
            foreach (string name in AmmoBallistaTrail.AmmoNames)
            {
                var bolt = Host.Ammo(name);
                var prefab = bolt.m_shared.m_attack.m_attackProjectile;
                Assert.NotNull(prefab.GetComponent<AmmoBallistaTrail>());
                // The prefab is set up directly with no owner and a -1 value, so no player or
                // attack is needed.
                var shot = UnityEngine.Object.Instantiate(prefab).GetComponent<Projectile>();
                shot.Setup(null, Vector3.forward * 50f, -1f, new HitData(), null, bolt);
                var trail = Host.Field<TrailRenderer>(shot.GetComponent<AmmoBallistaTrail>(), "trail");
                // Every trail starts at 0.6 alpha.
                Assert.Equal(0.6f, trail.startColor.a, 3);
                // Bright tints glow in the trail's own material; only the dim blackmetal one is drawn dark.
                var glow = Host.Field<LineRenderer>(trail.GetComponent<AmmoTrailDissolve>(), "glow");
                // Every glow line except the TurretBolt one shares the trail's own material.
                // TurretBolt's uses AmmoPalette.DarkMaterial.
                Assert.Same(name == "TurretBolt" ? AmmoPalette.DarkMaterial() : trail.sharedMaterial, glow.sharedMaterial);
                tints.Add(trail.startColor);
                // The ammo name is stored in the shot's ZDO under a hashed key, so other clients
                // can tint the trail the same way.
                Assert.Equal(name, shot.GetComponent<ZNetView>().GetZDO().GetString("AmmoVariants_ballista_ammo".GetStableHashCode()));
            }
            // The tints must be pairwise different, at least five of them. The fourth is pinned to
            // an exact colour with 0.6 alpha.
            Assert.Equal(5, tints.Distinct().Count());
            Assert.Equal(new Color(0xCF / 255f, 0x60 / 255f, 0x41 / 255f, 0.6f), tints[3]);
            // An ordinary crossbow bolt fired by a player gets no ballista trail.
            Assert.Null(Host.Fire(Host.NewPlayer(), Host.Weapon(true), Host.Ammo("BoltIron")).Single().GetComponent<AmmoBallistaTrail>());
        }

        [Fact]
        public void Shot_rules_hold_at_their_edges()
        {
            // Piercing ends when the hit count reaches the limit, not before.
            Assert.False(Shots.PierceEnds(3, 4));
            Assert.True(Shots.PierceEnds(4, 4));
            // The energy factor is 1 at zero distance and is held at the 0.25 floor beyond the
            // range.
            Assert.Equal(1f, Shots.EnergyFactor(0f, 200f, 0.25f));
            Assert.Equal(0.25f, Shots.EnergyFactor(400f, 200f, 0.25f));
            // Two identical damage sets give a factor of 0.
            Assert.Equal(0f, Shots.FiredFactor(new HitData.DamageTypes { m_chop = 5f }, new HitData.DamageTypes { m_chop = 5f }));
            Assert.True(Shots.IsCrossbow(new ItemDrop.ItemData { m_shared = { m_skillType = Skills.SkillType.Crossbows } }));
            // A null item is not treated as a crossbow.
            Assert.False(Shots.IsCrossbow(null));
            // Whole rounds up: 12.3 becomes 13, but 12.0004 stays 12, so tiny float excess does
            // not add a point.
            Assert.Equal(13f, Shots.Whole(new HitData.DamageTypes { m_pierce = 12.3f }).m_pierce);
            Assert.Equal(12f, Shots.Whole(new HitData.DamageTypes { m_pierce = 12.0004f }).m_pierce);
            Assert.Equal(20f, Explosive.FullDrawFactor(0f));
            // ZoneScale returns 0.4 at 3, between 2 and 5, and 0 at 6, past 5.
            Assert.Equal(0.4f, Explosive.ZoneScale(3f, 2f, 5f, 0.4f));
            Assert.Equal(0f, Explosive.ZoneScale(6f, 2f, 5f, 0.4f));
        }
    }
}
