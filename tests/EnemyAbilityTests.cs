/*
 * Runs enemy modifiers in a live test world and checks their effects on health, status effects,
 * projectiles and ZDO fields. Modded assigns modifiers through the catalog and
 * EnemyModifiers.TryAssign. Where the mod's full spawn path is wanted, the spawn_mod console
 * command is used instead. Time moves by Engine steps and frames, 50 to a second. Shield and
 * summon state is kept in ZDO keys starting "runecarved_", which the tests read and also write to
 * act out owner changes and older saved data. Config entries changed by a test get their old value
 * back in finally. The last two tests call the rule helpers directly with plain numbers.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Runecarved.Tests;

[Collection("World")]
public class EnemyAbilityTests
{
    /// <summary>A creature of the prefab at the position with the modifiers, through the mod's own assignment.</summary>
    private static Character Modded(string prefab, Vector3 position, params string[] ids)
    {
        Character character = TestWorld.Spawn<Character>(prefab, position);
        // The bool from TryGet is not checked; the assertion on TryAssign, with its error text as
        // the message, is what fails the test on a bad id or combination.
        var modifiers = ids.Select(id => { EnemyModifierCatalog.TryGet(id, out EnemyModifierDefinition d); return d; }).ToList();
        Assert.True(EnemyModifiers.TryAssign(character, modifiers, out string error), error);
        return character;
    }

    private static void Bare(Player player)
    {
        // Strips all worn armour so the expected damage numbers aren't reduced by armour.
        foreach (ItemDrop.ItemData item in new[] { player.m_helmetItem, player.m_chestItem, player.m_legItem, player.m_shoulderItem }) player.UnequipItem(item);
    }

    private static void StepUntil(System.Func<bool> done, int limit = 2000)
    {
        // Steps until the condition holds or the limit runs out (2000 steps, 40 s); the closing
        // assert fails the test if it never held.
        for (int i = 0; i < limit && !done(); i++) Engine.Step();
        Assert.True(done());
    }

    private static HitData Hit(Character attacker, HitData.HitType type, HitData.DamageTypes damage)
    {
        // A fixed forward direction; no blockable or dodgeable flags are set on these hits.
        var hit = new HitData { m_damage = damage, m_hitType = type, m_dir = Vector3.forward };
        hit.SetAttacker(attacker);
        return hit;
    }

    /// <summary>
    /// Config of the plugin component on the BepInEx manager object; Bind returns the existing
    /// entry when that section and key are already bound.
    /// </summary>
    private static BepInEx.Configuration.ConfigFile Config() => BepInEx.Bootstrap.Chainloader.ManagerObject.GetComponent<Runecarved>().Config;

    private static ZDO Zdo(Character character) => character.GetComponent<ZNetView>().GetZDO();

    // J17: a modified enemy's own attack, over engine time, hits harder and staggers.
    [Fact]
    public void EnemyAttackCarriesInfusionAndShattersThePlayer()
    {
        Player player = TestWorld.NewPlayer();
        Bare(player);
        float health = player.GetHealth();
        // spawn_mod prints a single line naming the prefab, its stars and the assigned modifiers.
        Assert.Equal("Spawned 'Greydwarf' with 2 star(s): fire_infusion, shattering.", TestWorld.Run("spawn_mod Greydwarf fire_infusion shattering").Single());
        StepUntil(() => player.GetHealth() < health);
        Assert.Equal(health - 12.5f, player.GetHealth(), 3);
        // One real enemy hit leaves exactly one stagger on the bare player.
        Assert.Equal(1, player.GetStaggerCount());
    }

    // J17: damage taken is cut by wards and armored, multiplied together; the caller's hit is untouched.
    [Fact]
    public void WardAndArmoredCutOnlyTheirDamageAndStack()
    {
        Player player = TestWorld.NewPlayer();
        Character greydwarf = Modded("Greydwarf", new Vector3(0f, 0f, 60f), "fire_ward", "armored");
        HitData hit = Hit(player, HitData.HitType.PlayerHit, new HitData.DamageTypes { m_fire = 40f, m_blunt = 40f });
        greydwarf.Damage(hit);
        // From 120 health the 40 fire is taken as 15 and the 40 blunt as 30.
        Assert.Equal(120f - 15f - 30f, greydwarf.GetHealth(), 3);
        Assert.Equal(80f, hit.GetTotalDamage());
    }

    // J17: every infusion adds a quarter of the enemy hit's own total, on every kind of target, and
    // only to enemy hits.
    [Fact]
    public void InfusionsAddAQuarterOfEnemyHitsToStructuresToo()
    {
        TestWorld.NewPlayer();
        Character greydwarf = Modded("Greydwarf", new Vector3(0f, 0f, 60f), "poison_infusion", "frost_infusion");
        // A bare object carrying both structure components takes the infused hits.
        var wall = new GameObject("wall", typeof(WearNTear), typeof(Destructible));
        try
        {
            HitData hit = Hit(greydwarf, HitData.HitType.EnemyHit, new HitData.DamageTypes { m_slash = 40f });
            wall.GetComponent<WearNTear>().Damage(hit);
            wall.GetComponent<Destructible>().Damage(Hit(greydwarf, HitData.HitType.PlayerHit, new HitData.DamageTypes { m_slash = 40f }));
            // 40 slash plus two infusions of a quarter each, 10 + 10, takes 60 from 100.
            Assert.Equal(100f - 60f, wall.GetComponent<WearNTear>().m_health, 3);
            // The same blow typed as a PlayerHit gets no infusion, so the Destructible loses only
            // the 40.
            Assert.Equal(10f - 40f, wall.GetComponent<Destructible>().m_health, 3);
            Assert.Equal(40f, hit.GetTotalDamage());
        }
        finally
        {
            Object.DestroyImmediate(wall);
        }
    }

    // J17: tar and stagger follow only real enemy hits on the player; tar starts at the game's time
    // and is topped back up to ten seconds once it runs below.
    [Fact]
    public void TarAndStaggerFollowOnlyEnemyHitsOnThePlayer()
    {
        Player player = TestWorld.NewPlayer();
        Character greydwarf = Modded("Greydwarf", new Vector3(0f, 0f, 60f), "tarred", "shattering");
        Character greyling = TestWorld.Spawn<Character>("Greyling", new Vector3(0f, 0f, 62f));
        HitData Slash(HitData.HitType type = HitData.HitType.EnemyHit) => Hit(greydwarf, type, new HitData.DamageTypes { m_slash = 5f });
        StatusEffect Tar(Character c) => c.GetSEMan().GetStatusEffect(SEMan.s_statusEffectTared);

        // A PlayerHit on the player and an enemy hit on another creature both leave no tar and no
        // stagger.
        player.Damage(Slash(HitData.HitType.PlayerHit));
        greyling.Damage(Slash());
        Assert.Null(Tar(player));
        Assert.Null(Tar(greyling));
        Assert.Equal(0, player.GetStaggerCount() + greyling.GetStaggerCount());

        HitData heavy = Slash();
        heavy.m_staggerMultiplier = 100f;
        player.Damage(heavy);
        // The first real enemy hit on the player tars for 12 s, while the stagger count stays 0
        // even with a stagger multiplier of 100.
        Assert.Equal(12f, Tar(player).GetRemaningTime(), 3);
        Assert.Equal(0, player.GetStaggerCount());

        Engine.Frames(150);
        // 150 frames, 3 s, later the 12 s tar is under 10 s.
        Assert.True(Tar(player).GetRemaningTime() < 10f);
        player.Damage(Slash());
        // The next hit tops it back up to exactly 10 s, and this one staggers.
        Assert.Equal(10f, Tar(player).GetRemaningTime(), 3);
        Assert.Equal(1, player.GetStaggerCount());

        // While a cinematic plays, the enemy hit adds no stagger.
        CinematicsManager.SetPlaying(true);
        try
        {
            player.Damage(Slash());
        }
        finally
        {
            CinematicsManager.SetPlaying(false);
        }
        Assert.Equal(1, player.GetStaggerCount());
    }

    // J17: fleeting speeds a plain Character and a Humanoid, and stacks with frenzy only below 40%
    // health (frenzy's hits are in BossModifierTests).
    [Fact]
    public void FleetingSpeedsCreaturesAndStacksWithFrenzyBelowFortyPercent()
    {
        TestWorld.NewPlayer();
        Character eikthyr = Modded("Eikthyr", new Vector3(0f, 0f, 60f), "frenzy", "fleeting");
        // Boars are bound with a default of false here, so the entry is switched on just long
        // enough for the assignment and then restored.
        BepInEx.Configuration.ConfigEntry<bool> boars = Config().Bind("Enemy Modifiers - Meadows", "Boar", false);
        bool allowed = boars.Value;
        boars.Value = true;
        Character boar;
        try
        {
            boar = Modded("Boar", new Vector3(0f, 0f, 65f), "fleeting");
        }
        finally
        {
            boars.Value = allowed;
        }
        // Fleeting alone speeds the boar to 1.25.
        Assert.Equal(1.25f, boar.GetAttackSpeedFactorMovement(), 4);

        eikthyr.SetHealth(eikthyr.GetMaxHealth() * 0.4f);
        // At exactly 40% health only fleeting applies; just below, frenzy stacks on it: 1.25 ×
        // 1.25 = 1.5625.
        Assert.Equal(1.25f, eikthyr.GetAttackSpeedFactorMovement(), 4);
        eikthyr.SetHealth(eikthyr.GetMaxHealth() * 0.39f);
        Assert.Equal(1.5625f, eikthyr.GetAttackSpeedFactorMovement(), 4);
    }

    // J18: an enemy's own projectile attack, over engine time, fires four spread shots and faster.
    [Fact]
    public void RangedEnemyShootsAVolleyOfQuickshots()
    {
        TestWorld.NewPlayer();
        Assert.Equal("Spawned 'Draugr_Ranged' with 2 star(s): volley, quickshot.", TestWorld.Run("spawn_mod Draugr_Ranged volley quickshot").Single());
        Character draugr = Character.GetAllCharacters().Single(c => !c.IsPlayer());
        List<Projectile> Shots() => Engine.FindAll<Projectile>().Where(p => p.GetOwner() == draugr).ToList();
        StepUntil(() => Shots().Count > 0);

        List<Vector3> shots = Shots().Select(p => p.GetVelocity()).ToList();
        // The normal shot plus four spread shots, all at the quickened speed of 30.
        Assert.Equal(5, shots.Count);
        Assert.All(shots, v => Assert.Equal(30f, v.magnitude, 3));
        // Signed yaw in whole degrees from a to b in the horizontal plane, from the cross and dot
        // of their x and z parts. The expected -20..20 list only fits if the first shot found is
        // the centre one.
        double Turn(Vector3 a, Vector3 b) => System.Math.Round(System.Math.Atan2(a.z * b.x - a.x * b.z, a.x * b.x + a.z * b.z) * 180.0 / System.Math.PI);
        Assert.Equal(new[] { -20.0, -10.0, 0.0, 10.0, 20.0 }, shots.Select(v => Turn(shots[0], v)).OrderBy(a => a));
        Shots().ForEach(p => ZNetScene.instance.Destroy(p.gameObject));
    }

    // J18: regrowth pays whole seconds only, and time spent at full health is not saved up.
    [Fact]
    public void RegrowthHealsPerWholeSecondAndDropsPartialTimeAtFullHealth()
    {
        TestWorld.NewPlayer();
        Character troll = Modded("Troll", new Vector3(0f, 0f, 100f), "regrowth");
        troll.SetHealth(600f);
        // 49 frames is just under a second, so no heal yet; two more frames pass the second and
        // pay 2% of the 1200 maximum, 24.
        Engine.Frames(49);
        Assert.Equal(600f, troll.GetHealth());
        Engine.Frames(2);
        Assert.Equal(600f + 1200f * 0.02f, troll.GetHealth(), 3);

        // Half a second builds up, then a step at full health drops it: 30 more frames after
        // health is lowered again pay nothing.
        Engine.Frames(25);
        troll.SetHealth(troll.GetMaxHealth());
        Engine.Step();
        troll.SetHealth(600f);
        Engine.Frames(30);
        Assert.Equal(600f, troll.GetHealth());
    }

    // J18: fire patches burn the local player in reach once a second per source enemy, then expire.
    [Fact]
    public void FiretreadPatchesBurnOncePerSecondAndExpire()
    {
        Player player = TestWorld.NewPlayer();
        Bare(player);
        // Natural regen is off so only patch burns change the player's health.
        player.m_healthRegen = 0f;
        Character greydwarf = Modded("Greydwarf", new Vector3(10f, 0f, 0f), "firetread");
        // The long attack interval keeps the greydwarf from attacking, so only its patches do
        // damage.
        greydwarf.GetComponent<MonsterAI>().m_attackInterval = 1000f;
        List<EnemyModifierFiretread> Patches() => Engine.FindAll<EnemyModifierFiretread>().ToList();
        Engine.Step();
        // No patch is left while it stands at its start point, 10 m off.
        Assert.Empty(Patches());

        // Moved next to the player twice, 13 frames apart: two patches, yet the player is burned
        // only once for 8.
        greydwarf.transform.position = new Vector3(1f, 0f, 0f);
        Engine.Frames(13);
        greydwarf.transform.position = new Vector3(1f, 0f, 0.5f);
        Engine.Frames(13);
        Assert.Equal(2, Patches().Count);
        float health = player.GetHealth();
        Assert.Equal(player.GetMaxHealth() - 8f, health, 3);

        // 36 frames later there is still no second burn; 4 frames more bring the next 8.
        Engine.Frames(36);
        Assert.Equal(health, player.GetHealth());
        Engine.Frames(4);
        Assert.Equal(health - 8f, player.GetHealth(), 3);

        // 400 frames, 8 s, later every patch has expired.
        Engine.Frames(400);
        Assert.Empty(Patches());
    }

    // J18: healer heals nearby allies (itself included) over eight ticks; caster throws the
    // shaman's fireball at the player; both come 8 s into combat.
    [Fact]
    public void HealerHealsAlliesOverTimeAndCasterThrowsAFireball()
    {
        Player player = TestWorld.NewPlayer();
        Bare(player);
        player.m_healthRegen = 0f;
        Character healer = Modded("Greydwarf", new Vector3(0f, 0f, 10f), "healer", "caster");
        Character troll = TestWorld.Spawn<Character>("Troll", new Vector3(0f, 0f, 13f));
        Character far = TestWorld.Spawn<Character>("Troll", new Vector3(0f, 0f, 16f));
        // The troll 3 m from the healer, the healer itself and the troll 6 m away are all hurt so
        // any healing shows.
        troll.SetHealth(100f);
        far.SetHealth(100f);
        healer.SetHealth(60f);
        float start = Time.time;
        StepUntil(() => Engine.FindAll<Projectile>().Any(p => p.GetOwner() == healer));
        // The fireball leaves 8 s into combat, within one tenth of a second.
        Assert.InRange(Time.time - start, 8f, 8.1f);

        Projectile fireball = Engine.FindAll<Projectile>().Single(p => p.GetOwner() == healer);
        Assert.Equal("GoblinShaman_projectile_fireball(Clone)", fireball.name);
        // It flies straight at the player, 20 a second along -z.
        Assert.Equal(new Vector3(0f, 0f, -20f), fireball.GetVelocity());
        EnemyModifierCombatAbilities visual = Engine.FindAll<EnemyModifierCombatAbilities>().Single();
        Assert.Equal(2, visual.GetComponentsInChildren<ParticleSystem>().Length);

        Engine.Frames(30);
        // The fireball takes 60 from the bare player with regen off.
        Assert.Equal(player.GetMaxHealth() - 60f, player.GetHealth(), 3);
        // The first of eight ticks gives 4.5; after eight the troll and the healer have each
        // gained 36, and the far troll none.
        Assert.Equal(100f + 4.5f, troll.GetHealth(), 3);
        Engine.Frames(180);
        Assert.Equal(100f + 36f, troll.GetHealth(), 3);
        Assert.Equal(60f + 36f, healer.GetHealth(), 3);
        Assert.Equal(100f, far.GetHealth());
        // The visual component is gone once the heal has run.
        Assert.Empty(Engine.FindAll<EnemyModifierCombatAbilities>());
    }

    /// <summary>
    /// The enemy shield looked up by the stable hash of its name, or null when absent or not an
    /// SE_Shield.
    /// </summary>
    private static SE_Shield Shield(Character character) =>
        character.GetSEMan().GetStatusEffect("Runecarved_EnemyShield".GetStableHashCode()) as SE_Shield;

    /// <summary>
    /// Counts playing "sfx(Clone)" sounds within 1 cm of the character, which marks a started
    /// wind-up.
    /// </summary>
    private static int CastSounds(Character character) => Engine.FindAll<ZSFX>()
        .Count(s => s.name == "sfx(Clone)" && s.IsPlaying() && Vector3.Distance(s.transform.position, character.transform.position) < 0.01f);

    // J18: shielded winds up (with the cast sound) after 7 s unhurt and shields itself for 40 s with a
    // fifth of its max health; the shield absorbs hits, keeps its remainder in the ZDO and is rebuilt
    // from it after an owner change.
    [Fact]
    public void ShieldedEnemyShieldsItselfAndKeepsItsShieldThroughAnOwnerChange()
    {
        Player player = TestWorld.NewPlayer();
        Character greydwarf = Modded("Greydwarf", new Vector3(0f, 0f, 100f), "shielded");
        // 340 frames is 6.8 s, under the 7 s unhurt, so no wind-up yet.
        Engine.Frames(340);
        Assert.Equal(0, CastSounds(greydwarf));
        StepUntil(() => CastSounds(greydwarf) == 1);
        // 2.8 s into the wind-up the shield is still absent.
        Engine.Frames(140);
        Assert.Null(Shield(greydwarf));
        StepUntil(() => Shield(greydwarf) != null);
        Assert.Equal(16f, Shield(greydwarf).GetTotalAbsorbDamage());
        Assert.Equal(40f, Shield(greydwarf).m_ttl);

        greydwarf.Damage(Hit(player, HitData.HitType.PlayerHit, new HitData.DamageTypes { m_slash = 10f }));
        // The 10 slash is fully absorbed, so health stays at its maximum of 80 and the shield's
        // remainder, 6, is stored in the ZDO.
        Assert.Equal(80f, greydwarf.GetHealth());
        Assert.Equal(6f, Zdo(greydwarf).GetFloat("runecarved_shield_health"), 3);

        // With the ZDO owned by another id, one fixed update removes the local shield; once
        // ownership returns, a step rebuilds it from the stored 6 with a ttl just under 40 s.
        Zdo(greydwarf).SetOwner(2002L);
        greydwarf.CustomFixedUpdate(0.02f);
        Assert.Null(Shield(greydwarf));
        Zdo(greydwarf).SetOwner(ZNet.GetUID());
        Engine.Step();
        Assert.Equal(6f, Shield(greydwarf).GetTotalAbsorbDamage(), 3);
        Assert.InRange(Shield(greydwarf).m_ttl, 39.9f, 39.99f);

        greydwarf.Damage(Hit(player, HitData.HitType.PlayerHit, new HitData.DamageTypes { m_slash = 10f }));
        // 10 slash against the 6 left lets 4 through, 80 to 76, and the spent shield is gone after
        // the next step.
        Assert.Equal(76f, greydwarf.GetHealth(), 3);
        Engine.Step();
        Assert.Null(Shield(greydwarf));
    }

    // J18: a hit during the wind-up cancels it; an expired shield is not rebuilt from its stored
    // health, and the enemy winds up again.
    [Fact]
    public void ShieldWindUpIsCancelledByAHitAndAnExpiredShieldStaysGone()
    {
        Player player = TestWorld.NewPlayer();
        Character greydwarf = Modded("Greydwarf", new Vector3(0f, 0f, 110f), "shielded");
        StepUntil(() => CastSounds(greydwarf) == 1);
        // A hit during the wind-up cancels it: 4 s later there is still no shield.
        greydwarf.Damage(Hit(player, HitData.HitType.PlayerHit, new HitData.DamageTypes { m_slash = 1f }));
        Engine.Frames(200);
        Assert.Null(Shield(greydwarf));

        StepUntil(() => Shield(greydwarf) != null);
        // 1990 frames, 39.8 s, still shielded; 20 more pass 40 s and the shield expires.
        Engine.Frames(1990);
        Assert.NotNull(Shield(greydwarf));
        Engine.Frames(20);
        Assert.Null(Shield(greydwarf));
        // The ZDO still holds 16 after expiry, yet over 20 steps the shield is not rebuilt from
        // it, and a new wind-up sound has begun.
        Assert.Equal(16f, Zdo(greydwarf).GetFloat("runecarved_shield_health"));
        for (int i = 0; i < 20; i++)
        {
            Engine.Step();
            Assert.Null(Shield(greydwarf));
        }
        Assert.Equal(1, CastSounds(greydwarf));
    }

    // J18: bulwark shields its allies within 5 m and itself every 15 s (12 s wait and a 3 s wind-up
    // with the cast sound), only in combat; a stronger shield stays, a weaker remainder is replaced.
    [Fact]
    public void BulwarkShieldsAlliesEveryFifteenSeconds()
    {
        Player player = TestWorld.NewPlayer(new Vector3(200f, 0f, 0f));
        Character bulwark = Modded("Greydwarf", new Vector3(200f, 0f, 10f), "bulwark");
        Character troll = TestWorld.Spawn<Character>("Troll", new Vector3(202f, 0f, 10f));
        Character greyling = TestWorld.Spawn<Character>("Greyling", new Vector3(198f, 0f, 10f));
        Character distant = TestWorld.Spawn<Character>("Greyling", new Vector3(200f, 0f, 16f));
        // A second bulwark 50 m away never enters combat and never shields.
        Character idle = Modded("Greydwarf", new Vector3(200f, 0f, 60f), "bulwark");
        // The greyling already has a shaman shield, and it ends without this bulwark's shield.
        greyling.GetSEMan().AddStatusEffect("GoblinShaman_shield".GetStableHashCode());
        float start = Time.time;
        StepUntil(() => CastSounds(bulwark) == 1);
        // The first wind-up starts 12 s into combat.
        Assert.InRange(Time.time - start, 12f, 12.1f);
        // 2.8 s into the 3 s wind-up nothing yet; 20 frames later the troll and the bulwark hold
        // 16 each, and the greyling 6 m away does not.
        Engine.Frames(140);
        Assert.Null(Shield(troll));
        Engine.Frames(20);
        Assert.Equal(16f, Shield(troll).GetTotalAbsorbDamage());
        Assert.Equal(16f, Shield(bulwark).GetTotalAbsorbDamage());
        Assert.Null(Shield(greyling));
        Assert.Null(Shield(distant));
        Assert.Null(Shield(idle));

        troll.Damage(Hit(player, HitData.HitType.PlayerHit, new HitData.DamageTypes { m_slash = 10f }));
        Assert.Equal(10f, Shield(troll).GetAbsorbedDamage());
        // 730 frames, 14.6 s, on the damaged shield keeps its 10 absorbed; 20 frames more reach 15
        // s and a fresh shield replaces the weaker remainder.
        Engine.Frames(730);
        Assert.Equal(10f, Shield(troll).GetAbsorbedDamage());
        Engine.Frames(20);
        Assert.Equal(0f, Shield(troll).GetAbsorbedDamage());
    }

    // J18: summoner raises indicators, then zero-star copies up to its configured count that drop no
    // loot; a new cycle starts only after the server confirms every summon gone.
    [Fact]
    public void SummonerRaisesLootlessCopiesAndRefillsOnlyConfirmedSlots()
    {
        Player player = TestWorld.NewPlayer(new Vector3(300f, 0f, 0f));
        // The summon count for greydwarfs is set to 2 and restored in finally.
        BepInEx.Configuration.ConfigEntry<int> count = Config().Bind("Enemy Modifiers - Summoner", "Greydwarf", 3);
        int configured = count.Value;
        count.Value = 2;
        try
        {
            Character summoner = Modded("Greydwarf", new Vector3(300f, 0f, 15f), "summoner");
            // Summons are every living character other than the summoner and the player.
            List<Character> Summons() => Character.GetAllCharacters().Where(c => c != summoner && c != player && !c.IsDead()).ToList();
            float start = Time.time;
            StepUntil(() => Engine.FindAll<EnemySummonIndicator>().Any());
            Assert.InRange(Time.time - start, 15f, 15.1f);
            // At 15 s two indicators with particle systems appear, one per summon.
            Assert.Equal(2, Engine.FindAll<EnemySummonIndicator>().Count(i => i.GetComponentInChildren<ParticleSystem>() != null));
            Engine.Step();
            Assert.Equal(1, CastSounds(summoner));
            StepUntil(() => Summons().Count == 2);
            Assert.InRange(Time.time - start, 17f, 17.1f);
            // Zero-star copies report level 1.
            Assert.All(Summons(), s => Assert.Equal(1, s.GetLevel()));

            Character killed = Summons()[0], unloaded = Summons()[1];
            Vector3 grave = killed.transform.position;
            ZDO unloadedZdo = Zdo(unloaded);
            // One summon is killed, the other unloaded by destroying only its game object so its
            // ZDO remains; no drop lands within 2 m of the dead one.
            killed.Damage(Hit(player, HitData.HitType.PlayerHit, new HitData.DamageTypes { m_slash = 1000f }));
            Object.Destroy(unloaded.gameObject);
            Engine.Step();
            Assert.DoesNotContain(Engine.FindAll<ItemDrop>(), d => Vector3.Distance(d.transform.position, grave) < 2f);

            // 22 s later none are alive but no new cycle has started, as the unloaded summon's ZDO
            // is still there.
            Engine.Frames(1100);
            Assert.Empty(Summons());

            // Destroying that ZDO confirms it gone, and two new summons follow within 17 to 20.1
            // s.
            ZDOMan.instance.DestroyZDO(unloadedZdo);
            start = Time.time;
            StepUntil(() => Summons().Count == 2);
            Assert.InRange(Time.time - start, 17f, 20.1f);
        }
        finally
        {
            count.Value = configured;
        }
    }

    // Summoner slot migration: an old ZDO's slots inherit its single server id; a summon recorded
    // under an earlier server counts as gone once its ZDO is missing, one under this server only
    // once the server has it as destroyed.
    [Fact]
    public void MigratedSummonerSlotsClearOnlyWhenConfirmedGone()
    {
        TestWorld.NewPlayer(new Vector3(400f, 0f, 0f));
        // Writes an older single-server record: count 1, one server id, a slot 0 id that no ZDO
        // has and a slot 1 id.
        ZDO Legacy(float x, long server)
        {
            ZDO zdo = Zdo(Modded("Greydwarf", new Vector3(x, 0f, 100f), "summoner"));
            zdo.Set("runecarved_summon_count", 1);
            zdo.Set("runecarved_summon_server", server);
            zdo.Set("runecarved_summon_id_0", new ZDOID(server, 900000u + (uint)x));
            zdo.Set("runecarved_summon_id_1", new ZDOID(server, 1u));
            return zdo;
        }
        ZDO current = Legacy(400f, ZNet.GetUID()), earlier = Legacy(410f, 2002L);
        Engine.Step();

        // After one step, the record from server 2002 gets per-slot server ids, and its missing
        // slot 0 is cleared at once, since the server differs.
        Assert.Equal(2002L, earlier.GetLong("runecarved_summon_slot_server_0"));
        Assert.Equal(ZDOID.None, earlier.GetZDOID("runecarved_summon_id_0"));
        Assert.Equal(ZDOID.None, current.GetZDOID("runecarved_summon_id_1"));
        // Under this server the missing summon stays recorded and the summoner waits for its
        // death.
        ZDOID missing = current.GetZDOID("runecarved_summon_id_0");
        Assert.NotEqual(ZDOID.None, missing);
        Assert.True(current.GetBool("runecarved_summon_waiting_death"));

        // Once the server has the ZDO as destroyed, the slot is cleared between 2.8 and 3.2 s
        // later.
        ZDOMan.instance.HandleDestroyedZDO(missing);
        Engine.Frames(140);
        Assert.Equal(missing, current.GetZDOID("runecarved_summon_id_0"));
        Engine.Frames(20);
        Assert.Equal(ZDOID.None, current.GetZDOID("runecarved_summon_id_0"));
    }

    [Fact]
    public void CombatRulesCountWholeIntervalsReplaceOnlyWeakerShieldsAndConfirmMissingSummons()
    {
        // Ticks of 10,000,000 a second; start is 5000 s.
        const long start = 5000L * 10000000L, second = 10000000L;
        // Exactly 7 s counts as elapsed, one tick short does not; a zero start or a time before
        // start never does.
        Assert.True(EnemyModifierCombatRules.IntervalElapsed(start + 7 * second, start, 7));
        Assert.False(EnemyModifierCombatRules.IntervalElapsed(start + 7 * second - 1, start, 7));
        Assert.False(EnemyModifierCombatRules.IntervalElapsed(start, 0L, 0));
        Assert.False(EnemyModifierCombatRules.IntervalElapsed(start - 1, start, 0));

        // A remainder of 6 is replaced by a new 16 shield; an equal one is kept.
        Assert.True(EnemyModifierCombatRules.ShouldReplaceShield(6f, 16f));
        Assert.False(EnemyModifierCombatRules.ShouldReplaceShield(16f, 16f));

        // A summon counts as gone if its ZDO is missing after a server change, or is destroyed on
        // this server; one whose ZDO still exists never does.
        Assert.True(EnemyModifierCombatRules.SummonConfirmedGone(serverChanged: true, exists: false, destroyed: false));
        Assert.True(EnemyModifierCombatRules.SummonConfirmedGone(serverChanged: false, exists: false, destroyed: true));
        Assert.False(EnemyModifierCombatRules.SummonConfirmedGone(serverChanged: false, exists: false, destroyed: false));
        Assert.False(EnemyModifierCombatRules.SummonConfirmedGone(serverChanged: true, exists: true, destroyed: true));
    }

    [Fact]
    public void TimingRulesExpireInclusivelyHitOncePerSecondAndTopTarUpToTenSeconds()
    {
        // Expiry is inclusive at exactly start plus duration, and a hit is allowed once a full
        // second has passed.
        Assert.True(EnemyModifierTiming.IsExpired(108.0, 100.0, 8.0));
        Assert.False(EnemyModifierTiming.IsExpired(107.99, 100.0, 8.0));
        Assert.True(EnemyModifierTiming.CanHit(11.0, 10.0));
        Assert.False(EnemyModifierTiming.CanHit(10.99, 10.0));

        // A 12 s tar has run 2 s by the 10 s mark; it is extended only when below 10 s, and never
        // when its length is 0.
        Assert.Equal(2f, EnemyModifierTiming.TarredElapsed(12f));
        Assert.True(EnemyModifierTiming.ShouldExtendTarred(12f, 9.9f));
        Assert.False(EnemyModifierTiming.ShouldExtendTarred(12f, 10f));
        Assert.False(EnemyModifierTiming.ShouldExtendTarred(0f, 5f));
    }
}
