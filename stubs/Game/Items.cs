// Plain stand-in for the game's items and combat objects: item data and drops, inventories, hit
// data with damage types and resistances, attacks, projectiles, area effects, summoning, the
// destructible world objects, effect lists, sounds, containers and traders. Each method does the
// game's plain work; methods the mod patches are marked NoInlining.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    protected virtual void Awake()
    {
        // The drop prefab is the prefab this object was made from, not the copy a clone's own reference points to.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && view.IsOwner() && view.GetZDO().GetLong(ZDOVars.s_spawnTime) == 0L && ZNet.instance != null)
            view.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    /// <summary>Spawns the item's prefab in the world carrying a copy of the item.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject spawned = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = spawned.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24 }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        /// <summary>A copy sharing the item's shared data, with its own custom data.</summary>
        public ItemData Clone()
        {
            var clone = (ItemData)MemberwiseClone();
            clone.m_customData = new Dictionary<string, string>(m_customData);
            return clone;
        }

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Attach_Atgeir || m_shared.m_itemType == ItemType.Torch;

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        /// <summary>The shared damages plus the per-level damages for each quality above the first.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            // This stub ignores worldLevel and adds only the per-quality damages, unlike the game,
            // where a world level above zero also raises the item's damage.
            HitData.DamageTypes damage = m_shared.m_damages.Clone();
            damage.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damage;
        }

        public float GetArmor() => GetArmor(m_quality, m_worldLevel);

        /// <summary>
        /// worldLevel is ignored here as well, so armour grows only with quality, unlike the game,
        /// where the world level also adds armour.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        public float GetBlockPower(float skillFactor)
        {
            float power = GetBaseBlockPower(m_quality);
            return power + power * skillFactor * 0.5f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDrawStaminaDrain() => m_shared.m_attack.m_bowDraw ? m_shared.m_attack.m_drawStaminaDrain : 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeaponLoadingTime() => m_shared.m_attack.m_requiresReload ? m_shared.m_attack.m_reloadTime : 0f;

        /// <summary>The game's item tooltip text: description, quality, durability and the item's numbers.</summary>
        public string GetTooltip()
        {
            var text = new StringBuilder();
            text.AppendLine(Localization.instance.Localize(m_shared.m_description));
            text.AppendLine();
            if (m_shared.m_maxQuality > 1) text.AppendLine("Quality: " + m_quality);
            text.AppendLine("Durability: " + m_durability.ToString("0", CultureInfo.InvariantCulture));
            string damage = GetDamage().GetTooltipString();
            if (damage.Length > 0) text.AppendLine("Damage: " + damage);
            if (GetArmor() > 0f) text.AppendLine("Armor: " + GetArmor().ToString("0.#", CultureInfo.InvariantCulture));
            if (m_shared.m_blockPower > 0f)
            {
                text.AppendLine("Block armor: " + GetBaseBlockPower(m_quality).ToString("0.#", CultureInfo.InvariantCulture));
                text.AppendLine("Parry bonus: " + m_shared.m_timedBlockBonus.ToString("0.##", CultureInfo.InvariantCulture) + "x");
            }
            if (m_shared.m_movementModifier != 0f) text.AppendLine("Movement: " + (m_shared.m_movementModifier * 100f).ToString("+0;-0", CultureInfo.InvariantCulture) + "%");
            return text.ToString();
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public float m_armor, m_armorPerLevel;
            public float m_blockPower, m_blockPowerPerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_blockAdrenaline = 1f, m_perfectBlockAdrenaline = 3f;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public float m_dodgeStaminaModifier;
            public float m_backstabBonus = 4f;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_attackStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        // The background sprite argument is dropped in this stub, unlike the game's inventory,
        // which keeps it for the grid's look.
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string m_name;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetAmmoItem(string ammoName) =>
        m_inventory.FirstOrDefault(i => i.m_shared.m_ammoType == ammoName && (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
            || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable));

    /// <summary>Fills matching stacks first, then takes the first free slot; false when full.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (item.m_stack <= 0) return true;
            if (stack.m_shared.m_name != item.m_shared.m_name || stack.m_quality != item.m_quality || stack.m_shared.m_maxStackSize <= 1
                || stack.m_customData.Count > 0 || item.m_customData.Count > 0) continue;
            int moved = Mathf.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        if (item.m_stack <= 0) return true;
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) continue;
                item.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(item);
                return true;
            }
        }
        return false;
    }

    /// <summary>Creates an item from its prefab, as crafting does.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0) m_inventory.Remove(item);
    }

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
}

