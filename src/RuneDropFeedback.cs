/*
 * Gives rune drops visual and audio feedback. AddGlow brightens an object's emissive materials and
 * adds a point light to it. When an item object starts, PlayChimeIfFreshRuneDrop checks that the
 * item is a rune whose network record was spawned at most five seconds earlier, so runes loaded
 * back in later stay silent. It then borrows the ward's activation effect, switches off every
 * visual part of it and plays only its sounds. A static flag limits the missing-sound warning to
 * one log line.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Runecarved
{
    internal static class RuneDropFeedback
    {
        private const double FreshDropWindowSeconds = 5.0;
        private static bool missingWardSoundWarningLogged;

        /// <summary>
        /// Materials without an _EmissionColor property are left alone. For the rest the emission
        /// color is doubled, so (0.5, 0.2, 1) becomes (1, 0.4, 2) for a stronger glow. Each call
        /// adds its own light child.
        /// </summary>
        public static void AddGlow(GameObject prefab, Color color)
        {
            if (prefab == null) return;

            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.materials)
                {
                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.EnableKeyword("_EMISSION");
                        material.SetColor("_EmissionColor", color * 2f);
                    }
                }
            }

            GameObject lightObject = new GameObject("RunecarvedRuneGlow");
            lightObject.transform.SetParent(prefab.transform, false);
            lightObject.transform.localPosition = Vector3.up * 0.5f;
            var light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.intensity = 5f;
            light.range = 4f;
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Returns true when it plays the chime.
        /// </summary>
        public static bool PlayChimeIfFreshRuneDrop(ItemDrop item)
        {
            if (item == null || item.m_itemData == null || item.m_itemData.m_dropPrefab == null
                || !item.m_itemData.m_dropPrefab.name.StartsWith(RuneGui.RunePrefabPrefix, StringComparison.Ordinal))
            { return false; }

            ZNetView netView = item.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid() || ZNet.instance == null) { return false; }

            // s_spawnTime is read as DateTime ticks, and a value of zero or less gives no chime.
            long spawnedTicks = netView.GetZDO().GetLong(ZDOVars.s_spawnTime);
            if (spawnedTicks <= 0L) { return false; }

            // An item whose spawn time is 3 s behind network time is inside the window and chimes.
            // An item reloaded minutes later does not, and neither does one whose spawn time lies
            // ahead of network time.
            double ageSeconds = (ZNet.instance.GetTime() - new DateTime(spawnedTicks)).TotalSeconds;
            if (ageSeconds < 0.0 || ageSeconds > FreshDropWindowSeconds) { return false; }

            PlayWardSound(item.transform.position);
            return true;
        }

        private static void PlayWardSound(Vector3 position)
        {
            // The sound source is the ward prefab's activation effect: the first enabled entry
            // whose prefab has a ZSFX anywhere below it.
            GameObject? wardPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("guard_stone") : null;
            PrivateArea? area = wardPrefab != null ? wardPrefab.GetComponent<PrivateArea>() : null;
            EffectList.EffectData? soundEffect = area?.m_activateEffect?.m_effectPrefabs?.FirstOrDefault(effect =>
                effect != null && effect.m_enabled && effect.m_prefab != null && effect.m_prefab.GetComponentInChildren<ZSFX>(true) != null);
            if (soundEffect == null)
            {
                if (!missingWardSoundWarningLogged)
                {
                    Jotunn.Logger.LogWarning("Could not find a ward activation sound for rune drop feedback.");
                    missingWardSoundWarningLogged = true;
                }
                return;
            }

            // Instantiating brings the whole effect, so its renderers, particles, lights and
            // animators are switched off next, leaving only the sound components working.
            GameObject effect = UnityEngine.Object.Instantiate(soundEffect.m_prefab, position, Quaternion.identity);
            ZSFX[] sounds = effect.GetComponentsInChildren<ZSFX>(true);
            if (sounds.Length == 0)
            {
                Jotunn.Logger.LogWarning("The ward activation effect did not contain a sound component.");
                UnityEngine.Object.Destroy(effect);
                return;
            }

            DisableVisualEffects(effect);
            float cleanupDelay = 1f;
            // Each sound is started explicitly. The object is destroyed after its longest clip
            // plus 0.5 s, with a minimum of 1 s, so clips of 0.8 s and 2.1 s give 2.6 s.
            foreach (ZSFX sound in sounds)
            {
                sound.m_playOnAwake = false;
                foreach (AudioClip clip in sound.m_audioClips)
                {
                    if (clip != null)
                    {
                        cleanupDelay = Mathf.Max(cleanupDelay, clip.length + 0.5f);
                    }
                }
                sound.Play();
            }
            UnityEngine.Object.Destroy(effect, cleanupDelay);
        }

        private static void DisableVisualEffects(GameObject effect)
        {
            foreach (Renderer renderer in effect.GetComponentsInChildren<Renderer>(true)) { renderer.enabled = false; }
            foreach (ParticleSystem particles in effect.GetComponentsInChildren<ParticleSystem>(true))
            {
                // StopEmittingAndClear also removes particles that were already emitted.
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = particles.main;
                main.playOnAwake = false;
            }
            foreach (Light light in effect.GetComponentsInChildren<Light>(true)) { light.enabled = false; }
            foreach (Animator animator in effect.GetComponentsInChildren<Animator>(true)) { animator.enabled = false; }
        }
    }
}
