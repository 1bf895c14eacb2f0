using UnityEngine;

// Defers PlayerPrefs.Save() instead of running it on every write.
//
// Each save re-serialises the whole store, so the save is deferred, not
// cancelled : twenty seconds after the first change runs it. A scene load,
// pause, focus loss or quit runs it now.
//
// Reads are untouched : GetInt on a key already set this session is memory.
public class WESaveLater : MonoBehaviour
{
    private static WESaveLater inst;
    /// <summary>
    /// Static, so Mark works before the instance exists.
    /// </summary>
    private static bool dirty;
    private static float due;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Boot()
    {
        if (inst)
        {
            return;
        }
        GameObject o = new GameObject("DordaLin save later");
        DontDestroyOnLoad(o);
        inst = o.AddComponent<WESaveLater>();

        // Every scene load saves at once.
        UnityEngine.SceneManagement.SceneManager.sceneLoaded +=
            (s, m) => Flush();
    }

    public static void Mark()
    {
        // Only the first Mark sets the deadline. Later writes never push it back, so a steady
        // stream of changes still saves 20 s after the first one.
        if (!dirty)
        {
            dirty = true;
            due = Time.unscaledTime + 20f;
        }
        if (!inst)
        {
            // Called before the helper exists : save now.
            Flush();
        }
    }

    public static void Flush()
    {
        if (!dirty)
        {
            return;
        }
        // Cleared before saving, so a Save that throws is not retried until the next Mark.
        dirty = false;
        try
        {
            PlayerPrefs.Save();
        }
        catch
        {
            // A failed write is not the caller's problem.
        }
    }

    private void Update()
    {
        // Real seconds, not scaled.
        if (dirty && Time.unscaledTime >= due)
        {
            Flush();
        }
    }

    private void OnApplicationPause(bool paused)
    {
        if (paused)
        {
            Flush();
        }
    }

    private void OnApplicationFocus(bool focus)
    {
        if (!focus)
        {
            Flush();
        }
    }

    private void OnApplicationQuit()
    {
        Flush();
    }
}
