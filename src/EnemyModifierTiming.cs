/*
 * Plain time comparisons for modifiers: an effect expires once elapsed time reaches its lifetime,
 * a repeat hit needs 1.0 since the last, and tarred time is measured against a fixed 10.
 */
using HarmonyLib;
using UnityEngine;

namespace Runecarved;

internal static class EnemyModifierTiming
{
    private const float TarredDuration = 10f;

    internal static bool IsExpired(double now, double created, double lifetime) =>
        now - created >= lifetime;
    internal static bool CanHit(double now, double previousHit) => now - previousHit >= 1.0;
    internal static float TarredElapsed(float duration) => duration - TarredDuration;
    internal static bool ShouldExtendTarred(float duration, float remaining) =>
        duration > 0f && remaining < TarredDuration;
}
