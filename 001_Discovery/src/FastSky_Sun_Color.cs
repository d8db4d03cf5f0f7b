/*
 * Every frame, also in the editor, sets the attached Light's intensity and colour and the scene
 * ambient intensity from how far its light direction points above the horizon.
 */
using Unity.Mathematics;
using UnityEngine;

[ExecuteAlways]
public class FastSky_Sun_Color : MonoBehaviour
{
    Light _light;
    [SerializeField] float sunIntensity = 5f;
    [SerializeField] Color dayColour;
    [SerializeField] Color eveningColour;

    void Update()
    {
        if (_light == null)
            _light = GetComponent<Light>();

        float d = Vector3.Dot(-transform.forward, Vector3.up);    // -1 -> +1
        // Dayness is 0 at d ≤ -0.9 and 1 at d ≥ 0.1. At d = -0.4 it is 0.5, and 0.5^5 ≈ 0.03, so
        // the intensity stays near 0.1.
        float dayness = Mathf.Clamp(d + .9f, 0f, 1f);
        float sunset = (1f - Mathf.Clamp01(d)) * Mathf.Clamp01(Mathf.Sign(d));
        float sunrise = (1 - Mathf.Clamp01(-d)) * Mathf.Clamp01(Mathf.Sign(-d));
        sunset = Mathf.Pow(math.smoothstep(0f, 0.9f, sunset), 5f);
        sunrise = Mathf.Pow(sunrise, 5f);

        _light.intensity = Mathf.Lerp(0.1f, sunIntensity, Mathf.Pow(dayness, 5f));
        _light.color = Color.Lerp(dayColour, eveningColour, sunset + sunrise);
        RenderSettings.ambientIntensity = Mathf.Lerp(2.5f, 1f, Mathf.Pow(dayness, 5f));
    }
}
