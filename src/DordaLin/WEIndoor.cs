// Where a soldier stands, outdoors or inside a structure. A handful of rays
// decides it, along with the height of the roof and the rough width of the room.
// They cost almost nothing and are cached on a coarse grid.

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DordaLin
{
    public static class WEIndoor
    {
        public struct Space
        {
            public bool Inside;
            /// <summary>Height of the roof, when there is one.</summary>
            public float Ceiling;
            /// <summary>How wide the enclosed space is, rough.</summary>
            public float Size;
        }

        const float Grid = 2f;

        /// <summary>What counts as a structure: every layer but those two.</summary>
        const int Mask = ~(1 << 2 | 1 << 8);
        static readonly Dictionary<long, Space> cache = new Dictionary<long, Space>();
        static int sceneId = int.MinValue;

        static long Key(Vector3 p)
        {
            // Cells are 2 m wide. Each axis keeps only its low 21 bits, so negative cells map
            // high, and cells 2,097,152 apart on one axis share a key.
            long a = Mathf.FloorToInt(p.x / Grid) & 0x1FFFFF;
            long b = Mathf.FloorToInt(p.y / Grid) & 0x1FFFFF;
            long c = Mathf.FloorToInt(p.z / Grid) & 0x1FFFFF;
            return a << 42 | b << 21 | c;
        }

        public static Space At(Vector3 point)
        {
            // Cached results belong to one scene, so a new active scene starts from an empty
            // cache.
            if (SceneManager.GetActiveScene().handle != sceneId)
            {
                sceneId = SceneManager.GetActiveScene().handle;
                cache.Clear();
            }
            long k = Key(point);
            if (cache.TryGetValue(k, out Space s)) return s;
            s = Probe(point);
            // Past 30000 entries the whole cache is dropped rather than trimmed.
            if (cache.Count > 30000) cache.Clear();
            cache[k] = s;
            return s;
        }

        static Space Probe(Vector3 p)
        {
            Space s = new Space();
            // With no roof within 10 m above the point, it counts as outdoors, and Ceiling and
            // Size stay 0.
            if (!Physics.Raycast(p + Vector3.up * .4f, Vector3.up, out RaycastHit roof, 10f, Mask,
                                 QueryTriggerInteraction.Ignore)) return s;
            int hits = 0;
            float span = 0f;
            const int n = 10;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = Quaternion.AngleAxis(i * 360f / n, Vector3.up) * Vector3.right;
                if (Physics.Raycast(p + Vector3.up * .7f, d, out RaycastHit hit, 16f, Mask,
                                    QueryTriggerInteraction.Ignore)) { hits++; span += hit.distance; }
                else span += 16f;
            }
            // Seven of the ten wall rays must hit. A miss counts as 16 m, so Size never exceeds
            // 16.
            s.Inside = hits >= n * 7 / 10;
            s.Ceiling = roof.point.y;
            s.Size = span / n;
            return s;
        }
    }
}
