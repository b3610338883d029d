/*
 * Attaches a small looping spark effect to item objects as a named child object, and removes it
 * again. Apply is the entry point for item drops: a color adds or recolors the effect, and null
 * removes it. Ensure finds the child by name, so repeated calls reuse one particle system and only
 * refresh its position, sphere radius, optional scale and start color. CreateSystem builds the
 * system only when none exists yet, and it needs the shared material from RuneLootBeam.
 */
using UnityEngine;

namespace Runecarved
{
    internal static class RarityItemParticles
    {
        private const string ParticleObjectName = "RunecarvedRarityParticles";

        /// <summary>
        /// A null color removes the effect. Any color places it 0.15 units above the item's origin,
        /// emitting from a sphere of radius 0.1.
        /// </summary>
        public static void Apply(ItemDrop itemDrop, Color? color)
        {
            if (color.HasValue)
            {
                Ensure(itemDrop.transform, color.Value, Vector3.up * 0.15f, 0.1f);
            }
            else
            {
                Remove(itemDrop.transform);
            }
        }

        // Returns the particle system, or null when the shared rune material is unavailable.
        public static ParticleSystem Ensure(Transform parent, Color color, Vector3 localPosition, float radius,
            string objectName = ParticleObjectName, Vector3? shapeScale = null)
        {
            // The lookup is by direct child name. A caller passing a different objectName gets a
            // separate effect on the same parent.
            Transform existing = parent.Find(objectName);
            ParticleSystem particles = existing != null ? existing.GetComponent<ParticleSystem>() : null;
            if (particles == null)
            {
                particles = CreateSystem(parent, objectName);
            }
            // CreateSystem returns null when the shared material is missing, and then no object is
            // created.
            if (particles == null)
            {
                return null;
            }
            particles.transform.localPosition = localPosition;
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.radius = radius;
            if (shapeScale.HasValue)
            {
                shape.scale = shapeScale.Value;
            }
            ParticleSystem.MainModule main = particles.main;
            main.startColor = color;
            return particles;
        }

        public static void Remove(Transform parent, string objectName = ParticleObjectName)
        {
            Transform child = parent.Find(objectName);
            if (child != null)
            {
                // Destroy is deferred to the end of the frame, so a Find on the same parent in the
                // same frame still sees the child.
                Object.Destroy(child.gameObject);
            }
        }

        private static ParticleSystem CreateSystem(Transform parent, string objectName)
        {
            Material material = RuneLootBeam.GetSharedMaterial();
            if (material == null)
            {
                return null;
            }

            GameObject effect = new GameObject(objectName);
            // Passing false keeps the new child at the parent's local origin until Ensure sets the
            // offset.
            effect.transform.SetParent(parent, false);
            ParticleSystem particles = effect.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = particles.main;
            main.duration = 1f;
            main.loop = true;
            main.prewarm = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.04f);
            main.maxParticles = 30;
            // World simulation leaves emitted sparks where they were spawned when the item moves,
            // instead of carrying them along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0f;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

            ParticleSystem.EmissionModule emission = particles.emission;
            // At 10 per second with lifetimes of 0.8 to 1.4 s, about 8 to 14 sparks are alive at
            // once, well under the cap of 30.
            emission.rateOverTime = 10f;

            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient fade = new Gradient();
            // The white color keys keep the hue set by startColor. Alpha rises from 0 to 0.75 at
            // 20% of each lifetime and falls back to 0 at the end.
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.75f, 0.2f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = fade;

            ParticleSystemRenderer renderer = effect.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;

            particles.Play();
            return particles;
        }
    }
}
