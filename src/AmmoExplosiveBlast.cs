/*
 * Holds per-explosion fields only, with no behaviour; other code in the assembly sets and reads
 * them.
 */
using UnityEngine;

namespace AmmoVariants
{
    public sealed class AmmoExplosiveBlast : MonoBehaviour
    {
        internal bool Protected;
        internal float Core;
        internal int Skipped;
        internal int AxeTier;
        internal int PickaxeTier;
    }
}