[Serializable]
public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() => this;

        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        /// <summary>The non-zero damage types, e.g. "Slash: 20, Fire: 15".</summary>
        public string GetTooltipString()
        {
            var parts = new List<string>();
            void Part(string label, float value)
            {
                if (value != 0f) parts.Add(label + ": " + value.ToString("0.##", CultureInfo.InvariantCulture));
            }
            Part("Damage", m_damage); Part("Blunt", m_blunt); Part("Slash", m_slash); Part("Pierce", m_pierce); Part("Chop", m_chop);
            Part("Pickaxe", m_pickaxe); Part("Fire", m_fire); Part("Frost", m_frost); Part("Lightning", m_lightning); Part("Poison", m_poison); Part("Spirit", m_spirit);
            return string.Join(", ", parts);
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    private ZDOID m_attacker;

    public HitData Clone() => (HitData)MemberwiseClone();

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        GameObject attacker = ZNetScene.instance != null && !m_attacker.IsNone() ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return attacker != null ? attacker.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalBlockableDamage() => m_damage.GetTotalPhysicalDamage() + m_damage.GetTotalElementalDamage() + m_damage.m_poison + m_damage.m_spirit;

    /// <summary>Takes the blocked amount off every blockable type in proportion.</summary>
    public void BlockDamage(float damage)
    {
        float blockable = GetTotalBlockableDamage();
        if (blockable <= 0f) return;
        float keep = Mathf.Max(0f, blockable - damage) / blockable;
        m_damage.m_blunt *= keep; m_damage.m_slash *= keep; m_damage.m_pierce *= keep; m_damage.m_fire *= keep; m_damage.m_frost *= keep;
        m_damage.m_lightning *= keep; m_damage.m_poison *= keep; m_damage.m_spirit *= keep;
    }

    /// <summary>Armour cuts a hit of d by d/2 when d is under twice the armour, else by the armour.</summary>
    public void ApplyArmor(float armor)
    {
        float total = m_damage.GetTotalPhysicalDamage() + m_damage.GetTotalElementalDamage();
        if (total <= 0f || armor <= 0f) return;
        float after = total < armor * 2f ? total * total / (armor * 4f) : total - armor;
        float factor = after / total;
        m_damage.m_blunt *= factor; m_damage.m_slash *= factor; m_damage.m_pierce *= factor;
        m_damage.m_fire *= factor; m_damage.m_frost *= factor; m_damage.m_lightning *= factor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        // significantModifier always stays Normal in this stub, unlike the game, which reports the
        // modifier that mattered for the hit so the weak or resistant damage text can be shown.
        significantModifier = DamageModifier.Normal;
        m_damage.m_blunt *= Factor(modifiers.m_blunt); m_damage.m_slash *= Factor(modifiers.m_slash); m_damage.m_pierce *= Factor(modifiers.m_pierce);
        m_damage.m_chop *= Factor(modifiers.m_chop); m_damage.m_pickaxe *= Factor(modifiers.m_pickaxe); m_damage.m_fire *= Factor(modifiers.m_fire);
        m_damage.m_frost *= Factor(modifiers.m_frost); m_damage.m_lightning *= Factor(modifiers.m_lightning); m_damage.m_poison *= Factor(modifiers.m_poison);
        m_damage.m_spirit *= Factor(modifiers.m_spirit);
    }

    private static float Factor(DamageModifier modifier) => modifier switch
    {
        DamageModifier.Resistant => 0.5f,
        DamageModifier.VeryResistant => 0.25f,
        DamageModifier.Weak => 1.5f,
        DamageModifier.VeryWeak => 2f,
        DamageModifier.Immune => 0f,
        DamageModifier.Ignore => 0f,
        _ => 1f
    };
}

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}

public interface IHitProjectile
{
    bool OnProjectileHit(Character owner, ItemDrop.ItemData weapon, Projectile projectile, Collider collider, Vector3 hitPoint, bool water, Vector3 normal);
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public float m_attackStamina = 10f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_attackAdrenaline = 1f;
    public float m_attackRange = 2f;
    public float m_speedFactor = 0.5f;
    public bool m_bowDraw;
    public float m_drawStaminaDrain;
    public float m_drawDurationMin = 1f;
    public bool m_requiresReload;
    public float m_reloadTime;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 20f;
    public int m_projectiles = 1;
    public bool m_perBurstResourceUsage;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance;

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammoItem;

