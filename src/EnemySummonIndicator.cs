/*
 * Provides short-lived networked markers that show where summons will appear. Register hooks
 * prefab setup once. RegisterPrefab builds an empty prefab without collider or mesh, carrying a
 * copy of a bone pile's particle child. Create spawns a marker at a position stamped with the
 * cycle time, and the owner's FixedUpdate removes each marker 2 seconds after that stamp.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Runecarved;

internal sealed class EnemySummonIndicator : MonoBehaviour
{
    private const string PrefabName = "Runecarved_SummonIndicator";
    private const string StartKey = "runecarved_summon_indicator_start";
    private static GameObject prefab;
    private ZNetView view;

    internal static void Register() =>
        PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefab;

    private static void RegisterPrefab()
    {
        // Unsubscribes first so the prefab is built only once, even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefab;
        GameObject bonePile = PrefabManager.Instance.GetPrefab("BonePileSpawner");
        Transform source = bonePile != null ? bonePile.transform.Find("particles") : null;
        if (source == null)
        {
            Jotunn.Logger.LogError(
                "Cannot register summon indicators: evil bone pile particles are unavailable.");
            return;
        }
        prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
        if (prefab == null)
        {
            Jotunn.Logger.LogError("Could not register the summon indicator prefab.");
            return;
        }
        UnityEngine.Object.DestroyImmediate(prefab.GetComponent<Collider>());
        UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
        UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
        prefab.GetComponent<ZNetView>().m_persistent = false;
        UnityEngine.Object.Instantiate(source.gameObject, prefab.transform, false);
        prefab.AddComponent<EnemySummonIndicator>();
        PrefabManager.Instance.AddPrefab(prefab);
    }

    internal static bool IsAvailable => prefab != null;
    /// <summary>
    /// Callers check IsAvailable first, because Create instantiates the static prefab directly. A
    /// marker not owned here is destroyed locally and reported as a failure, which cancels or drops
    /// the caller's cycle.
    /// </summary>
    internal static bool Create(Vector3 position, long now)
    {
        GameObject marker = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        ZNetView netView = marker.GetComponent<ZNetView>();
        if (netView == null || !netView.IsValid() || !netView.IsOwner())
        {
            Jotunn.Logger.LogError("Could not create a networked summon indicator.");
            UnityEngine.Object.Destroy(marker);
            return false;
        }
        netView.GetZDO().Set(StartKey, now);
        return true;
    }

    private void Awake() => view = GetComponent<ZNetView>();
    private void FixedUpdate()
    {
        if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null ||
            ZNetScene.instance == null) return;
        long started = view.GetZDO().GetLong(StartKey);
        // 20,000,000 ticks is 2 seconds. Markers without a start stamp are left alone here.
        if (started > 0 && ZNet.instance.GetTime().Ticks - started >= 20000000L)
            ZNetScene.instance.Destroy(gameObject);
    }
}
