// Plain stand-in for the game's creatures: Character, Humanoid, Player, their AI, skills, status
// effects and loot. Each method does the game's plain work on the path the game takes: damage
// goes Damage -> RPC_Damage -> block -> status effects -> resistances -> armour -> ApplyDamage
// -> OnDamaged -> OnDeath; attacks go StartAttack -> Attack.Start -> OnAttackTrigger.
// Methods that the mod patches are marked NoInlining so the JIT cannot inline them past a patch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Every Character joins a shared static list on Awake and leaves it on OnDestroy, and MonsterAI
/// and the range queries scan that list. Health and level live in the network object's ZDO when the
/// view is valid, and in local fields otherwise. Only the owner runs CustomFixedUpdate. There
/// Humanoid first lands a pending attack, then status effects and AI run, and Player regenerates
/// after them.
/// </summary>
public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public ZNetView m_nViewOverride;

    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    private bool m_tamed;
    private bool m_dead;
    private float m_adrenaline;
    private int m_level = 1;
    private float m_localHealth = -1f;
    private int m_staggerCount;

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character character in s_characters)
        {
            if (Vector3.Distance(character.transform.position, point) < radius) characters.Add(character);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = m_nViewOverride != null ? m_nViewOverride : GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
        m_tamed = m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>The owner's per-frame work: status effects, then the AI.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void CustomFixedUpdate(float dt)
    {
        if (IsDead()) return;
        m_seman.Update(dt);
        if (m_baseAI != null) m_baseAI.UpdateAI(dt);
    }

    public bool IsBoss() => m_boss;
    public virtual bool IsPlayer() => false;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public DestructibleType GetDestructibleType() => DestructibleType.Character;
    public float GetAdrenaline() => m_adrenaline;
    public int GetStaggerCount() => m_staggerCount;

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level) : m_level;

    /// <summary>A new level scales max health and restores it to full.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level)
    {
        m_level = level;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetHealth(GetMaxHealth());
    }

    public virtual float GetMaxHealth() => m_health * GetLevel();

    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
        return m_localHealth < 0f ? GetMaxHealth() : m_localHealth;
    }

    public void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else m_localHealth = health;
    }

    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();

    public void Heal(float hp, bool showText = true)
    {
        // showText is ignored here, while Valheim shows the healed amount as floating text.
        if (hp > 0f && !IsDead()) SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public void AddAdrenaline(float amount) => m_adrenaline = Mathf.Max(0f, m_adrenaline + amount);

    /// <summary>
    /// This stub only counts staggers; in Valheim a stagger interrupts the creature and plays its
    /// stagger animation.
    /// </summary>
    public void Stagger(Vector3 forceDirection) => m_staggerCount++;

    public Vector3 GetCenterPoint()
    {
        CapsuleCollider capsule = GetComponent<CapsuleCollider>();
        return capsule != null ? transform.TransformPoint(capsule.center) : transform.position + Vector3.up;
    }

    public float GetRadius()
    {
        CapsuleCollider capsule = GetComponent<CapsuleCollider>();
        return capsule != null ? capsule.radius : 0.5f;
    }

    /// <summary>
    /// The eye point is a fixed 1.6 above the feet here, while Valheim takes it from the
    /// character's eye transform.
    /// </summary>
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetAttackSpeedFactorMovement() => 1f;

    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    /// <summary>Sends the hit to the owner through the object's network view.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        // This leaves out much of Valheim's hit handling, such as the backstab bonus and stagger
        // damage.
        if (!IsOwner() || IsDead()) return;
        Character attacker = hit.GetAttacker();
        if (m_baseAI != null && attacker != null) m_baseAI.OnDamaged(attacker);
        if (BlockAttack(hit, attacker) && hit.GetTotalDamage() <= 0f) return;
        m_seman.OnDamaged(hit, attacker);
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier mod);
        if (IsPlayer()) hit.ApplyArmor(((Player)this).GetBodyArmor());
        ApplyDamage(hit, true, true, mod);
    }

    public virtual bool BlockAttack(HitData hit, Character attacker) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        // showDamageText, triggerEffects and mod are ignored here; Valheim uses them to show
        // damage numbers and play hit effects.
        if (IsDead()) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        SetHealth(GetHealth() - damage);
        OnDamaged(hit);
        if (GetHealth() <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDamaged(HitData hit)
    {
    }

    /// <summary>Drops loot and removes the creature; a player stays, dead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        GetComponent<CharacterDrop>()?.OnDeath();
        if (!IsPlayer() && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem;
    public GameObject[] m_defaultItems = new GameObject[0];
    public VisEquipment m_visEquipment;
    public float m_blockTimer = -1f;
    public float m_blockStaminaDrain = 10f;
    public float m_perfectBlockStaminaDrain;
    public EffectList m_perfectBlockEffect = new EffectList();

    protected Inventory m_inventory;
    protected Attack m_currentAttack;
    private float m_reloadTimer;
    private bool m_weaponLoaded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
        base.Awake();
        if (!IsOwner()) return;
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (m_inventory.AddItem(item)) EquipItem(item, false);
        }
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return null;
    }

    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem != null ? m_leftItem : GetCurrentWeapon();

    public bool IsBlocking() => m_blockTimer != -1f;
    public void StartBlocking() => m_blockTimer = 0f;
    public void StopBlocking() => m_blockTimer = -1f;
    public bool IsWeaponLoaded() => m_weaponLoaded;
    public void ResetLoadedWeapon() => m_weaponLoaded = false;

    public override void CustomFixedUpdate(float dt)
    {
        if (m_blockTimer != -1f) m_blockTimer += dt;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_attack.m_requiresReload && !m_weaponLoaded)
        {
            m_reloadTimer += dt;
            if (m_reloadTimer >= weapon.GetWeaponLoadingTime())
            {
                m_weaponLoaded = true;
                m_reloadTimer = 0f;
            }
        }
        if (m_currentAttack != null)
        {
            Attack attack = m_currentAttack;
            m_currentAttack = null;
            attack.OnAttackTrigger();
        }
        base.CustomFixedUpdate(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetAttackSpeedFactorMovement() => m_currentAttack != null ? m_currentAttack.m_speedFactor : 1f;

    /// <summary>Starts an attack with the current weapon, paying its costs; it lands on the next update.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || m_currentAttack != null) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (attack.m_requiresReload && !m_weaponLoaded) return false;
        if (!attack.Start(this, weapon)) return false;
        if (attack.m_requiresReload) m_weaponLoaded = false;
        m_currentAttack = attack;
        return true;
    }

    public virtual bool HaveStamina(float amount) => true;
    public virtual void UseStamina(float amount) { }
    public virtual void AddStamina(float amount) { }
    public virtual bool HaveEitr(float amount) => true;
    public virtual void UseEitr(float amount) { }

    public Vector3 GetAimDir(Vector3 fromPoint)
    {
        Character target = m_baseAI != null ? m_baseAI.GetTargetCreature() : null;
        return target != null ? (target.GetCenterPoint() - fromPoint).normalized : transform.forward;
    }

    /// <summary>A block within 0.25 s of raising the blocker is a parry, multiplied by its timed block bonus.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool BlockAttack(HitData hit, Character attacker)
    {
        if (!IsBlocking() || !hit.m_blockable) return false;
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer != -1f && m_blockTimer < 0.25f;
        float blockPower = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        if (parry) blockPower *= blocker.m_shared.m_timedBlockBonus;
        float blockable = hit.GetTotalBlockableDamage();
        float drain = parry ? m_perfectBlockStaminaDrain : m_blockStaminaDrain;
        if (!HaveStamina(drain)) return false;
        UseStamina(drain);
        hit.BlockDamage(Mathf.Min(blockable, blockPower));
        AddAdrenaline(parry ? blocker.m_shared.m_perfectBlockAdrenaline : blocker.m_shared.m_blockAdrenaline);
        if (parry)
        {
            m_perfectBlockEffect.Create(transform.position, Quaternion.identity);
            attacker?.Stagger(-hit.m_dir);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                Clear(ref m_rightItem);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) Clear(ref m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                Clear(ref m_leftItem);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) Clear(ref m_rightItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                Clear(ref m_rightItem);
                Clear(ref m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                Clear(ref m_rightItem);
                Clear(ref m_leftItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet: Clear(ref m_helmetItem); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: Clear(ref m_chestItem); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: Clear(ref m_legItem); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: Clear(ref m_shoulderItem); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: Clear(ref m_utilityItem); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: Clear(ref m_trinketItem); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: Clear(ref m_ammoItem); m_ammoItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        m_weaponLoaded = false;
        m_visEquipment?.UpdateVisuals(this);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem }.Contains(item)) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash());
        m_visEquipment?.UpdateVisuals(this);
    }

    private void Clear(ref ItemDrop.ItemData slot)
    {
        if (slot != null) UnequipItem(slot, false);
        slot = null;
    }
}

