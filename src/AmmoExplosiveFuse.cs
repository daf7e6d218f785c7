/*
 * On destruction, passes this object's Projectile to Shots.ExplosiveRemoved, and skips the call
 * when no Projectile is attached.
 */
using UnityEngine;

namespace AmmoVariants
{
    public sealed class AmmoExplosiveFuse : MonoBehaviour
    {
        private void OnDestroy()
        {
            Projectile ammo = GetComponent<Projectile>();

            if (ammo != null)
            {
                Shots.ExplosiveRemoved(ammo);
            }
        }
    }
}
