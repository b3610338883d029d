/*
 * Drives the engine frame by frame to check each boss modifier on Eikthyr. A console spawn places
 * one boss near a fresh player, and Wait then advances fixed 0.02 s frames while asserts read
 * summons, status effects and the binding barrier's ZDO values just before and just after each
 * expected moment. Hit applies blunt damage directly, whereas Attack starts a real attack and
 * measures the health lost over one Engine.Step, so player regeneration is switched off where
 * exact numbers matter. The tests share one world through the World collection, so any config
 * entry or cinematic flag a test changes is put back in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Runecarved.Tests;

/// <summary>Boss modifiers (J21) on Eikthyr fighting the local player over engine time.</summary>
[Collection("World")]
public class BossModifierTests
{
    /// <summary>
    /// GetStatusEffect takes the hash of an effect's name, so these stable hashes are the keys the
    /// asserts use.
    /// </summary>
    private static readonly int Immobilized = "Runecarved_BindingImmobilized".GetStableHashCode();
    private static readonly int Sundered = "Runecarved_Sundered".GetStableHashCode();

    /// <summary>spawn_mod's Eikthyr, moved to the offset from the player; its AI never attacks on its own.</summary>
    private static Humanoid SpawnBoss(Player player, string modifiers, Vector3 offset)
    {
        // Run returns the console's output lines, and only the last must confirm the spawn. Single
        // throws unless exactly one boss exists, so a boss left over in the shared world fails the
        // test here.
        Assert.StartsWith("Spawned 'Eikthyr' with boss modifiers", TestWorld.Run("spawn_mod Eikthyr " + modifiers).Last());
        var boss = (Humanoid)Character.GetAllCharacters().Single(c => c.IsBoss());
        // A million-second interval keeps the AI from attacking by itself, so every boss hit in
        // these tests comes from a StartAttack call in Attack.
        boss.GetComponent<MonsterAI>().m_attackInterval = 1e6f;
        boss.transform.position = player.transform.position + offset;
        return boss;
    }

    /// <summary>
    /// Rounds to whole 0.02 s frames: 29.9 s is 1495 frames and 0.2 s is 10. The asserts therefore
    /// bracket each deadline with 0.1 s on either side.
    /// </summary>
    private static void Wait(float seconds) => Engine.Frames(Mathf.RoundToInt(seconds / 0.02f));

    private static Character[] Of(string prefab) =>
        Character.GetAllCharacters().Where(c => Utils.GetPrefabName(c.gameObject) == prefab).ToArray();

    private static int Indicators() => Engine.FindAll<EnemySummonIndicator>().Count();

    private static void Hit(Character target, Character attacker, float damage, bool ranged = false)
    {
        // Only blunt damage, typed as a player hit. The ranged flag lets the Scaled test tell
        // ranged hits from melee hits.
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_blunt = damage }, m_ranged = ranged, m_hitType = HitData.HitType.PlayerHit };
        hit.SetAttacker(attacker);
        target.Damage(hit);
    }

    /// <summary>The health the attack took from its target in one frame.</summary>
    private static float Attack(Humanoid attacker, Character target, Character measured)
    {
        float before = measured.GetHealth();
        // The attack must start, or the assert fails. The single Step lets it land, and any health
        // regained in that frame would shrink the result.
        Assert.True(attacker.StartAttack(target, false));
        Engine.Step();
        return before - measured.GetHealth();
    }

    /// <summary>
    /// Matches a binding by the target ZDOID stored on its ZDO. FirstOrDefault gives null when the
    /// player has none, which the asserts rely on.
    /// </summary>
    private static BossModifierBinding Barrier(Player player) => Engine.FindAll<BossModifierBinding>()
        .FirstOrDefault(b => b.GetComponent<ZNetView>().GetZDO().GetZDOID("runecarved_binding_target") == player.GetZDOID());

    private static float BarrierHealth(Player player) => Barrier(player).GetComponent<ZNetView>().GetZDO().GetFloat("runecarved_binding_health");

    /// <summary>Steps until the player's barrier appears and returns the engine time it did.</summary>
    private static float AwaitBarrier(Player player)
    {
        // Allows up to 30 frames (0.6 s) past the caller's last wait. Time.time after the final
        // step is the start used for the next deadlines.
        for (int frame = 0; frame < 30 && Barrier(player) == null; frame++) Engine.Step();
        Assert.NotNull(Barrier(player));
        return Time.time;
    }

    [Fact]
    public void GuardedBossRaisesThreeHelpersInCombatAndRefillsThemAnIntervalAfterAllAreConfirmedGone()
    {
        Player player = TestWorld.NewPlayer();
        Humanoid boss = SpawnBoss(player, "guarded fire_ward", new Vector3(0f, 1f, 6f));

        // Summons are due 30 s into the fight. At 29.9 s there is no mark yet, and 0.2 s more
        // brings all three.
        Wait(29.9f);
        Assert.Equal(0, Indicators());
        Wait(0.2f);
        EnemySummonIndicator[] marks = Engine.FindAll<EnemySummonIndicator>().ToArray();
        Assert.Equal(3, marks.Length);
        // On the ground, 3 from the boss standing 1 above it.
        Assert.All(marks, m => Assert.Equal(0f, m.transform.position.y));
        Assert.All(marks, m => Assert.Equal(3f, Vector3.Distance(m.transform.position, boss.transform.position - Vector3.up), 2));
        Assert.Empty(Of("Greyling"));

        // Helpers rise about 2 s after their marks, at level 1 and flagged as lootless summons,
        // and the marks are then gone.
        Wait(2f);
        Character[] helpers = Of("Greyling");
        Assert.Equal(3, helpers.Length);
        Assert.All(helpers, h => Assert.Equal(1, h.GetLevel()));
        Assert.All(helpers, h => Assert.True(EnemyModifierSummoner.IsLootlessSummon(h)));
        Assert.Equal(0, Indicators());

        // While all three live, 40 s bring no extra helper. After one is killed, 35.1 s still
        // bring no replacement.
        Wait(40f);
        Assert.Equal(3, Of("Greyling").Length);
        Hit(helpers[0], player, 1000f);
        Wait(35.1f);
        Assert.Equal(2, Of("Greyling").Length);
        Hit(helpers[1], player, 1000f);
        Hit(helpers[2], player, 1000f);
        // Once the last two are dead, nothing shows for 29.9 s, and 5.2 s later all three are
        // back, the mark delay included.
        Wait(29.9f);
        Assert.Empty(Of("Greyling"));
        Assert.Equal(0, Indicators());
        Wait(5.2f);
        Assert.Equal(3, Of("Greyling").Length);
    }

    [Fact]
    public void SentryHelperLevelRisesAsTheBossWeakensAndDropsNoLoot()
    {
        Player player = TestWorld.NewPlayer();
        // Starred helpers roll modifiers of their own; one such as Caster would end the fight early.
        ConfigEntry<bool> allowed = Engine.FindAll<Runecarved>().Single().Config.Bind("Enemy Modifiers - Black Forest", "Greydwarf_Elite", true);
        bool wasAllowed = allowed.Value;
        try
        {
            allowed.Value = false;
            Sentry(player);
        }
        finally
        {
            allowed.Value = wasAllowed;
        }
    }

    private static void Sentry(Player player)
    {
        Humanoid boss = SpawnBoss(player, "sentry pierce_ironhide", new Vector3(0f, 0f, 12f));
        // The boss starts the sentry fight at 45% health, which decides the level of the first
        // sentry.
        Hit(boss, player, 275f);
        Assert.Equal(0.45f, boss.GetHealthPercentage(), 3);

        // The sentry appears between 59.9 s and 62.2 s at level 2. It is still the same single
        // sentry 61 s later, so none is added or replaced while it lives.
        Wait(59.9f);
        Assert.Empty(Of("Greydwarf_Elite"));
        Wait(2.3f);
        Character sentry = Assert.Single(Of("Greydwarf_Elite"));
        Assert.Equal(2, sentry.GetLevel());
        Wait(61f);
        Assert.Same(sentry, Assert.Single(Of("Greydwarf_Elite")));

        // The boss is lowered further first, and coins are counted after that and before the kill.
        // Any change after the kill is therefore the sentry's drop, and the assert requires none.
        // The Step lets the death take effect.
        Hit(boss, player, 125f);
        int coins = Engine.FindAll<ItemDrop>().Count(d => Utils.GetPrefabName(d.gameObject) == "Coins");
        Hit(sentry, player, 10000f);
        Engine.Step();
        Assert.Empty(Of("Greydwarf_Elite"));
        Assert.Equal(coins, Engine.FindAll<ItemDrop>().Count(d => Utils.GetPrefabName(d.gameObject) == "Coins"));

        // The replacement comes between 59.9 s and 65.1 s after the kill, now at level 3 for the
        // weaker boss.
        Wait(59.9f);
        Assert.Empty(Of("Greydwarf_Elite"));
        Wait(5.2f);
        Assert.Equal(3, Assert.Single(Of("Greydwarf_Elite")).GetLevel());
    }

    [Fact]
    public void SummonTimeCountsOnlyInCombatAndOnlyTheServersConfirmationFreesASlot()
    {
        Player player = TestWorld.NewPlayer();
        Humanoid boss = SpawnBoss(player, "guarded frost_ward", new Vector3(0f, 0f, 50f));
        // At 50 m the boss is not fighting, so 35 s bring neither marks nor helpers.
        Wait(35f);
        Assert.Equal(0, Indicators());
        Assert.Empty(Of("Greyling"));

        boss.transform.position = player.transform.position + new Vector3(0f, 0f, 6f);
        // Brought within 6 m, the count starts from zero: 29.9 s still show no mark, so the
        // earlier 35 s added nothing.
        Wait(29.9f);
        Assert.Equal(0, Indicators());
        Wait(2.3f);
        Character[] helpers = Of("Greyling");
        Assert.Equal(3, helpers.Length);

        // Replies naming another summon than the slot holds, or not confirming it gone, free nothing.
        TextWriter console = System.Console.Out;
        var log = new StringWriter();
        try
        {
            // Console output is captured so the waiting message can be counted, and the finally
            // restores it even if an RPC throws.
            System.Console.SetOut(log);
            for (int slot = 0; slot < 3; slot++)
            {
                // For each slot, the first reply confirms a ZDOID that no helper holds, and each
                // further reply names a helper but reports it not gone.
                ZRoutedRpc.instance.InvokeRoutedRPC("Runecarved_GuardResult", boss.GetZDOID(), slot, new ZDOID(ZNet.GetUID(), 999999u), true);
                foreach (Character helper in helpers)
                    ZRoutedRpc.instance.InvokeRoutedRPC("Runecarved_GuardResult", boss.GetZDOID(), slot, helper.GetZDOID(), false);
            }
        }
        finally
        {
            System.Console.SetOut(console);
        }
        // Assert.Single with a predicate requires exactly one matching line. After 35 s all three
        // helpers remain, so no reply freed a slot.
        Assert.Single(log.ToString().Split('\n'), line => line.Contains("Guarded is waiting for the server to confirm"));
        Wait(35f);
        Assert.Equal(3, Of("Greyling").Length);
    }

    [Fact]
    public void BindingWarnsForFiveSecondsThenHoldsThePlayerForFiveWhileEnemyMeleePassesThrough()
    {
        Player player = TestWorld.NewPlayer();
        // Regeneration is off so that the 13 measured by Attack is the hit alone.
        player.m_healthRegen = 0f;
        Humanoid boss = SpawnBoss(player, "binding armored", new Vector3(0f, 0f, 2f));

        Wait(24.9f);
        Assert.Null(Barrier(player));
        // Binding first comes 25 s into the fight. The time it appeared is the base for the waits
        // below.
        float start = AwaitBarrier(player);
        BoxCollider[] boxes = Barrier(player).GetComponents<BoxCollider>();
        // During the 5 s warning, the message is shown and all colliders stay off. The warning
        // particle colour is read through the main module, which reads the shared settings.
        Assert.Equal("You will be bound in 5 seconds!", player.GetMessages().Last());
        Assert.All(boxes, box => Assert.False(box.enabled));
        Assert.Equal(new Color(1f, 0.4f, 0.05f, 1f), Barrier(player).transform.Find("Runecarved_BindingWarning").GetComponent<ParticleSystem>().main.startColor.color);
        Wait(4.9f);
        Assert.Null(player.GetSEMan().GetStatusEffect(Immobilized));

        // At 5.1 s the hold starts: four colliders turn on, the player is immobilized, and the
        // warning child is removed.
        Wait(0.2f);
        Assert.Equal(4, boxes.Count(box => box.enabled));
        Assert.Equal("$se_immobilized", player.GetSEMan().GetStatusEffect(Immobilized).m_name);
        Assert.Null(Barrier(player).transform.Find("Runecarved_BindingWarning"));
        Assert.Equal(100f, BarrierHealth(player));
        // The boss's melee still deals 13 to the bound player and leaves the barrier at 100. One
        // player attack costs the barrier 35, from 100 to 65.
        Assert.Equal(13f, Attack(boss, player, player), 3);
        Assert.Equal(100f, BarrierHealth(player));
        Attack(player, boss, boss);
        Assert.Equal(65f, BarrierHealth(player));

        // Waits are measured from start, so frames spent in Attack do not shift them. The barrier
        // ends between 9.9 s and 10.1 s, and the next one comes 30 s after the first.
        Wait(start + 9.9f - Time.time);
        Assert.NotNull(Barrier(player));
        Wait(0.2f);
        Assert.Null(Barrier(player));
        Assert.Null(player.GetSEMan().GetStatusEffect(Immobilized));

        Wait(start + 29.9f - Time.time);
        Assert.Null(Barrier(player));
        Assert.Equal(start + 30f, AwaitBarrier(player), 1);
        // Destroying the barrier and stepping once leaves no barrier behind in the shared world.
        ZNetScene.instance.Destroy(Barrier(player).gameObject);
        Engine.Step();
    }

    [Fact]
    public void BindingBreaksUnderPlayerHitsWorthTheBossHealthAndEndsWithItsTarget()
    {
        Player player = TestWorld.NewPlayer();
        Humanoid boss = SpawnBoss(player, "binding fleeting", new Vector3(0f, 0f, 2f));
        Wait(24.9f);
        float start = AwaitBarrier(player);
        // A player attack during the warning does not lower the barrier.
        Attack(player, boss, boss);
        Assert.Equal(100f, BarrierHealth(player));

        // After the hold begins, two attacks take it from 100 to 30, at 35 each. The third would
        // take it below zero, and after one Step both the barrier and the immobilize effect are
        // gone.
        Wait(5.1f);
        Attack(player, boss, boss);
        Attack(player, boss, boss);
        Assert.Equal(30f, BarrierHealth(player));
        Attack(player, boss, boss);
        Engine.Step();
        Assert.Null(Barrier(player));
        Assert.Null(player.GetSEMan().GetStatusEffect(Immobilized));

        Wait(start + 29.9f - Time.time);
        AwaitBarrier(player);
        Wait(5.1f);
        Assert.NotNull(player.GetSEMan().GetStatusEffect(Immobilized));
        // Killing the bound player also removes the barrier and the effect after one step.
        Hit(player, boss, 1000f);
        Assert.True(player.IsDead());
        Engine.Step();
        Assert.Null(Barrier(player));
        Assert.Null(player.GetSEMan().GetStatusEffect(Immobilized));
    }

    [Fact]
    public void ScaledHalvesDamageUntilAMeleeHitLowersHealthAndAgainFifteenSecondsAfterIt()
    {
        Player player = TestWorld.NewPlayer();
        Humanoid boss = SpawnBoss(player, "scaled fleeting", new Vector3(0f, 0f, 6f));
        float Taken(float damage, bool ranged)
        {
            float before = boss.GetHealth();
            Hit(boss, player, damage, ranged);
            return before - boss.GetHealth();
        }

        // A ranged 40 costs 20 while halved. A melee hit of 0 lowers no health, so halving goes
        // on. A melee 40 is still halved to 20 but ends the halving, and the next ranged 40 costs
        // the full 40.
        Assert.Equal(20f, Taken(40f, ranged: true));
        Assert.Equal(0f, Taken(0f, ranged: false));
        Assert.Equal(20f, Taken(40f, ranged: true));
        Assert.Equal(20f, Taken(40f, ranged: false));
        Assert.Equal(40f, Taken(40f, ranged: true));
        // Halving returns 15 s after that melee hit: at 14.9 s a hit still costs 40, and at 15.1 s
        // it costs 20.
        Wait(14.9f);
        Assert.Equal(40f, Taken(40f, ranged: true));
        Wait(0.2f);
        Assert.Equal(20f, Taken(40f, ranged: true));
    }

    [Fact]
    public void FrenzyBelowFortyPercentHealthMovesAndHitsAQuarterHarder()
    {
        Player player = TestWorld.NewPlayer();
        player.m_healthRegen = 0f;
        Humanoid boss = SpawnBoss(player, "frenzy fire_ward", new Vector3(0f, 0f, 2f));

        // Since the 305 in total leave 0.39, the maximum health is 500. The first 295 leave 0.41,
        // just above 40%, so speed and damage stay normal until the next 10.
        Hit(boss, player, 295f);
        Assert.Equal(1f, boss.GetAttackSpeedFactorMovement());
        // 20 pierce against 7 armour leaves 13; frenzied, 25 leaves 18.
        Assert.Equal(13f, Attack(boss, player, player), 3);
        Hit(boss, player, 10f);
        Assert.Equal(0.39f, boss.GetHealthPercentage(), 3);
        Assert.Equal(1.25f, boss.GetAttackSpeedFactorMovement());
        Assert.Equal(18f, Attack(boss, player, player), 3);
    }

    [Fact]
    public void SunderingHitHalvesBodyArmourForFifteenSecondsAndARepeatHitRestartsIt()
    {
        Player player = TestWorld.NewPlayer();
        player.m_healthRegen = 0f;
        Humanoid boss = SpawnBoss(player, "sundering fire_ward", new Vector3(0f, 0f, 2f));
        bool playing = CinematicsManager.IsPlaying();
        try
        {
            // While a cinematic plays, the hit still lands for 13 but no Sundered effect follows.
            // The prior flag is restored in finally.
            CinematicsManager.SetPlaying(true);
            Assert.Equal(13f, Attack(boss, player, player), 3);
            Assert.Null(player.GetSEMan().GetStatusEffect(Sundered));
        }
        finally
        {
            CinematicsManager.SetPlaying(playing);
        }

        // Outside the cinematic, the same hit deals 13 and then halves body armour from 7 to 3.5
        // for 15 s.
        Assert.Equal(13f, Attack(boss, player, player), 3);
        Assert.Equal(3.5f, player.GetBodyArmor());
        Assert.Equal(15f, player.GetSEMan().GetStatusEffect(Sundered).GetRemaningTime(), 1);
        Wait(10f);
        Assert.Equal(5f, player.GetSEMan().GetStatusEffect(Sundered).GetRemaningTime(), 1);
        // 20 pierce against the halved 3.5 armour leaves 16.5, and the effect starts over.
        Assert.Equal(16.5f, Attack(boss, player, player), 3);
        Assert.Equal(15f, player.GetSEMan().GetStatusEffect(Sundered).GetRemaningTime(), 1);
        // The restarted 15 s end between 14.9 s and 15.1 s, after which the effect is gone and
        // armour is 7 again.
        Wait(14.9f);
        Assert.Equal(3.5f, player.GetBodyArmor());
        Wait(0.2f);
        Assert.Null(player.GetSEMan().GetStatusEffect(Sundered));
        Assert.Equal(7f, player.GetBodyArmor());
    }
}
