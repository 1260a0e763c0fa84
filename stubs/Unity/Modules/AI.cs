// Stand-in for Unity navigation (UnityEngine.AI, Unity.AI.Navigation): there is no baked navmesh in this host,
// so sampling finds nothing and agents are never on a mesh; values set on agents and links are kept.
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            return false;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public int agentTypeID { get; set; }
        public float speed { get; set; } = 3.5f;
        public bool isStopped { get; set; }
        public Vector3 destination { get; set; }

        // Off any navmesh: no path is ever computed.
        public bool isOnNavMesh => false;
        public bool hasPath => false;
        public bool pathPending => false;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathInvalid;

        public bool SetDestination(Vector3 target) => false;

        public bool Warp(Vector3 newPosition) => false;

        public void ResetPath()
        {
        }
    }

    public class OffMeshLink : Behaviour
    {
        public Transform startTransform { get; set; }
        public Transform endTransform { get; set; }
        public bool activated { get; set; } = true;
        public float costOverride { get; set; } = -1f;

        public void UpdatePositions()
        {
        }
    }
}

namespace Unity.AI.Navigation
{
    public class NavMeshModifier : UnityEngine.MonoBehaviour
    {
    }
}
