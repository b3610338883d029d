/*
 * Shows particle effects on characters that carry enemy modifiers. Ensure attaches the component
 * once per living character, and only where a graphics device exists. Bosses qualify only while
 * frenzied or protected by Scaled; other characters qualify when they have any modifier. Update
 * rechecks state twice a second: non-bosses get a red aura, plus a blue one while a shield is
 * winding up, and bosses get looping copies of two potion effects. All visuals are removed when
 * the character dies or its ZDO has no owner. RarityItemParticles creates and removes the aura
 * objects by name, and OnDestroy clears all four.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Runecarved
{
    internal sealed class EnemyModifierParticles : MonoBehaviour
    {
        private const string ParticleObjectName = "RunecarvedEnemyModifierParticles";
        private const string ShieldWindupObjectName = "RunecarvedEnemyShieldWindupParticles";
        private const string FrenzyObjectName = "RunecarvedBossFrenzyParticles";
        private const string ScaledObjectName = "RunecarvedBossScaledParticles";
        private const float SyncInterval = 0.5f;
        private const float EmissionRate = 15f;
        private const int MaxParticles = 45;
        private const float MinParticleSize = 0.03f;
        private const float MaxParticleSize = 0.06f;
        private static readonly Color ParticleColor = new Color(1f, 0.1f, 0.1f, 1f);
        private static readonly Color ShieldWindupColor = new Color(0.1f, 0.45f, 1f, 1f);
        private static bool warnedMissingFrenzyVisual;
        private static bool warnedMissingScaledVisual;

        private Character character;
        private CapsuleCollider capsule;
        private float nextSync;

        internal static void Ensure(Character character)
        {
            // A Null graphics device means nothing is rendered, such as on a headless server.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || character.IsDead() ||
                character.GetComponent<EnemyModifierParticles>() != null)
            {
                return;
            }

            var modifiers = EnemyModifiers.GetModifiers(character);
            if (character.IsBoss()
                ? !EnemyModifiers.IsFrenzied(character, modifiers) && !BossModifierScaled.IsProtected(character, modifiers)
                : modifiers.Count == 0)
            {
                return;
            }

            var particles = character.gameObject.AddComponent<EnemyModifierParticles>();
            particles.character = character;
            particles.capsule = character.GetComponent<CapsuleCollider>();
            // The component stays attached without a capsule, but Update returns early, so nothing
            // is shown.
            if (particles.capsule == null)
            {
                Jotunn.Logger.LogWarning("Cannot display enemy modifier particles: " + character.name + " has no capsule collider.");
            }
        }

        private void Update()
        {
            if (character == null || capsule == null || Time.time < nextSync) return;
            // Throttles every check to once per 0.5 seconds of game time.
            nextSync = Time.time + SyncInterval;

            var zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(character.GetZDOID());
            var modifiers = EnemyModifiers.GetModifiers(character);
            // Death, a missing ZDO or an ownerless ZDO clears all four visuals; the component
            // itself is kept.
            if (character.IsDead() || zdo == null || !zdo.HasOwner())
            {
                RarityItemParticles.Remove(transform, ParticleObjectName);
                RarityItemParticles.Remove(transform, ShieldWindupObjectName);
                RarityItemParticles.Remove(transform, FrenzyObjectName);
                RarityItemParticles.Remove(transform, ScaledObjectName);
                return;
            }

            if (character.IsBoss())
            {
                UpdateBossVisual(FrenzyObjectName, "MeadHealthMedium", "vfx_Potion_health_medium",
                    EnemyModifiers.IsFrenzied(character, modifiers), ref warnedMissingFrenzyVisual);
                UpdateBossVisual(ScaledObjectName, "MeadEitrMinor", "vfx_Potion_eitr_minor",
                    BossModifierScaled.IsProtected(character, modifiers), ref warnedMissingScaledVisual);
                return;
            }

            if (modifiers.Count == 0)
            {
                RarityItemParticles.Remove(transform, ParticleObjectName);
                RarityItemParticles.Remove(transform, ShieldWindupObjectName);
                return;
            }
            EnsureParticles(ParticleObjectName, ParticleColor);
            // Blue windup aura is added or removed on each sync, following the shield state at the
            // current tick count.
            if (ZNet.instance != null && EnemyModifierShields.IsWindingUp(zdo, ZNet.instance.GetTime().Ticks))
            {
                EnsureParticles(ShieldWindupObjectName, ShieldWindupColor);
            }
            else
            {
                RarityItemParticles.Remove(transform, ShieldWindupObjectName);
            }
        }

        /// <summary>
        /// Builds a boss effect by finding the named prefab among the potion's consume status
        /// effect start effects and copying its trails and flakes particle children under a
        /// container on the character. The warning is logged once per failing streak; warned resets
        /// after a success, so a later failure logs again.
        /// </summary>
        private void UpdateBossVisual(string objectName, string itemName, string visualName, bool active, ref bool warned)
        {
            var visual = transform.Find(objectName);
            if (!active)
            {
                if (visual != null) Destroy(visual.gameObject);
                return;
            }
            if (visual == null)
            {
                if (ObjectDB.instance == null) return;
                var item = ObjectDB.instance.GetItemPrefab(itemName);
                var itemDrop = item != null ? item.GetComponent<ItemDrop>() : null;
                var potionEffect = itemDrop != null ? itemDrop.m_itemData.m_shared.m_consumeStatusEffect : null;
                GameObject source = null;
                if (potionEffect != null)
                {
                    foreach (var effect in potionEffect.m_startEffects.m_effectPrefabs)
                    {
                        if (effect.m_prefab != null && effect.m_prefab.name == visualName)
                        {
                            source = effect.m_prefab;
                            break;
                        }
                    }
                }

                var trails = source != null ? source.transform.Find("trails") : null;
                var flakes = source != null ? source.transform.Find("flakes") : null;
                if (trails == null || flakes == null || trails.GetComponent<ParticleSystem>() == null ||
                    flakes.GetComponent<ParticleSystem>() == null)
                {
                    if (!warned)
                    {
                        Jotunn.Logger.LogWarning("Cannot display boss modifier particles: " + visualName + " is unavailable.");
                        warned = true;
                    }
                    return;
                }
                warned = false;

                var container = new GameObject(objectName);
                visual = container.transform;
                visual.SetParent(transform, false);
                foreach (var part in new[] { trails, flakes })
                {
                    var copy = Object.Instantiate(part.gameObject, visual, false);
                    var particles = copy.GetComponent<ParticleSystem>();
                    // Each copy is cleared, set to loop with hierarchy scaling and stripped of
                    // bursts, leaving continuous emission shaped by the container.
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    var main = particles.main;
                    main.loop = true;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    particles.emission.SetBursts(new ParticleSystem.Burst[0]);
                    particles.Play(true);
                }
            }

            // Refitted to the capsule on every sync: radius 0.5 and height 2 give scale (1, 2, 1),
            // and a height below the diameter is raised to it.
            visual.localPosition = capsule.center;
            var diameter = capsule.radius * 2f;
            visual.localScale = new Vector3(diameter, Mathf.Max(capsule.height, diameter), diameter);
        }

        private void EnsureParticles(string objectName, Color color)
        {
            var radius = capsule.radius;
            // Half height is at least the radius, so a short capsule still gets a round spread:
            // radius 0.4 and height 0.6 give extents (0.4, 0.4, 0.4).
            var halfHeight = Mathf.Max(capsule.height * 0.5f, radius);
            var particles = RarityItemParticles.Ensure(transform, color, capsule.center, 1f, objectName,
                new Vector3(radius, halfHeight, radius));
            if (particles == null) return;

            var main = particles.main;
            // Size, count and rate are reapplied after Ensure on every sync.
            main.startSize = new ParticleSystem.MinMaxCurve(MinParticleSize, MaxParticleSize);
            main.maxParticles = MaxParticles;
            var emission = particles.emission;
            emission.rateOverTime = EmissionRate;
        }

        private void OnDestroy()
        {
            RarityItemParticles.Remove(transform, ParticleObjectName);
            RarityItemParticles.Remove(transform, ShieldWindupObjectName);
            RarityItemParticles.Remove(transform, FrenzyObjectName);
            RarityItemParticles.Remove(transform, ScaledObjectName);
        }
    }
}
