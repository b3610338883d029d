/*
 * Gives Healer and Caster enemies their timed abilities. For an owned, alerted character with a
 * live target, UpdateHealerAndCaster checks an eight-second cooldown per ability, kept in the
 * character's ZDO. When that cooldown allows, it either spawns a heal visual or fires a fireball
 * at a player target. Heal writes the allies to heal, the total amount and a start time into the
 * visual's ZDO; the visual's own FixedUpdate then pays the heal out in eight ticks and destroys
 * itself. RegisterPrefabs builds both prefabs from vanilla ones and must finish before either
 * ability can fire.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Runecarved
{
    /// <summary>
    /// Healer and Caster use extensions of the vanilla Shaman heal (shaman_heal_aoe )
    /// and fireball (GoblinShaman_projectile_fireball ) prefabs. A target is healed eight times at half-second intervals.
    /// Healing begins once the visual records its start time.
    /// </summary>
    internal sealed class EnemyModifierCombatAbilities : MonoBehaviour
    {
        private const string HealVisualName = "Runecarved_HealerVisual";
        private const string HealTimeKey = "runecarved_healer_time";
        private const string CastTimeKey = "runecarved_caster_time";
        /// <summary>
        /// These keys live on the spawned visual's ZDO: start time, target ids numbered from 0,
        /// total heal per target and ticks already applied.
        /// </summary>
        private const string VisualTimeKey = "runecarved_healer_visual_time";
        private const string HealTargetCountKey = "runecarved_healer_target_count";
        private const string HealTargetKey = "runecarved_healer_target_";
        private const string HealAmountKey = "runecarved_healer_amount";
        private const string HealTicksKey = "runecarved_healer_ticks";
        private const int HealTickCount = 8;
        /// <summary>
        /// 5,000,000 ticks is 0.5 s, so the eight heals land from 0.5 s to 4 s after the start
        /// time.
        /// </summary>
        private const long HealTickInterval = 5000000L;
        /// <summary>
        /// Stay null when a vanilla prefab is missing, and UpdateHealerAndCaster then skips that
        /// ability.
        /// </summary>
        private static GameObject healVisual;
        private static GameObject fireball;
        private ZNetView view;

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefabs;
        }

        private static void RegisterPrefabs()
        {
            // Unsubscribing first means the prefabs are built only once.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabs;
            fireball = PrefabManager.Instance.GetPrefab("GoblinShaman_projectile_fireball");
            // Clearing the field makes UpdateHealerAndCaster skip casting rather than spawn
            // something that has no Projectile.
            if (fireball == null || fireball.GetComponent<Projectile>() == null)
            {
                Jotunn.Logger.LogError("Caster fireball prefab is unavailable."); fireball = null;
            }

            GameObject shamanHeal = PrefabManager.Instance.GetPrefab("shaman_heal_aoe");
            if (shamanHeal == null)
            {
                Jotunn.Logger.LogError("Healer visual prefab is unavailable.");
                return;
            }
            healVisual = PrefabManager.Instance.CreateEmptyPrefab(HealVisualName);
            if (healVisual == null) { Jotunn.Logger.LogError("Could not register Healer visual prefab."); return; }
            UnityEngine.Object.DestroyImmediate(healVisual.GetComponent<Collider>());
            UnityEngine.Object.DestroyImmediate(healVisual.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(healVisual.GetComponent<MeshFilter>());
            // Non-persistent, so visual instances are not kept in the saved world.
            healVisual.GetComponent<ZNetView>().m_persistent = false;
            // A missing child only logs a warning; the visual still registers with the children
            // that were found.
            foreach (string child in new[] { "flames", "flames_world", "Point light" })
            {
                Transform source = shamanHeal.transform.Find(child);
                if (source == null)
                    Jotunn.Logger.LogWarning("Healer visual child '" + child + "' is unavailable.");
                else
                    UnityEngine.Object.Instantiate(source.gameObject, healVisual.transform, false);
            }
            healVisual.AddComponent<EnemyModifierCombatAbilities>();
            PrefabManager.Instance.AddPrefab(healVisual);
        }

        private void Awake() { view = GetComponent<ZNetView>(); }

        private void FixedUpdate()
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null || ZNetScene.instance == null) return;
            ZDO zdo = view.GetZDO();
            long start = zdo.GetLong(VisualTimeKey, 0L);
            if (start <= 0L) return;
            long elapsed = ZNet.instance.GetTime().Ticks - start;
            // Example: 1.3 s after start, elapsed is 13,000,000 ticks and due is 2; negative time
            // clamps to 0, and anything past 4 s clamps to 8.
            int due = (int)Math.Min(HealTickCount, Math.Max(0L, elapsed / HealTickInterval));
            // The applied count lives in the ZDO, so a new owner continues from it instead of
            // repeating ticks.
            int applied = zdo.GetInt(HealTicksKey, 0);
            if (due > applied)
            {
                // Pays every tick missed since the last frame at once: a stored total of 60 gives
                // 7.5 per tick, so going from 2 to 4 heals 15.
                float amount = zdo.GetFloat(HealAmountKey, 0f) * (due - applied) / HealTickCount;
                int count = zdo.GetInt(HealTargetCountKey, 0);
                for (int i = 0; i < count; i++)
                {
                    GameObject target = ZNetScene.instance.FindInstance(zdo.GetZDOID(HealTargetKey + i));
                    Character healTarget = target != null ? target.GetComponent<Character>() : null;
                    // Dead targets are skipped silently; targets that are not loaded are logged
                    // and lose those ticks.
                    if (healTarget != null && !healTarget.IsDead()) healTarget.Heal(amount, true);
                    else if (healTarget == null) Jotunn.Logger.LogWarning("Healer target " + zdo.GetZDOID(HealTargetKey + i) + " is unavailable; missed " + (due - applied) + " healing tick(s).");
                }
                zdo.Set(HealTicksKey, due);
            }
            if (due == HealTickCount)
                ZNetScene.instance.Destroy(gameObject);
        }

        internal static void UpdateHealerAndCaster(Character character)
        {
            // The healer also waits for an alerted AI with a live target, though its heal goes to
            // allies.
            if (!character.IsOwner() || character.IsDead() || ZNet.instance == null) return;
            bool healer = false, caster = false;
            foreach (EnemyModifierDefinition modifier in EnemyModifiers.GetModifiers(character))
            {
                healer |= modifier.Id == "healer"; caster |= modifier.Id == "caster";
            }
            if (!healer && !caster) return;
            BaseAI ai = character.GetBaseAI();
            Character target = ai != null ? ai.GetTargetCreature() : null;
            if (ai == null || !ai.IsAlerted() || target == null || target.IsDead()) return;
            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            ZDO zdo = view.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            // The flag and prefab are checked before Ready, so a cooldown is only stamped for an
            // ability that can fire.
            if (healer && healVisual != null && Ready(zdo, HealTimeKey, now))
            {
                Heal(character, now); zdo.Set(HealTimeKey, now);
            }
            if (caster && fireball != null && target.IsPlayer() && Ready(zdo, CastTimeKey, now))
            {
                Cast(character, target); zdo.Set(CastTimeKey, now);
            }
        }

        private static bool Ready(ZDO zdo, string key, long now)
        {
            long last = zdo.GetLong(key, 0L);
            // The first check, or one made after the clock went backwards, stamps now and returns
            // false, so the ability waits a full 8 s (80,000,000 ticks) before it is ready.
            if (last == 0L || last > now) { zdo.Set(key, now); return false; } return now - last >= 80000000L;
        }

        private static void Heal(Character source, long now)
        {
            GameObject effect = UnityEngine.Object.Instantiate(healVisual, source.transform.position, Quaternion.identity);
            ZNetView view = effect.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                Jotunn.Logger.LogWarning("Could not create the Healer visual."); UnityEngine.Object.Destroy(effect); return;
            }
            var targets = new List<Character>(); Character.GetCharactersInRange(source.transform.position, 5f, targets);
            ZDO zdo = view.GetZDO();
            int count = 0;
            foreach (Character target in targets)
            {
                // Keeps characters within 5 units that are alive, not players, not tamed and not
                // bosses, that run MonsterAI and are not hostile to the source.
                if (target == null || target.IsDead() || target.IsPlayer() || target.IsTamed() || target.IsBoss() || !(target.GetBaseAI() is MonsterAI) || BaseAI.IsEnemy(source, target)) continue;
                ZDOID id = target.GetZDOID();
                if (id == ZDOID.None)
                { Jotunn.Logger.LogWarning("Cannot heal " + target.name + ": its network view is invalid."); continue; }
                // Only kept targets advance count, so the ids sit at contiguous indices 0 to count
                // - 1.
                zdo.Set(HealTargetKey + count, id);
                count++;
            }
            zdo.Set(HealTargetCountKey, count);
            // Total per target over all eight ticks is 30% of the healer's max health, so 200
            // gives 60.
            zdo.Set(HealAmountKey, source.GetMaxHealth() * 0.3f);
            // Written last, because FixedUpdate starts as soon as this value is set.
            zdo.Set(VisualTimeKey, now);
        }

        private static void Cast(Character source, Character target)
        {
            Vector3 origin = source.GetCenterPoint(); Vector3 direction = target.GetCenterPoint() - origin;
            // Skips targets within about 0.03 units, where no usable direction exists.
            if (direction.sqrMagnitude < 0.001f) return; direction.Normalize();
            GameObject projectile = UnityEngine.Object.Instantiate(fireball, origin, Quaternion.LookRotation(direction));
            Projectile component = projectile.GetComponent<Projectile>();
            // Fire damage is half the caster's max health, so 100 gives 50; the projectile flies
            // at speed 20 along the direction.
            var hit = new HitData { m_damage = { m_fire = source.GetMaxHealth() * 0.5f }, m_hitType = HitData.HitType.EnemyHit, m_dodgeable = true, m_blockable = true };
            component.Setup(source, direction * 20f, -1f, hit, null, null);
        }
    }
}