public class Player : Humanoid
{
    public class Food
    {
        public string m_name;
        public float m_health, m_stamina, m_eitr;
    }

    private static readonly List<Player> s_players = new List<Player>();

    public static Player m_localPlayer;

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_staminaRegen = 6f;
    public float m_eitrRegen = 2f;
    public float m_healthRegen = 1f;
    public float m_dodgeStaminaUsage = 10f;
    public EffectList m_skillLevelupEffects = new EffectList();
    public List<Food> m_foods = new List<Food>();
    public bool m_noPlacementCost;

    private Skills m_skills;
    private float m_stamina;
    private float m_eitr;
    private readonly List<string> m_messages = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        base.Awake();
        s_players.Add(this);
        GetTotalFoodValue(out _, out m_stamina, out m_eitr);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
    public Skills GetSkills() => m_skills;
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    public override float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    public bool NoCostCheat() => m_noPlacementCost;
    public IReadOnlyList<string> GetMessages() => m_messages;

    public static List<Player> GetAllPlayers() => s_players;

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in s_players)
        {
            if (Vector3.Distance(player.transform.position, point) < range) players.Add(player);
        }
    }

    public static int GetPlayersInRangeXZ(Vector3 point, float range)
    {
        int count = 0;
        foreach (Player player in s_players)
        {
            Vector3 offset = player.transform.position - point;
            offset.y = 0f;
            if (offset.magnitude < range) count++;
        }
        return count;
    }

    /// <summary>Max health, stamina and eitr come from the base values plus the eaten foods.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        // Food values never wear off here, unlike Valheim, where eaten food expires over time.
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    public override float GetMaxHealth()
    {
        GetTotalFoodValue(out float hp, out _, out _);
        return hp;
    }

    public float GetMaxStamina()
    {
        GetTotalFoodValue(out _, out float stamina, out _);
        return stamina;
    }

    public float GetMaxEitr()
    {
        GetTotalFoodValue(out _, out _, out float eitr);
        return eitr;
    }

    public float GetStamina() => m_stamina;
    public float GetEitr() => m_eitr;
    public override bool HaveStamina(float amount) => m_stamina >= amount;
    public override void UseStamina(float amount) => m_stamina = Mathf.Max(0f, m_stamina - amount);
    public override void AddStamina(float amount) => m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + amount);
    public override bool HaveEitr(float amount) => m_eitr >= amount;
    public override void UseEitr(float amount) => m_eitr = Mathf.Max(0f, m_eitr - amount);

    /// <summary>The armour of every worn piece.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem })
        {
            if (item != null) armor += item.GetArmor();
        }
        return armor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentMovementModifier() => Equipped().Sum(item => item.m_shared.m_movementModifier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentEitrRegenModifier() => Equipped().Sum(item => item.m_shared.m_eitrRegenModifier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentDodgeStaminaModifier() => Equipped().Sum(item => item.m_shared.m_dodgeStaminaModifier);

    private IEnumerable<ItemDrop.ItemData> Equipped() =>
        new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem }.Where(i => i != null).Distinct();

    /// <summary>A dodge roll costs its stamina scaled by the equipment's dodge modifier.</summary>
    public bool Dodge()
    {
        float cost = m_dodgeStaminaUsage * (1f + GetEquipmentDodgeStaminaModifier());
        if (!HaveStamina(cost)) return false;
        UseStamina(cost);
        return true;
    }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (IsDead()) return;
        float staminaMultiplier = 1f, regenMultiplier = 1f;
        m_seman.ModifyStaminaRegen(ref staminaMultiplier);
        m_seman.ModifyHealthRegen(ref regenMultiplier);
        // Regeneration is continuous here, with no pause after stamina use and no timed health
        // ticks as in Valheim.
        m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + m_staminaRegen * staminaMultiplier * dt);
        m_eitr = Mathf.Min(GetMaxEitr(), m_eitr + m_eitrRegen * (1f + GetEquipmentEitrRegenModifier()) * dt);
        if (GetHealth() < GetMaxHealth()) Heal(m_healthRegen * regenMultiplier * dt, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDamaged(HitData hit)
    {
    }

    /// <summary>
    /// Messages go to the console and a list instead of Valheim's on-screen message HUD, and icon
    /// and amount are ignored.
    /// </summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != m_localPlayer) return;
        string text = Localization.instance.Localize(msg);
        m_messages.Add(text);
        System.Console.WriteLine($"[{type}] {text}");
    }
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103 }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    private Player m_player;

    private void Awake() => m_player = GetComponent<Player>();

    public void SetSkillLevel(SkillType skill, float level) => m_levels[skill] = level;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillLevel(SkillType skillType) => m_levels.TryGetValue(skillType, out float level) ? level : 0f;

    public float GetSkillFactor(SkillType skill) => Mathf.Clamp01(GetSkillLevel(skill) / 100f);
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    protected Character m_character;
    protected Character m_targetCreature;
    protected bool m_alerted;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    public Character GetTargetCreature() => m_targetCreature;
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;

    /// <summary>Players and their side (tamed and player-spawned creatures) are enemies of everyone else.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        return PlayerSide(a) != PlayerSide(b);
    }

    private static bool PlayerSide(Character c) => c.GetFaction() == Character.Faction.Players || c.GetFaction() == Character.Faction.PlayerSpawned || c.IsTamed();

    public virtual void UpdateAI(float dt)
    {
    }

    public virtual void OnDamaged(Character attacker)
    {
        if (IsEnemy(m_character, attacker)) m_alerted = true;
    }
}

