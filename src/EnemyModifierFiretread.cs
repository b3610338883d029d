/*
 * Leaves a trail of networked fire patches behind moving enemies that carry the Firetread
 * modifier, and burns the local player who stands in one. On the owning client, UpdateEmitter
 * attaches a FiretreadEmitter that adds up horizontal movement and, once per quarter-second
 * interval with enough travel, spawns a patch. Each patch's ZDO records the source character, a
 * fire damage amount and its creation time. Each patch instance then checks in FixedUpdate whether
 * it has outlived its lifetime, despawning through its owner, and otherwise hits the local player
 * within its radius. Hits are rate limited per source through a static table that all patches
 * share. Register has to run before vanilla prefabs become available so the patch prefab exists to
 * spawn.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Runecarved
{
    internal sealed class EnemyModifierFiretread : MonoBehaviour
    {
        private const string PrefabName = "Runecarved_Firetread";
        private const string CampfirePrefabName = "fire_pit";
        private const float CampfireFlameRadius = 0.5f;
        private const float FlareOpacityMultiplier = 0.25f;
        private const string SourceKey = "runecarved_firetread_source";
        private const string CreatedKey = "runecarved_firetread_created";
        private const string DamageKey = "runecarved_firetread_damage";
        /// <summary>
        /// Patch reach in world units, used both for flame scaling and for the player contact
        /// check.
        /// </summary>
        private const float Radius = 1.5f;
        /// <summary>
        /// Seconds a patch lives; also the age after which a source's last-hit entry is pruned.
        /// </summary>
        private const double Lifetime = 8d;

        /// <summary>
        /// Last time, in ZNet seconds, that patches from each source character hit the local
        /// player; one entry per source, so overlapping patches from the same enemy share one
        /// cooldown judged by EnemyModifierTiming.CanHit.
        /// </summary>
        private static readonly Dictionary<ZDOID, double> LastHits = new Dictionary<ZDOID, double>();
        /// <summary>
        /// Player the LastHits table belongs to; when the local player changes, the table is
        /// cleared.
        /// </summary>
        private static Player lastPlayer;
        private static GameObject prefab;
        private ZNetView view;

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddPrefab;
        }

        private static void AddPrefab()
        {
            // Unsubscribes itself so the prefab is built only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPrefab;
            prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
            if (prefab == null)
            {
                Jotunn.Logger.LogError("Could not register the Firetread prefab.");
                return;
            }

            // Strips the empty prefab's collider and mesh so the patch is purely visual; contact
            // with the player is measured by distance in FixedUpdate.
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<Collider>());
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());

            var campfire = PrefabManager.Instance.GetPrefab(CampfirePrefabName);
            if (campfire == null)
            {
                Jotunn.Logger.LogWarning("Cannot display Firetread: campfire prefab was not found.");
            }
            else if (campfire.transform.Find("_enabled_high/Particles") is Transform sourceFire)
            {
                var fire = UnityEngine.Object.Instantiate(sourceFire.gameObject, prefab.transform, false);
                fire.SetActive(true);
                // Widens the campfire flames to the patch radius: 1.5 / 0.5 gives 3 times on x and
                // z, with height unchanged.
                var flameScale = Radius / CampfireFlameRadius;
                fire.transform.localScale = new Vector3(flameScale, 1f, flameScale);
                foreach (var particle in fire.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = particle.main;
                    // Hierarchy scaling makes every child particle system follow the parent scale
                    // set just above.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }

                // Remove only the low plume and soften the flare.
                var smoke = fire.transform.Find("smoke (1)");
                if (smoke?.GetComponent<ParticleSystem>() is { } smokeParticles)
                {
                    smokeParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    smoke.gameObject.SetActive(false);
                }
                else
                {
                    Jotunn.Logger.LogWarning("Cannot reduce Firetread smoke: campfire smoke particles were not found.");
                }

                var flare = fire.transform.Find("flare");
                if (flare?.GetComponent<ParticleSystem>() is { } flareParticles)
                {
                    var main = flareParticles.main;
                    var color = main.startColor.color;
                    // Keeps a quarter of the flare's alpha, so for example 0.8 becomes 0.2.
                    color.a *= FlareOpacityMultiplier;
                    main.startColor = color;
                }
                else
                {
                    Jotunn.Logger.LogWarning("Cannot reduce Firetread flare: campfire flare particles were not found.");
                }
            }
            else
            {
                Jotunn.Logger.LogWarning("Cannot display Firetread: campfire particles were not found.");
            }
            // Added even when the fire visuals could not be copied, so a patch still deals damage
            // without its effect.
            prefab.AddComponent<EnemyModifierFiretread>();
            PrefabManager.Instance.AddPrefab(prefab);
        }

        /// <summary>
        /// Called with a frame delta for each character; only a living owner with at least one
        /// Firetread modifier keeps spawning. Otherwise any existing emitter is reset so movement
        /// made while inactive is not counted later.
        /// </summary>
        internal static void UpdateEmitter(Character character, float dt)
        {
            var emitter = character.GetComponent<FiretreadEmitter>();
            var hasFiretread = character.IsOwner() && !character.IsDead();
            if (hasFiretread)
            {
                hasFiretread = false;
                foreach (var modifier in EnemyModifiers.GetModifiers(character))
                {
                    if (!modifier.Firetread) continue;
                    hasFiretread = true;
                    break;
                }
            }

            if (!hasFiretread)
            {
                if (emitter != null) emitter.ResetPosition();
                return;
            }

            if (emitter == null)
            {
                emitter = character.gameObject.AddComponent<FiretreadEmitter>();
                // A new emitter starts from the current position so its first tick does not
                // measure travel from the origin.
                emitter.ResetPosition();
            }
            emitter.Tick(character, dt);
        }

        private void Awake()
        {
            view = GetComponent<ZNetView>();
        }

        private void FixedUpdate()
        {
            if (view == null || !view.IsValid() || ZNet.instance == null) return;

            var zdo = view.GetZDO();
            var createdTicks = zdo.GetLong(CreatedKey, 0L);
            var source = zdo.GetZDOID(SourceKey);
            // Skips patches whose creation time or source has not been written yet.
            if (createdTicks == 0L || source.IsNone()) return;

            var now = ZNet.instance.GetTimeSeconds();
            // Creation ticks are converted to seconds to match GetTimeSeconds; only the ZDO owner
            // destroys, so the networked object is removed once.
            if (EnemyModifierTiming.IsExpired(now, createdTicks / (double)TimeSpan.TicksPerSecond, Lifetime))
            {
                if (view.IsOwner()) ZNetScene.instance.Destroy(gameObject);
                return;
            }

            var player = Player.m_localPlayer;
            // Each client only damages its own local player.
            if (player == null || !player.IsOwner() || player.IsDead()) return;
            if (lastPlayer != player)
            {
                LastHits.Clear();
                lastPlayer = player;
            }

            var collider = player.GetComponent<Collider>();
            // Nearest point of the player's collider must lie within 1.5 of the patch centre,
            // compared squared against 2.25.
            if (collider == null || (collider.ClosestPoint(transform.position) - transform.position).sqrMagnitude > Radius * Radius) return;
            if (LastHits.TryGetValue(source, out var lastHit) && !EnemyModifierTiming.CanHit(now, lastHit)) return;

            // Recorded before damage is applied, so further patches from the same source wait for
            // the next CanHit window.
            LastHits[source] = now;
            // Prunes sources whose last hit is at least 8 seconds old, so the table only holds
            // recently active sources.
            var expired = new List<ZDOID>();
            foreach (var entry in LastHits)
            {
                if (now - entry.Value >= Lifetime) expired.Add(entry.Key);
            }
            foreach (var id in expired)
            {
                LastHits.Remove(id);
            }

            var hit = new HitData();
            // Fire damage is whatever the spawner stored: 10% of the source's max health at spawn
            // time.
            hit.m_damage.m_fire = zdo.GetFloat(DamageKey);
            hit.m_point = collider.ClosestPoint(transform.position);
            hit.m_dir = Vector3.up;
            player.Damage(hit);
        }

        /// <summary>
        /// Per-character spawner; its counters persist between ticks and are cleared by
        /// ResetPosition.
        /// </summary>
        private sealed class FiretreadEmitter : MonoBehaviour
        {
            private const float SpawnInterval = 0.25f;
            private const float MinimumMovement = 0.025f;

            private float elapsed;
            private float distance;
            private Vector3 previousPosition;

            internal void ResetPosition()
            {
                elapsed = 0f;
                distance = 0f;
                previousPosition = transform.position;
            }

            internal void Tick(Character character, float dt)
            {
                var position = character.transform.position;
                var delta = position - previousPosition;
                previousPosition = position;
                delta.y = 0f;
                // Only horizontal travel counts, so jumping or falling in place lays no patches.
                distance += delta.magnitude;
                elapsed += dt;
                if (elapsed < SpawnInterval) return;

                // Modulo carries over the remainder: elapsed 0.3 leaves 0.05 toward the next
                // interval.
                elapsed %= SpawnInterval;
                var movement = distance;
                distance = 0f;
                // At least 0.025 units must have been moved during the interval; distance is
                // cleared either way, so a standing enemy lays nothing.
                if (movement < MinimumMovement || prefab == null || ZNet.instance == null) return;

                var patch = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                var view = patch.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    Jotunn.Logger.LogWarning("Could not create a networked Firetread patch.");
                    UnityEngine.Object.Destroy(patch);
                    return;
                }

                var zdo = view.GetZDO();
                zdo.Set(SourceKey, character.GetZDOID());
                zdo.Set(DamageKey, character.GetMaxHealth() * 0.1f);
                // Stored as ticks; FixedUpdate divides by TicksPerSecond and ignores the patch
                // until this and SourceKey are set.
                zdo.Set(CreatedKey, ZNet.instance.GetTime().Ticks);
            }
        }
    }
}
