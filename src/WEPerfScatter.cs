using UnityEngine;

// Mobile shadow and ground-shader budget. Trench clumps are batched through
// Graphics.DrawMesh, but with shadow casting they remain real casters and cost a
// shadow-map extra pass. When WEPerfLite asks for reductions this saves that pass,
// and at the strongest reduction it switches the ground shader to its cheap path.
public class WEPerfScatter : MonoBehaviour
{
	static WEPerfScatter inst;
	bool shadowsOff, groundCheap;
	int seenVersion = -1, seenCount = -1;
	float nextCheck;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	static void Boot()
	{
		// Only one instance, only on mobile players outside batch mode, and it survives scene
		// loads.
		if (!Application.isMobilePlatform || Application.isBatchMode || inst) return;
		var go = new GameObject("DordaLin perf scatter");
		DontDestroyOnLoad(go);
		inst = go.AddComponent<WEPerfScatter>();
	}

	void Update()
	{
		if (Time.unscaledTime < nextCheck) return;
		nextCheck = Time.unscaledTime + 1f;
		WEPerfLite.Refresh();
		var batches = WETrenchField.ShadowScatter;
		// Destroyed renderers test false, so they are dropped before counting.
		batches.RemoveAll(Gone);
		bool off = WEPerfLite.Reduce, cheap = WEPerfLite.ReduceMore;
		// Shadow modes and the keyword are reapplied only when the tier snapshot, the batch count
		// or either flag changes.
		if (WEPerfLite.Version == seenVersion
			&& batches.Count == seenCount && off == shadowsOff && groundCheap == cheap) return;
		seenVersion = WEPerfLite.Version;
		seenCount = batches.Count;
		var want = off ? UnityEngine.Rendering.ShadowCastingMode.Off
			: UnityEngine.Rendering.ShadowCastingMode.On;
		for (int i = 0; i < batches.Count; i++)
			if (batches[i].shadowCastingMode != want) batches[i].shadowCastingMode = want;
		shadowsOff = off;
		// The strongest reduction switches the ground shader to its cheap path.
		if (cheap) Shader.EnableKeyword("WE_GROUND_CHEAP");
		else Shader.DisableKeyword("WE_GROUND_CHEAP");
		groundCheap = cheap;
	}

	/// <summary>
	/// Cached once so RemoveAll allocates no delegate each check.
	/// </summary>
	static readonly System.Predicate<MeshRenderer> Gone = r => !(bool)r;
}