    public Attack Clone() => (Attack)MemberwiseClone();

    public ItemDrop.ItemData GetWeapon() => m_weapon;

    /// <summary>Pays the attack's stamina, eitr, health and ammo; false when the character cannot.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        float stamina = GetAttackStamina() + (m_bowDraw ? weapon.GetDrawStaminaDrain() * m_drawDurationMin : 0f);
        float eitr = GetAttackEitr(character, weapon);
        float health = GetAttackHealth();
        if (!character.HaveStamina(stamina) || !character.HaveEitr(eitr) || (health > 0f && character.GetHealth() <= health)) return false;
        if (!UseAmmo(out _)) return false;
        character.UseStamina(stamina);
        character.UseEitr(eitr);
        if (health > 0f) character.SetHealth(character.GetHealth() - health);
        if (weapon.m_shared.m_attackStatusEffect != null)
            character.GetSEMan().AddStatusEffect(weapon.m_shared.m_attackStatusEffect, true, weapon.m_quality, character.GetSkillLevel(weapon.m_shared.m_skillType));
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina() => m_attackStamina - m_attackStamina * 0.33f * m_character.GetSkillFactor(m_weapon.m_shared.m_skillType);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => m_attackEitr - m_attackEitr * 0.33f * character.GetSkillFactor(weapon.m_shared.m_skillType);

    /// <summary>A flat cost plus a share of current health, cut by up to a third with skill.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackHealth()
    {
        float cost = m_attackHealth + m_character.GetHealth() * m_attackHealthPercentage / 100f;
        return cost <= 0f ? 0f : cost - cost * 0.33f * m_character.GetSkillFactor(m_weapon.m_shared.m_skillType);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        m_ammoItem = null;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        Inventory inventory = m_character.GetInventory();
        ItemDrop.ItemData ammo = m_character.GetAmmoItem();
        if (ammo != null && (!inventory.ContainsItem(ammo) || ammo.m_shared.m_ammoType != m_weapon.m_shared.m_ammoType)) ammo = null;
        if (ammo == null) ammo = inventory.GetAmmoItem(m_weapon.m_shared.m_ammoType);
        if (ammo == null) return false;
        inventory.RemoveOneItem(ammo);
        ammoItem = ammo;
        m_ammoItem = ammo;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_attackType == AttackType.Projectile) FireProjectileBurst();
        else if (m_attackType == AttackType.Horizontal || m_attackType == AttackType.Vertical) DoMeleeAttack();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        spawnPoint = m_character.GetEyePoint() + m_character.transform.forward * 0.5f;
        aimDir = m_character.GetAimDir(spawnPoint);
    }

    /// <summary>Fires the burst's projectiles from the ammo's or the attack's prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectileBurst()
    {
        GameObject prefab = m_ammoItem != null && m_ammoItem.m_shared.m_attack.m_attackProjectile != null ? m_ammoItem.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        if (prefab == null) return;
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        var hit = new HitData
        {
            m_damage = m_weapon.GetDamage(),
            m_ranged = true,
            m_dodgeable = true,
            m_blockable = true,
            m_backstabBonus = m_weapon.m_shared.m_backstabBonus,
            m_skill = m_weapon.m_shared.m_skillType,
            m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
        };
        if (m_ammoItem != null) hit.m_damage.Add(m_ammoItem.GetDamage());
        hit.SetAttacker(m_character);
        for (int i = 0; i < m_projectiles; i++)
        {
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, spawnPoint, Quaternion.LookRotation(aimDir));
            IProjectile projectile = spawned.GetComponent<IProjectile>();
            if (projectile != null) projectile.Setup(m_character, aimDir * m_projectileVel, -1f, hit, m_weapon, m_ammoItem);
        }
    }

    /// <summary>
    /// Hits what lies in reach in front of the attacker; an enabled collider of another
    /// destructible in the way takes the hit instead. Each landed attack gains adrenaline.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        Vector3 origin = m_character.GetCenterPoint();
        var obstacles = new List<(Collider Collider, IDestructible Target)>();
        foreach (Collider collider in UnityEngine.Engine.FindAll<Collider>())
        {
            if (collider.enabled && collider.GetComponent<Character>() == null && collider.GetComponent<IDestructible>() is IDestructible other)
                obstacles.Add((collider, other));
        }
        var targets = new List<IDestructible>();
        foreach (Character target in Character.GetAllCharacters().ToArray())
        {
            Vector3 offset = target.GetCenterPoint() - origin;
            if (target == m_character || target.IsDead() || offset.magnitude > m_attackRange + target.GetRadius()) continue;
            if (!m_character.IsPlayer() && !BaseAI.IsEnemy(m_character, target)) continue;
            IDestructible struck = obstacles.FirstOrDefault(o => SegmentHits(origin, target.GetCenterPoint(), o.Collider.bounds)).Target ?? target;
            if (!targets.Contains(struck)) targets.Add(struck);
        }
        foreach (var (collider, other) in obstacles)
        {
            if (!targets.Contains(other) && (collider.ClosestPoint(origin) - origin).magnitude <= m_attackRange) targets.Add(other);
        }
        foreach (IDestructible target in targets)
        {
            var hit = new HitData
            {
                m_damage = m_weapon.GetDamage(),
                m_dir = m_character.transform.forward,
                m_point = origin + m_character.transform.forward,
                m_dodgeable = true,
                m_blockable = true,
                m_backstabBonus = m_weapon.m_shared.m_backstabBonus,
                m_skill = m_weapon.m_shared.m_skillType,
                m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
            };
            hit.SetAttacker(m_character);
            BaseAI ai = (target as Character)?.GetBaseAI();
            if (ai != null && !ai.IsAlerted()) hit.m_damage.Modify(hit.m_backstabBonus);
            target.Damage(hit);
        }
        if (targets.Count > 0) m_character.AddAdrenaline(m_attackAdrenaline);
    }

    private static bool SegmentHits(Vector3 from, Vector3 to, Bounds bounds)
    {
        float enter = 0f, exit = 1f;
        Vector3 dir = to - from, min = bounds.min, max = bounds.max;
        float[] o = { from.x, from.y, from.z }, d = { dir.x, dir.y, dir.z }, lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
        for (int axis = 0; axis < 3; axis++)
        {
            if (Math.Abs(d[axis]) < 1e-6f)
            {
                if (o[axis] < lo[axis] || o[axis] > hi[axis]) return false;
                continue;
            }
            float t1 = (lo[axis] - o[axis]) / d[axis], t2 = (hi[axis] - o[axis]) / d[axis];
            enter = Math.Max(enter, Math.Min(t1, t2));
            exit = Math.Min(exit, Math.Max(t1, t2));
        }
        return enter <= exit;
    }
}

