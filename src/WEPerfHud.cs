/*
 * Builds a small text overlay of frame rate, CPU and GPU timings, resolution, render scale, tier
 * and state flags, plus ping, loss and transport when connected as a non-host. Update rebuilds the
 * cached string at most every half second, and only when Monitor is 2 or more. OnGUI draws nothing
 * when Monitor is 0, only the rounded average FPS when it is 1, and the cached string otherwise.
 */
using UnityEngine;

// Tiny optional FPS / CPU-ms / GPU-ms / scale / tier overlay so a
// mobile player can see that the performance mode is earning its frames.
// Shown while the monitor setting is on. Uses IMGUI, refreshed twice a second.
public class WEPerfHud : MonoBehaviour
{
	string text = "";
	GUIStyle st;
	float next;

	void Awake() { useGUILayout = false; }

	void Update()
	{
		if (WEPerfMode.Monitor < 2 || Time.unscaledTime < next) return;
		// Unscaled time keeps the half-second refresh running even when the game's time scale is
		// zero.
		next = Time.unscaledTime + 0.5f;
		var sb = new System.Text.StringBuilder(160);
		sb.Append(Mathf.RoundToInt(WEPerfMode.FpsAvg)).Append(" FPS  (1% ")
			.Append(Mathf.RoundToInt(WEPerfMode.Fps1Low)).Append(")  / ")
			.Append(WEPerfMode.TargetFps());
		if (WEPerfMode.CpuMs > 0f)
			sb.Append("\nCPU ").Append(WEPerfMode.CpuMs.ToString("F1")).Append(" ms");
		if (WEPerfMode.GpuMs > 0f)
			sb.Append("  GPU ").Append(WEPerfMode.GpuMs.ToString("F1")).Append(" ms");
		sb.Append('\n').Append(Screen.width).Append('x').Append(Screen.height);
		if (Application.isMobilePlatform)
			sb.Append(" (").Append(Mathf.RoundToInt(WEPerfMode.RenderScaleNow * 100f)).Append("%)");
		sb.Append("  ").Append(WEPerfMode.TierNames[WEPerfMode.Tier]);
		if (WEPerfMode.Boost) sb.Append("  BOOST");
		if (WEPotato.On) sb.Append("  POTATO");
		if (WEPerfMode.HeatLevel > 0) sb.Append("  HEAT ").Append(WEPerfMode.HeatLevel);
		if (WEPerfMode.BatteryTemp > 0f)
			sb.Append("  ").Append(WEPerfMode.BatteryTemp.ToString("F0")).Append("°C");
		string net = NetLine();
		if (net.Length > 0) sb.Append('\n').Append(net);
		text = sb.ToString();
	}

	static string NetLine()
	{
		// An empty result makes Update add no network line.
		if (!WENet.Active || WENet.IsHost) return "";
		// A negative ping reading prints "?" instead of a number.
		string line = "PING " + (WENet.PingMs >= 0f
			? Mathf.RoundToInt(WENet.PingMs) + " ms" : "?");
		if (WENet.LossPct >= 0f)
			line += "  LOSS " + WENet.LossPct.ToString("F1") + " %";
		return line + (WENet.UdpOn ? "  UDP" : "  TCP");
	}

	void OnGUI()
	{
		int mode = WEPerfMode.Monitor;
		if (mode == 0 || Event.current.type != EventType.Repaint) return;
		if (st == null)
			st = new GUIStyle {
				fontSize = Mathf.Max(14, Screen.height / 46),
				normal = { textColor = new Color(0.85f, 1f, 0.7f) },
				alignment = TextAnchor.UpperLeft,
			};
		string t = mode == 1 ? Mathf.RoundToInt(WEPerfMode.FpsAvg) + " FPS" : text;
		// Top-left inside the safe area, pushed down a little.
		Rect safe = WEPerfMode.SafeArea;
		float h = st.fontSize * (mode == 1 ? 1.4f : 5.6f), wpx = st.fontSize * 22f;
		// The safe area's yMax counts from the bottom while GUI y counts from the top, so height
		// 1080 and yMax 1040 give 40 + 8 + 129.6 = 177.6.
		Rect r = new Rect(safe.x + 8f, Screen.height - safe.yMax + 8f
			+ Screen.height * 0.12f, wpx, h);
		GUI.color = new Color(0f, 0f, 0f, 0.55f);
		GUI.DrawTexture(new Rect(r.x - 4f, r.y - 2f, mode == 1 ? st.fontSize * 5f : wpx, h),
			Texture2D.whiteTexture);
		// Resetting the color keeps the label from taking the translucent black tint.
		GUI.color = Color.white;
		GUI.Label(r, t, st);
	}
}
