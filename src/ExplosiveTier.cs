/*
 * One entry of Explosive.Tiers: how a chosen arrow or bolt is dressed and which blast it sets off.
 * RegisterBlasts fills Blast; Decorate and Blow read the rest.
 */
using UnityEngine;

namespace AmmoVariants
{
    internal sealed class ExplosiveTier
    {
        internal readonly bool Early;
        internal readonly bool Bolt;
        internal readonly bool Fins;
        internal readonly float ChargeSize;
        internal readonly float ChargeBack;
        internal readonly float FlameScale;
        internal readonly float BlastScale;
        internal readonly bool Plains;
        internal GameObject Blast;

        internal ExplosiveTier(bool early, bool bolt, bool fins, float chargeSize, float chargeBack, float flameScale, float blastScale, bool plains)
        {
            Early = early;
            Bolt = bolt;
            Fins = fins;
            ChargeSize = chargeSize;
            ChargeBack = chargeBack;
            FlameScale = flameScale;
            BlastScale = blastScale;
            Plains = plains;
        }
    }
}