/// <summary>Targets the nearest living enemy in view, turns to it, and attacks in reach every m_attackInterval seconds.</summary>
public class MonsterAI : BaseAI
{
    public float m_attackRange = 2.5f;
    public float m_attackInterval = 3f;
    private float m_attackTimer;

    /// <summary>
    /// Unlike Valheim's MonsterAI, there is no movement or pathfinding: the creature only turns
    /// toward its target and attacks.
    /// </summary>
    public override void UpdateAI(float dt)
    {
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (Character other in Character.GetAllCharacters())
        {
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (!other.IsDead() && IsEnemy(m_character, other) && distance <= bestDistance)
            {
                best = other;
                bestDistance = distance;
            }
        }
        m_targetCreature = best;
        m_alerted = best != null;
        if (best == null) return;
        Vector3 look = best.transform.position - transform.position;
        look.y = 0f;
        if (look.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(look);
        m_attackTimer += dt;
        Humanoid humanoid = m_character as Humanoid;
        ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        if (weapon == null || m_attackTimer < m_attackInterval) return;
        bool ranged = weapon.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile;
        if ((ranged || bestDistance <= m_attackRange) && humanoid.StartAttack(best, false)) m_attackTimer = 0f;
    }
}

public class SEMan
{
    public static readonly int s_statusEffectTared = "Tared".GetStableHashCode();

    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview) => m_character = character;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect prototype = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return prototype != null ? AddStatusEffect(prototype, resetTime, itemLevel, skillLevel) : null;
    }

    /// <summary>Adds a copy of the effect; an effect already present is only reset, and null returned.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return null;
        }
        StatusEffect instance = statusEffect.Clone();
        m_statusEffects.Add(instance);
        instance.SetLevel(itemLevel, skillLevel);
        instance.Setup(m_character);
        return instance;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => RemoveStatusEffect(GetStatusEffect(nameHash), quiet);

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se)) return false;
        UnityEngine.Object.Destroy(se);
        return true;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) regenMultiplier *= se.m_healthRegenMultiplier;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) staminaMultiplier *= se.m_staminaRegenMultiplier;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public EffectList m_startEffects = new EffectList();

    protected Character m_character;
    protected float m_time;
    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    /// <summary>A copy that keeps the name (and so the name hash).</summary>
    public StatusEffect Clone()
    {
        NameHash();
        StatusEffect clone = Instantiate(this);
        clone.name = name;
        return clone;
    }

    public Character GetCharacter() => m_character;

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_startEffects.Create(character.transform.position, Quaternion.identity, character.transform);
    }

    public virtual void SetLevel(int itemLevel, float skillLevel)
    {
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetTime() => m_time = 0f;

    public float GetRemaningTime() => m_ttl - m_time;

    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }
}

