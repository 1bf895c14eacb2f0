/*
 * Declares one shared ProfilerMarker per timed system. Each is created once by the static field
 * initialisers and reused for every sample. The string given to each marker is what the Unity
 * Profiler displays, and the names share dotted prefixes such as DordaLin.Blood and
 * DordaLin.Flesh.
 */
using Unity.Profiling;

namespace DordaLin {
	/// Profiler markers for the game's systems.
	public static class WEProfiling {
		public static readonly ProfilerMarker Droplets  = new ProfilerMarker("DordaLin.Blood.Droplets");
		public static readonly ProfilerMarker DrawDrops = new ProfilerMarker("DordaLin.Blood.DrawDrops");
		/// <summary>
		/// The Profiler shows the string, not the field name. Look for DordaLin.Blood.Surface, not
		/// Traces.
		/// </summary>
		public static readonly ProfilerMarker Traces    = new ProfilerMarker("DordaLin.Blood.Surface");
		public static readonly ProfilerMarker Contacts  = new ProfilerMarker("DordaLin.Blood.Contacts");
		public static readonly ProfilerMarker Fragments = new ProfilerMarker("DordaLin.Flesh.Fragments");
		public static readonly ProfilerMarker Shot      = new ProfilerMarker("DordaLin.Shot");
		/// <summary>
		/// As with Traces, the displayed names do not match the fields: FleshHit shows as
		/// DordaLin.Flesh.Hit and Flesh as DordaLin.Flesh.Step.
		/// </summary>
		public static readonly ProfilerMarker FleshHit  = new ProfilerMarker("DordaLin.Flesh.Hit");
		public static readonly ProfilerMarker Flesh     = new ProfilerMarker("DordaLin.Flesh.Step");
		public static readonly ProfilerMarker FleshLate = new ProfilerMarker("DordaLin.Flesh.Late");
		public static readonly ProfilerMarker Bleeding  = new ProfilerMarker("DordaLin.Bleeding");
		public static readonly ProfilerMarker Target    = new ProfilerMarker("DordaLin.Target");
		public static readonly ProfilerMarker Eyes      = new ProfilerMarker("DordaLin.Eyes");
		public static readonly ProfilerMarker Combat    = new ProfilerMarker("DordaLin.Combat");
		/// <summary>
		/// Vehicles and Passing are the only names here that keep the WE prefix, so search the
		/// Profiler for DordaLin.WEVehicle to find both.
		/// </summary>
		public static readonly ProfilerMarker Vehicles  = new ProfilerMarker("DordaLin.WEVehicle");
		public static readonly ProfilerMarker Passing   = new ProfilerMarker("DordaLin.WEVehicle.Passing");
	}
}
