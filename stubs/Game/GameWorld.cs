// The game's own content and scene, in its plainest form: the vanilla prefabs the mod looks up by
// name (items, creatures, effects, status effects, the trader and loot chests), the scene services
// (network, ObjectDB, console, inventory window, enemy HUD, world settings panel) and the local
// player with a small kit. Not the game: a stand-in world that lets the mod's code run.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

/// <summary>
/// Builds a small game world of prefabs (status effects, items, projectiles, creatures, effect
/// objects, a trader and loot chests) under Engine.PrefabRoot and records them in three private
/// lists. Start then brings up the scene services in a fixed order. Item prefabs and status effects
/// are added to an ObjectDB, and every networked prefab, which always gets a ZNetView first, is
/// added to a ZNetScene; both are filled while still inactive and are activated only afterwards.
/// SpawnPlayer needs Start to have run, because it instantiates the "Player" prefab through
/// ZNetScene.instance, makes it the local player, sets full health and stamina from two foods, and
/// equips and hands out items by prefab name. Make parents each new object and sets whether it is
/// active before adding any component other than RectTransform. The console, inventory, enemy HUD
/// and world settings builders assemble their child hierarchies under inactive roots and activate
/// those roots last.
/// </summary>
public static class GameWorld
{
    private static readonly List<GameObject> Items = new List<GameObject>();
    private static readonly List<GameObject> Networked = new List<GameObject>();
    private static readonly List<StatusEffect> Effects = new List<StatusEffect>();

    public static World World { get; } = new World();
    public static ServerOptionsGUI WorldSettings { get; private set; }

    /// <summary>Builds the content and starts the scene: services wake in the game's order.</summary>
    public static void Start()
    {
        // Unity's SystemInfo.graphicsDeviceType is read-only, so this assignment compiles only
        // against this project's own SystemInfo.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        BuildContent();
        new ZDOMan();
        new ZRoutedRpc();
        new WorldGenerator();
        Scene("_ZNet", typeof(ZNet));
        Scene("_ZoneSystem", typeof(ZoneSystem));
        ZoneSystem.instance.SetGlobalKeys(World);
        ObjectDB db = Inactive("_GameMain", typeof(ObjectDB)).GetComponent<ObjectDB>();
        db.m_items.AddRange(Items);
        db.m_StatusEffects.AddRange(Effects);
        db.gameObject.SetActive(true);
        ZNetScene scene = Inactive("_NetScene", typeof(ZNetScene)).GetComponent<ZNetScene>();
        scene.m_prefabs.AddRange(Networked);
        scene.gameObject.SetActive(true);
        BuildConsole();
        BuildInventoryGui();
        BuildEnemyHud();
        WorldSettings = BuildWorldSettings();
        Scene("Chat", typeof(Chat));
    }

    /// <summary>The local player at the position, with its foods, skills and kit.</summary>
    public static Player SpawnPlayer(Vector3 position)
    {
        Player player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        player.m_name = "Stand-in Viking";
        player.m_foods.Add(new Player.Food { m_name = "$item_cookedmeat", m_health = 30f, m_stamina = 10f });
        player.m_foods.Add(new Player.Food { m_name = "$item_mushroomjotunpuffs", m_health = 13f, m_stamina = 13f, m_eitr = 33f });
        player.SetHealth(player.GetMaxHealth());
        player.AddStamina(player.GetMaxStamina());
        foreach (string name in new[] { "SwordBronze", "ShieldWood", "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide" })
            player.EquipItem(Give(player, name, 1));
        foreach (string name in new[] { "Bow", "CrossbowArbalest", "StaffFireball", "StaffShield" }) Give(player, name, 1);
        Give(player, "ArrowWood", 50);
        return player;
    }

    public static ItemDrop.ItemData Give(Player player, string prefabName, int stack) =>
        player.GetInventory().AddItem(prefabName, stack, 1, 0, 0L, "");

    private static GameObject Scene(string name, params Type[] components) => new GameObject(name, components);

    private static GameObject Inactive(string name, params Type[] components) => Make(name, null, false, components);

    private static GameObject Prefab(string name, bool networked, params Type[] components)
    {
        GameObject prefab = Make(name, Engine.PrefabRoot, true, networked ? new[] { typeof(ZNetView) }.Concat(components).ToArray() : components);
        if (networked) Networked.Add(prefab);
        return prefab;
    }

    private static GameObject Child(GameObject parent, string name, params Type[] components) => Make(name, parent.transform, true, components);

