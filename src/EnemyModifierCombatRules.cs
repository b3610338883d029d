/*
 * Plain decision helpers for timers, shield replacement and summon cleanup that read no game
 * state.
 */
namespace Runecarved
{
    internal static class EnemyModifierCombatRules
    {
        internal static bool IntervalElapsed(long now, long start, int seconds)
        {
            // Ticks are 100 ns, so 3 seconds is 30,000,000; an unset or future start never counts.
            return start > 0 && now >= start && now - start >= seconds * 10000000L;
        }

        internal static bool ShouldReplaceShield(float currentRemaining, float candidate)
        {
            return candidate > currentRemaining;
        }

        internal static bool SummonConfirmedGone(bool serverChanged, bool exists, bool destroyed)
        {
            return !exists && (serverChanged || destroyed);
        }
    }
}
