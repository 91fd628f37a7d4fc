using UnityEngine;

namespace Bretaheim.WorldGen;

/// <summary>
/// Makes a light breathe: its intensity swings slowly between 30% and 100% of its starting value,
/// each instance at its own phase.
/// </summary>
public class Breathe : MonoBehaviour
{
    private Light light;
    private float phase, baseIntensity;

    private void Awake()
    {
        light = GetComponent<Light>();
        baseIntensity = light != null ? light.intensity : 1f;
        // A phase of 0–6 radians is close to one full cycle, so neighbouring lights do not pulse
        // in step.
        phase = Random.value * 6f;
    }

    private void Update()
    {
        if (light != null)
            light.intensity = baseIntensity * (0.65f + 0.35f * Mathf.Sin(Time.time * 1.3f + phase));
    }
}
