// The Yondu arrow: booked instead of spent, one round in the air per player, a flight that finds
// no target comes home and frees the booking, guided strikes that take turns between enemies, and
// the rules of booking and repeat strikes.
using System.Linq;
using UnityEngine;
using Xunit;

namespace AmmoVariants.Tests
{
    [Collection("host")]
    public class YonduTests
    {
        /// Steps the round on its own, with time running, until its flight ends or the steps run out.
        static void Fly(Projectile round, YonduFlight flight, int steps)
        {
            // The loop stops at the step cap or as soon as the private finished flag turns true.
            for (int step = 0; step < steps && Host.Field<bool>(flight, "finished") == false; step++)
            {
                // Time.time is moved forward one fixed step before each FixedUpdate, so the flight
                // sees time pass between steps.
                Time.time += Time.fixedDeltaTime;
                Host.Step(round);
            }
        }

        [Fact]
        public void The_arrow_stays_in_the_inventory_flies_alone_and_comes_back()
        {
            var player = Host.NewPlayer();
            var bow = Host.Weapon(false);
            // The stack is 1. A spent arrow would leave the inventory, but a booked one stays.
            var arrow = Host.Ammo("ArrowBloodGoldYondu", 1);
            var round = Host.Fire(player, bow, arrow).Single();
            var flight = round.GetComponent<YonduFlight>();
            Assert.Contains(arrow, player.GetInventory().m_inventory);
            Assert.Equal(1, arrow.m_stack);

            // While the round is flying, a second shot yields no projectile and a message to the
            // player.
            Assert.Empty(Host.Fire(player, bow, arrow));
            Assert.Equal("Yondu Arrow is still flying.", player.m_messages.Last());

            Fly(round, flight, 400);
            Assert.True(Host.Field<bool>(flight, "finished"));
            // With no enemy to find, the round returns to within 0.75 units of the player's
            // centre. The flight then ends and the booking is freed for another shot.
            Assert.True((round.transform.position - player.GetCenterPoint()).magnitude <= 0.75f);
            Assert.Single(Host.Fire(player, bow, arrow));
        }

        [Fact]
        public void Guided_strikes_take_turns_wear_the_arrow_and_lose_a_tenth_on_repeats()
        {
            var player = Host.NewPlayer();
            // The player is placed at x = 500, away from the creatures that other tests leave near
            // the origin, so only these two enemies can be targeted.
            player.transform.position = new Vector3(500f, 0f, 0f);
            var first = Host.Enemy(new Vector3(505f, 0f, 20f));
            var second = Host.Enemy(new Vector3(495f, 0f, 25f));
            var arrow = Host.Ammo("ArrowBloodGoldYondu", 1);
            var round = Host.Fire(player, Host.Weapon(false), arrow).Single();
            var flight = round.GetComponent<YonduFlight>();
            Fly(round, flight, 1000);
            Assert.True((round.transform.position - player.GetCenterPoint()).magnitude <= 0.75f);
            // Durability falls by one for each strike, from 100 down by MaxStrikes.
            Assert.Equal(100f - YonduFlight.MaxStrikes, arrow.m_durability);
            // Each enemy is struck five times in turn. Each repeat is worth 0.9 of the one before,
            // so the total is 1 + 0.9 + 0.81 + 0.729 + 0.6561 = 4.0951 times the round's damage.
            float fiveTurns = round.m_damage.GetTotalDamage() * (1f + 0.9f + 0.81f + 0.729f + 0.6561f);
            Assert.Equal(fiveTurns, 1000f - first.m_health, 2);
            Assert.Equal(fiveTurns, 1000f - second.m_health, 2);
        }

        [Fact]
        public void A_worn_arrow_is_not_fired_and_ordinary_arrows_are_spent()
        {
            var player = Host.NewPlayer();
            var arrow = Host.Ammo("ArrowBloodGoldYondu", 1);
            // A durability of 0.5 is too worn to fire. Start refuses, and the player is told to
            // repair the arrow.
            arrow.m_durability = 0.5f;
            Assert.Empty(Host.Fire(player, Host.Weapon(false), arrow));
            Assert.Equal("Repair this Yondu Arrow at the Black Forge.", player.m_messages.Last());

            var plain = Host.Ammo("ArrowBloodGold", 1);
            Assert.Single(Host.Fire(player, Host.Weapon(false), plain));
            // An ordinary BloodGold arrow fired from a stack of 1 is spent and removed from the
            // inventory.
            Assert.DoesNotContain(plain, player.GetInventory().m_inventory);
        }

        [Fact]
        public void Booking_and_repeat_strike_rules()
        {
            // No booking is possible while a round is flying. Otherwise the second value must
            // reach the first: 105 against 110 fails, while 110 against 110 passes.
            Assert.False(YonduFlight.CanReserve(true, 0f, 100f));
            Assert.False(YonduFlight.CanReserve(false, 110f, 105f));
            Assert.True(YonduFlight.CanReserve(false, 110f, 110f));
            // Strike index 9 is still allowed and 10 is not.
            Assert.True(YonduFlight.CanStrike(9));
            Assert.False(YonduFlight.CanStrike(10));
            // A strike's share is 0.9 raised to the repeat count, so 0.9² = 0.81 for repeat 2.
            Assert.Equal(0.81f, YonduFlight.GuidedDamageShare(2), 4);
        }
    }
}
