using UnityEngine;

namespace DordaLin
{
    /// <summary>
    /// The soldier every battle copies: the fifteen-bone skeleton with its body and brain on the
    /// root, carrying a rifle. It is built once, kept inactive (a copy is switched on by whoever
    /// spawns it) and kept across scenes.
    /// </summary>
    public static class WESoldierTemplate
    {
        static GameObject template;

        public static GameObject Template
        {
            get
            {
                if (!template) template = Build();
                return template;
            }
        }

        static GameObject Build()
        {
            WESkeleton skeleton = WESkeleton.Create(Vector3.zero, Quaternion.identity);
            GameObject go = skeleton.gameObject;
            // Switched off before the body and brain are added, so neither wakes on the template.
            go.SetActive(false);
            go.name = "Soldier";
            go.hideFlags = HideFlags.HideInHierarchy;
            WESoldierBody body = go.AddComponent<WESoldierBody>();
            body.Body = skeleton;
            body.CarryRifle = true;
            go.AddComponent<WEBrain>();
            Object.DontDestroyOnLoad(go);
            return go;
        }
    }
}
