/// <summary>
/// Server-side state for one player: what the host passes on about him.
/// </summary>
public partial class WEPlayer {
  /// <summary>
  /// His voice call sign, passed on to the others every few seconds (empty when he has none).
  /// </summary>
  public string VoiceCall = "";
}
