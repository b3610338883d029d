/*
 * Finds the shield status effect and skill to use once ObjectDB is ready. It searches the Staff of
 * Protection prefab first and then falls back to any shield effect in the database. TryGet
 * triggers the one-time resolution and returns the cached result on each later call, while
 * IsStaffOfProtection compares an item's drop prefab name.
 */
using System;
using UnityEngine;

namespace Runecarved
{
    // Finds a vanilla staff's shield effect for the shield-on-use modifier.
    internal static class StaffShieldSource
    {
        private const string StaffPrefabName = "StaffShield"; // THE staff with a shield: the Staff of Protection

        private static SE_Shield _shield;
        private static bool _resolved;
        /// <summary>
        /// Defaults to BloodMagic, which is kept when the staff prefab is missing or has no skill
        /// type.
        /// </summary>
        private static Skills.SkillType _skill = Skills.SkillType.BloodMagic;

        /// <summary>
        /// Resolves at most once. If ObjectDB isn't ready, the call returns false without marking
        /// resolution, so a later call retries; a failed resolution is not retried.
        /// </summary>
        public static bool TryGet(out SE_Shield shield, out Skills.SkillType skill)
        {
            if (!_resolved && ObjectDB.instance != null)
            {
                _resolved = true;
                Resolve();
            }
            shield = _shield;
            skill = _skill;
            return _shield != null;
        }

        public static bool IsStaffOfProtection(ItemDrop.ItemData item)
        {
            // Compares the drop prefab's name exactly, so an item without a drop prefab never
            // matches.
            return item?.m_dropPrefab != null && item.m_dropPrefab.name == StaffPrefabName;
        }

        private static void Resolve()
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(StaffPrefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null)
            {
                ItemDrop.ItemData.SharedData data = drop.m_itemData.m_shared;
                if (data.m_skillType != Skills.SkillType.None)
                    _skill = data.m_skillType;
                // Search order is the attack status effect, then the equip status effect, then the
                // projectile tree.
                _shield = data.m_attackStatusEffect as SE_Shield ?? data.m_equipStatusEffect as SE_Shield;
                if (_shield == null)
                {
                    GameObject projectile = data.m_attack?.m_attackProjectile;
                    _shield = projectile != null ? FindInProjectile(projectile) : null;
                }
            }
            if (_shield == null) // defensive fallback: any SE_Shield whose name mentions a shield
            {
                foreach (StatusEffect se in ObjectDB.instance.m_StatusEffects)
                {
                    // Takes the first match in database order and logs a warning, since the chosen
                    // effect is not the one taken from the staff.
                    if (se is SE_Shield candidate && se.name.IndexOf("shield", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _shield = candidate;
                        Jotunn.Logger.LogWarning($"Staff of Protection shield not found; using '{se.name}'.");
                        break;
                    }
                }
            }
            if (_shield == null)
                Jotunn.Logger.LogError("No shield status effect found for the shield modifier.");
        }

        /// <summary>
        /// Depth-first search: area components first, then each projectile's own status effect,
        /// then recursion into whatever that projectile spawns on hit.
        /// </summary>
        private static SE_Shield FindInProjectile(GameObject projectile)
        {
            foreach (Aoe a in projectile.GetComponentsInChildren<Aoe>(true))
            {
                SE_Shield shield = Lookup(a.m_statusEffect) ?? Lookup(a.m_statusEffectIfPlayer);
                if (shield != null) return shield;
            }
            foreach (Projectile proj in projectile.GetComponentsInChildren<Projectile>(true))
            {
                SE_Shield shield = Lookup(proj.m_statusEffect);
                if (shield == null && proj.m_spawnOnHit != null)
                    shield = FindInProjectile(proj.m_spawnOnHit);
                if (shield != null) return shield;
            }
            return null;
        }

        private static SE_Shield Lookup(string name)
        {
            // Status effects are looked up by the stable hash of their name; a null or empty name
            // yields null.
            return string.IsNullOrEmpty(name) ? null : ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) as SE_Shield;
        }
    }
}