    /// <summary>Parented before its components are added, so nothing wakes under an inactive parent.</summary>
    private static GameObject Make(string name, Transform parent, bool active, Type[] components)
    {
        var gameObject = new GameObject(name, components.Where(t => t == typeof(RectTransform)).ToArray());
        gameObject.SetActive(active);
        if (parent != null) gameObject.transform.SetParent(parent, false);
        foreach (Type type in components.Where(t => t != typeof(RectTransform))) gameObject.AddComponent(type);
        return gameObject;
    }

    private static T Effect<T>(string name, float ttl) where T : StatusEffect, new()
    {
        T effect = ScriptableObject.CreateInstance<T>();
        effect.name = name;
        effect.m_name = "$se_" + name.ToLowerInvariant();
        effect.m_ttl = ttl;
        Effects.Add(effect);
        return effect;
    }

    private static ItemDrop.ItemData.SharedData Item(string name, string english, ItemType type, SkillType skill = SkillType.None)
    {
        GameObject prefab = Prefab(name, true, typeof(ItemDrop), typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = prefab;
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_description = "$item_" + name.ToLowerInvariant() + "_description";
        Localization.instance.AddWord("item_" + name.ToLowerInvariant(), english);
        Localization.instance.AddWord("item_" + name.ToLowerInvariant() + "_description", "A " + english.ToLowerInvariant() + ".");
        shared.m_itemType = type;
        shared.m_skillType = skill;
        shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
        Items.Add(prefab);
        return shared;
    }

    private static GameObject Projectile(string name, float aoe = 0f, GameObject spawnOnHit = null)
    {
        GameObject prefab = Prefab(name, true, typeof(Projectile));
        prefab.GetComponent<Projectile>().m_aoe = aoe;
        prefab.GetComponent<Projectile>().m_spawnOnHit = spawnOnHit;
        return prefab;
    }

    private static GameObject Particles(GameObject parent, string name) => Child(parent, name, typeof(ParticleSystem));

    private static T Creature<T>(string name, string english, Character.Faction faction, float health, params GameObject[] defaultItems) where T : Character
    {
        GameObject prefab = Prefab(name, true, typeof(T), typeof(MonsterAI), typeof(CapsuleCollider), typeof(CharacterDrop), typeof(VisEquipment));
        T character = prefab.GetComponent<T>();
        character.m_name = "$enemy_" + name.ToLowerInvariant();
        Localization.instance.AddWord("enemy_" + name.ToLowerInvariant(), english);
        character.m_faction = faction;
        character.m_health = health;
        if (character is Humanoid humanoid) humanoid.m_defaultItems = defaultItems;
        CapsuleCollider capsule = prefab.GetComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 1f, 0f);
        capsule.height = 2f;
        return character;
    }

    private static GameObject Weapon(string name, Attack.AttackType attackType, HitData.DamageTypes damage, GameObject projectile = null)
    {
        ItemDrop.ItemData.SharedData shared = Item(name, name.Replace('_', ' '), attackType == Attack.AttackType.Projectile ? ItemType.Bow : ItemType.OneHandedWeapon, SkillType.Unarmed);
        shared.m_damages = damage;
        shared.m_attack.m_attackType = attackType;
        shared.m_attack.m_attackProjectile = projectile;
        shared.m_attack.m_attackStamina = 0f;
        return Items[Items.Count - 1];
    }

