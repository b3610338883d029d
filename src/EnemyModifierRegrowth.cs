/*
 * Heals an enemy in whole-second steps by the sum of its modifiers' regeneration rates, each a
 * fraction of max health per second. Update is static and is called each fixed update with dt. It
 * keeps a per-character elapsed timer in a component that it adds only the first time healing is
 * actually needed.
 */
using UnityEngine;

namespace Runecarved
{
    internal sealed class EnemyModifierRegrowth : MonoBehaviour
    {
        private float elapsed;

        internal static void Update(Character character, float dt)
        {
            EnemyModifierRegrowth state = character.GetComponent<EnemyModifierRegrowth>();
            float ratePerSecond = 0f;
            // Only the owner heals, so on other peers the rate stays 0 and nothing happens.
            if (character.IsOwner() && !character.IsDead())
            {
                foreach (EnemyModifierDefinition modifier in EnemyModifiers.GetModifiers(character))
                {
                    ratePerSecond += modifier.RegenerationRate;
                }
            }

            // Resetting the timer here stops leftover fractions from carrying into the next bout
            // of healing.
            if (ratePerSecond <= 0f || character.GetHealth() >= character.GetMaxHealth())
            {
                if (state != null)
                {
                    state.elapsed = 0f;
                }
                return;
            }

            if (state == null)
            {
                state = character.gameObject.AddComponent<EnemyModifierRegrowth>();
            }

            state.elapsed += dt;
            if (state.elapsed >= 1f)
            {
                // For example, elapsed 2.3 with max health 100 and rate 0.01 heals 100 × 0.01 × 2
                // = 2 and keeps 0.3 for later.
                float wholeSeconds = Mathf.Floor(state.elapsed);
                state.elapsed -= wholeSeconds;
                character.Heal(character.GetMaxHealth() * ratePerSecond * wholeSeconds, false);
            }
        }
    }
}