/// <summary>Flies with its velocity each fixed update and hits the first creature or destructible collider it reaches.</summary>
public class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance;
    public string m_statusEffect = "";
    public float m_ttl = 4f;
    public float m_backstabBonus = 4f;
    public float m_adrenaline;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;

    private Character m_owner;
    private Vector3 m_vel;
    private HitData.HitType m_type = HitData.HitType.EnemyHit;
    private float m_timer;
    private bool m_didHit;

    public Character GetOwner() => m_owner;
    public Vector3 GetVelocity() => m_vel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // hitNoise is ignored here, unlike the game's projectile, which keeps it as the noise its
        // hit makes.
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        m_ammo = ammo;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
            m_backstabBonus = hitData.m_backstabBonus;
            m_type = hitData.m_hitType;
        }
        else if (owner != null) m_type = owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        if (item != null) m_adrenaline = item.m_shared.m_attack.m_attackAdrenaline;
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    private void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_timer += dt;
        Vector3 from = transform.position, to = from + m_vel * dt;
        transform.position = to;
        foreach (Collider collider in UnityEngine.Engine.FindAll<Collider>())
        {
            Character character = collider.GetComponent<Character>();
            if (!collider.enabled || (character != null && (character == m_owner || character.IsDead()))) continue;
            if (collider.GetComponent<IDestructible>() == null || (collider.ClosestPoint(to) - to).magnitude > 0.3f) continue;
            OnHit(collider, collider.ClosestPoint(to), false, -m_vel.normalized);
            if (m_didHit) return;
        }
        if (m_timer > m_ttl) Remove();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        IHitProjectile hitProjectile = collider != null ? collider.GetComponent<IHitProjectile>() : null;
        if (hitProjectile != null && !hitProjectile.OnProjectileHit(m_owner, m_weapon, this, collider, hitPoint, water, normal)) return;
        m_didHit = true;
        var hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = m_vel.normalized, m_hitType = m_type, m_ranged = true, m_dodgeable = true, m_blockable = true, m_backstabBonus = m_backstabBonus };
        hit.SetAttacker(m_owner);
        IDestructible target = collider != null ? collider.GetComponent<IDestructible>() : null;
        if (target != null)
        {
            BaseAI ai = (target as Character)?.GetBaseAI();
            if (ai != null && !ai.IsAlerted()) hit.m_damage.Modify(m_backstabBonus);
            target.Damage(hit);
            if (m_owner != null && target is Character && m_adrenaline > 0f) m_owner.AddAdrenaline(m_adrenaline);
        }
        if (m_aoe > 0f)
        {
            foreach (Character other in Character.GetAllCharacters().ToArray())
            {
                if (other != m_owner && !ReferenceEquals(other, target) && Vector3.Distance(other.GetCenterPoint(), hitPoint) <= m_aoe && BaseAI.IsEnemy(m_owner, other))
                    other.Damage(hit.Clone());
            }
        }
        if (m_spawnOnHit != null && (m_spawnOnHitChance <= 0f || UnityEngine.Random.value < m_spawnOnHitChance))
        {
            GameObject spawned = Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
            spawned.GetComponent<IProjectile>()?.Setup(m_owner, Vector3.zero, -1f, hit, m_weapon, m_ammo);
        }
        Remove();
    }

    private void Remove()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>Damages and applies its status effect to everything in its radius (world units; the scale is its look) or box once, then fades.</summary>