    private static void BuildContent()
    {
        // Status effects.
        Effect<StatusEffect>("Immobilized", 0f).m_name = "$se_immobilized";
        SE_Shield goblinShield = Effect<SE_Shield>("GoblinShaman_shield", 60f);
        goblinShield.m_absorbDamage = 300f;
        Effect<StatusEffect>("Tared", 12f).m_staminaRegenMultiplier = 0.5f;
        SE_Shield staffShield = Effect<SE_Shield>("Staff_shield", 120f);
        staffShield.m_absorbDamage = 60f;
        staffShield.m_absorbDamagePerSkillLevel = 2f;
        staffShield.m_ttlPerItemLevel = 10f;

        // Weapons, armour and ammo.
        ItemDrop.ItemData.SharedData sword = Item("SwordBronze", "Bronze sword", ItemType.OneHandedWeapon, SkillType.Swords);
        sword.m_damages = new HitData.DamageTypes { m_slash = 35f };
        sword.m_damagesPerLevel = new HitData.DamageTypes { m_slash = 6f };
        sword.m_maxQuality = 4;
        sword.m_blockPower = 10f;
        sword.m_timedBlockBonus = 2f;
        sword.m_attack.m_attackStamina = 12f;
        ItemDrop.ItemData.SharedData shield = Item("ShieldWood", "Wood shield", ItemType.Shield, SkillType.Blocking);
        shield.m_blockPower = 16f;
        shield.m_blockPowerPerLevel = 5f;
        shield.m_timedBlockBonus = 1.5f;
        shield.m_movementModifier = -0.05f;
        shield.m_maxQuality = 3;
        ItemDrop.ItemData.SharedData tower = Item("ShieldWoodTower", "Wood tower shield", ItemType.Shield, SkillType.Blocking);
        tower.m_blockPower = 23f;
        tower.m_timedBlockBonus = 1f;
        tower.m_movementModifier = -0.1f;
        foreach (var (name, english, type, armor) in new[] { ("HelmetLeather", "Leather helmet", ItemType.Helmet, 2f), ("ArmorLeatherChest", "Leather tunic", ItemType.Chest, 2f), ("ArmorLeatherLegs", "Leather pants", ItemType.Legs, 2f), ("CapeDeerHide", "Deer hide cape", ItemType.Shoulder, 1f) })
        {
            ItemDrop.ItemData.SharedData piece = Item(name, english, type);
            piece.m_armor = armor;
            piece.m_armorPerLevel = 2f;
            piece.m_maxQuality = 4;
        }
        ItemDrop.ItemData.SharedData bow = Item("Bow", "Crude bow", ItemType.Bow, SkillType.Bows);
        bow.m_damages = new HitData.DamageTypes { m_pierce = 22f };
        bow.m_ammoType = "$ammo_arrows";
        bow.m_attack.m_attackType = Attack.AttackType.Projectile;
        bow.m_attack.m_bowDraw = true;
        bow.m_attack.m_drawStaminaDrain = 10f;
        bow.m_attack.m_attackStamina = 0f;
        bow.m_attack.m_projectileVel = 60f;
        ItemDrop.ItemData.SharedData crossbow = Item("CrossbowArbalest", "Arbalest", ItemType.Bow, SkillType.Crossbows);
        crossbow.m_damages = new HitData.DamageTypes { m_pierce = 140f };
        crossbow.m_ammoType = "$ammo_bolts";
        crossbow.m_attack.m_attackType = Attack.AttackType.Projectile;
        crossbow.m_attack.m_requiresReload = true;
        crossbow.m_attack.m_reloadTime = 3.2f;
        crossbow.m_attack.m_attackStamina = 0f;
        crossbow.m_attack.m_projectileVel = 200f;
        ItemDrop.ItemData.SharedData arrows = Item("ArrowWood", "Wood arrow", ItemType.Ammo, SkillType.Bows);
        arrows.m_ammoType = "$ammo_arrows";
        arrows.m_maxStackSize = 100;
        arrows.m_damages = new HitData.DamageTypes { m_pierce = 22f };
        arrows.m_attack.m_attackProjectile = Projectile("bow_projectile");
        ItemDrop.ItemData.SharedData bolts = Item("BoltBone", "Bone bolt", ItemType.Ammo, SkillType.Crossbows);
        bolts.m_ammoType = "$ammo_bolts";
        bolts.m_maxStackSize = 100;
        bolts.m_damages = new HitData.DamageTypes { m_pierce = 32f };
        bolts.m_attack.m_attackProjectile = Projectile("arbalest_projectile");

        // Staffs: fire (projectile with an area), roots (projectile), protection (shield), skeletons (summoning).
        GameObject fireAoe = Prefab("staff_fireball_aoe", true, typeof(Aoe));
        fireAoe.GetComponent<Aoe>().m_radius = 3f;
        fireAoe.GetComponent<Aoe>().m_damage = new HitData.DamageTypes { m_fire = 20f };
        foreach (var (name, english, projectile, eitr) in new[] { ("StaffFireball", "Staff of embers", Projectile("staff_fireball_projectile", 0f, fireAoe), 35f), ("StaffGreenRoots", "Staff of the wild", Projectile("staff_greenroots_projectile"), 25f) })
        {
            ItemDrop.ItemData.SharedData staff = Item(name, english, ItemType.TwoHandedWeapon, SkillType.ElementalMagic);
            staff.m_damages = new HitData.DamageTypes { m_fire = 60f };
            staff.m_attack.m_attackType = Attack.AttackType.Projectile;
            staff.m_attack.m_attackProjectile = projectile;
            staff.m_attack.m_attackEitr = eitr;
            staff.m_attack.m_attackStamina = 0f;
        }
        ItemDrop.ItemData.SharedData protection = Item("StaffShield", "Staff of protection", ItemType.TwoHandedWeapon, SkillType.BloodMagic);
        protection.m_attack.m_attackType = Attack.AttackType.None;
        protection.m_attack.m_attackHealth = 10f;
        protection.m_attack.m_attackHealthPercentage = 10f;
        protection.m_attack.m_attackStamina = 0f;
        protection.m_attackStatusEffect = staffShield;
        Skeleton_Friendly();
        GameObject summon = Prefab("staff_skeleton_summon", true, typeof(SpawnAbility));
        SpawnAbility spawn = summon.GetComponent<SpawnAbility>();
        spawn.m_spawnPrefab = new[] { Networked.Find(p => p.name == "Skeleton_Friendly") };
        spawn.m_maxSpawned = 0;
        spawn.m_levelUpSettings.Add(new SpawnAbility.LevelUpSettings { m_skill = SkillType.BloodMagic, m_skillLevel = 0, m_setLevel = 1, m_maxSpawns = 1 });
        spawn.m_levelUpSettings.Add(new SpawnAbility.LevelUpSettings { m_skill = SkillType.BloodMagic, m_skillLevel = 30, m_setLevel = 2, m_maxSpawns = 2 });
        ItemDrop.ItemData.SharedData skeletons = Item("StaffSkeleton", "Dead raiser", ItemType.TwoHandedWeapon, SkillType.BloodMagic);
        skeletons.m_attack.m_attackType = Attack.AttackType.Projectile;
        skeletons.m_attack.m_attackProjectile = summon;
        skeletons.m_attack.m_attackHealth = 5f;
        skeletons.m_attack.m_attackHealthPercentage = 10f;
        skeletons.m_attack.m_attackStamina = 0f;

        // Potions and their start effects, whose trails and flakes the mod borrows.
        foreach (var (name, english, vfx) in new[] { ("MeadHealthMedium", "Medium healing mead", "vfx_Potion_health_medium"), ("MeadEitrMinor", "Minor eitr mead", "vfx_Potion_eitr_minor") })
        {
            GameObject visual = Prefab(vfx, false);
            Particles(visual, "trails");
            Particles(visual, "flakes");
            StatusEffect potion = Effect<StatusEffect>("Potion_" + name, 10f);
            potion.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = visual, m_attach = true } };
            ItemDrop.ItemData.SharedData mead = Item(name, english, ItemType.Consumable);
            mead.m_consumeStatusEffect = potion;
            mead.m_maxStackSize = 10;
        }
        Item("Ruby", "Ruby", ItemType.Material).m_maxStackSize = 50;
        Item("Coins", "Coins", ItemType.Material).m_maxStackSize = 999;

        // Creatures with their attacks.
        HitData.DamageTypes Slash(float amount) => new HitData.DamageTypes { m_slash = amount };
        Creature<Humanoid>("Greydwarf", "Greydwarf", Character.Faction.ForestMonsters, 40f, Weapon("Greydwarf_attack", Attack.AttackType.Horizontal, Slash(10f)));
        Creature<Humanoid>("Greydwarf_Elite", "Greydwarf brute", Character.Faction.ForestMonsters, 250f, Weapon("Greydwarf_Elite_attack", Attack.AttackType.Horizontal, Slash(30f)));
        Creature<Humanoid>("Greyling", "Greyling", Character.Faction.ForestMonsters, 20f, Weapon("Greyling_attack", Attack.AttackType.Horizontal, Slash(5f)));
        Creature<Humanoid>("Troll", "Troll", Character.Faction.ForestMonsters, 600f, Weapon("Troll_attack", Attack.AttackType.Vertical, new HitData.DamageTypes { m_blunt = 50f }));
        GameObject draugrBow = Weapon("draugr_bow", Attack.AttackType.Projectile, new HitData.DamageTypes { m_pierce = 25f }, Projectile("draugr_arrow_projectile"));
        Humanoid draugr = Creature<Humanoid>("Draugr_Ranged", "Draugr", Character.Faction.Undead, 100f, draugrBow);
        draugr.GetComponent<MonsterAI>().m_attackRange = 20f;
        Creature<Character>("Boar", "Boar", Character.Faction.AnimalsVeg, 10f);
        Humanoid eikthyr = Creature<Humanoid>("Eikthyr", "Eikthyr", Character.Faction.Boss, 500f, Weapon("Eikthyr_antler", Attack.AttackType.Horizontal, new HitData.DamageTypes { m_pierce = 20f }));
        eikthyr.m_boss = true;
        eikthyr.GetComponent<CapsuleCollider>().radius = 1f;
        Creature<Character>("GoblinKing", "Yagluth", Character.Faction.Boss, 1000f).m_boss = true;
        foreach (string name in new[] { "Greydwarf", "Greydwarf_Elite", "Troll", "Draugr_Ranged", "Boar", "Eikthyr" })
            Networked.Find(p => p.name == name).GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Items.Find(i => i.name == "Coins"), m_amountMin = 1, m_amountMax = 3 });
        GameObject player = Prefab("Player", true, typeof(Player), typeof(Skills), typeof(VisEquipment), typeof(CapsuleCollider));
        player.GetComponent<CapsuleCollider>().center = Vector3.up;
        GameObject levelUp = Prefab("vfx_skillup", false);
        Particles(levelUp, "particles");
        player.GetComponent<Player>().m_skillLevelupEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = levelUp, m_attach = true } };

        // Effects the mod copies from.
        GameObject fireball = Projectile("GoblinShaman_projectile_fireball");
        fireball.GetComponent<Projectile>().m_damage = new HitData.DamageTypes { m_fire = 40f };
        GameObject heal = Prefab("shaman_heal_aoe", true, typeof(Aoe));
        Particles(heal, "flames");
        Particles(heal, "flames_world");
        Child(heal, "Point light", typeof(Light));
        GameObject firePit = Prefab("fire_pit", true, typeof(MeshFilter), typeof(MeshRenderer));
        GameObject fire = Particles(Child(Child(firePit, "_enabled_high"), "Particles"), "flames").transform.parent.gameObject;
        Particles(fire, "smoke (1)");
        Particles(fire, "flare");
        Particles(Prefab("BonePileSpawner", true), "particles");
        GameObject roots = Prefab("gdking_root_projectile", true, typeof(Projectile));
        Particles(roots, "Particle System").GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "roots" };
        GameObject protect = Prefab("fx_shaman_protect", true);
        foreach (string name in new[] { "sfx", "sfx_shield" })
        {
            GameObject sound = Child(protect, name, typeof(ZSFX), typeof(CamShaker));
            // Unity's AudioClip has no public constructor and its length is read-only, since clips
            // come from assets or AudioClip.Create; this initializer, like the one for the ward
            // sound below, works only with this project's own AudioClip.
            sound.GetComponent<ZSFX>().m_audioClips = new[] { new AudioClip { name = name, length = 1.5f } };
        }
        GameObject activate = Prefab("sfx_guardstone_activate", false);
        Child(activate, "sfx", typeof(ZSFX)).GetComponent<ZSFX>().m_audioClips = new[] { new AudioClip { name = "ward", length = 2.3f } };
        Child(activate, "vfx", typeof(ParticleSystem), typeof(Light));
        GameObject ward = Prefab("guard_stone", true, typeof(PrivateArea));
        ward.GetComponent<PrivateArea>().m_activateEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = activate } };

        // Hildir, her chest keys, and loot chests.
        Trader hildir = Prefab("Hildir", true, typeof(Trader), typeof(CapsuleCollider)).GetComponent<Trader>();
        hildir.m_items.Add(new Trader.TradeItem { m_prefab = Items.Find(i => i.name == "MeadHealthMedium").GetComponent<ItemDrop>(), m_price = 50 });
        for (int chest = 1; chest <= 3; chest++)
        {
            Item("chest_hildir" + chest, "Hildir's chest " + chest, ItemType.Misc);
            hildir.m_useItems.Add(new Trader.TraderUseItem { m_prefab = Items[Items.Count - 1].GetComponent<ItemDrop>(), m_setsGlobalKey = "Hildir" + chest });
        }
        foreach (string name in new[] { "TreasureChest_meadows", "TreasureChest_blackforest", "TreasureChest_mountains" })
        {
            Container container = Prefab(name, true, typeof(Container), typeof(BoxCollider)).GetComponent<Container>();
            container.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = Items.Find(i => i.name == "Coins"), m_stackMin = 5, m_stackMax = 20 });
        }
    }

    private static void Skeleton_Friendly()
    {
        Creature<Humanoid>("Skeleton_Friendly", "Skeleton", Character.Faction.Undead, 40f);
    }

    private static void BuildConsole()
    {
        GameObject root = Inactive("Console", typeof(Console));
        Console console = root.GetComponent<Console>();
        console.m_input = Child(root, "Input", typeof(RectTransform), typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        console.m_search = Child(root, "Search", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        console.m_output = Child(root, "Output", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        root.SetActive(true);
    }

    private static void BuildInventoryGui()
    {
        GameObject root = Inactive("InventoryGui", typeof(RectTransform), typeof(InventoryGui));
        InventoryGui gui = root.GetComponent<InventoryGui>();
        gui.m_player = (RectTransform)Child(root, "Player", typeof(RectTransform)).transform;
        gui.m_container = (RectTransform)Child(root, "Container", typeof(RectTransform)).transform;
        gui.m_container.gameObject.SetActive(false);
        gui.m_playerGrid = Child(gui.m_player.gameObject, "PlayerGrid", typeof(RectTransform), typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        gui.m_playerGrid.m_tooltipAnchor = (RectTransform)Child(gui.m_playerGrid.gameObject, "TooltipAnchor", typeof(RectTransform)).transform;
        root.SetActive(true);
    }

    private static void BuildEnemyHud()
    {
        GameObject root = Inactive("EnemyHud", typeof(RectTransform), typeof(EnemyHud));
        EnemyHud hud = root.GetComponent<EnemyHud>();
        hud.m_hudRoot = (RectTransform)Child(root, "HudRoot", typeof(RectTransform)).transform;
        hud.m_baseHud = HudTemplate(root, "BaseHud");
        hud.m_baseHudBoss = HudTemplate(root, "BaseHudBoss");
        root.SetActive(true);
    }

    private static GameObject HudTemplate(GameObject root, string name)
    {
        GameObject template = Child(root, name, typeof(RectTransform));
        template.SetActive(false);
        Child(template, "Name", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().fontSize = 20f;
        ((RectTransform)Child(template, "Health", typeof(RectTransform)).transform).sizeDelta = new Vector2(100f, 8f);
        for (int level = 2; level <= 3; level++)
        {
            GameObject stars = Child(template, "level_" + level, typeof(RectTransform));
            for (int star = 0; star < level - 1; star++)
            {
                var rect = (RectTransform)Child(stars, star == 0 ? "star" : "star (" + star + ")", typeof(RectTransform), typeof(Image)).transform;
                rect.sizeDelta = new Vector2(12f, 12f);
                rect.anchoredPosition = new Vector2(14f * star, 0f);
            }
            stars.SetActive(false);
        }
        return template;
    }

    /// <summary>The world settings panel: a panel holding a list of key slider rows, 40 apart.</summary>
    private static ServerOptionsGUI BuildWorldSettings()
    {
        GameObject root = Inactive("ServerOptionsGUI", typeof(RectTransform), typeof(ServerOptionsGUI));
        GameObject panel = Child(root, "Modifiers", typeof(RectTransform));
        ((RectTransform)panel.transform).sizeDelta = new Vector2(600f, 400f);
        GameObject list = Child(panel, "List", typeof(RectTransform));
        var modifiers = new[] { WorldModifiers.Combat, WorldModifiers.DeathPenalty, WorldModifiers.Resources, WorldModifiers.Raids, WorldModifiers.Portals };
        for (int i = 0; i < modifiers.Length; i++)
        {
            GameObject row = Child(list, modifiers[i].ToString(), typeof(RectTransform));
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, -40f * i);
            ((RectTransform)row.transform).sizeDelta = new Vector2(560f, 30f);
            Child(row, "Label", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().text = modifiers[i].ToString();
            GameObject sliderObject = Child(row, "Slider", typeof(RectTransform), typeof(KeySlider));
            KeySlider slider = sliderObject.GetComponent<KeySlider>();
            slider.m_modifier = modifiers[i];
            slider.m_defaultIndex = 1;
            slider.m_nameLabel = Child(sliderObject, "Value", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            slider.m_toolTipLabel = Child(sliderObject, "Tooltip", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            foreach (var (option, suffix) in new[] { (WorldModifierOption.Less, "less"), (WorldModifierOption.Default, ""), (WorldModifierOption.More, "more") })
            {
                slider.m_settings.Add(new KeySlider.SliderSetting
                {
                    m_name = option.ToString(),
                    m_modifierValue = option,
                    m_keys = suffix.Length == 0 ? new List<string>() : new List<string> { modifiers[i].ToString().ToLowerInvariant() + "_" + suffix }
                });
            }
        }
        root.GetComponent<ServerOptionsGUI>().m_modifiersRoot = (RectTransform)panel.transform;
        return root.GetComponent<ServerOptionsGUI>();
    }
}
