/*
 * Checks that modifier rolls saved on a player's items change combat results in a live test world.
 * Each test builds a player and stores rolls through Roll. It then drives attacks, hits or frames
 * through Engine and compares health, stamina, eitr, projectiles or status effects against numbers
 * traced from the rolls. Many asserts compare against a value read just before the action, so the
 * read, act, read order matters. Tests that fire projectiles remove them in finally, so later
 * tests in the shared "World" collection find none of this test's shots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Runecarved.Tests;

/// <summary>Item modifiers at work in combat (J11-J15): rolls stored on the kit change what the player gets.</summary>
[Collection("World")]
public class CombatModifierTests
{
    /// <summary>
    /// Stable hash of the shield effect's name, used to look the staff of protection's shield up in
    /// the player's SEMan.
    /// </summary>
    private static readonly int StaffShieldHash = "Staff_shield".GetStableHashCode();

    /// <summary>
    /// Builds one ItemModifierData with RarityId "epic" and one ModifierRoll per (id, value) pair,
    /// kept in the given order, and saves it on the item; with no pairs the Modifiers array is
    /// empty.
    /// </summary>
    private static void Roll(ItemDrop.ItemData item, params (string id, float value)[] rolls) =>
        ItemModifierDataStore.Save(item, new ItemModifierData { RarityId = "epic", Modifiers = rolls.Select(r => new ModifierRoll { Id = r.id, Value = r.value }).ToArray() });

    /// <summary>A creature that sees nobody, so it stays unaware and never attacks.</summary>
    private static T Idle<T>(string prefab, Vector3 position) where T : Character
    {
        T character = TestWorld.Spawn<T>(prefab, position);
        // Only the AI's view range is zeroed: the creature still takes hits normally, and its
        // unaware state is what lets the backstab and thorns numbers below apply.
        character.GetBaseAI().m_viewRange = 0f;
        return character;
    }

    private static HitData Hit(Character attacker, HitData.DamageTypes damage, bool ranged = false)
    {
        // Flagged blockable and dodgeable with EnemyHit type, so the hit goes through the player's
        // block and parry handling like a creature's blow; the ranged flag lets the parry test
        // tell an arrow from a melee hit.
        var hit = new HitData { m_damage = damage, m_blockable = true, m_dodgeable = true, m_ranged = ranged, m_hitType = HitData.HitType.EnemyHit };
        // The attacker recorded here is the character that thorns and parry damage strike back at
        // in the shield and armour tests.
        hit.SetAttacker(attacker);
        return hit;
    }

    /// <summary>The kit starts with empty eitr; a fed player would have some.</summary>
    private static void SetEitr(Player player, float eitr) =>
        typeof(Player).GetField("m_eitr", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(player, eitr);

    /// <summary>
    /// Every projectile in the engine whose owner is this player, copied to a list so later
    /// destroys don't change it.
    /// </summary>
    private static List<Projectile> Shots(Player player) => Engine.FindAll<Projectile>().Where(p => p.GetOwner() == player).ToList();

    private static void ClearProjectiles()
    {
        // ToArray copies the found projectiles before any are destroyed, so the loop never walks a
        // collection it is changing; one engine step follows the destroys.
        foreach (Projectile projectile in Engine.FindAll<Projectile>().ToArray()) ZNetScene.instance.Destroy(projectile.gameObject);
        Engine.Step();
    }

    [Fact]
    public void WeaponDamageRollsShowInItemDataAndLandOnHits()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData sword = player.GetCurrentWeapon();
        Roll(sword, ("base_damage", 0.2f), ("fire_damage", 10f), ("frost_damage", 9f), ("lightning_damage", 8f), ("poison_damage", 7f), ("spirit_damage", 6f));

        // base_damage 0.2 lifts the sword's 35 slash to 35 × 1.2 = 42; the five elemental rolls
        // appear as flat amounts in the dumped line.
        Assert.Contains("  Calculated damage: Slash: 42, Fire: 10, Frost: 9, Lightning: 8, Poison: 7, Spirit: 6", TestWorld.Run("dump_item_data"));

        Humanoid troll = TestWorld.Spawn<Humanoid>("Troll", new Vector3(0f, 0f, 1.5f));
        // The troll here is spawned normally, not through Idle, so the hit gets no sneak-attack
        // multiplier.
        Engine.Step();
        Assert.True(player.StartAttack(null, false));
        Engine.Step();
        // 42 slash plus 10 + 9 + 8 + 7 + 6 elemental is 82, taken from the troll's 600.
        Assert.Equal(600f - 82f, troll.GetHealth(), 3);
    }

    [Fact]
    public void MeleeRollsCutStaminaAndRaiseBackstabAndAdrenaline()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData sword = player.GetCurrentWeapon();
        Roll(sword, ("stamina_cost", -0.15f), ("backstab_bonus", 1.5f), ("adrenaline_gain", 2f));
        Humanoid troll = Idle<Humanoid>("Troll", new Vector3(0f, 0f, 1.5f));
        float stamina = player.GetStamina();

        Assert.True(player.StartAttack(null, false));
        // Stamina is charged at StartAttack, before any step: the 12 cost less 15% is 10.2.
        Assert.Equal(stamina - 12f * 0.85f, player.GetStamina(), 3);
        Engine.Step();

        // A sneak attack on the unaware troll: 35 slash times the backstab bonus 4 + 1.5.
        Assert.Equal(600f - 35f * 5.5f, troll.GetHealth(), 2);
        // Adrenaline rises from 1 to 3, the gain roll adding 2 on the hit.
        Assert.Equal(1f + 2f, player.GetAdrenaline());
        // The item's shared backstab bonus still reads 4 after the hit, so the roll adds to the
        // hit and leaves the shared data as it was.
        Assert.Equal(4f, sword.m_shared.m_backstabBonus);
    }

    [Fact]
    public void BowRollsCutDrawStaminaSpeedUpSaveAmmoAndAddSideShots()
    {
        Player player = TestWorld.NewPlayer();
        try
        {
            ItemDrop.ItemData bow = TestWorld.Item(player, "Bow");
            player.EquipItem(bow);
            // Chance rolls of 1 make ammo saving and side shots certain, so the counts and angles
            // below are fixed.
            Roll(bow, ("bow_draw_stamina", -3f), ("projectile_speed", 1f), ("ammo_save_chance", 1f), ("extra_projectile_chance", 1f));
            float stamina = player.GetStamina();

            Assert.True(player.StartAttack(null, false));
            // 7 is the draw cost left after the flat 3 off.
            Assert.Equal(stamina - 7f, player.GetStamina(), 3);
            // The arrow stack is still 50 after the shot because the save chance is 1.
            Assert.Equal(50, TestWorld.Item(player, "ArrowWood").m_stack);
            Engine.Step();

            List<Projectile> shots = Shots(player);
            // Side shots carry the same rolled speed, 120, as the centre shot.
            Assert.All(shots, shot => Assert.Equal(120f, shot.GetVelocity().magnitude, 2));
            // Yaw of each velocity in degrees from the forward z axis, via Atan2(x, z), rounded to
            // two places and sorted.
            double[] angles = shots.Select(shot => Math.Round(Math.Atan2(shot.GetVelocity().x, shot.GetVelocity().z) * 180.0 / Math.PI, 2)).OrderBy(a => a).ToArray();
            // One centre shot and two side shots, 10 degrees to either side.
            Assert.Equal(new[] { -10.0, 0.0, 10.0 }, angles);
            // The static AngleOffset reads 0 after the volley, so the side shots' offset carries
            // over to no later shot.
            Assert.Equal(0f, ExtraProjectileModifierPatch.AngleOffset);
        }
        finally
        {
            ClearProjectiles();
        }
    }

    [Fact]
    public void CrossbowReloadRollShortensTheReload()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData crossbow = TestWorld.Item(player, "CrossbowArbalest");
        player.EquipItem(crossbow);
        Roll(crossbow, ("crossbow_reload", -0.25f));

        // 3.2 s less a quarter is 2.4 s, 120 frames.
        Engine.Frames(115);
        // At 0.02 s a frame, 115 frames is 2.3 s, short of the 2.4 s reload; 125 frames, 2.5 s,
        // passes it.
        Assert.False(player.IsWeaponLoaded());
        Engine.Frames(10);
        Assert.True(player.IsWeaponLoaded());
    }

    [Fact]
    public void StaffRollsCutEitrRaiseRegenAndWidenTheArea()
    {
        Player player = TestWorld.NewPlayer();
        try
        {
            ItemDrop.ItemData staff = TestWorld.Item(player, "StaffFireball");
            player.EquipItem(staff);
            Roll(staff, ("eitr_cost", -0.2f), ("eitr_regen", 0.3f), ("aoe_radius", 0.5f), ("magic_extra_projectile", 1f));

            float eitr = player.GetEitr();
            Engine.Frames(50);
            // 50 frames is one second: a regen of 2 eitr a second raised 30% gives 2.6.
            Assert.Equal(eitr + 2f * 1.3f, player.GetEitr(), 3);

            // 35 eitr is more than the kit's 33; 20% off brings it to 28.
            Humanoid target = Idle<Humanoid>("Troll", new Vector3(0f, 0f, 8f));
            Humanoid beside = Idle<Humanoid>("Troll", new Vector3(3.5f, 0f, 8f));
            SetEitr(player, 33f);
            Assert.True(player.StartAttack(null, false));
            // 33 eitr less the reduced cost of 28 leaves 5.
            Assert.Equal(5f, player.GetEitr(), 3);
            Engine.Step();
            // The one cast leaves three projectiles of this player's in flight, the
            // magic_extra_projectile roll adding to the staff's own.
            Assert.Equal(3, Shots(player).Count);

            // The blast lands about 3.9 m from the troll beside: out of the plain 3 m radius, inside 4.5 m.
            Engine.Frames(30);
            Assert.True(target.GetHealth() < 600f);
            Assert.True(beside.GetHealth() < 600f);
        }
        finally
        {
            ClearProjectiles();
        }
    }

    [Fact]
    public void SummonRollsRaiseTheCapTheCountAndTheStars()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData staff = GameWorld.Give(player, "StaffSkeleton", 1);
        player.EquipItem(staff);
        player.GetSkills().SetSkillLevel(Skills.SkillType.BloodMagic, 30f);
        Roll(staff, ("summon_max_count", 2f), ("extra_summon_chance", 1f), ("extra_summon_stars", 1f));

        // Summons are found as every tamed character in the world, whatever their owner.
        List<Character> Summons() => Character.GetAllCharacters().Where(c => c.IsTamed()).ToList();
        for (int cast = 1; cast <= 5; cast++)
        {
            Assert.True(player.StartAttack(null, false));
            Engine.Step();
            // Stars lift level 2 by one or two, capped at 3.
            Assert.All(Summons(), skeleton => Assert.Equal(3, skeleton.GetLevel()));
            // Only after cast 3 is the count checked: casts 1 and 2 bring two each to reach 4, and
            // cast 3 adds none over the cap. All are then destroyed, so casts 4 and 5 start from
            // zero and still check the level.
            if (cast != 3) continue;
            // Two a cast up to a cap of 2 + 2.
            Assert.Equal(4, Summons().Count);
            foreach (Character skeleton in Summons()) ZNetScene.instance.Destroy(skeleton.gameObject);
        }
    }

    [Fact]
    public void CostRollsNeverTurnIntoGains()
    {
        Player player = TestWorld.NewPlayer();
        try
        {
            ItemDrop.ItemData bow = TestWorld.Item(player, "Bow");
            player.EquipItem(bow);
            // A flat 30 off is more than the whole draw cost; stamina staying unchanged shows the
            // cost stops at zero instead of going negative.
            Roll(bow, ("bow_draw_stamina", -30f));
            float stamina = player.GetStamina();
            Assert.True(player.StartAttack(null, false));
            Assert.Equal(stamina, player.GetStamina());
            Engine.Step();

            ItemDrop.ItemData staff = TestWorld.Item(player, "StaffFireball");
            player.EquipItem(staff);
            // A 200% cut likewise leaves the 10 eitr untouched rather than adding eitr.
            Roll(staff, ("eitr_cost", -2f));
            SetEitr(player, 10f);
            Assert.True(player.StartAttack(null, false));
            Assert.Equal(10f, player.GetEitr());
        }
        finally
        {
            ClearProjectiles();
        }
    }

    [Fact]
    public void ThrownWeaponHitsWithItsRolledBackstabAndAdrenaline()
    {
        Player player = TestWorld.NewPlayer();
        try
        {
            ItemDrop.ItemData sword = player.GetCurrentWeapon();
            Roll(sword, ("backstab_bonus", 1.5f), ("adrenaline_gain", 2f));
            Humanoid troll = Idle<Humanoid>("Troll", new Vector3(0f, 0f, 3f));

            Projectile thrown = TestWorld.Spawn<Projectile>("bow_projectile", player.GetEyePoint());
            // The sword is given as the projectile's item, so the sword's rolls apply to this
            // pierce hit as they would to a thrown weapon.
            thrown.Setup(player, Vector3.forward * 20f, -1f, new HitData { m_damage = new HitData.DamageTypes { m_pierce = 10f }, m_backstabBonus = 4f }, sword, null);
            Engine.Frames(10);

            // 10 pierce on the unaware troll, times 4 + 1.5 = 5.5, is 55 damage.
            Assert.Equal(600f - 10f * 5.5f, troll.GetHealth(), 3);
            Assert.Equal(1f + 2f, player.GetAdrenaline());
        }
        finally
        {
            ClearProjectiles();
        }
    }

    [Fact]
    public void BloodMagicRollsSplitTheCostAndHealAllies()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData staff = TestWorld.Item(player, "StaffShield");
        player.EquipItem(staff);
        Roll(staff, ("blood_health_cost", 0.2f), ("blood_health_to_stamina", 0.3f), ("shield_ally_heal", 30f));
        // A tamed skeleton at 5 health and a second player at 1 health, each 3 m from the caster,
        // give the ally heal two targets to reach.
        Humanoid skeleton = TestWorld.Spawn<Humanoid>("Skeleton_Friendly", new Vector3(3f, 0f, 0f));
        skeleton.SetTamed(true);
        skeleton.SetHealth(5f);
        Player ally = TestWorld.Spawn<Player>("Player", new Vector3(-3f, 0f, 0f));
        ally.SetHealth(1f);
        float health = player.GetHealth(), stamina = player.GetStamina();

        // The staff's cost, 10 + 10% of 68 health = 16.8: 50% is paid in health, 30% moves to stamina.
        Assert.True(player.StartAttack(null, false));
        Assert.Equal(health - 8.4f, player.GetHealth(), 3);
        // Stamina falls by 30% of the 16.8 cost, 5.04.
        Assert.Equal(stamina - 5.04f, player.GetStamina(), 3);
        Assert.NotNull(player.GetSEMan().GetStatusEffect(StaffShieldHash));

        Engine.Step();
        // shield_ally_heal adds 30: the skeleton goes from 5 to 35, and the ally player at 1 is
        // filled to its maximum.
        Assert.Equal(35f, skeleton.GetHealth());
        Assert.Equal(ally.GetMaxHealth(), ally.GetHealth());
        // The caster's own health stays below its pre-cast value less 8, so the caster is not
        // among those the ally heal restores.
        Assert.True(player.GetHealth() < health - 8f);
    }

    [Fact]
    public void ElementalStaffRollsGrantAShortShieldAndRoots()
    {
        Player player = TestWorld.NewPlayer();
        try
        {
            ItemDrop.ItemData fire = TestWorld.Item(player, "StaffFireball");
            player.EquipItem(fire);
            Roll(fire, ("shield_on_use", 1f), ("summon_roots", 1f));
            player.GetSkills().SetSkillLevel(Skills.SkillType.ElementalMagic, 50f);
            SetEitr(player, 33f);

            Assert.True(player.StartAttack(null, false));
            StatusEffect shield = player.GetSEMan().GetStatusEffect(StaffShieldHash);
            // shield_on_use gives a 20 s shield on this cast of the fireball staff.
            Assert.Equal(20f, shield.GetRemaningTime());
            // summon_roots fires an extra greenroots projectile whose weapon's drop prefab is
            // StaffGreenRoots.
            Assert.Contains(Shots(player), shot => shot.name == "staff_greenroots_projectile(Clone)" && shot.m_weapon.m_dropPrefab.name == "StaffGreenRoots");
            Engine.Step();

            // The staff of protection's own cast renews the shield with its full time, 120 s + 10 s per quality.
            player.EquipItem(TestWorld.Item(player, "StaffShield"));
            Assert.True(player.StartAttack(null, false));
            // The shield object fetched earlier now reads 130 s, so the protection staff's cast
            // renews that same effect in place.
            Assert.Equal(130f, shield.GetRemaningTime());
        }
        finally
        {
            ClearProjectiles();
        }
    }

    [Fact]
    public void LowHealthRollActsOnlyBelowHalfHealth()
    {
        Player player = TestWorld.NewPlayer();
        try
        {
            ItemDrop.ItemData staff = TestWorld.Item(player, "StaffShield");
            player.EquipItem(staff);
            Roll(staff, ("low_health_effect", 0.5f));
            SEMan seman = player.GetSEMan();

            // Health after paying the cost counts: 60 less 16 stays above half of 68; 30 less 13 does not.
            player.SetHealth(60f);
            Assert.True(player.StartAttack(null, false));
            // With health left above half, the shield absorbs its plain 60.
            Assert.Equal(60f, ((SE_Shield)seman.GetStatusEffect(StaffShieldHash)).GetTotalAbsorbDamage());
            Engine.Step();
            // The first shield is removed so the second cast adds a fresh one instead of renewing
            // it.
            seman.RemoveStatusEffect(StaffShieldHash);
            player.SetHealth(30f);
            Assert.True(player.StartAttack(null, false));
            // Below half health the low_health_effect roll of 0.5 lifts the absorb to 60 × 1.5 =
            // 90.
            Assert.Equal(90f, ((SE_Shield)seman.GetStatusEffect(StaffShieldHash)).GetTotalAbsorbDamage());

            ItemDrop.ItemData skeletons = GameWorld.Give(player, "StaffSkeleton", 1);
            Roll(skeletons, ("low_health_effect", 0.25f));
            // With the skeleton staff as the bolt's weapon, 20 pierce is raised 25% to 25 at 30
            // health, below half of 68, and stays 20 at 40 health; the staff is not equipped here.
            foreach (var (health, damage) in new[] { (30f, 25f), (40f, 20f) })
            {
                player.SetHealth(health);
                Projectile bolt = TestWorld.Spawn<Projectile>("bow_projectile", player.GetEyePoint());
                bolt.Setup(player, Vector3.up, -1f, new HitData { m_damage = new HitData.DamageTypes { m_pierce = 20f } }, skeletons, null);
                Assert.Equal(damage, bolt.m_damage.m_pierce);
            }
        }
        finally
        {
            ClearProjectiles();
        }
    }

    [Fact]
    public void ShieldRollsBlockMoreAndRewardAParry()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData shield = player.m_leftItem;
        Roll(shield, ("block_armour", 0.3f), ("parry_bonus", 0.5f), ("parry_health", 10f), ("parry_stamina", 20f), ("parry_damage", 1f));
        Humanoid greydwarf = Idle<Humanoid>("Greydwarf", new Vector3(0f, 0f, 5f));
        player.SetHealth(40f);
        // Stamina is drawn down first so the parry's stamina reward shows below the maximum.
        player.UseStamina(30f);

        // Block power 16 + 30% = 20.8, parried at 1.5 + 0.5 = 2x: all 40 blocked, where the plain shield stops 24.
        player.StartBlocking();
        HitData hit = Hit(greydwarf, new HitData.DamageTypes { m_slash = 40f });
        player.Damage(hit);

        Assert.Equal(0f, hit.GetTotalDamage());
        // parry_health adds 10 to the 40 set above.
        Assert.Equal(50f, player.GetHealth());
        // 73 maximum stamina, less the 30 used, plus the 20 parry reward.
        Assert.Equal(73f - 30f + 20f, player.GetStamina(), 3);
        // parry_damage of 1 strikes the greydwarf back for the rolled block power, 20.8, off its
        // 40 health.
        Assert.Equal(40f - 20.8f, greydwarf.GetHealth(), 3);
        // The shield's shared timed-block bonus still reads 1.5, so the parry roll applies per
        // block and leaves the shared data as it was.
        Assert.Equal(1.5f, shield.m_shared.m_timedBlockBonus);
    }

    [Fact]
    public void ParryRewardsNeedTheParryWindowAndBlockRollsAreRestored()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData shield = player.m_leftItem;
        Roll(shield, ("shield_block_stamina", -0.5f), ("parry_health", 10f), ("parry_damage", 1f), ("parry_adrenaline", 5f));
        Humanoid greydwarf = Idle<Humanoid>("Greydwarf", new Vector3(0f, 0f, 5f));
        player.SetHealth(40f);
        float stamina = player.GetStamina();

        // Raised 0.3 s ago: a plain block, at half the stamina drain and with no parry rewards.
        player.StartBlocking();
        // m_blockTimer is set directly so the hit falls outside the parry window here (0.3 s) and
        // inside it below (0.1 s).
        player.m_blockTimer = 0.3f;
        player.Damage(Hit(greydwarf, new HitData.DamageTypes { m_slash = 10f }));
        Assert.Equal(40f, player.GetHealth());
        // The 10 block drain halved by the -0.5 roll costs 5 stamina.
        Assert.Equal(stamina - 5f, player.GetStamina(), 3);
        Assert.Equal(40f, greydwarf.GetHealth());
        Assert.Equal(1f, player.GetAdrenaline());
        // The player's m_blockStaminaDrain reads its plain 10 again after the block.
        Assert.Equal(10f, player.m_blockStaminaDrain);

        // A parried arrow heals and adds adrenaline but reflects nothing.
        player.m_blockTimer = 0.1f;
        player.Damage(Hit(greydwarf, new HitData.DamageTypes { m_pierce = 10f }, ranged: true));
        Assert.Equal(50f, player.GetHealth());
        Assert.Equal(40f, greydwarf.GetHealth());
        // 1 from the earlier block, then the perfect block's 3 plus the rolled 5.
        Assert.Equal(1f + 3f + 5f, player.GetAdrenaline());
        Assert.Equal((1f, 3f), (shield.m_shared.m_blockAdrenaline, shield.m_shared.m_perfectBlockAdrenaline));

        player.EquipItem(GameWorld.Give(player, "ShieldWoodTower", 1));
        // The modifier console command refuses parry rolls once a tower shield is equipped.
        Assert.Contains("Parry modifiers are not available for tower shields.", TestWorld.Run("modifier parry_health shield"));
    }

    [Fact]
    public void MovementRollsLiftOnlyTheItemsOwnPenaltyThenAddSpeed()
    {
        Player player = TestWorld.NewPlayer();
        // The starting kit carries a movement penalty of 0.05.
        Assert.Equal(-0.05f, player.GetEquipmentMovementModifier(), 4);
        Roll(player.m_leftItem, ("movement_penalty", 1f), ("shield_movespeed", 0.07f));
        Roll(player.m_chestItem, ("armour_movespeed", 0.04f));
        // movement_penalty 1 clears the shield's own 0.05 penalty, then 0.07 shield speed and 0.04
        // armour speed add up to 0.11.
        Assert.Equal(0.11f, player.GetEquipmentMovementModifier(), 4);
    }

    [Fact]
    public void ArmourRollsCutDamageRaiseHealthRegenSkillsAndStrikeBack()
    {
        Player player = TestWorld.NewPlayer();
        Roll(player.m_helmetItem, ("poison_resistance", 0.25f), ("health_regen", 0.15f), ("stamina_regen", 0.15f));
        Roll(player.m_chestItem, ("armour_flat", 6f), ("armour_percent", 0.3f), ("thorns", 0.4f), ("adrenaline_on_hit", 4f));
        Roll(player.m_legItem, ("max_health", 5f), ("dodge_stamina", -0.15f));
        Roll(player.m_shoulderItem, ("skill_swords", 20f));
        Humanoid greydwarf = Idle<Humanoid>("Greydwarf", new Vector3(0f, 0f, 5f));

        Assert.Equal(68f + 5f, player.GetMaxHealth());
        // The shoulder item's roll of 20 lifts Swords from the new player's level to 20.
        Assert.Equal(20f, player.GetSkillLevel(Skills.SkillType.Swords));
        // The chest's 2 armour + 6, then + 30% rounded up: 11; with the other pieces 16.
        Assert.Equal(16f, player.GetBodyArmor());

        // 30 slash under twice the armour: 30 * 30 / 64; 20 poison less a quarter.
        player.SetHealth(73f);
        player.Damage(Hit(greydwarf, new HitData.DamageTypes { m_slash = 30f, m_poison = 20f }));
        Assert.Equal(73f - 900f / 64f - 15f, player.GetHealth(), 3);
        // adrenaline_on_hit gives 4 from the one hit.
        Assert.Equal(4f, player.GetAdrenaline());
        // Thorns return 0.4 of the 16 body armour, 6.4, to the greydwarf's 40 health.
        Assert.Equal(40f - 0.4f * 16f, greydwarf.GetHealth(), 3);

        float health = player.GetHealth(), stamina = player.GetStamina();
        Assert.True(player.Dodge());
        // The dodge costs 8.5, its stamina cost after the 15% cut.
        Assert.Equal(stamina - 8.5f, player.GetStamina(), 3);
        Engine.Frames(50);
        // 50 frames, one second, of regen: 1 health and 6 stamina, each raised 15%.
        Assert.Equal(health + 1.15f, player.GetHealth(), 2);
        Assert.Equal(stamina - 8.5f + 6f * 1.15f, player.GetStamina(), 3);
    }

    [Fact]
    public void ResistanceTakesTheStrongestPieceClampedToWhole()
    {
        Player player = TestWorld.NewPlayer();
        Humanoid greydwarf = Idle<Humanoid>("Greydwarf", new Vector3(0f, 0f, 5f));
        Roll(player.m_helmetItem, ("poison_resistance", 0.3f));
        Roll(player.m_chestItem, ("poison_resistance", 0.2f));
        float health = player.GetHealth();
        player.Damage(Hit(greydwarf, new HitData.DamageTypes { m_poison = 20f }));
        // The strongest piece, 30%, applies alone: 20 poison less 30% is 14, not 20 less the
        // summed 50%.
        Assert.Equal(health - 14f, player.GetHealth(), 3);

        // 150% counts as 100%: the poison is gone, the slash (30 less 7 armour) still lands in full.
        Roll(player.m_legItem, ("poison_resistance", 1.5f));
        health = player.GetHealth();
        player.Damage(Hit(greydwarf, new HitData.DamageTypes { m_slash = 30f, m_poison = 20f }));
        Assert.Equal(health - 23f, player.GetHealth(), 3);
    }

    [Fact]
    public void OnlyWornArmourAndHeldWeaponsCount()
    {
        Player player = TestWorld.NewPlayer();
        ItemDrop.ItemData spare = GameWorld.Give(player, "HelmetLeather", 1);
        Roll(spare, ("max_health", 5f));
        ItemDrop.ItemData staff = TestWorld.Item(player, "StaffFireball");
        Roll(staff, ("eitr_regen", 0.3f));
        // The rolls on an item that is only carried count for nothing: maximum health stays 68 and
        // the eitr regen modifier 0.
        Assert.Equal(68f, player.GetMaxHealth());
        Assert.Equal(0f, player.GetEquipmentEitrRegenModifier());

        player.EquipItem(spare);
        player.EquipItem(staff);
        // Once the helmet is worn and the staff held, their rolls apply: 68 + 5 health and 0.3
        // eitr regen.
        Assert.Equal(73f, player.GetMaxHealth());
        Assert.Equal(0.3f, player.GetEquipmentEitrRegenModifier(), 4);
    }
}
