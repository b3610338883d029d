/*
 * Answers two questions about a weapon by inspecting its attacks' projectile prefabs: whether the
 * primary attack fires a projectile, and whether either attack deals area damage. The area check
 * walks prefab components and caches its answer per shared item name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Runecarved
{
    internal static class MagicWeaponInfo
    {
        /// <summary>
        /// Checks only the primary attack, which needs the Projectile attack type and an assigned
        /// projectile prefab.
        /// </summary>
        public static bool FiresProjectile(ItemDrop.ItemData item)
        {
            Attack attack = item?.m_shared?.m_attack;

            return attack != null
                && attack.m_attackType == Attack.AttackType.Projectile
                && attack.m_attackProjectile != null;
        }

        // Two levels deep: the area can sit on the projectile's own Aoe, on its Projectile spawn
        // options, or behind an intermediary that spawns on contact.
        public static bool HasAoe(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return false;
            }

            string key = item.m_shared.m_name;

            // Answers are cached by shared name and never cleared here, so every item with that
            // name gets the first computed result.
            if (AoeCache.TryGetValue(key, out bool cached))
            {
                return cached;
            }

            bool result = AttackHasAoe(item.m_shared.m_attack)
                || AttackHasAoe(item.m_shared.m_secondaryAttack);

            AoeCache[key] = result;
            return result;
        }

        private static bool AttackHasAoe(Attack attack)
        {
            GameObject projectile = attack?.m_attackProjectile;

            if (projectile == null)
            {
                return false;
            }

            if (projectile.GetComponentInChildren<Aoe>(true) != null)
            {
                return true;
            }

            // Passing true includes inactive child objects in the search.
            foreach (Projectile child in projectile.GetComponentsInChildren<Projectile>(true))
            {
                if (child.m_aoe > 0f
                    || (child.m_spawnOnHit != null && child.m_spawnOnHit.GetComponentInChildren<Aoe>(true) != null))
                {
                    return true;
                }
            }

            return false;
        }

        private static readonly Dictionary<string, bool> AoeCache = new Dictionary<string, bool>();
    }
}
