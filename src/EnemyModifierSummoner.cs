/*
 * Lets an enemy with the summoner modifier call in zero-star copies of its own prefab and keeps
 * those copies lootless. The summoner's owner drives everything from UpdateSummoner. After a
 * stretch of alerted combat, BeginSummon places spawn indicators and stores pending slots and
 * positions in the summoner's ZDO. SpawnPending then spawns the copies into up to 20 numbered
 * slots. While slots are filled, the owner asks the server every 3 seconds whether each copy is
 * gone; Query and Result carry that exchange, drawing on the dead-ZDO table and on IDs caught by
 * the destruction patch.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Runecarved;

/// <summary>
/// Registers the summon RPCs, the boss-summon RPCs and the cast sound each time the scene wakes;
/// RegisterRpcs also clears the per-session static state at that point.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class EnemySummonerRpcPatch
{
    static void Postfix()
    {
        EnemyModifierSummoner.RegisterRpcs();
        BossModifierSummons.RegisterRpcs();
        EnemyModifierCastSound.Register();
    }
}

/// <summary>
/// Runs as a prefix, before the manager handles the destroyed-object notice, so
/// RecordUnseenDestruction can still tell whether the server held that ZDO at all.
/// </summary>
[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO))]
internal static class EnemySummonUnseenDestructionPatch
{
    static void Prefix(ZDOMan __instance, ZDOID uid) =>
        EnemyModifierSummoner.RecordUnseenDestruction(__instance, uid);
}

/// <summary>
/// Turns off drops on a dying summon before the death handler runs, so the normal death path yields
/// no loot for summoner or boss copies.
/// </summary>
[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class EnemySummonDeathPatch
{
    static void Prefix(Character __instance)
    {
        if (!EnemyModifierSummoner.IsLootlessSummon(__instance)) return;
        CharacterDrop drop = __instance.GetComponent<CharacterDrop>();
        if (drop != null) drop.SetDropsEnabled(false);
    }
}

/// <summary>
/// Last priority applies to both hooks. The prefix skips the original drop roll and returns an
/// empty list, and the postfix clears the list again in case other patches filled it.
/// </summary>
[HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
[HarmonyPriority(Priority.Last)]
internal static class EnemySummonDropPatch
{
    static bool Prefix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
    {
        if (!EnemyModifierSummoner.IsLootlessSummon(__instance.GetComponent<Character>()))
            return true;
        __result = new List<KeyValuePair<GameObject, int>>();
        return false;
    }

    static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
    {
        if (EnemyModifierSummoner.IsLootlessSummon(__instance.GetComponent<Character>()))
            __result.Clear();
    }
}

/// <summary>
/// The static side holds the config, the RPC handlers and the server bookkeeping. An instance is
/// added to each summoner only to carry its own query timer and its one-time warning flag.
/// </summary>
internal sealed class EnemyModifierSummoner : MonoBehaviour
{
    /// <summary>
    /// Reads the manager's private dead-ZDO table, which IsConfirmedGone checks for IDs the server
    /// has seen destroyed.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, long>> DeadObjects =
        AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, long>>("m_deadZDOs");
    private const string SummonFlag = "runecarved_summoned_enemy";
    private const string CountKey = "runecarved_summon_count";
    /// <summary>
    /// Keys ending in an underscore are prefixes: the slot or pending index is appended, so slot 4
    /// uses runecarved_summon_id_4.
    /// </summary>
    private const string IdKey = "runecarved_summon_id_";
    private const string CycleKey = "runecarved_summon_cycle";
    private const string TimeKey = "runecarved_summon_time";
    private const string WaitingKey = "runecarved_summon_waiting_death";
    private const string TimingVersionKey = "runecarved_summon_death_timing";
    private const string SlotsVersionKey = "runecarved_summon_slots_v2";
    private const string PendingKey = "runecarved_summon_pending";
    private const string PendingSlotKey = "runecarved_summon_pending_slot_";
    private const string PositionKey = "runecarved_summon_position_";
    private const string ServerKey = "runecarved_summon_server";
    private const string SlotServerKey = "runecarved_summon_slot_server_";
    private const string QueryRpc = "Runecarved_SummonSlotQuery";
    private const string ResultRpc = "Runecarved_SummonSlotResult";
    /// <summary>
    /// Upper bound on slots per summoner; every slot loop and the config range use it.
    /// </summary>
    private const int MaxSummons = 20;
    /// <summary>
    /// Bind requires an entry here for every allowlisted prefab that is enabled by default.
    /// </summary>
    private static readonly Dictionary<string, int> DefaultCounts = new(StringComparer.Ordinal)
    {
        { "Greydwarf", 3 }, { "Greydwarf_Shaman", 1 }, { "Greydwarf_Elite", 1 },
        { "Skeleton", 3 }, { "Skeleton_Poison", 3 }, { "Ghost", 3 }, { "Troll", 1 },
        { "Blob", 3 }, { "BlobElite", 1 }, { "Draugr", 3 },
        { "Draugr_Ranged", 3 }, { "Draugr_Elite", 2 }, { "Wraith", 2 }, { "Abomination", 1 },
        { "Wolf", 3 }, { "Fenring", 2 }, { "Fenring_Cultist", 1 }, { "Bat", 0 }, { "Ulv", 3 },
        { "StoneGolem", 1 }, { "Goblin", 3 }, { "GoblinArcher", 3 },
        { "GoblinShaman", 1 }, { "GoblinBrute", 1 }, { "Lox", 1 }, { "Seeker", 3 },
        { "SeekerBrute", 1 }, { "Gjall", 1 }, { "Dverger", 1 }, { "DvergerMage", 1 },
        { "DvergerMageFire", 1 }, { "DvergerMageIce", 1 }, { "DvergerMageSupport", 1 },
        { "Charred_Melee", 2 }, { "Charred_Archer", 2 }, { "Charred_Mage", 1 },
        { "Charred_Twitcher", 3 }, { "Asksvin", 2 }, { "Morgen", 1 },
        { "FallenValkyrie", 1 }
    };
    private static readonly Dictionary<string, ConfigEntry<int>> Counts = new(StringComparer.Ordinal);
    private static bool warnedNoServer;
    /// <summary>
    /// Server-side set of destroyed IDs whose ZDO the server did not hold; it is cleared whenever
    /// the RPCs are registered.
    /// </summary>
    private static readonly HashSet<ZDOID> UnseenDestroyed = new();
    /// <summary>
    /// Seconds until this summoner's next query round; it counts down by frame time and resets to
    /// 3.
    /// </summary>
    private float queryDelay;
    private bool warnedUnconfirmed;

    /// <summary>
    /// Creates one config entry per allowlisted prefab. A prefab without a default throws if it is
    /// enabled by default and otherwise gets 1. Any default outside 0 to 20 throws, so a bad table
    /// fails at startup. Counts.Add also throws if Bind runs twice.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        foreach (string prefab in EnemyModifierAllowlist.PrefabNames)
        {
            int defaultCount;
            if (!DefaultCounts.TryGetValue(prefab, out defaultCount))
            {
                if (EnemyModifierAllowlist.IsEnabledByDefault(prefab))
                    throw new InvalidOperationException(
                        $"Missing default summon count for '{prefab}'.");
                defaultCount = 1;
            }

            if (defaultCount is < 0 or > MaxSummons)
                throw new InvalidOperationException(
                    $"Default summon count for '{prefab}' must be between 0 and {MaxSummons}.");

            Counts.Add(prefab, config.Bind(
                "Enemy Modifiers - Summoner",
                prefab,
                defaultCount,
                new ConfigDescription(
                    "Maximum number of zero-star summoned copies.",
                    new AcceptableValueRange<int>(0, MaxSummons))));
        }
    }

    /// <summary>
    /// Checks the override view first, then the character's own ZNetView. A null character or an
    /// invalid view counts as not summoned.
    /// </summary>
    internal static bool IsSummon(Character? character)
    {
        ZNetView netView = character == null
            ? null!
            : character.m_nViewOverride != null
                ? character.m_nViewOverride
                : character.GetComponent<ZNetView>();
        return netView != null && netView.IsValid() && netView.GetZDO().GetBool(SummonFlag);
    }

    internal static bool IsLootlessSummon(Character? character) =>
        IsSummon(character) || BossModifierSummons.IsBossSummon(character);

    /// <summary>
    /// Feeds the shared rule three facts: whether the slot's recorded server differs from this
    /// peer, whether the ZDO is still present here, and whether the ID is in the dead table or the
    /// unseen set.
    /// </summary>
    internal static bool IsConfirmedGone(ZDOID id, long serverId) =>
        EnemyModifierCombatRules.SummonConfirmedGone(
            serverId != ZNet.GetUID(), ZDOMan.instance.GetZDO(id) != null,
            DeadObjects(ZDOMan.instance).ContainsKey(id) || UnseenDestroyed.Contains(id));

    internal static void RegisterRpcs()
    {
        // Clearing here keeps IDs and the no-server warning from an earlier session out of the new
        // one.
        UnseenDestroyed.Clear();
        warnedNoServer = false;
        ZRoutedRpc.instance.Register<ZDOID, int, ZDOID>(QueryRpc, Query);
        ZRoutedRpc.instance.Register<ZDOID, int, ZDOID, bool>(ResultRpc, Result);
    }

    /// <summary>
    /// Per-frame driver, acting only on the owner of a live summoner while the network managers
    /// exist. The order matters: one-time ZDO conversions run first, then a pending cycle, which
    /// blocks everything else. After that come the slot queries, the waiting gate, and finally the
    /// combat timer that starts a new cycle.
    /// </summary>
    internal static void UpdateSummoner(Character character, float dt)
    {
        if (!character.IsOwner() || character.IsDead() || ZNet.instance == null ||
            ZNetScene.instance == null || ZDOMan.instance == null ||
            ZRoutedRpc.instance == null) return;
        // Scans every modifier, so the result is true if any of them has the summoner id.
        bool isSummoner = false;
        foreach (EnemyModifierDefinition modifier in EnemyModifiers.GetModifiers(character))
            isSummoner |= modifier.Id == "summoner";
        if (!isSummoner) return;

        ZNetView netView = character.GetComponent<ZNetView>();
        if (netView == null || !netView.IsValid()) return;
        ZDO zdo = netView.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        // Runs once per ZDO. It sets the waiting flag if a count or pending summons already exist,
        // so no new cycle starts over them.
        if (!zdo.GetBool(TimingVersionKey))
        {
            zdo.Set(WaitingKey,
                zdo.GetInt(CountKey) > 0 || zdo.GetInt(PendingKey) > 0);
            zdo.Set(TimingVersionKey, true);
        }

        // One-time conversion to per-slot storage: slots below the stored count get the single
        // stored server ID, IDs in higher slots are cleared, and pending index i maps to slot i.
        // Example: count 2 and pending 1 put server IDs in slots 0 and 1 and map pending entry 0
        // to slot 0.
        if (!zdo.GetBool(SlotsVersionKey))
        {
            int legacyCount = zdo.GetInt(CountKey);
            int legacyPending = zdo.GetInt(PendingKey);
            for (int slot = 0; slot < MaxSummons; slot++)
            {
                if (slot < legacyCount)
                    zdo.Set(SlotServerKey + slot, zdo.GetLong(ServerKey));
                else if (zdo.GetZDOID(IdKey + slot) != ZDOID.None)
                    zdo.Set(IdKey + slot, ZDOID.None);
                if (slot < legacyPending)
                    zdo.Set(PendingSlotKey + slot, slot);
            }
            zdo.Set(SlotsVersionKey, true);
        }

        // While a cycle is pending, nothing else runs, queries included. SpawnPending is tried
        // each frame once the interval check with 2 passes against the cycle start.
        if (zdo.GetInt(PendingKey) > 0)
        {
            if (EnemyModifierCombatRules.IntervalElapsed(now, zdo.GetLong(CycleKey), 2))
                SpawnPending(character, zdo);
            return;
        }

        int activeCount = 0;
        // The component is added lazily and holds only this instance's query timer and warning
        // flag.
        EnemyModifierSummoner status = character.GetComponent<EnemyModifierSummoner>();
        if (status == null)
            status = character.gameObject.AddComponent<EnemyModifierSummoner>();
        status.queryDelay -= dt;
        // Queries go out at most every 3 seconds. The first call always queries, because the timer
        // starts at 0.
        bool queryNow = status.queryDelay <= 0f;
        if (queryNow) status.queryDelay = 3f;
        for (int slot = 0; slot < MaxSummons; slot++)
        {
            ZDOID summonId = zdo.GetZDOID(IdKey + slot);
            if (summonId == ZDOID.None) continue;
            activeCount++;
            if (queryNow)
                ZRoutedRpc.instance.InvokeRoutedRPC(QueryRpc,
                    character.GetZDOID(), slot, summonId);
        }
        // After a cycle, no new one starts until every slot is empty; the flag clears either here
        // or in Result.
        if (zdo.GetBool(WaitingKey))
        {
            if (activeCount > 0) return;
            zdo.Set(WaitingKey, false);
        }
        BaseAI ai = character.GetBaseAI();
        Character target = ai != null ? ai.GetTargetCreature() : null;
        if (ai == null || !ai.IsAlerted() || target == null || target.IsDead()) return;

        // A zero or future start time is restamped to now and the 15-interval wait starts over, so
        // combat must last that long before any cycle.
        long startedCombatTime = zdo.GetLong(TimeKey);
        if (startedCombatTime == 0 || startedCombatTime > now)
        {
            zdo.Set(TimeKey, now);
            return;
        }
        if (!EnemyModifierCombatRules.IntervalElapsed(now, startedCombatTime, 15))
            return;

        BeginSummon(character, zdo, now, activeCount);
    }

    /// <summary>
    /// Fills empty slots up to the configured count. Each failing exit restamps the combat time, so
    /// its warning repeats only after another full interval rather than every frame.
    /// </summary>
    private static void BeginSummon(Character character, ZDO zdo, long now, int activeCount)
    {
        string prefabName = Utils.GetPrefabName(character.gameObject);
        ConfigEntry<int> configuredCount;
        if (!Counts.TryGetValue(prefabName, out configuredCount))
        {
            Jotunn.Logger.LogWarning(
                $"Summoner has no count configured for prefab '{prefabName}'.");
            zdo.Set(TimeKey, now);
            return;
        }

        // Example: a configured 3 with 1 active gives 2 missing. A count lowered below the active
        // number gives nothing.
        int missingCount = configuredCount.Value - activeCount;
        if (missingCount <= 0) return;

        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab == null)
        {
            Jotunn.Logger.LogWarning(
                $"Summoner could not find prefab '{prefabName}'.");
            zdo.Set(TimeKey, now);
            return;
        }
        if (!EnemySummonIndicator.IsAvailable)
        {
            Jotunn.Logger.LogWarning(
                "Summoner cannot start: spawn indicators are unavailable.");
            zdo.Set(TimeKey, now);
            return;
        }

        // The cycle needs a server ID for the slot stamps SpawnPending writes; without one, the
        // cycle is not started.
        ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
        long serverId = ZNet.instance.IsServer()
            ? ZNet.GetUID()
            : serverPeer != null ? serverPeer.m_uid : 0L;
        if (serverId == 0)
        {
            Jotunn.Logger.LogWarning(
                "Summoner cannot create a cycle without a connected server.");
            zdo.Set(TimeKey, now);
            return;
        }
        // CycleKey marks the cycle start for the pending interval and for indicator renewal;
        // TimeKey restarts the combat interval.
        zdo.Set(CycleKey, now);
        zdo.Set(TimeKey, now);
        // The ring grows with the configured count. A radius of 0.5 with count 3 gives max(2.5,
        // 1.8) = 2.5, while count 10 gives max(2.5, 6) = 6.
        float radius = Mathf.Max(character.GetRadius() + 2f, configuredCount.Value * 0.6f);
        float firstAngle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        int pendingIndex = 0;
        for (int slot = 0; slot < MaxSummons && pendingIndex < missingCount; slot++)
        {
            if (zdo.GetZDOID(IdKey + slot) != ZDOID.None) continue;
            // Spacing uses missingCount, not the slot number, so the copies are spread evenly; 3
            // missing gives steps of 120 degrees from a random start.
            float angle = firstAngle + (pendingIndex * Mathf.PI * 2f / missingCount);
            Vector3 position = character.transform.position +
                new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
            // Positions and target slots are indexed by pending order, so pending entry 0 points
            // at slot 5 when slots 0 to 4 are full.
            zdo.Set(PositionKey + pendingIndex, position);
            zdo.Set(PendingSlotKey + pendingIndex, slot);
            // On a failed indicator the method returns before PendingKey is written, so no cycle
            // becomes pending. The restamped combat time delays the next try.
            if (!EnemySummonIndicator.Create(position, now))
            {
                Jotunn.Logger.LogError(
                    "Summoner canceled the cycle because a spawn indicator could not be created.");
                return;
            }
            pendingIndex++;
        }
        // Written last, so UpdateSummoner enters the pending branch only after every position and
        // slot is stored. Waiting then blocks new cycles until the copies are confirmed gone.
        zdo.Set(PendingKey, pendingIndex);
        zdo.Set(WaitingKey, true);
        EnemyModifierCastSound.Play(character.transform.position);
    }

    /// <summary>
    /// Turns the stored pending entries into copies, or keeps the cycle alive when it cannot spawn
    /// yet.
    /// </summary>
    private static void SpawnPending(Character character, ZDO zdo)
    {
        string prefabName = Utils.GetPrefabName(character.gameObject);
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        // Without a prefab, the cycle is dropped by clearing the pending count.
        if (prefab == null)
        {
            Jotunn.Logger.LogError(
                $"Summoner could not find prefab '{prefabName}' for the pending cycle.");
            zdo.Set(PendingKey, 0);
            return;
        }

        int pendingCount = zdo.GetInt(PendingKey);
        ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
        long serverId = ZNet.instance.IsServer()
            ? ZNet.GetUID()
            : serverPeer != null ? serverPeer.m_uid : 0L;
        // With no server, the cycle stays pending and is retried. The static flag limits the
        // warning to one log line until a server is seen again.
        if (serverId == 0)
        {
            if (!warnedNoServer)
            {
                Jotunn.Logger.LogWarning(
                    "Summoner is waiting for a connected server before spawning its summons.");
                warnedNoServer = true;
            }
            return;
        }
        warnedNoServer = false;
        long now = ZNet.instance.GetTime().Ticks;
        // 30,000,000 ticks is 3 seconds, longer than the 2-second indicator life. An older cycle
        // therefore recreates each indicator and restarts rather than spawning unannounced; any
        // failure drops the cycle.
        if (now - zdo.GetLong(CycleKey) > 30000000L)
        {
            for (int index = 0; index < pendingCount; index++)
            {
                Vector3 position;
                if (!(zdo.GetVec3(PositionKey + index, out position) &&
                      EnemySummonIndicator.IsAvailable &&
                      EnemySummonIndicator.Create(position, now)))
                {
                    Jotunn.Logger.LogError(
                        "Summoner could not renew a pending spawn indicator.");
                    zdo.Set(PendingKey, 0);
                    return;
                }
            }
            zdo.Set(CycleKey, now);
            return;
        }

        for (int index = 0; index < pendingCount; index++)
        {
            int slot = zdo.GetInt(PendingSlotKey + index);
            // A stored slot that is out of range or already refilled is skipped on its own, not
            // the whole cycle.
            if (slot < 0 || slot >= MaxSummons || zdo.GetZDOID(IdKey + slot) != ZDOID.None)
            {
                Jotunn.Logger.LogError(
                    $"Summoner cannot spawn into occupied or invalid slot {slot}.");
                continue;
            }
            Vector3 position;
            if (!zdo.GetVec3(PositionKey + index, out position))
            {
                Jotunn.Logger.LogError(
                    $"Summoner is missing spawn position {index} for '{prefabName}'.");
                continue;
            }
            GameObject summon = UnityEngine.Object.Instantiate(
                prefab, position, character.transform.rotation);
            Character summonCharacter = summon.GetComponent<Character>();
            ZNetView summonNetView = summon.GetComponent<ZNetView>();
            // The copy must be a character whose view is valid and owned here, because its flag
            // and level are set through that view and character.
            if (summonCharacter == null || summonNetView == null || !summonNetView.IsValid() ||
                !summonNetView.IsOwner())
            {
                Jotunn.Logger.LogError(
                    $"Summoner created an invalid networked '{prefabName}' instance.");
                // An owned, valid view is removed through the network scene so its ZDO goes with
                // it; otherwise only the local object is destroyed.
                if (summonNetView != null && summonNetView.IsValid() &&
                    summonNetView.IsOwner())
                    ZNetScene.instance.Destroy(summon);
                else
                    UnityEngine.Object.Destroy(summon);
                continue;
            }

            // The flag makes IsSummon and the drop patches treat the copy as lootless; level 1 is
            // the zero-star level.
            summonNetView.GetZDO().Set(SummonFlag, true);
            summonCharacter.SetLevel(1);
            // The slot remembers which server was current at spawn, and IsConfirmedGone compares
            // against it later.
            zdo.Set(SlotServerKey + slot, serverId);
            zdo.Set(IdKey + slot, summonCharacter.GetZDOID());
        }
        // Cleared after the loop even when entries were skipped, so a cycle never spawns twice.
        zdo.Set(PendingKey, 0);
    }

    /// <summary>
    /// Server handler. It replies true when the shared rule confirms the copy gone and false when
    /// the ZDO is absent without that confirmation. While the copy still exists it sends nothing,
    /// so the owner keeps the slot.
    /// </summary>
    private static void Query(long sender, ZDOID parentId, int slot, ZDOID summonId)
    {
        if (!ZNet.instance.IsServer() || slot < 0 || slot >= MaxSummons ||
            summonId == ZDOID.None) return;
        ZDO parentZdo = ZDOMan.instance.GetZDO(parentId);
        // Only the authoritative owner may name or confirm a slot. Do not reveal missing IDs to a
        // client that cannot currently authenticate as that owner.
        if (parentZdo == null || parentZdo.GetOwner() != sender ||
            parentZdo.GetZDOID(IdKey + slot) != summonId) return;
        if (IsConfirmedGone(summonId, parentZdo.GetLong(SlotServerKey + slot)))
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc,
                parentId, slot, summonId, true);
        else if (ZDOMan.instance.GetZDO(summonId) == null)
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc,
                parentId, slot, summonId, false);
    }

    /// <summary>
    /// Server-only: records an ID only if the manager held no ZDO for it when the destruction
    /// notice arrived.
    /// </summary>
    internal static void RecordUnseenDestruction(ZDOMan manager, ZDOID id)
    {
        if (ZNet.instance != null && ZNet.instance.IsServer() &&
            manager.GetZDO(id) == null) UnseenDestroyed.Add(id);
    }

    /// <summary>
    /// Owner-side handler. It accepts a reply only from the current server, and only while the
    /// parent is owned here and the slot still holds the same ID, so late answers for a reused slot
    /// are ignored.
    /// </summary>
    private static void Result(long sender, ZDOID parentId, int slot, ZDOID summonId, bool gone)
    {
        ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
        long serverId = ZNet.instance.IsServer()
            ? ZNet.GetUID()
            : serverPeer != null ? serverPeer.m_uid : 0L;
        if (serverId == 0 || sender != serverId || slot < 0 || slot >= MaxSummons ||
            ZNetScene.instance == null) return;
        GameObject parent = ZNetScene.instance.FindInstance(parentId);
        ZNetView netView = parent != null ? parent.GetComponent<ZNetView>() : null;
        if (netView == null || !netView.IsValid() || !netView.IsOwner() ||
            netView.GetZDO().GetZDOID(IdKey + slot) != summonId) return;
        ZDO zdo = netView.GetZDO();
        if (gone)
        {
            // The summon interval counts from the confirmation rather than from the original
            // start. Waiting ends only once no other slot is still occupied.
            if (zdo.GetBool(WaitingKey) && ZNet.instance != null)
            {
                zdo.Set(TimeKey, ZNet.instance.GetTime().Ticks);
                bool othersActive = false;
                for (int other = 0; other < MaxSummons; other++)
                    othersActive |= other != slot && zdo.GetZDOID(IdKey + other) != ZDOID.None;
                zdo.Set(WaitingKey, othersActive);
            }
            // Freeing the slot lets a later BeginSummon refill it.
            zdo.Set(IdKey + slot, ZDOID.None);
        }
        else
        {
            // A false reply only logs, once per summoner instance; the slot stays filled and is
            // queried again.
            EnemyModifierSummoner status = parent!.GetComponent<EnemyModifierSummoner>();
            if (status != null && !status.warnedUnconfirmed)
            {
                status.warnedUnconfirmed = true;
                Jotunn.Logger.LogWarning(
                    "Summoner is waiting for the server to confirm a missing summon was destroyed.");
            }
        }
    }
}