/// <summary>Absorbs damage up to its total, which grows with the caster's skill level.</summary>
public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public float m_absorbDamagePerSkillLevel = 1f;
    public float m_ttlPerItemLevel;

    private float m_totalAbsorbDamage;
    private float m_damage;
    private float m_skillLevel;

    public float GetTotalAbsorbDamage() => m_totalAbsorbDamage;
    public float GetAbsorbedDamage() => m_damage;

    public override void SetLevel(int itemLevel, float skillLevel)
    {
        m_skillLevel = skillLevel;
        m_ttl += m_ttlPerItemLevel * itemLevel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Setup(Character character)
    {
        base.Setup(character);
        m_totalAbsorbDamage = m_absorbDamage + m_absorbDamagePerSkillLevel * m_skillLevel;
        m_damage = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDamaged(HitData hit, Character attacker)
    {
        float total = hit.GetTotalDamage();
        float left = m_totalAbsorbDamage - m_damage;
        if (total <= 0f || left <= 0f) return;
        float absorbed = Mathf.Min(total, left);
        m_damage += absorbed;
        hit.m_damage.Modify(1f - absorbed / total);
    }

    public override bool IsDone() => base.IsDone() || m_damage >= m_totalAbsorbDamage;
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    private bool m_dropsEnabled = true;

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        Vector3 center = GetComponent<Character>()?.GetCenterPoint() ?? transform.position;
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
        {
            ItemDrop prefabDrop = drop.Key.GetComponent<ItemDrop>();
            int left = drop.Value, maxStack = Mathf.Max(1, prefabDrop != null ? prefabDrop.m_itemData.m_shared.m_maxStackSize : 1);
            while (left > 0)
            {
                Vector2 offset = new Vector2(UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(-0.5f, 0.5f));
                GameObject spawned = Instantiate(drop.Key, center + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
                ItemDrop itemDrop = spawned.GetComponent<ItemDrop>();
                int stack = Mathf.Min(left, maxStack);
                if (itemDrop != null) itemDrop.m_itemData.m_stack = stack;
                left -= stack;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var drops = new List<KeyValuePair<GameObject, int>>();
        int level = GetComponent<Character>()?.GetLevel() ?? 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (amount > 0) drops.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return drops;
    }
}

/// <summary>Keeps one plain model object per worn slot under the character, built from the item's prefab.</summary>
public class VisEquipment : MonoBehaviour
{
    public GameObject m_rightItemInstance, m_rightBackItemInstance, m_leftItemInstance, m_leftBackItemInstance, m_helmetItemInstance;
    public List<GameObject> m_chestItemInstances, m_legItemInstances, m_shoulderItemInstances, m_utilityItemInstances, m_trinketItemInstances;

    /// <summary>
    /// This builds an empty placeholder object per slot instead of Valheim's item models attached
    /// to the character's bones.
    /// </summary>
    public void UpdateVisuals(Humanoid humanoid)
    {
        m_rightItemInstance = Swap(m_rightItemInstance, humanoid.m_rightItem);
        m_leftItemInstance = Swap(m_leftItemInstance, humanoid.m_leftItem);
        m_helmetItemInstance = Swap(m_helmetItemInstance, humanoid.m_helmetItem);
        m_chestItemInstances = SwapList(m_chestItemInstances, humanoid.m_chestItem);
        m_legItemInstances = SwapList(m_legItemInstances, humanoid.m_legItem);
        m_shoulderItemInstances = SwapList(m_shoulderItemInstances, humanoid.m_shoulderItem);
        m_utilityItemInstances = SwapList(m_utilityItemInstances, humanoid.m_utilityItem);
        m_trinketItemInstances = SwapList(m_trinketItemInstances, humanoid.m_trinketItem);
    }

    private GameObject Swap(GameObject current, ItemDrop.ItemData item)
    {
        string wanted = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        if (current != null && current.name == wanted) return current;
        if (current != null) Destroy(current);
        if (wanted == null) return null;
        var model = new GameObject(wanted);
        model.transform.SetParent(transform, false);
        model.transform.localPosition = Vector3.up;
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(0.3f, 0.6f, 0.1f)) };
        model.AddComponent<MeshRenderer>();
        return model;
    }

    private List<GameObject> SwapList(List<GameObject> current, ItemDrop.ItemData item)
    {
        GameObject kept = Swap(current != null && current.Count > 0 ? current[0] : null, item);
        return kept != null ? new List<GameObject> { kept } : null;
    }
}
