/*
 * Runs the Guarded and Sentry boss modifiers, which make a boss call in helper creatures in
 * repeated cycles. Each cycle's state lives in the boss's ZDO under keys built by SummonRule.
 * UpdateRule waits for an interval of alerted combat, and BeginSummon then reserves slots with a
 * position, a prefab and a timestamp while showing spawn indicators. SpawnPending later turns each
 * reservation into a flagged summon. Occupied slots are checked through a Query RPC answered by
 * the server, and Result clears a slot once the server confirms its summon is gone. A component
 * added to the boss holds only its query countdowns and once-only warning flags.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Utils;
using UnityEngine;

namespace Runecarved
{
    /// <summary>
    /// The static members carry the rule logic. An instance is added to each boss by UpdateRule and
    /// holds that boss's per-rule countdowns and warning flags.
    /// </summary>
    internal sealed class BossModifierSummons : MonoBehaviour
    {
        /// <summary>
        /// Guarded fills up to 3 slots per cycle with an interval of 30. Boss prefab names are
        /// looked up with ordinal comparison, so they must match exactly, and each summon prefab is
        /// picked at random from the boss's array.
        /// </summary>
        static readonly SummonRule Guarded = new SummonRule("guarded", "Guarded", "runecarved_guarded_guard", "Runecarved_GuardQuery", "Runecarved_GuardResult", 3, 30, new Dictionary<string, string[]>(System.StringComparer.Ordinal)
        {
            { "Eikthyr", new[] { "Greyling" } },
            { "gd_king", new[] { "Greydwarf" } },
            { "Bonemass", new[] { "Draugr", "Draugr_Ranged" } },
            { "Dragon", new[] { "Hatchling", "Wolf" } },
            { "GoblinKing", new[] { "Goblin", "GoblinArcher" } },
            { "SeekerQueen", new[] { "Seeker" } },
            { "Fader", new[] { "Charred_Archer", "Charred_Melee" } }
        });
        /// <summary>
        /// Sentry fills a single slot with an interval of 60 and has one candidate prefab per boss.
        /// </summary>
        static readonly SummonRule Sentry = new SummonRule("sentry", "Sentry", "runecarved_sentry_summon", "Runecarved_SentryQuery", "Runecarved_SentryResult", 1, 60, new Dictionary<string, string[]>(System.StringComparer.Ordinal)
        {
            { "Eikthyr", new[] { "Greydwarf_Elite" } },
            { "gd_king", new[] { "Troll" } },
            { "Bonemass", new[] { "Abomination" } },
            { "Dragon", new[] { "StoneGolem" } },
            { "GoblinKing", new[] { "GoblinBrute" } },
            { "SeekerQueen", new[] { "SeekerBrute" } },
            { "Fader", new[] { "FallenValkyrie" } }
        });
        /// <summary>
        /// Holds entries such as "sentry:SomeBoss", so each missing boss mapping is logged once
        /// until RegisterRpcs clears the set.
        /// </summary>
        static readonly HashSet<string> UnknownBossWarnings = new HashSet<string>();
        /// <summary>
        /// Shared by both rules and all bosses. It is set when a spawn finds no server and reset
        /// once one is found.
        /// </summary>
        static bool warnedNoServer;
        /// <summary>
        /// Countdown in the same units as dt. It starts at 0, so the first pass with occupied slots
        /// queries at once and then resets it to 3.
        /// </summary>
        float guardedQueryDelay;
        float sentryQueryDelay;
        /// <summary>
        /// Keeps the "waiting for confirmation" warning to one log per boss for each rule.
        /// </summary>
        bool warnedGuardedUnconfirmed;
        bool warnedSentryUnconfirmed;

        internal static bool IsBossSummon(Character character)
        {
            // Prefers m_nViewOverride over the attached ZNetView, as UpdateRule does, and yields
            // false for a null character or an invalid view.
            var view = character != null ? character.m_nViewOverride != null ? character.m_nViewOverride : character.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() && (view.GetZDO().GetBool(Guarded.Flag, false) || view.GetZDO().GetBool(Sentry.Flag, false));
        }

        internal static void RegisterRpcs()
        {
            // Clears the warning state along with registration, so a new session logs missing
            // mappings and server problems again. ZRoutedRpc.instance must already exist here.
            UnknownBossWarnings.Clear();
            warnedNoServer = false;
            // The query carries the boss ZDOID, the slot index and the summon ZDOID, and the
            // result adds whether the summon is confirmed gone. Each rule has its own RPC names,
            // so replies never cross rules.
            ZRoutedRpc.instance.Register<ZDOID, int, ZDOID>(Guarded.QueryRpc, QueryGuarded);
            ZRoutedRpc.instance.Register<ZDOID, int, ZDOID, bool>(Guarded.ResultRpc, ResultGuarded);
            ZRoutedRpc.instance.Register<ZDOID, int, ZDOID>(Sentry.QueryRpc, QuerySentry);
            ZRoutedRpc.instance.Register<ZDOID, int, ZDOID, bool>(Sentry.ResultRpc, ResultSentry);
        }

        internal static void UpdateSummons(Character boss, float dt)
        {
            // Only the owner of a living boss drives the cycle, and only while every network
            // singleton used below exists. Other peers see the results through the synced ZDO.
            if (!boss.IsBoss() || !boss.IsOwner() || boss.IsDead() || ZNet.instance == null || ZNetScene.instance == null ||
                ZDOMan.instance == null || ZRoutedRpc.instance == null) return;
            // A boss with both modifiers runs both rules in the same call, each with its own keys
            // and slots.
            foreach (var modifier in EnemyModifiers.GetModifiers(boss))
            {
                if (modifier.Id == Guarded.Id) UpdateRule(boss, dt, Guarded);
                else if (modifier.Id == Sentry.Id) UpdateRule(boss, dt, Sentry);
            }
        }

        static void BeginSummon(Character boss, ZDO zdo, long now, SummonRule rule)
        {
            // The prefab name is the key into rule.Prefabs. A boss with no entry logs once per
            // rule and summons nothing.
            var bossPrefab = Utils.GetPrefabName(boss.gameObject);
            if (!rule.Prefabs.TryGetValue(bossPrefab, out var prefabs))
            {
                if (UnknownBossWarnings.Add(rule.Id + ":" + bossPrefab))
                    Jotunn.Logger.LogWarning(rule.Name + " has no summons defined for boss '" + bossPrefab + "'.");
                return;
            }
            if (!EnemySummonIndicator.IsAvailable || ZoneSystem.instance == null)
            {
                Jotunn.Logger.LogWarning(rule.Name + " cannot summon: spawn indicators or the zone system are unavailable.");
                return;
            }
            var server = ZNet.instance.GetServerPeer();
            // The server uses its own UID and a client uses the server peer's UID. A result of 0
            // means no server is known, and the cycle is dropped with only its combat timer reset.
            var serverUid = ZNet.instance.IsServer() ? ZNet.GetUID() : server != null ? server.m_uid : 0L;
            if (serverUid == 0L)
            {
                Jotunn.Logger.LogWarning(rule.Name + " cannot summon without a connected server.");
                return;
            }

            // Summons ring the boss just outside its body. A boss radius of 0.5 gives 3, and a
            // radius of 4 gives 6.
            var radius = Mathf.Max(boss.GetRadius() + 2f, 3f);
            // A random starting angle rotates the whole ring, so successive cycles don't land on
            // the same spots.
            var phase = Random.Range(0f, Mathf.PI * 2f);
            for (var slot = 0; slot < rule.Limit; slot++)
            {
                // Slots that still hold a summon or a reservation are skipped, so a cycle fills
                // only the free slots.
                if (zdo.GetZDOID(rule.IdKey + slot) != ZDOID.None || zdo.GetLong(rule.PendingKey + slot) != 0L) continue;
                // The integer Random.Range excludes its upper bound, so any array index can be
                // chosen.
                var prefabName = prefabs[Random.Range(0, prefabs.Length)];
                var prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null || prefab.GetComponent<Character>() == null || prefab.GetComponent<ZNetView>() == null)
                {
                    Jotunn.Logger.LogError(rule.Name + " cannot find a networked character prefab '" + prefabName + "'.");
                    continue;
                }
                // Spreads the slots evenly around the ring. With Limit 3 and phase p, the angles
                // are p, p + 2π/3 and p + 4π/3.
                var theta = phase + slot * Mathf.PI * 2f / rule.Limit;
                var position = boss.transform.position + new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta)) * radius;
                // Drops the point onto solid ground. A slot with no ground found stays free for
                // the next cycle.
                if (!ZoneSystem.instance.GetSolidHeight(position, out var groundHeight, 2))
                {
                    Jotunn.Logger.LogWarning(rule.Name + " could not find ground for '" + prefabName + "' near '" + bossPrefab + "'.");
                    continue;
                }
                position.y = groundHeight;
                // The indicator uses the same timestamp as the reservation, which SpawnPending
                // measures its delay from.
                if (!EnemySummonIndicator.Create(position, now))
                {
                    Jotunn.Logger.LogError(rule.Name + " could not create a spawn indicator for '" + prefabName + "'.");
                    continue;
                }
                // The position and prefab are stored per slot, so SpawnPending can rebuild the
                // summon from the ZDO alone. WaitingKey is set only when at least one slot was
                // reserved.
                zdo.Set(rule.PositionKey + slot, position);
                zdo.Set(rule.PrefabKey + slot, prefabName);
                zdo.Set(rule.PendingKey + slot, now);
                zdo.Set(rule.WaitingKey, true);
            }
        }

        static void SpawnPending(Character boss, ZDO zdo, int slot, SummonRule rule)
        {
            // Repeats the server lookup, because a reservation can outlive the connection. With no
            // server the reservation is kept and retried on a later update.
            var server = ZNet.instance.GetServerPeer();
            var serverUid = ZNet.instance.IsServer() ? ZNet.GetUID() : server != null ? server.m_uid : 0L;
            if (serverUid == 0L)
            {
                if (!warnedNoServer)
                {
                    warnedNoServer = true;
                    Jotunn.Logger.LogWarning(rule.Name + " is waiting for a connected server before spawning its summons.");
                }
                return;
            }
            warnedNoServer = false;
            // Reads with an empty default. A missing prefab or position clears the reservation, so
            // the slot doesn't block the rule forever.
            var prefabName = zdo.GetString(rule.PrefabKey + slot, "");
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null || !zdo.GetVec3(rule.PositionKey + slot, out var position))
            {
                Jotunn.Logger.LogError(rule.Name + " could not restore pending summon '" + prefabName + "' in slot " + slot + ".");
                zdo.Set(rule.PendingKey + slot, 0L);
                return;
            }
            var now = ZNet.instance.GetTime().Ticks;
            // 30000000 ticks is 3 s. An older reservation gets a fresh indicator and timestamp
            // instead of a spawn, and the slot is released if the indicator cannot be made.
            if (now - zdo.GetLong(rule.PendingKey + slot) > 30000000L)
            {
                if (!EnemySummonIndicator.IsAvailable || !EnemySummonIndicator.Create(position, now))
                {
                    Jotunn.Logger.LogError(rule.Name + " could not renew the spawn indicator for '" + prefabName + "'.");
                    zdo.Set(rule.PendingKey + slot, 0L);
                }
                else zdo.Set(rule.PendingKey + slot, now);
                return;
            }
            // The copy is created with the boss's facing at the stored ground position.
            var instance = Instantiate(prefab, position, boss.transform.rotation);
            var character = instance.GetComponent<Character>();
            var nview = instance.GetComponent<ZNetView>();
            // The new object must be a valid networked character owned locally, or its ZDO can't
            // be written.
            if (character == null || nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                Jotunn.Logger.LogError(rule.Name + " created an invalid networked '" + prefabName + "' instance.");
                // A valid owned instance is removed through ZNetScene so its network object goes
                // too. Otherwise only the Unity object is destroyed.
                if (nview != null && nview.IsValid() && nview.IsOwner()) ZNetScene.instance.Destroy(instance);
                else Destroy(instance);
                zdo.Set(rule.PendingKey + slot, 0L);
                return;
            }
            // This flag is what IsBossSummon detects on the summon.
            nview.GetZDO().Set(rule.Flag, true);
            var healthPercent = boss.GetHealthPercentage();
            // Summons grow stronger as the boss weakens. At 20% health they are level 3, at 40%
            // level 2, and at 80% level 1.
            character.SetLevel(healthPercent < 0.25f ? 3 : healthPercent < 0.5f ? 2 : 1);
            // Records which server saw the spawn, so Query can pass it to
            // EnemyModifierSummoner.IsConfirmedGone.
            zdo.Set(rule.ServerKey + slot, serverUid);
            zdo.Set(rule.IdKey + slot, character.GetZDOID());
            // Clearing the timestamp turns the reservation into an occupied slot held by IdKey.
            zdo.Set(rule.PendingKey + slot, 0L);
        }

        /// <summary>
        /// Runs one rule for a boss on its owner, as EnemyModifierSummoner.UpdateSummoner does for
        /// the summoner: reserved slots spawn once their indicator has shown for 2 s, occupied
        /// slots are queried every 3 s, and a new cycle waits for the last one's summons and the
        /// rule's interval of combat time.
        /// </summary>
        static void UpdateRule(Character boss, float dt, SummonRule rule)
        {
            // Uses the same view choice as IsBossSummon. Without a valid view there is no ZDO to
            // hold the state, and nothing runs.
            var view = boss.m_nViewOverride != null ? boss.m_nViewOverride : boss.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            var zdo = view.GetZDO();
            var now = ZNet.instance.GetTime().Ticks;
            // Migration for older ZDOs: any existing or pending summons start the rule waiting.
            if (!zdo.GetBool(rule.TimingVersionKey))
            {
                var occupied = false;
                for (var slot = 0; slot < rule.Limit; slot++)
                    occupied |= zdo.GetZDOID(rule.IdKey + slot) != ZDOID.None || zdo.GetLong(rule.PendingKey + slot) != 0L;
                zdo.Set(rule.WaitingKey, occupied);
                // This migration runs once per ZDO, because the version key stays true afterward.
                zdo.Set(rule.TimingVersionKey, true);
            }

            // While a slot is pending, no queries are sent and no new cycle starts.
            var pending = false;
            for (var slot = 0; slot < rule.Limit; slot++)
            {
                var reserved = zdo.GetLong(rule.PendingKey + slot);
                if (reserved == 0L) continue;
                pending = true;
                // Each reservation is measured against its own timestamp with an interval of 2.
                // Younger ones just keep the rule paused.
                if (EnemyModifierCombatRules.IntervalElapsed(now, reserved, 2)) SpawnPending(boss, zdo, slot, rule);
            }
            if (pending) return;

            // The component is added on first use and lives with the boss object, so its
            // countdowns reset if the object is recreated.
            var status = boss.GetComponent<BossModifierSummons>();
            if (status == null) status = boss.gameObject.AddComponent<BossModifierSummons>();
            var queryNow = false;
            if (rule == Guarded)
            {
                status.guardedQueryDelay -= dt;
                // The assignment inside the condition sets queryNow and rearms the countdown
                // together. With dt 0.02, a query goes out about every 150 calls.
                if (queryNow = status.guardedQueryDelay <= 0f) status.guardedQueryDelay = 3f;
            }
            else
            {
                status.sentryQueryDelay -= dt;
                if (queryNow = status.sentryQueryDelay <= 0f) status.sentryQueryDelay = 3f;
            }
            var activeCount = 0;
            for (var slot = 0; slot < rule.Limit; slot++)
            {
                var summonId = zdo.GetZDOID(rule.IdKey + slot);
                if (summonId == ZDOID.None) continue;
                // A slot stays occupied until the server confirms its summon is gone.
                activeCount++;
                // Query acts only on the server. The boss ZDOID and slot let the reply find this
                // slot again.
                if (queryNow) ZRoutedRpc.instance.InvokeRoutedRPC(rule.QueryRpc, boss.GetZDOID(), slot, summonId);
            }
            // While waiting, the cycle stays blocked until no slot is occupied. Only then is the
            // flag cleared here.
            if (zdo.GetBool(rule.WaitingKey))
            {
                if (activeCount > 0) return;
                zdo.Set(rule.WaitingKey, false);
            }
            var ai = boss.GetBaseAI();
            var target = ai != null ? ai.GetTargetCreature() : null;
            // Combat time only starts or advances while the boss is alerted and its target
            // creature is alive. Otherwise the stored start is left as it is.
            if (ai == null || !ai.IsAlerted() || target == null || target.IsDead()) return;

            var startedCombatTime = zdo.GetLong(rule.TimeKey);
            // A zero or future start restarts the combat timer from now.
            if (startedCombatTime == 0 || startedCombatTime > now)
            {
                zdo.Set(rule.TimeKey, now);
                return;
            }
            // Guarded needs an interval of 30 since the stored start, and Sentry needs 60.
            if (!EnemyModifierCombatRules.IntervalElapsed(now, startedCombatTime, rule.Interval)) return;
            // Set before summoning, so a cycle that fails waits a full interval before retrying.
            zdo.Set(rule.TimeKey, now);
            BeginSummon(boss, zdo, now, rule);
        }

        /// <summary>
        /// Accepts only the current server's reply about a slot that still holds that summon on
        /// the boss owner.
        /// </summary>
        static void Result(long sender, ZDOID bossId, int slot, ZDOID summonId, bool gone, SummonRule rule)
        {
            var server = ZNet.instance.GetServerPeer();
            var serverUid = ZNet.instance.IsServer() ? ZNet.GetUID() : server != null ? server.m_uid : 0L;
            // Replies from any peer other than the current server, and out-of-range slots, are
            // ignored. For a boss with 3 slots, slot 3 is rejected.
            if (serverUid == 0L || sender != serverUid || slot < 0 || slot >= rule.Limit || ZNetScene.instance == null) return;
            var parent = ZNetScene.instance.FindInstance(bossId);
            var view = parent != null ? parent.GetComponent<ZNetView>() : null;
            // Only the boss's current owner applies a reply, and only if the slot still holds the
            // queried summon. A stale reply about a replaced summon does nothing.
            if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetZDOID(rule.IdKey + slot) != summonId) return;
            var zdo = view.GetZDO();
            if (gone)
            {
                // The interval counts from the confirmation rather than from the original start.
                // Waiting ends only once no other slot is still occupied.
                if (zdo.GetBool(rule.WaitingKey))
                {
                    zdo.Set(rule.TimeKey, ZNet.instance.GetTime().Ticks);
                    var othersActive = false;
                    for (var other = 0; other < rule.Limit; other++)
                        othersActive |= other != slot && zdo.GetZDOID(rule.IdKey + other) != ZDOID.None;
                    zdo.Set(rule.WaitingKey, othersActive);
                }
                // Frees the slot for BeginSummon. It also drops the slot from activeCount on the
                // next update.
                zdo.Set(rule.IdKey + slot, ZDOID.None);
                return;
            }
            // The warning is logged once per boss and rule.
            var status = parent.GetComponent<BossModifierSummons>();
            // A "not yet confirmed" reply only logs, and the slot stays occupied until a later
            // query confirms it.
            if (status == null || (rule == Guarded ? status.warnedGuardedUnconfirmed : status.warnedSentryUnconfirmed)) return;
            if (rule == Guarded) status.warnedGuardedUnconfirmed = true;
            else status.warnedSentryUnconfirmed = true;
            Jotunn.Logger.LogWarning(rule.Name + " is waiting for the server to confirm a missing summon was destroyed.");
        }

        /// <summary>
        /// These wrappers bind the shared handlers to one rule, because each RPC name maps to a
        /// single callback.
        /// </summary>
        static void QueryGuarded(long sender, ZDOID bossId, int slot, ZDOID id) => Query(sender, bossId, slot, id, Guarded);
        static void QuerySentry(long sender, ZDOID bossId, int slot, ZDOID id) => Query(sender, bossId, slot, id, Sentry);

        static void Query(long sender, ZDOID bossId, int slot, ZDOID summonId, SummonRule rule)
        {
            // Runs only on the server and only for an in-range slot naming a real summon.
            if (!ZNet.instance.IsServer() || slot < 0 || slot >= rule.Limit || summonId == ZDOID.None) return;
            var boss = ZDOMan.instance.GetZDO(bossId);
            // The sender must own the boss ZDO, and the slot must still hold that summon, so only
            // the boss owner can clear its own slots.
            if (boss == null || boss.GetOwner() != sender || boss.GetZDOID(rule.IdKey + slot) != summonId) return;
            // A confirmed removal answers gone. A missing ZDO without confirmation answers not
            // gone, which makes the owner log a warning. A summon whose ZDO still exists gets no
            // reply, so its slot stays occupied.
            if (EnemyModifierSummoner.IsConfirmedGone(summonId, boss.GetLong(rule.ServerKey + slot)))
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, rule.ResultRpc, bossId, slot, summonId, true);
            else if (ZDOMan.instance.GetZDO(summonId) == null)
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, rule.ResultRpc, bossId, slot, summonId, false);
        }

        static void ResultGuarded(long sender, ZDOID bossId, int slot, ZDOID id, bool gone) => Result(sender, bossId, slot, id, gone, Guarded);
        static void ResultSentry(long sender, ZDOID bossId, int slot, ZDOID id, bool gone) => Result(sender, bossId, slot, id, gone, Sentry);

        /// <summary>
        /// Holds one modifier's fixed settings and derived ZDO key names. The slot keys get the
        /// slot index appended, such as "runecarved_guarded_id_2".
        /// </summary>
        sealed class SummonRule
        {
            internal readonly string Id;
            internal readonly string Name;
            internal readonly string Flag;
            internal readonly string TimeKey;
            internal readonly string WaitingKey;
            internal readonly string TimingVersionKey;
            internal readonly string IdKey;
            internal readonly string ServerKey;
            internal readonly string PendingKey;
            internal readonly string PositionKey;
            internal readonly string PrefabKey;
            internal readonly string QueryRpc;
            internal readonly string ResultRpc;
            internal readonly int Limit;
            internal readonly int Interval;
            internal readonly Dictionary<string, string[]> Prefabs;

            internal SummonRule(string id, string name, string flag, string queryRpc, string resultRpc, int limit, int interval, Dictionary<string, string[]> prefabs)
            {
                Id = id;
                Name = name;
                Flag = flag;
                // For id "sentry", the prefix is "runecarved_sentry_", which gives keys such as
                // "runecarved_sentry_time", so the two rules never share keys.
                var keyPrefix = "runecarved_" + id + "_";
                TimeKey = keyPrefix + "time";
                WaitingKey = keyPrefix + "waiting_death";
                TimingVersionKey = keyPrefix + "death_timing";
                IdKey = keyPrefix + "id_";
                ServerKey = keyPrefix + "server_";
                PendingKey = keyPrefix + "pending_";
                PositionKey = keyPrefix + "position_";
                PrefabKey = keyPrefix + "prefab_";
                QueryRpc = queryRpc;
                ResultRpc = resultRpc;
                Limit = limit;
                Interval = interval;
                Prefabs = prefabs;
            }
        }
    }
}
