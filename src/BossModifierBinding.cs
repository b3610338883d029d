/*
 * Adds a "binding" boss modifier. The boss's owner picks a random nearby player now and then and
 * sends an RPC to that player's owner, which spawns a non-persistent networked cage around them.
 * The cage keeps its target, hit points and start time in its ZDO. Each client's Update reads
 * these to follow the target and show a 5-second warning; it then enables the hitboxes and shows
 * vines, and on the target's own client it applies a copy of the vanilla Immobilized effect for 5
 * seconds. Player hits go to the cage's owner, which subtracts them from the stored hit points and
 * destroys the cage at zero or when time runs out. A Harmony patch hides the enabled hitboxes
 * during NPC melee attacks.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Runecarved;

/// <summary>
/// Networked cage component that is also a hit target; one exists per active binding, added to the
/// prefab built in RegisterPrefab.
/// </summary>
internal sealed class BossModifierBinding : MonoBehaviour, IDestructible, IHitProjectile
{
    /// <summary>
    /// Hit points the cage gets, keyed by boss prefab name; a boss missing from this table never
    /// starts a binding. All three FrozenKing phase prefabs share the same value.
    /// </summary>
    private static readonly Dictionary<string, float> BossHealth = new Dictionary<string, float>(StringComparer.Ordinal)
    {
        { "Eikthyr", 100f },
        { "gd_king", 200f },
        { "Bonemass", 300f },
        { "Dragon", 400f },
        { "GoblinKing", 500f },
        { "SeekerQueen", 600f },
        { "Fader", 700f },
        { "FrozenKing", 800f },
        { "FrozenKing_p2", 800f },
        { "FrozenKing_p3", 800f },
    };
    /// <summary>
    /// Prefab names already warned about, so each unlisted boss logs only once per session.
    /// </summary>
    private static readonly HashSet<string> UnknownBossWarnings = new HashSet<string>();
    /// <summary>
    /// Live cages whose views were valid in Awake; read by HideFromNpcMelee, and by OnDestroy to
    /// see whether another cage still binds the same player.
    /// </summary>
    private static readonly List<BossModifierBinding> Instances = new List<BossModifierBinding>();
    /// <summary>
    /// Accessors for private StatusEffect fields: the cached name hash, which is cleared on the
    /// prototype, and the effect's running time, which is set to match the cage's clock.
    /// </summary>
    private static readonly AccessTools.FieldRef<StatusEffect, int> StatusHash
        = AccessTools.FieldRefAccess<StatusEffect, int>("m_nameHash");
    private static readonly AccessTools.FieldRef<StatusEffect, float> StatusTime
        = AccessTools.FieldRefAccess<StatusEffect, float>("m_time");
    private const string PrefabName = "Runecarved_Binding";
    private const string StartRpc = "Runecarved_StartBinding";
    private const string DamageRpc = "Runecarved_BindingDamage";
    private const string CycleKey = "runecarved_binding_cycle";
    private const string TargetKey = "runecarved_binding_target";
    private const string StartKey = "runecarved_binding_start";
    private const string HealthKey = "runecarved_binding_health";
    private const string StatusName = "Runecarved_BindingImmobilized";
    private const string WarningName = "Runecarved_BindingWarning";
    private const string VisualName = "Runecarved_BindingVisual";
    /// <summary>
    /// Both phases count from StartKey: seconds 0 to 5 are the warning and 5 to 10 the bound phase,
    /// after which the owner destroys the cage.
    /// </summary>
    private const int WarningSeconds = 5;
    private const int DurationSeconds = 5;
    private const float PlayerRange = 100f;
    /// <summary>
    /// Built once in RegisterPrefab; while it is null, UpdateBoss and StartWarning do nothing.
    /// </summary>
    private static GameObject prefab;
    /// <summary>
    /// Lazily built copy of the vanilla Immobilized effect, renamed to StatusName and shared by all
    /// cages.
    /// </summary>
    private static StatusEffect statusPrototype;
    /// <summary>
    /// Shared by EnsureStatus and the apply step in Update so that a run of failures logs once; it
    /// resets on success.
    /// </summary>
    private static bool warnedStatus;
    private static bool warnedVineVisual;
    private ZNetView view;
    private BoxCollider[] hitboxes;
    /// <summary>
    /// Resolved from the ZDO's TargetKey on each client; it stays null while that player is not
    /// loaded there.
    /// </summary>
    private Player target;
    /// <summary>
    /// Set once this client has applied immobilization; OnDestroy removes the effect only when it
    /// is set.
    /// </summary>
    private bool statusApplied;
    private bool ignoredTargetCollision;
    /// <summary>
    /// Per-cage material copy for the fallback cubes, owned by this cage and destroyed in
    /// OnDestroy.
    /// </summary>
    private Material visualMaterial;

    /// <summary>
    /// Adds the warning text and defers prefab creation until Jotunn reports that vanilla prefabs
    /// are available.
    /// </summary>
    internal static void Register()
    {
        string key = "$runecarved_binding_warning";
        Runecarved.ModLocalization.AddTranslation(ref key, "You will be bound in 5 seconds!");
        PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefab;
    }

    private static void RegisterPrefab()
    {
        // Unsubscribes first so the prefab is built only once, even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefab;
        prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
        if (prefab == null)
        {
            Jotunn.Logger.LogError("Could not register the Binding prefab.");
            return;
        }

        // Removing the renderer and mesh filter leaves the object invisible; visuals are built per
        // cage in UpdateVisual.
        Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
        Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
        BoxCollider frontBox = prefab.GetComponent<BoxCollider>();
        if (frontBox == null)
        {
            frontBox = prefab.AddComponent<BoxCollider>();
        }
        // Four walls form a cage in prefab space. The object sits 0.9 ahead of the player, so the
        // front wall at z 0 and the back wall at z -1.8 land 0.9 in front of and behind them, and
        // the side walls at z -0.9 flank them at x ±0.75.
        frontBox.center = new Vector3(0f, 1f, 0f);
        frontBox.size = new Vector3(1.2f, 2f, 0.3f);
        frontBox.enabled = false;

        BoxCollider backBox = prefab.AddComponent<BoxCollider>();
        backBox.center = new Vector3(0f, 1f, -1.8f);
        backBox.size = frontBox.size;
        backBox.enabled = false;

        foreach (float side in new float[] { -0.75f, 0.75f })
        {
            BoxCollider sideBox = prefab.AddComponent<BoxCollider>();
            sideBox.center = new Vector3(side, 1f, -0.9f);
            sideBox.size = new Vector3(0.3f, 2f, 1.5f);
            sideBox.enabled = false;
        }
        prefab.layer = LayerMask.NameToLayer("hitbox");
        // Not persistent, so cages are never saved with the world.
        prefab.GetComponent<ZNetView>().m_persistent = false;
        prefab.AddComponent<BossModifierBinding>();
        PrefabManager.Instance.AddPrefab(prefab);
    }

    /// <summary>
    /// Registers the StartRpc handler on each player's view so a boss owner can start a binding on
    /// whichever client owns that player.
    /// </summary>
    internal static void RegisterPlayer(Character character)
    {
        Player player = character as Player;
        if (player == null)
            return;

        ZNetView view = player.m_nViewOverride != null ? player.m_nViewOverride : player.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            view.Register<float>(StartRpc, (_, health) => StartWarning(player, health));
        }
    }

    /// <summary>
    /// Runs on the boss owner's client. It does nothing unless the boss is alive, has the "binding"
    /// modifier, and its AI is alerted with a living target.
    /// </summary>
    internal static void UpdateBoss(Character boss)
    {
        if (!boss.IsBoss() || !boss.IsOwner() || boss.IsDead()
            || ZNet.instance == null || ZNetScene.instance == null
            || prefab == null)
            return;

        bool active = false;
        // Scans every modifier; active becomes true if any of them has the id "binding".
        foreach (EnemyModifierDefinition modifier in EnemyModifiers.GetModifiers(boss))
        {
            active |= modifier.Id == "binding";
        }

        BaseAI ai = boss.GetBaseAI();
        Character target = ai != null ? ai.GetTargetCreature() : null;
        if (!active || ai == null || !ai.IsAlerted() || target == null || target.IsDead())
            return;

        ZNetView view = boss.m_nViewOverride != null ? boss.m_nViewOverride : boss.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
            return;
        ZDO zdo = view.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        // CycleKey holds the tick the 25-second wait counts from. A zero value (first run) or a
        // value more than 5 s in the future, as after a clock jump, is reset to now without
        // binding.
        long cycle = zdo.GetLong(CycleKey);
        if (cycle == 0 || cycle > now + TimeSpan.TicksPerSecond * 5)
        {
            zdo.Set(CycleKey, now);
            return;
        }

        // Example: a binding at 100 s stores 105 s below, so the next binding can start at 130 s,
        // 30 s after the last. The now < cycle check covers the 5 s while the stored value is
        // still ahead.
        if (now < cycle || now - cycle < TimeSpan.TicksPerSecond * 25)
            return;

        string bossPrefab = Utils.GetPrefabName(boss.gameObject);
        if (!BossHealth.TryGetValue(bossPrefab, out float health))
        {
            if (UnknownBossWarnings.Add(bossPrefab))
            {
                Jotunn.Logger.LogWarning("Binding has no health defined for boss '" + bossPrefab + "'.");
            }
            // Restarts the wait so an unlisted boss is only rechecked every 25 s.
            zdo.Set(CycleKey, now);
            return;
        }

        List<Player> players = new List<Player>();
        Player.GetPlayersInRange(boss.transform.position, PlayerRange, players);
        // Keeps only living players whose ZDO has an owner, since the RPC must reach a client that
        // can spawn the cage.
        players.RemoveAll(player =>
        {
            if (player == null || player.IsDead())
                return true;
            ZNetView view = player.m_nViewOverride != null ? player.m_nViewOverride : player.GetComponent<ZNetView>();
            return view == null || !view.IsValid() || !view.GetZDO().HasOwner();
        });
        if (players.Count == 0)
            return;

        Player victim = players[UnityEngine.Random.Range(0, players.Count)];
        ZNetView victimView = victim.m_nViewOverride != null ? victim.m_nViewOverride : victim.GetComponent<ZNetView>();
        if (victimView == null || !victimView.IsValid() || !victimView.GetZDO().HasOwner())
            return;

        // Pushes the cycle 5 s ahead, past the warning phase, before sending the boss's health
        // value to the victim.
        zdo.Set(CycleKey, now + TimeSpan.TicksPerSecond * 5);
        victimView.InvokeRPC(StartRpc, health);
    }

    /// <summary>
    /// Runs where the RPC lands. Only the player's owner spawns the cage, so each binding is
    /// created once and owned by the bound player's client.
    /// </summary>
    private static void StartWarning(Player player, float health)
    {
        if (!player.IsOwner() || player.IsDead() || prefab == null
            || ZNet.instance == null || ZNetScene.instance == null
            || health <= 0f)
            return;

        GameObject instance = Object.Instantiate(prefab, player.transform.position, Quaternion.identity);
        ZNetView view = instance.GetComponent<ZNetView>();
        // A cage without a valid owned view could not store its state, so it is discarded.
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            Jotunn.Logger.LogError("Could not create the Binding warning.");
            Object.Destroy(instance);
            return;
        }

        ZDO zdo = view.GetZDO();
        // Other clients need only these three ZDO values; Update and RPC_Damage read them, and a
        // StartKey above zero marks the cage as started.
        zdo.Set(TargetKey, player.GetZDOID());
        zdo.Set(HealthKey, health);
        zdo.Set(StartKey, ZNet.instance.GetTime().Ticks);
        player.Message(MessageHud.MessageType.Center, "$runecarved_binding_warning");
    }

    /// <summary>
    /// Only cages with a valid view register the damage RPC and join Instances.
    /// </summary>
    private void Awake()
    {
        view = GetComponent<ZNetView>();
        // Captures all four walls made in RegisterPrefab.
        hitboxes = GetComponents<BoxCollider>();
        if (view != null && view.IsValid())
        {
            view.Register<HitData>(DamageRpc, RPC_Damage);
            Instances.Add(this);
        }
    }

    /// <summary>
    /// Runs on every client. It resolves the target, follows it, switches phases by elapsed ticks,
    /// and on the target's client applies immobilization.
    /// </summary>
    private void Update()
    {
        if (view == null || !view.IsValid() || ZNet.instance == null || ZNetScene.instance == null)
            return;

        ZDO zdo = view.GetZDO();
        long start = zdo.GetLong(StartKey);
        // The ZDO is filled just after Instantiate, so a cage may update before StartKey is set;
        // until then it waits.
        if (start <= 0)
            return;

        long elapsed = ZNet.instance.GetTime().Ticks - start;
        if (target == null)
        {
            GameObject instance = ZNetScene.instance.FindInstance(zdo.GetZDOID(TargetKey));
            target = instance != null ? instance.GetComponent<Player>() : null;
        }

        // Only the owner destroys the cage, and only when time is out of range or the target is
        // dead. A target that is simply not loaded on this client just skips the frame.
        if (target == null || target.IsDead() || elapsed < 0 || elapsed >= TimeSpan.TicksPerSecond * (WarningSeconds + DurationSeconds))
        {
            if (view.IsOwner() && (elapsed < 0 || elapsed >= TimeSpan.TicksPerSecond * (WarningSeconds + DurationSeconds)
                || (target != null && target.IsDead())))
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            return;
        }

        // Keeps the prefab origin 0.9 ahead of the player and facing the same way, which centres
        // the walls on them.
        transform.position = target.transform.position + target.transform.forward * 0.9f;
        transform.rotation = target.transform.rotation;
        if (view.IsOwner())
        {
            // The owner writes the position so the ZDO tracks the moving player.
            zdo.SetPosition(transform.position);
        }

        bool active = elapsed >= TimeSpan.TicksPerSecond * WarningSeconds;
        foreach (BoxCollider hitbox in hitboxes)
        {
            hitbox.enabled = active;
        }
        // The target stands inside the walls, so its collider is set to ignore them once, when
        // they first enable.
        if (active && !ignoredTargetCollision)
        {
            Collider victim = target.GetComponent<Collider>();
            if (victim != null)
            {
                foreach (BoxCollider hitbox in hitboxes)
                {
                    Physics.IgnoreCollision(hitbox, victim);
                }
                ignoredTargetCollision = true;
            }
        }
        // A Null graphics device means nothing is rendered, so visuals are skipped.
        if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
        {
            UpdateVisual(active);
        }

        // Only the target's owner changes its status effects, and only once per cage.
        if (active && target.IsOwner() && !statusApplied && EnsureStatus())
        {
            SEMan effects = target.GetSEMan();
            StatusEffect status = effects.GetStatusEffect(StatusName.GetStableHashCode());
            // Seconds already spent in the bound phase; for example, an elapsed 6.5 s gives 1.5 s,
            // so an effect applied late still follows the cage's clock.
            float boundSeconds = (elapsed - TimeSpan.TicksPerSecond * WarningSeconds) / (float)TimeSpan.TicksPerSecond;
            if (status == null)
            {
                status = effects.AddStatusEffect(statusPrototype);
                if (status != null)
                {
                    StatusTime.Invoke(status) = boundSeconds;
                }
            }
            else
            {
                // If the player already has the effect, keeping the smaller elapsed time means
                // this cage does not shorten an earlier binding.
                StatusTime.Invoke(status) = Mathf.Min(StatusTime.Invoke(status), boundSeconds);
            }

            if (status != null)
            {
                statusApplied = true;
                warnedStatus = false;
            }
            else if (!warnedStatus)
            {
                Jotunn.Logger.LogError("Could not apply Binding immobilization.");
                warnedStatus = true;
            }
        }
    }

    /// <summary>
    /// During the warning it keeps an orange particle marker. Once bound, it removes the marker and
    /// builds a vine visual once per cage; the named child tells later frames the visual exists.
    /// </summary>
    private void UpdateVisual(bool active)
    {
        if (!active)
        {
            ParticleSystem warning = RarityItemParticles.Ensure(
                transform,
                new Color(1f, 0.4f, 0.05f, 1f),
                new Vector3(0f, 1f, -0.9f),
                1f,
                WarningName);
            if (warning != null)
            {
                ParticleSystem.MainModule main = warning.main;
                main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.1f);
                ParticleSystem.EmissionModule emission = warning.emission;
                emission.rateOverTime = 45f;
            }
            return;
        }

        RarityItemParticles.Remove(transform, WarningName);
        if (transform.Find(VisualName) != null)
            return;

        GameObject visual = new GameObject(VisualName);
        visual.transform.SetParent(transform, false);
        // Borrows the material of the Elder's root projectile particles; if it is unavailable,
        // cubes are used instead.
        GameObject rootProjectile = PrefabManager.Instance.GetPrefab("gdking_root_projectile");
        Transform sourceObject = rootProjectile != null ? rootProjectile.transform.Find("Particle System") : null;
        ParticleSystemRenderer source = sourceObject != null
            ? sourceObject.GetComponent<ParticleSystemRenderer>()
            : null;
        if (source != null && source.sharedMaterial != null)
        {
            warnedVineVisual = false;
            visual.transform.localPosition = new Vector3(0f, 0f, -0.9f);
            ParticleSystem particles = visual.AddComponent<ParticleSystem>();
            // Emission is off and playback does not loop, so the only particles are the 36 emitted
            // by hand below; their 6 s lifetime outlasts the 5 s bound phase.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.playOnAwake = false;
            main.loop = false;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = 6f;
            main.startSpeed = 0f;
            main.startSize = 0.55f;
            main.maxParticles = 36;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.enabled = false;
            ParticleSystemRenderer renderer = visual.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = source.renderMode;
            renderer.sharedMaterial = source.sharedMaterial;

            particles.Play();
            // Places particles on a spiral of three turns with radius 0.45, rising from 0.25 to
            // 1.75; index 35 gives fraction 1, angle 6π and height 1.75.
            for (int index = 0; index < 36; index++)
            {
                float fraction = index / 35f;
                float angle = fraction * Mathf.PI * 6f;
                ParticleSystem.EmitParams emitted = new ParticleSystem.EmitParams
                {
                    position = new Vector3(
                        Mathf.Cos(angle) * 0.45f,
                        0.25f + fraction * 1.5f,
                        Mathf.Sin(angle) * 0.45f),
                    rotation = index * 45f
                };
                particles.Emit(emitted, 1);
            }
            return;
        }

        if (!warnedVineVisual)
        {
            Jotunn.Logger.LogWarning("Cannot display Binding vines: the Elder's projectile visual is unavailable.");
            warnedVineVisual = true;
        }
        // Fallback cage of three horizontal bars at heights 0.35, 1.0 and 1.65 and two posts at x
        // ±0.5.
        for (int index = 0; index < 5; index++)
        {
            GameObject vine = GameObject.CreatePrimitive(PrimitiveType.Cube);
            vine.transform.SetParent(visual.transform, false);
            vine.transform.localPosition = index < 3
                ? new Vector3(0f, 0.35f + index * 0.65f, 0f)
                : new Vector3(index == 3 ? -0.5f : 0.5f, 1f, 0f);
            vine.transform.localScale = index < 3
                ? new Vector3(1.2f, 0.1f, 0.12f)
                : new Vector3(0.1f, 1.8f, 0.12f);
            Collider collider = vine.GetComponent<Collider>();
            // Disabled at once because Destroy only takes effect at the end of the frame.
            collider.enabled = false;
            Destroy(collider);
            Renderer renderer = vine.GetComponent<Renderer>();
            if (visualMaterial == null)
            {
                // Reading renderer.material makes a copy; it is made once, tinted, and shared by
                // all five cubes.
                visualMaterial = renderer.material;
                visualMaterial.color = new Color(0.5f, 0.15f, 0.7f, 1f);
            }
            renderer.sharedMaterial = visualMaterial;
        }
    }

    /// <summary>
    /// Builds the prototype on first use. It returns false while ObjectDB or the vanilla effect is
    /// unavailable, and Update retries on later frames because statusApplied stays false.
    /// </summary>
    private static bool EnsureStatus()
    {
        if (statusPrototype != null)
            return true;

        StatusEffect immobilized = ObjectDB.instance != null
            ? ObjectDB.instance.GetStatusEffect("Immobilized".GetStableHashCode())
            : null;
        if (immobilized == null)
        {
            if (!warnedStatus && ObjectDB.instance != null)
            {
                Jotunn.Logger.LogError("Binding cannot find the vanilla Immobilized status effect.");
                warnedStatus = true;
            }
            return false;
        }

        // Clones the effect so renaming it and clearing its cached hash leave the vanilla effect
        // unchanged.
        statusPrototype = Object.Instantiate(immobilized);
        statusPrototype.name = StatusName;
        StatusHash.Invoke(statusPrototype) = 0;
        warnedStatus = false;
        return true;
    }

    public DestructibleType GetDestructibleType()
    {
        return DestructibleType.Character;
    }

    /// <summary>
    /// Returns true only for projectiles owned by a Player.
    /// </summary>
    public bool OnProjectileHit(
        Character owner,
        ItemDrop.ItemData weapon,
        Projectile projectile,
        Collider collider,
        Vector3 hitPoint,
        bool water,
        Vector3 normal)
    {
        return owner is Player;
    }

    /// <summary>
    /// Can be hit on any client; PlayerHit hits are forwarded to the cage's owner, which holds the
    /// hit points.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (view != null && view.IsValid() && hit != null && hit.m_hitType == HitData.HitType.PlayerHit)
        {
            view.InvokeRPC(DamageRpc, hit);
        }
    }

    /// <summary>
    /// On the owner, accepts only Player attackers, only during the bound phase, and only finite
    /// positive damage, then lowers the stored health; 500 health hit for 120 leaves 380.
    /// </summary>
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!view.IsOwner() || ZNet.instance == null || hit == null || !(hit.GetAttacker() is Player))
            return;

        ZDO zdo = view.GetZDO();
        long elapsed = ZNet.instance.GetTime().Ticks - zdo.GetLong(StartKey);
        if (elapsed < TimeSpan.TicksPerSecond * WarningSeconds || elapsed >= TimeSpan.TicksPerSecond * (WarningSeconds + DurationSeconds))
            return;

        float damage = hit.GetTotalDamage();
        if (float.IsNaN(damage) || float.IsInfinity(damage) || damage <= 0f)
            return;

        float remaining = zdo.GetFloat(HealthKey) - damage;
        zdo.Set(HealthKey, remaining);
        // Destroying the cage runs OnDestroy, which releases the player.
        if (remaining <= 0f && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    // Disables the active hitboxes so enemy melee can reach the bound player;
    // player melee still hits them.
    internal static List<BoxCollider> HideFromNpcMelee()
    {
        // Stays null when no wall was enabled, so the caller has nothing to restore.
        List<BoxCollider> hidden = null;
        foreach (BossModifierBinding instance in Instances)
        {
            if (instance == null || instance.hitboxes == null)
                continue;

            foreach (BoxCollider hitbox in instance.hitboxes)
            {
                if (hitbox != null && hitbox.enabled)
                {
                    if (hidden == null)
                    {
                        hidden = new List<BoxCollider>();
                    }
                    hitbox.enabled = false;
                    hidden.Add(hitbox);
                }
            }
        }
        return hidden;
    }

    /// <summary>
    /// Runs on every client. The material is freed everywhere, but the effect is removed only on
    /// the target's owner, and only if this cage applied it.
    /// </summary>
    private void OnDestroy()
    {
        Instances.Remove(this);
        if (visualMaterial != null)
        {
            Destroy(visualMaterial);
        }
        if (!statusApplied || target == null || !target.IsOwner())
            return;

        // If another cage still binds the same player, the effect stays in place.
        foreach (BossModifierBinding instance in Instances)
        {
            if (instance != null && instance.target == target && instance.statusApplied)
                return;
        }
        target.GetSEMan().RemoveStatusEffect(StatusName.GetStableHashCode(), true);
    }
}

/// <summary>
/// Wraps every melee attack so that NPC attackers do not strike the cage walls instead of the bound
/// player.
/// </summary>
[HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
internal static class BindingNpcMeleePatch
{
    /// <summary>
    /// Player attacks get null, so cages stay hittable for them.
    /// </summary>
    private static void Prefix(Humanoid ___m_character, out List<BoxCollider> __state)
    {
        __state = ___m_character != null && !___m_character.IsPlayer()
            ? BossModifierBinding.HideFromNpcMelee()
            : null;
    }

    /// <summary>
    /// A Harmony finalizer runs even if the attack throws, so hidden walls are re-enabled;
    /// returning the exception unchanged passes it on.
    /// </summary>
    private static Exception Finalizer(List<BoxCollider> __state, Exception __exception)
    {
        if (__state != null)
        {
            foreach (BoxCollider hitbox in __state)
            {
                if (hitbox != null)
                {
                    hitbox.enabled = true;
                }
            }
        }
        return __exception;
    }
}
