/*
 * Adds rarity glow particles to a humanoid's visible equipment. Ensure attaches one component per
 * humanoid, and Update resyncs every 0.5 seconds. For each equipment slot, the sync gathers that
 * slot's live visual objects into a shared list. Apply then either removes the particles from
 * those objects or fits the particles to their combined bounds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Runecarved;

internal sealed class EquippedRarityParticles : MonoBehaviour
{
    private const float SyncInterval = 0.5f;
    private readonly List<GameObject> instances = new();
    private Humanoid humanoid;
    private float nextSync;

    public static void Ensure(Humanoid owner)
    {
        if (owner != null && owner.GetComponent<EquippedRarityParticles>() == null)
            owner.gameObject.AddComponent<EquippedRarityParticles>().humanoid = owner;
    }

    private void Update()
    {
        // nextSync starts at 0, so the first frame syncs at once.
        if (humanoid == null || Time.time < nextSync) return;
        nextSync = Time.time + SyncInterval;
        Sync();
    }

    private void Sync()
    {
        VisEquipment visual = humanoid.m_visEquipment;
        if (visual == null) return;
        SyncSlot(humanoid.m_rightItem, visual.m_rightItemInstance, visual.m_rightBackItemInstance);
        SyncSlot(humanoid.m_leftItem, visual.m_leftItemInstance, visual.m_leftBackItemInstance);
        SyncSlot(humanoid.m_helmetItem, visual.m_helmetItemInstance);
        SyncSlot(humanoid.m_chestItem, visual.m_chestItemInstances);
        SyncSlot(humanoid.m_legItem, visual.m_legItemInstances);
        SyncSlot(humanoid.m_shoulderItem, visual.m_shoulderItemInstances);
        SyncSlot(humanoid.m_utilityItem, visual.m_utilityItemInstances);
        SyncSlot(humanoid.m_trinketItem, visual.m_trinketItemInstances);
    }

    /// <summary>
    /// Both overloads refill the shared list from scratch, so Apply sees only the current slot's
    /// objects; null entries are skipped.
    /// </summary>
    private void SyncSlot(ItemDrop.ItemData item, params GameObject[] slotInstances)
    {
        instances.Clear();
        foreach (GameObject instance in slotInstances)
            if (instance != null) instances.Add(instance);
        Apply(item);
    }

    private void SyncSlot(ItemDrop.ItemData item, List<GameObject> slotInstances)
    {
        instances.Clear();
        if (slotInstances != null)
            foreach (GameObject instance in slotInstances)
                if (instance != null) instances.Add(instance);
        Apply(item);
    }

    private void Apply(ItemDrop.ItemData item)
    {
        // When no rarity is found, particles are removed from each of the slot's objects instead
        // of added.
        bool show = ItemRarityVisuals.TryGetRarity(item, out ItemRarityDefinition rarity);
        foreach (GameObject instance in instances)
        {
            if (!show)
            {
                RarityItemParticles.Remove(instance.transform);
                continue;
            }
            Vector3 localCenter = Vector3.zero;
            float localRadius = 0.1f;
            bool found = false;
            Bounds bounds = default;
            foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>())
            {
                // Particle and line renderers are left out so effect geometry does not widen the
                // item's bounds.
                if (renderer is ParticleSystemRenderer || renderer is LineRenderer) continue;
                if (found) bounds.Encapsulate(renderer.bounds);
                else { bounds = renderer.bounds; found = true; }
            }
            if (found)
            {
                localCenter = instance.transform.InverseTransformPoint(bounds.center);
                // The radius is half the bounds' extent length, clamped: a length of 0.4 gives
                // 0.2, and 1.0 gives 0.5, clamped to 0.3. With no renderer, the object's origin
                // and 0.1 are used.
                localRadius = Mathf.Clamp(bounds.extents.magnitude * 0.5f, 0.08f, 0.3f);
            }
            RarityItemParticles.Ensure(
                instance.transform, rarity.GlowColor, localCenter, localRadius);
        }
    }
}
