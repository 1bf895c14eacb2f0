using UnityEngine;

// Read-only tier snapshot for systems that may not have performance mode loaded.
// Tier is 3 best, 0 worst. No allocation, no GPU sync.
public static class WEPerfLite
{
	/// <summary>
	/// A negative value makes the first Refresh read the values.
	/// </summary>
	static float next = -1f;
	static int tier = 3;
	static bool boost, potato;
	static float fx = 1f;
	static readonly bool mobile = Application.isMobilePlatform;

	public static int Version { get; private set; }
	public static bool Mobile { get { return mobile; } }
	public static int Tier { get { Refresh(); return tier; } }
	public static bool Boost { get { Refresh(); return boost; } }
	public static float FxScale { get { Refresh(); return fx; } }

	// True on mobile when the tier is 1 or lower, or boost or potato is on.
	public static bool Reduce {
		// Desktop never reduces and never refreshes.
		get { if (!mobile) return false; Refresh(); return tier <= 1 || boost || potato; }
	}
	public static bool ReduceMore {
		get { if (!mobile) return false; Refresh(); return tier <= 0 || boost || potato; }
	}

	public static void Refresh()
	{
		if (!mobile) return;
		float now = Time.unscaledTime;
		// This also caches "WEPerfMode is absent". Without it, every call on an
		// unpatched mobile install rethrows MissingMethodException per frame/object.
		if (next >= 0f && now < next) return;
		next = now + 1f;
		int newTier = 3;
		bool b = false, p = false;
		float f = 1f;
		try {
			// Defaults represent flat performance mode absent or still initializing.
			newTier = Mathf.Clamp(WEPerfMode.Tier, 0, 3);
			b = WEPerfMode.Boost;
			p = WEPotato.On;
			f = Mathf.Clamp(WEPerfMode.FxScale, 0.2f, 1f);
		} catch { }
		// Version rises only on a real change. FxScale uses a 0.001 tolerance so float noise does
		// not bump it.
		if (newTier != tier || b != boost || p != potato
			|| Mathf.Abs(f - fx) > 0.001f) {
			tier = newTier; boost = b; potato = p; fx = f; Version++;
		}
	}
}
