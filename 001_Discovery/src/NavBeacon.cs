using UnityEngine;

/// <summary>
/// A navigation beacon at a marker point. Off by default:
///
///  - OFF: no beam, sparkle or light; the parts above the base turn slowly
///    at idle energy.
///  - ON (Activate): a column of light rises from the emitter with sparkle
///    particles around it, the glow is lit, and the parts above the base
///    spin at their own random per-part speeds at full energy.
///
/// ShutdownReached plays a short flare-and-collapse power-down;
/// DeactivateQuick resets to the dormant state immediately.
///
/// Attach to a beacon ROOT with the visual parts as child renderer objects:
/// the parts are collected at runtime, FX are built from code.
/// </summary>
[DisallowMultipleComponent]
public class NavBeacon : MonoBehaviour
{
    [Header("Beam")]
    [Tooltip("Material using the Map2/RayBeam shader (BeaconBeam.mat).")]
    public Material beamMaterial;
    [Tooltip("Beam height in meters.")]
    public float beamHeight = 45f;
    [Tooltip("Beam diameter in meters - sized to the beacon core by default.")]
    public float beamWidth = 0.55f;
    [Tooltip("Local height where the beam starts (the emitter cap).")]
    public float emitterHeight = 2.6f;
    [Tooltip("Additive sparkle material for the particles (RaySparkle.mat).")]
    public Material sparkleMaterial;

    [Header("Trigger")]
    [Tooltip("Player within this distance counts as having reached / crossed the beacon.")]
    public float triggerRadius = 5f;

    [Header("Mesh animation - spin in place")]
    [Tooltip("Parts with a local height BELOW this stay perfectly still (the base). Everything above spins.")]
    public float baseHeightThreshold = 0.6f;
    [Tooltip("Slowest per-part spin, degrees/second at full energy.")]
    public float spinSpeedMin = 25f;
    [Tooltip("Fastest per-part spin, degrees/second at full energy.")]
    public float spinSpeedMax = 70f;
    [Tooltip("Animation energy while inactive (0-1). Active is always 1.")]
    [Range(0f, 1f)] public float idleEnergy = 0.35f;

    Transform _beam;
    Renderer _beamRend;
    ParticleSystem _sparkles;
    Light _glow;
    Transform[] _parts;          // everything above the base
    float[] _spinRate;           // degrees/s at energy 1, per part
    float _energy;
    bool _energyDriven;          // shutdown drives energy directly
    float _beamOpen;             // current open fraction (0 closed .. 1 open)
    float _beamFlare = 1f;       // radial flare on closing
    Coroutine _transition;

    public bool IsActive { get; private set; }

    void Awake()
    {
        CollectParts();
        BuildVisuals();
        _energy = idleEnergy;
        // Starts with the beam closed at normal width; ApplyBeam also hides its renderer.
        ApplyBeam(0f, 1f);
        SetFxOn(false);
    }

    void CollectParts()
    {
        // Only DIRECT children that actually carry a renderer spin, each
        // around its own axis at its own rate. Children without a renderer,
        // or below the base threshold, stay still.
        var parts = new System.Collections.Generic.List<Transform>();
        foreach (Transform t in transform)
        {
            if (t.GetComponent<Renderer>() == null) continue;
            // Local Y is measured at Awake only; parts moved later are not re-sorted into base or
            // spinning.
            if (t.localPosition.y < baseHeightThreshold) continue; // still base
            parts.Add(t);
        }
        _parts = parts.ToArray();
        // Each part keeps ONE random spin rate and direction for the rest of
        // its life, so nothing ever flips back and forth.
        _spinRate = new float[_parts.Length];
        for (int i = 0; i < _parts.Length; i++)
        {
            float speed = Random.Range(spinSpeedMin, spinSpeedMax);
            // Sign and speed are rolled once per part: a rate of 25..70 deg/s in either direction,
            // scaled later by energy.
            _spinRate[i] = (Random.value < 0.5f ? -1f : 1f) * speed;
        }
    }