public class Aoe : MonoBehaviour, IProjectile
{
    public BoxCollider m_useCollider;
    public float m_radius = 4f;
    public string m_statusEffect = "";
    public string m_statusEffectIfPlayer = "";
    public HitData.DamageTypes m_damage;
    public float m_ttl = 4f;

    private Character m_owner;
    private ItemDrop.ItemData m_itemData;
    private bool m_done;
    private float m_timer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_itemData = item;
        if (hitData != null) m_damage.Add(hitData.m_damage);
    }

    public List<Character> GetTargets()
    {
        var targets = new List<Character>();
        foreach (Character character in Character.GetAllCharacters())
        {
            bool inside = m_useCollider != null
                ? (m_useCollider.ClosestPoint(character.transform.position) - character.transform.position).magnitude < 0.01f
                : Vector3.Distance(character.transform.position, transform.position) <= m_radius;
            if (inside && character != m_owner) targets.Add(character);
        }
        return targets;
    }

    private void FixedUpdate()
    {
        m_timer += Time.fixedDeltaTime;
        if (!m_done)
        {
            m_done = true;
            foreach (Character target in GetTargets())
            {
                if (m_owner != null && !BaseAI.IsEnemy(m_owner, target))
                {
                    string effect = target.IsPlayer() && m_statusEffectIfPlayer.Length > 0 ? m_statusEffectIfPlayer : m_statusEffect;
                    if (effect.Length > 0) target.GetSEMan().AddStatusEffect(effect.GetStableHashCode(), true, m_itemData?.m_quality ?? 0, m_owner.GetSkillLevel(m_itemData?.m_shared.m_skillType ?? Skills.SkillType.None));
                    continue;
                }
                if (m_damage.GetTotalDamage() <= 0f) continue;
                var hit = new HitData { m_damage = m_damage, m_point = target.GetCenterPoint(), m_dir = (target.transform.position - transform.position).normalized, m_hitType = m_owner != null && m_owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
                hit.SetAttacker(m_owner);
                target.Damage(hit);
            }
        }
        if (m_timer > m_ttl) Destroy(gameObject);
    }
}

/// <summary>Spawns tamed copies of its prefab around the owner, at the level and cap its settings give for the owner's skill.</summary>
public class SpawnAbility : MonoBehaviour, IProjectile
{
    [Serializable]
    public class LevelUpSettings
    {
        public Skills.SkillType m_skill;
        public int m_skillLevel;
        public int m_setLevel = 1;
        public int m_maxSpawns = 3;
    }

