/*
 * Lets enemy modifiers change ranged attacks by routing the projectile setup call in
 * Attack.FireProjectileBurst through SetupProjectile. The transpiler replaces the single
 * IProjectile.Setup call with a load of the Attack instance followed by a static call. The leading
 * parameters of that static call take the arguments Setup already had on the stack.
 * SetupProjectile scales velocity by the owner's modifiers, performs the original setup, then
 * spawns extra projectiles fanned out horizontally.
 */
using System;
using System.Reflection.Emit;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Runecarved
{
    [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
    internal static class EnemyModifierProjectilePatch
    {
        private static readonly float[] SpreadAngles = { -20f, -10f, 10f, 20f };
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AmmoItem = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_ammoItem");

        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var setup = AccessTools.Method(typeof(IProjectile), nameof(IProjectile.Setup));
            var replacement = AccessTools.Method(typeof(EnemyModifierProjectilePatch), nameof(SetupProjectile));
            var result = new System.Collections.Generic.List<CodeInstruction>();
            var replaced = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(setup))
                {
                    // The projectile and Setup's six arguments stay on the stack; pushing the
                    // Attack makes eight values, matching SetupProjectile's parameters.
                    var loadAttack = new CodeInstruction(OpCodes.Ldarg_0);
                    // Labels and exception blocks move to the new first instruction so jumps and
                    // try regions still start at this call site.
                    loadAttack.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    loadAttack.blocks.AddRange(instruction.blocks);
                    instruction.blocks.Clear();
                    result.Add(loadAttack);
                    result.Add(new CodeInstruction(OpCodes.Call, replacement));
                    replaced++;
                }
                else
                {
                    result.Add(instruction);
                }
            }

            if (replaced != 1)
            {
                // Patching fails at load unless exactly one call was rerouted.
                throw new InvalidOperationException($"Expected one projectile setup in FireProjectileBurst, found {replaced}.");
            }

            return result;
        }

        private static void SetupProjectile(IProjectile projectile, Character owner, Vector3 velocity, float hitNoise, HitData hit, ItemDrop.ItemData item, ItemDrop.ItemData ammo, Attack attack)
        {
            var extraProjectiles = 0;
            var speedMultiplier = 1f;
            // Extra counts add up and speed factors multiply across modifiers: factors of 1.5 and
            // 1.2 give 1.8.
            foreach (var modifier in EnemyModifiers.GetModifiers(owner))
            {
                extraProjectiles += modifier.ExtraProjectiles;
                speedMultiplier *= modifier.ProjectileSpeedMultiplier;
            }
            velocity *= speedMultiplier;

            projectile.Setup(owner, velocity, hitNoise, hit, item, ammo);
            if (extraProjectiles == 0)
            {
                return;
            }

            var ammoItem = AmmoItem(attack);
            // Uses the ammo's projectile when it defines one, otherwise the attack's own.
            var projectilePrefab = ammoItem != null && ammoItem.m_shared.m_attack.m_attackProjectile != null
                ? ammoItem.m_shared.m_attack.m_attackProjectile
                : attack.m_attackProjectile;
            if (projectilePrefab == null || projectile as Component is not { } original)
            {
                Jotunn.Logger.LogWarning("Cannot create Volley projectiles: the original projectile or its prefab is unavailable.");
                return;
            }
            if (extraProjectiles > SpreadAngles.Length)
            {
                // At most four extras are allowed, one per spread angle.
                throw new InvalidOperationException("Volley projectile count exceeds the configured spread angles.");
            }

            for (var index = 0; index < extraProjectiles; index++)
            {
                // Rotates both spawn orientation and velocity around world up; two extras use -20
                // and -10 degrees.
                var spread = Quaternion.AngleAxis(SpreadAngles[index], Vector3.up);
                var additional = UnityEngine.Object.Instantiate(projectilePrefab, original.transform.position, spread * original.transform.rotation);
                if (additional.GetComponent<IProjectile>() is not { } spreadProjectile)
                {
                    // An instance without a projectile component is removed through its valid
                    // network view, or otherwise destroyed locally.
                    var view = additional.GetComponent<ZNetView>();
                    if (view != null && view.IsValid()) view.Destroy();
                    else UnityEngine.Object.Destroy(additional);
                    Jotunn.Logger.LogWarning($"Cannot create Volley projectile: prefab '{projectilePrefab.name}' has no projectile component.");
                    continue;
                }
                spreadProjectile.Setup(owner, spread * velocity, hitNoise, hit?.Clone(), item, ammo);
                // Copies spawn-on-hit settings to extras of type Projectile only when the chance
                // is positive and a prefab is set.
                if (attack.m_spawnOnHitChance > 0f && attack.m_spawnOnHit != null && spreadProjectile is Projectile projectileInstance)
                {
                    projectileInstance.m_spawnOnHit = attack.m_spawnOnHit;
                    projectileInstance.m_spawnOnHitChance = attack.m_spawnOnHitChance;
                }
            }
        }
    }
}
