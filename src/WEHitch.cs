using UnityEngine;

// Marks the steps of a long job (a scene load, a map build) so the slow ones show in the log: each
// mark closes the step before it, and a step that held the game 100 ms or more is logged with
// its length.
public static class WEHitch
{
    static string step;
    static float since;

    /// <summary>The step now running; the one before ends here.</summary>
    public static void Mark(string label)
    {
        float now = Time.realtimeSinceStartup;
        if (step != null && now - since >= 0.1f)
            Debug.Log("[WE] lent : " + step + " — " + Mathf.RoundToInt((now - since) * 1000f) + " ms");
        step = label;
        since = now;
    }
}
