/*
 * Marks an object with a vertical coloured light beam and drifting particles. Initialize builds
 * two LineRenderer children, a wide faint halo and a thin bright core, plus a particle child, all
 * sharing one lazily created static material. LateUpdate re-anchors the world-space lines and
 * particle origin to the object each frame, so the beam follows it and stays upright. If no shader
 * is found, nothing is built and the component stays inert.
 */
using Jotunn;
using UnityEngine;

namespace Runecarved;

internal sealed class RuneLootBeam : MonoBehaviour
{
    /// <summary>
    /// Top of the lines above the pivot; the particle box is this tall too.
    /// </summary>
    private const float BeamHeight = 4f;

    /// <summary>
    /// Limits the missing-shader warning to one log per process, though GetSharedMaterial retries
    /// the lookup on every call while it fails.
    /// </summary>
    private static bool missingShaderWarningLogged;
    /// <summary>
    /// Shared by every beam instance; null until a shader is found.
    /// </summary>
    private static Material beamMaterial;

    private Color color;
    private LineRenderer halo;
    private LineRenderer core;
    private ParticleSystem particles;

    /// <summary>
    /// Until this runs no children exist and LateUpdate does nothing; a second call keeps the
    /// existing children and their colours.
    /// </summary>
    public void Initialize(Color beamColor)
    {
        color = beamColor;
        EnsureBeam();
    }

    private void LateUpdate()
    {
        if (halo != null && core != null)
        {
            UpdateBeam();
        }
    }

    private void EnsureBeam()
    {
        if (halo != null || core != null)
        {
            return;
        }

        // Without a material nothing is created, so halo and core stay null and LateUpdate skips
        // all updates.
        if (GetSharedMaterial() == null)
        {
            return;
        }

        // The halo tapers from 0.26 to 0.10 wide and fades from alpha 0.25 to 0.08 from bottom to
        // top.
        halo = CreateLine("RuneLootBeamHalo", beamMaterial, color, 0.26f, 0.10f, 0.25f, 0.08f);
        // The core is the colour moved 15% toward white, narrower, opaque at the base and fading
        // to 0.12.
        core = CreateLine("RuneLootBeamCore", beamMaterial, Color.Lerp(color, Color.white, 0.15f), 0.08f, 0.028f, 1f, 0.12f);
        particles = CreateParticles();
        UpdateBeam();
    }

    private ParticleSystem CreateParticles()
    {
        GameObject particleObject = new("RuneLootBeamParticles");
        particleObject.transform.SetParent(transform, false);
        particleObject.transform.localPosition = Vector3.up * 0.35f;

        ParticleSystem particleSystem = particleObject.AddComponent<ParticleSystem>();
        var main = particleSystem.main;
        main.duration = 1f;
        main.loop = true;
        // Prewarm fills the beam at once instead of waiting for particles to rise.
        main.prewarm = true;
        // At 30 per second with 1.5 to 2.5 s lifetimes, about 45 to 75 particles live at once,
        // under the cap of 100.
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.5f);
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.10f);
        main.startColor = color;
        main.maxParticles = 100;
        // World space leaves emitted particles where they spawned if the object moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifier = 0f;
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

        var emission = particleSystem.emission;
        emission.rateOverTime = 30f;

        var shape = particleSystem.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        // Centred half the height up with the full height as scale, the box spans from the
        // particle origin to BeamHeight above it, 0.35 to 4.35 above the pivot.
        shape.position = Vector3.up * BeamHeight * 0.5f;
        shape.scale = new Vector3(0.5f, BeamHeight, 0.5f);

        var velocity = particleSystem.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
        // startSpeed is zero, so this slow upward drift is the only motion.
        velocity.y = new ParticleSystem.MinMaxCurve(0.2f, 0.5f);
        velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

        var colorOverLifetime = particleSystem.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient colorGradient = new();
        // Alpha ramps from 0 to 0.75 over the first fifth of a particle's life, then back to 0.
        colorGradient.SetKeys(
        [
            new GradientColorKey(color, 0f),
            new GradientColorKey(color, 1f)
        ],
        [
            new GradientAlphaKey(0f, 0f),
            new GradientAlphaKey(0.75f, 0.2f),
            new GradientAlphaKey(0f, 1f)
        ]);
        colorOverLifetime.color = new ParticleSystem.MinMaxGradient(colorGradient);

        ParticleSystemRenderer renderer = particleObject.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = beamMaterial;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sortingFudge = 1f;
        particleSystem.Play();
        return particleSystem;
    }

    private LineRenderer CreateLine(
        string objectName,
        Material material,
        Color beamColor,
        float startWidth,
        float endWidth,
        float startAlpha,
        float endAlpha)
    {
        GameObject lineObject = new(objectName);
        lineObject.transform.SetParent(transform, false);

        LineRenderer line = lineObject.AddComponent<LineRenderer>();
        // The points are set in world space by UpdateBeam, so the line ignores the parent's
        // rotation and scale.
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.startWidth = startWidth;
        line.endWidth = endWidth;
        line.sharedMaterial = material;
        line.startColor = WithAlpha(beamColor, startAlpha);
        line.endColor = WithAlpha(beamColor, endAlpha);
        line.numCapVertices = 2;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.alignment = LineAlignment.View;

        return line;
    }

    public static Material GetSharedMaterial()
    {
        if (beamMaterial == null)
        {
            beamMaterial = CreateBeamMaterial();
        }

        return beamMaterial;
    }

    private static Material CreateBeamMaterial()
    {
        Shader shader = Shader.Find("Legacy Shaders/Particles/Additive");
        if (shader == null)
        {
            shader = Shader.Find("Particles/Standard Unlit");
        }
        if (shader == null)
        {
            shader = Shader.Find("Sprites/Default");
        }

        if (shader == null)
        {
            if (!missingShaderWarningLogged)
            {
                Jotunn.Logger.LogWarning("No supported Unity shader was found; rune loot beams will not render.");
                missingShaderWarningLogged = true;
            }

            return null;
        }

        // Queue 3000 is Unity's transparent queue, so beams draw after opaque geometry.
        return new Material(shader) { color = Color.white, renderQueue = 3000 };
    }

    private void UpdateBeam()
    {
        // The beam starts 0.35 above the pivot, the same height as the particle origin.
        Vector3 start = transform.position + Vector3.up * 0.35f;
        Vector3 end = transform.position + Vector3.up * BeamHeight;

        halo.SetPosition(0, start);
        halo.SetPosition(1, end);
        core.SetPosition(0, start);
        core.SetPosition(1, end);

        if (particles != null)
        {
            // Identity rotation keeps the particle box upright even if the object tumbles.
            particles.transform.SetPositionAndRotation(start, Quaternion.identity);
        }
    }

    /// <summary>
    /// Color is a struct, so this edits a copy and the caller's colour is unchanged.
    /// </summary>
    private static Color WithAlpha(Color value, float alpha)
    {
        value.a = alpha;
        return value;
    }
}