    void BuildVisuals()
    {
        // --- light column: a scaled cylinder beam growing from the emitter
        var beam = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        beam.name = "NavBeam";
        // The primitive's collider is removed so the beam never blocks or triggers anything.
        Destroy(beam.GetComponent<Collider>());
        beam.transform.SetParent(transform, false);
        _beam = beam.transform;
        _beamRend = beam.GetComponent<Renderer>();
        if (beamMaterial != null) _beamRend.sharedMaterial = beamMaterial;
        _beamRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // --- sparkles: short additive particles drifting around the beam.
        //     Simulated in WORLD space.
        var sparkObj = new GameObject("NavSparkles");
        sparkObj.transform.SetParent(transform, false);
        // Sparkles are centred 5 m above the emitter, the middle of their 10 m tall spawn box, so
        // they span the first 10 m of the beam.
        sparkObj.transform.localPosition = new Vector3(0f, emitterHeight + 5f, 0f);
        _sparkles = sparkObj.AddComponent<ParticleSystem>();
        var main = _sparkles.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3.2f);
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.16f);
        main.startColor = new Color(1f, 0.96f, 0.8f, 1f);
        main.maxParticles = 120;
        main.gravityModifier = 0.05f;       // almost none: sparks don't sink
        main.playOnAwake = false;
        var emission = _sparkles.emission;
        emission.rateOverTime = 14f;
        // Spawn in a thin box shell a little wider than the beam, so the
        // sparks sit around the light rather than through its middle.
        var shape = _sparkles.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(beamWidth + 0.35f, 10f, beamWidth + 0.35f);
        shape.boxThickness = new Vector3(0.2f, 0f, 0.2f);
        // gentle radial push outward from the column
        var velOL = _sparkles.velocityOverLifetime;
        velOL.enabled = true;
        velOL.space = ParticleSystemSimulationSpace.World;
        velOL.radial = new ParticleSystem.MinMaxCurve(0.2f, 0.45f);
        var noise = _sparkles.noise;
        noise.enabled = true;
        noise.strength = 0.2f;
        noise.frequency = 0.35f;
        noise.scrollSpeed = 0.25f;
        var col = _sparkles.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(new Color(1f, 1f, 0.95f), 0f),
                    new GradientColorKey(new Color(1f, 0.8f, 0.4f), 0.6f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(0f, 1f) });
        col.color = grad;
        var size = _sparkles.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0f, 1f, 1f, 0f)); // shrink out over lifetime
        var psr = sparkObj.GetComponent<ParticleSystemRenderer>();
        if (sparkleMaterial != null) psr.material = sparkleMaterial;
        psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // --- glow: local point light at the emitter, switched with the rest
        var lightObj = new GameObject("NavGlow");
        lightObj.transform.SetParent(transform, false);
        lightObj.transform.localPosition = new Vector3(0f, 3.2f, 0f);
        _glow = lightObj.AddComponent<Light>();
        _glow.type = LightType.Point;
        _glow.color = new Color(1f, 0.88f, 0.55f);
        _glow.range = 14f;
        _glow.intensity = 0f;
        _glow.shadows = LightShadows.None;

    }

    public void Activate()
    {
        IsActive = true;
        // Stopping any running transition keeps two coroutines from writing beam, glow and energy
        // at once.
        if (_transition != null) StopCoroutine(_transition);
        _transition = StartCoroutine(CoActivate());
    }

    /// <summary>
    /// Short power-down: the beam flares, then collapses and the beacon
    /// goes dark.
    /// </summary>
    public void ShutdownReached()
    {
        IsActive = false;
        if (_transition != null) StopCoroutine(_transition);
        _transition = StartCoroutine(CoShutdown());
    }

    /// <summary>
    /// Hard reset back to the dormant state: off, beamless, at idle
    /// energy.
    /// </summary>
    public void DeactivateQuick()
    {
        IsActive = false;
        if (_transition != null) StopCoroutine(_transition);
        // Hands energy back to Update, which eases it to idle rather than jumping.
        _energyDriven = false;
        _beamOpen = 0f;
        _beamFlare = 1f;
        SetFxOn(false);
        ApplyBeam(0f, 1f);
    }

    System.Collections.IEnumerator CoActivate()
    {
        _energyDriven = false;
        SetFxOn(true);
        _sparkles.Emit(20);   // burst on ignition
        float t = 0f;
        while (t < 1f)
        {
            t += Time.deltaTime / 0.7f;
            // Ease-out fill.
            _beamOpen = 1f - Mathf.Pow(1f - Mathf.Clamp01(t), 3f);
            _glow.intensity = 2.6f * _beamOpen;
            ApplyBeam(_beamOpen, 1f);
            yield return null;
        }
        _beamOpen = 1f;
        ApplyBeam(1f, 1f);
    }

    System.Collections.IEnumerator CoShutdown()
    {
        _energyDriven = true;
        _sparkles.Emit(40);   // bigger burst on power-off
        // The flare starts from whatever energy the beacon had, so a shutdown mid-activation has
        // no jump.
        float startEnergy = _energy;
        float t = 0f;
        while (t < 1f)
        {
            t += Time.deltaTime / 0.9f;
            if (t < 0.2f)
            {
                // First the beam FLARES (thicker), the light swells and the
                // spin speeds up, THEN it collapses.
                float a = t / 0.2f;
                _beamFlare = Mathf.Lerp(1f, 1.9f, a);
                _glow.intensity = Mathf.Lerp(2.6f, 6f, a);
                // Energy goes past 1 during the flare, so parts spin faster than their full-energy
                // rate.
                _energy = Mathf.Lerp(startEnergy, 1.35f, a);
            }
            else
            {
                float b = (t - 0.2f) / 0.8f;
                // Collapse, with the flare shrinking away as the beam goes.
                _beamOpen = 1f - Mathf.Pow(Mathf.Clamp01(b), 0.6f);
                _beamFlare = Mathf.Lerp(1.9f, 0.05f, b);
                _glow.intensity = Mathf.Lerp(6f, 0f, b);
                _energy = Mathf.Lerp(1.35f, 0.02f, b);
            }
            ApplyBeam(_beamOpen, _beamFlare);
            yield return null;
        }
        _beamOpen = 0f;
        _beamFlare = 1f;
        SetFxOn(false);
        ApplyBeam(0f, 1f);
        // Update takes over energy again only after the shutdown has left it near zero.
        _energyDriven = false;
    }

    void SetFxOn(bool on)
    {
        // Off = no beam, no sparkle, no light. Particles stop emitting so
        // nothing new spawns underneath.
        _beamRend.enabled = on || _beamOpen > 0.001f; // let the shutdown animate
        if (on) { if (!_sparkles.isPlaying) _sparkles.Play(); }
        else _sparkles.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        _glow.enabled = on;
        if (!on) _glow.intensity = 0f;
    }

    void ApplyBeam(float open, float flare)
    {
        // open scales height 0..1 anchored at the bottom (cap + rise).
        float h = beamHeight * Mathf.Max(0.0001f, open) * 0.5f;
        // the width snaps on in the first part of the rise.
        float w = beamWidth * flare * Mathf.Clamp01(open * 4f);
        _beam.localScale = new Vector3(w, h, w);
        // Raising the centre by half the height keeps the bottom on the emitter as the beam grows.
        _beam.localPosition = new Vector3(0f, emitterHeight + h, 0f);
        _beamRend.enabled = open > 0.001f;
    }

    void Update()
    {
        // Energy drive: off = slow idle spin, on = full speed.
        if (!_energyDriven)
        {
            float target = IsActive ? 1f : idleEnergy;
            // Ramps at 0.9 per second, so idle 0.35 to full takes about 0.7 s.
            _energy = Mathf.MoveTowards(_energy, target, Time.deltaTime * 0.9f);
        }

        // Every mesh part keeps its own random spin rate and direction.
        // The beam mesh itself does NOT spin.
        float dt = _energy * Time.deltaTime;
        for (int i = 0; i < _parts.Length; i++)
        {
            // Parts destroyed at runtime are skipped instead of throwing.
            if (_parts[i] == null) continue;
            // spin around the part's OWN local Z axis.
            _parts[i].Rotate(0f, 0f, _spinRate[i] * dt, Space.Self);
        }
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.8f, 0.2f, 0.5f);
        Gizmos.DrawWireSphere(transform.position, triggerRadius);
    }
}
