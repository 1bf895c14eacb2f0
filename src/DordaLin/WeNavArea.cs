using UnityEngine;
using UnityEngine.AI;

namespace DordaLin
{
    /// <summary>
    /// Settings of the NavMesh the battle's agents walk on.
    /// </summary>
    public sealed class WENavArea : MonoBehaviour
    {
        public float AgentRadius = .36f;
        public float StepHeight = .2f;
        public float MaxSlope = 34f;
        public Vector3 Size = new Vector3(300f, 20f, 300f);

        /// <summary>The build settings, with this area's agent values folded in.</summary>
        public NavMeshBuildSettings Settings()
        {
            // Starts from agent type 0, so fields not set here keep its values.
            NavMeshBuildSettings s = NavMesh.GetSettingsByID(0);
            s.agentRadius = AgentRadius;
            s.agentClimb = StepHeight;
            s.agentSlope = MaxSlope;
            // Height is fixed here and not taken from a field.
            s.agentHeight = 1.8f;
            s.minRegionArea = 1f;
            return s;
        }
    }
}
