// Stand-in for Unity (UnityEngine.MonoBehaviour): script base; messages come from StandInLoop, coroutines from CoroutineRunner.
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;
        internal int m_ExecutionOrder;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // A null routine logs an error and gives null in this stub, unlike Unity, which throws
            // a NullReferenceException.
            if (routine == null)
            {
                Debug.LogError("StartCoroutine: routine is null.");
                return null;
            }

            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }

            return CoroutineRunner.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_Owner == this)
                routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine) => CoroutineRunner.Stop(this, routine);

        public void StopAllCoroutines() => CoroutineRunner.StopAll(this);
    }
}
