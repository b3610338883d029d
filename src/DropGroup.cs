/*
 * Names seven drop groups, one for each biome listed below.
 */
using BepInEx.Configuration;

namespace Runecarved;

internal enum DropGroup
{
    Meadows,
    BlackForest,
    Swamp,
    Mountain,
    Plains,
    Mistlands,
    Ashlands
}
