/*
 * Groups enemy modifiers; spawn_mod completion hides Boss-group ones until a known enemy prefab is
 * typed.
 */
using BepInEx.Configuration;

namespace Runecarved;

internal enum EnemyModifierGroup
{
    Enemy,
    Shared,
    Boss
}
