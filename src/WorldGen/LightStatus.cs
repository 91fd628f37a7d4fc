/*
 * Setup creates the lamp and keeps it in the shared field, and Stop later destroys it. When
 * Recolour.Draws is off or there is no character, no lamp is made.
 */
using UnityEngine;

namespace Bretaheim.WorldGen;

// A status effect that hangs a warm, shadowless point light above its character.
public class LightStatus : SE_Stats {
	public float m_range = 18f;

	GameObject lamp;

	public override void Setup(Character character) {
		base.Setup(character);
		if (!Recolour.Draws || character == null) return;
		lamp = new GameObject("u5_light");
		lamp.transform.SetParent(character.transform, false);
		lamp.transform.localPosition = new Vector3(0f, 3f, 0f);
		var l = lamp.AddComponent<Light>();
		l.type = LightType.Point;
		l.range = m_range;
		l.intensity = 1.6f;
		l.color = new Color(1f, 0.93f, 0.75f);
		l.shadows = LightShadows.None;
	}

	public override void Stop() {
		base.Stop();
		// The lamp is null whenever Setup skipped creating it, so in that case Stop only runs the
		// base.
		if (lamp != null) Object.Destroy(lamp);
	}
}