    public GameObject[] m_spawnPrefab = new GameObject[0];
    public int m_maxSpawned = 3;
    public bool m_setMaxInstancesFromWeaponLevel;
    public List<LevelUpSettings> m_levelUpSettings = new List<LevelUpSettings>();
    public int m_minToSpawn = 1;
    public int m_maxToSpawn = 1;
    public float m_spawnRadius = 2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        int maxSpawned = m_maxSpawned, level = 1;
        foreach (LevelUpSettings setting in m_levelUpSettings)
        {
            if (owner == null || owner.GetSkillLevel(setting.m_skill) < setting.m_skillLevel) continue;
            level = setting.m_setLevel;
            maxSpawned = m_setMaxInstancesFromWeaponLevel && item != null ? item.m_quality : setting.m_maxSpawns;
        }
        int count = UnityEngine.Random.Range(m_minToSpawn, m_maxToSpawn + 1);
        foreach (GameObject prefab in m_spawnPrefab)
        {
            int existing = Character.GetAllCharacters().Count(c => !c.IsDead() && c.IsTamed() && Utils.GetPrefabName(c.gameObject) == prefab.name);
            for (int i = 0; i < count && (maxSpawned <= 0 || existing < maxSpawned); i++, existing++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Vector3 position = (owner != null ? owner.transform.position : transform.position) + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * m_spawnRadius;
                Character summon = Instantiate(prefab, position, Quaternion.identity).GetComponent<Character>();
                if (summon == null) continue;
                summon.SetTamed(true);
                summon.SetLevel(level);
            }
        }
        Destroy(gameObject);
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    /// <summary>
    /// Health only drops by the hit's total damage and may go below zero; nothing breaks or is
    /// removed in this stub, unlike the game's destructibles, which are destroyed when their health
    /// runs out.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.GetTotalDamage();
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.GetTotalDamage();
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 30f;
    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.m_damage.m_chop;
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 30f;
    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.m_damage.m_chop;
}

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 50f;
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.m_damage.m_pickaxe;
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 50f;
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.m_damage.m_pickaxe;
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Spawns each enabled effect at the position, parented when it attaches.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            GameObject instance = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null) instance.transform.SetParent(baseParent, true);
            created.Add(instance);
        }
        return created.ToArray();
    }
}

/// <summary>A sound source; it counts its plays, nothing is heard.</summary>
public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_maxDelay;
    public float m_minPitch = 1f;
    public int m_playCount;

    private void Start()
    {
        if (m_playOnAwake) Play();
    }

    public void Play() => m_playCount++;
    public bool IsPlaying() => m_playCount > 0;
}

public class CamShaker : MonoBehaviour
{
}

public class PrivateArea : MonoBehaviour
{
    public EffectList m_activateEffect = new EffectList();
}

[Serializable]
public class DropTable
{
    [Serializable]
    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;

    public List<KeyValuePair<GameObject, int>> GetDropList()
    {
        var result = new List<KeyValuePair<GameObject, int>>();
        int count = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count && m_drops.Count > 0; i++)
        {
            DropData drop = m_drops[UnityEngine.Random.Range(0, m_drops.Count)];
            result.Add(new KeyValuePair<GameObject, int>(drop.m_item, UnityEngine.Random.Range(drop.m_stackMin, drop.m_stackMax + 1)));
        }
        return result;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 4;
    public int m_height = 2;
    public DropTable m_defaultItems = new DropTable();
    public ZNetView m_nview;
    public Inventory m_inventory;

    /// <summary>A new container fills its default items once; the ZDO remembers it.</summary>
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems)) return;
        AddDefaultItems();
        m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDefaultItems()
    {
        foreach (KeyValuePair<GameObject, int> drop in m_defaultItems.GetDropList())
        {
            ItemDrop.ItemData item = drop.Key.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = drop.Key;
            item.m_stack = drop.Value;
            m_inventory.AddItem(item);
        }
    }
}

public class Trader : MonoBehaviour
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public EffectList m_buyPlayerEffects = new EffectList();
        public string m_tooltip = "";
        public string m_buyKey = "";
        public string m_incrementKey = "";
    }

    [Serializable]
    public class TraderUseItem
    {
        public ItemDrop m_prefab;
        public string m_setsGlobalKey = "";
    }

    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TraderUseItem> m_useItems = new List<TraderUseItem>();

    /// <summary>The wares whose required global key is set in the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems() =>
        m_items.Where(item => string.IsNullOrEmpty(item.m_requiredGlobalKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey))).ToList();
}
