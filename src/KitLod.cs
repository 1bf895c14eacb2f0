using UnityEngine;

/// <summary>
/// Level of detail of a square of trench kit pieces: the detailed pieces up close, the merged
/// far mesh further out, nothing past that.
/// </summary>
public static class KitLod
{
    /// <summary>Screen height below which the near mesh gives way to the far one.</summary>
    const float NearTo = 0.12f;
    /// <summary>Screen height below which the square is culled.</summary>
    const float FarTo = 0.01f;

    /// <summary>Gives the square at go a LOD group over its near and far renderers; either may be
    /// missing, and the one that is there then covers both ranges.</summary>
    public static void Add(Transform go, Renderer near, Renderer far)
    {
        if (!go || (!near && !far)) return;
        LODGroup group = go.GetComponent<LODGroup>();
        if (!group) group = go.gameObject.AddComponent<LODGroup>();
        LOD[] lods;
        if (near && far)
            lods = new[] { new LOD(NearTo, new[] { near }), new LOD(FarTo, new[] { far }) };
        else
            lods = new[] { new LOD(FarTo, new[] { near ? near : far }) };
        group.SetLODs(lods);
        group.RecalculateBounds();
    }
}
