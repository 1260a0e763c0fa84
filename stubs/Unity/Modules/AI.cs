// Stand-in for Unity navigation (UnityEngine.AI, Unity.AI.Navigation): the navmesh is the walkable tops of the
// scene's static colliders (faces whose normal.y is at least 0.65, on objects with no body or agent of their own);
// an agent walks a straight line over it toward its destination at its speed, once a frame.
using System;
using System.Collections.Generic;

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

        // The nearest walkable point within the distance.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = maxDistance;
            bool found = false;
            foreach (Collider c in Physics.InScene(Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (c is CharacterController || c.GetComponentInParent<Rigidbody>() != null || c.GetComponentInParent<NavMeshAgent>() != null
                    || !c.TopNearest(sourcePosition, out Vector3 point))
                    continue;
                float distance = Vector3.Distance(point, sourcePosition);
                if (distance <= best)
                {
                    best = distance;
                    hit = new NavMeshHit { position = point };
                    found = true;
                }
            }

            return found;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        // How far from the navmesh an agent still stands on it, and how far a destination is projected onto it.
        private const float OnMeshReach = 1f;
        private const float DestinationReach = 5f;

        private static readonly List<NavMeshAgent> s_Agents = new List<NavMeshAgent>();

        private bool _hasPath;
        private Vector3 _destination;

        public NavMeshAgent()
        {
            s_Agents.Add(this);
        }

        public int agentTypeID { get; set; }
        public float speed { get; set; } = 3.5f;
        public bool isStopped { get; set; }

        // Setting the destination asks for a path, as in Unity.
        public Vector3 destination
        {
            get => _hasPath ? _destination : transform.position;
            set => SetDestination(value);
        }

        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out _, OnMeshReach, NavMesh.AllAreas);
        public bool hasPath => _hasPath;
        public bool pathPending => false;
        public NavMeshPathStatus pathStatus { get; private set; } = NavMeshPathStatus.PathInvalid;
        public float remainingDistance => _hasPath ? Vector3.Distance(transform.position, _destination) : 0f;

        // The target is taken to its nearest walkable point; the path is complete when the straight walk there
        // stays on the navmesh, partial otherwise (the agent stops where the walkable ground ends).
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh || !NavMesh.SamplePosition(target, out NavMeshHit onMesh, DestinationReach, NavMesh.AllAreas))
                return false;

            _destination = onMesh.position;
            _hasPath = true;
            pathStatus = NavMeshPathStatus.PathComplete;
            Vector3 from = transform.position;
            int samples = (int)(Vector3.Distance(from, _destination) / 0.5f);
            for (int i = 1; i < samples; i++)
                if (!NavMesh.SamplePosition(Vector3.Lerp(from, _destination, i / (float)samples), out _, OnMeshReach, NavMesh.AllAreas))
                {
                    pathStatus = NavMeshPathStatus.PathPartial;
                    break;
                }

            return true;
        }

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out NavMeshHit onMesh, OnMeshReach, NavMesh.AllAreas))
                return false;
            transform.position = onMesh.position;
            ResetPath();
            return true;
        }

        public void ResetPath()
        {
            _hasPath = false;
        }

        // Once a frame, after Update: every walking agent moves toward its destination at its speed, on the mesh.
        internal static void StandInMove(float deltaTime)
        {
            s_Agents.RemoveAll(a => a.m_Destroyed);
            foreach (NavMeshAgent agent in s_Agents.ToArray())
                agent.Move(deltaTime);
        }

        private void Move(float deltaTime)
        {
            if (!_hasPath || isStopped || !isOnNavMesh)
                return;

            Vector3 to = _destination - transform.position;
            float step = speed * deltaTime;
            if (to.magnitude <= step)
            {
                transform.position = _destination;
                _hasPath = false;
                return;
            }

            Vector3 next = transform.position + to.normalized * step;
            if (!NavMesh.SamplePosition(next, out NavMeshHit ground, OnMeshReach, NavMesh.AllAreas))
            {
                // The walkable ground ends here: the path is used up.
                _hasPath = false;
                return;
            }

            transform.position = ground.position;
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
