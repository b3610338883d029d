/*
 * Plays a Goblin Shaman protection sound at a point for every peer. Play sends a routed RPC to
 * everybody (target 0), and each receiver's PlayLocal copies the "sfx" and "sfx_shield" children
 * of fx_shaman_protect to that point. Each copy has its camera shake switched off and is destroyed
 * once its longest clip can finish. Register must run before Play, or the RPC has no handler.
 */
using Jotunn.Utils;
using UnityEngine;

namespace Runecarved
{
    internal static class EnemyModifierCastSound
    {
        private const string SoundRpc = "Runecarved_EnemyCastSound";
        private const string SourcePrefab = "fx_shaman_protect";
        private static bool warnedMissingSound;

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<Vector3, bool>(SoundRpc, PlayLocal);
        }

        internal static void Play(Vector3 position, bool immediate = false)
        {
            if (ZRoutedRpc.instance == null)
            {
                Jotunn.Logger.LogWarning("Cannot play enemy cast sound: routed RPC is unavailable.");
                return;
            }
            // The immediate flag travels with the RPC, so every peer plays the same way.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, SoundRpc, position, immediate);
        }

        private static void PlayLocal(long sender, Vector3 position, bool immediate)
        {
            var source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(SourcePrefab) : null;
            if (source == null)
            {
                WarnMissingSound();
                return;
            }

            // Each child is copied separately. A missing child logs once and is skipped without
            // stopping the other.
            foreach (var childName in new[] { "sfx", "sfx_shield" })
            {
                var child = source.transform.Find(childName);
                var original = child != null ? child.GetComponent<ZSFX>() : null;
                if (original == null)
                {
                    WarnMissingSound();
                    continue;
                }

                var instance = Object.Instantiate(child.gameObject, position, Quaternion.identity);
                var sfx = instance.GetComponent<ZSFX>();
                var shaker = instance.GetComponent<CamShaker>();
                if (shaker != null) shaker.enabled = false;
                // With immediate set, the "sfx" copy turns off play-on-awake and is started by
                // hand. "sfx_shield" always keeps its own settings.
                if (immediate && childName == "sfx")
                {
                    sfx.m_playOnAwake = false;
                    sfx.Play();
                }
                // The lifetime covers the worst case of the longest clip at the lowest pitch, with
                // a floor of 1. For example, a max delay of 0.2, a 1.5 clip and a min pitch of 0.9
                // give 0.2 + 1.667 + 0.5 ≈ 2.37.
                var lifetime = 1f;
                foreach (var clip in sfx.m_audioClips)
                    if (clip != null) lifetime = Mathf.Max(lifetime, sfx.m_maxDelay + clip.length / Mathf.Max(0.01f, sfx.m_minPitch) + 0.5f);
                Object.Destroy(instance, lifetime);
            }
        }

        /// <summary>
        /// The flag is never reset, so the warning logs at most once per session.
        /// </summary>
        private static void WarnMissingSound()
        {
            if (!warnedMissingSound)
            {
                warnedMissingSound = true;
                Jotunn.Logger.LogWarning("Goblin Shaman protection sound is unavailable.");
            }
        }
    }
}
