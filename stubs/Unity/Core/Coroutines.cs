// Stand-in for Unity (UnityEngine.YieldInstruction, Coroutine, WaitForSeconds, WaitForSecondsRealtime, WaitForEndOfFrame,
// CustomYieldInstruction, AsyncOperation) and the runner that resumes coroutines as frames step.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Finished;
        internal CoroutineRunner.Wait m_Wait;
        internal int m_ResumeFrame;
        internal float m_ResumeTime;
        internal object m_WaitTarget;

        // Coroutines waiting on this one; they go on as soon as it ends, in the same frame.
        internal List<Coroutine> m_Waiters;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
            m_Stack.Push(routine);
        }

        internal void Stop()
        {
            if (m_Finished)
                return;
            m_Finished = true;
            List<Coroutine> waiters = m_Waiters;
            m_Waiters = null;
            if (waiters != null)
                CoroutineRunner.Resume(waiters);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    // Unity treats it as a nested enumerator that keeps yielding while keepWaiting is true.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntilTime = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f)
                    m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait)
                    m_WaitUntilTime = -1f;
                return wait;
            }
        }

        public override void Reset() => m_WaitUntilTime = -1f;
    }

    // Nothing loads in the background here, so an operation is done unless its maker clears m_IsDone (and sets it later).
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Unity's AsyncOperation also has progress, priority, allowSceneActivation and a completed
        /// event, and none of them exist here.
        /// </summary>
        protected internal bool m_IsDone = true;

        public virtual bool isDone => m_IsDone;
    }

    internal static class CoroutineRunner
    {
        internal enum Wait
        {
            None,
            NextFrame,
            Seconds,
            EndOfFrame,
            Coroutine,
            Async,
        }

        private static readonly List<Coroutine> s_Running = new List<Coroutine>();

        // Set once the end-of-frame pass of the current frame has begun; a wait for the end of the frame then means the next one.
        internal static bool s_EndOfFramePassed;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine(owner, routine);
            s_Running.Add(co);
            Advance(co);
            return co;
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
                return;
            foreach (Coroutine co in s_Running.ToArray())
                if (co.m_Owner == owner && ReferenceEquals(co.m_Routine, routine))
                    co.Stop();
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_Running.ToArray())
                if (ReferenceEquals(co.m_Owner, owner))
                    co.Stop();
        }

        internal static void Clear()
        {
            foreach (Coroutine co in s_Running)
            {
                co.m_Waiters = null;
                co.m_Finished = true;
            }

            s_Running.Clear();
            s_EndOfFramePassed = false;
        }

        // Runs the coroutine until it yields something to wait for, or ends.
        private static void Advance(Coroutine co)
        {
            co.m_Wait = Wait.None;
            int guard = 0;
            while (!co.m_Finished)
            {
                if (++guard > 100000)
                {
                    Debug.LogError("Coroutine of '" + co.m_Owner.name + "' nested/yielded without waiting too often; stopped.");
                    co.Stop();
                    return;
                }

                IEnumerator top = co.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    StandInLoop.ReportException(e);
                    co.Stop();
                    return;
                }

                if (co.m_Finished)
                    return;
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0)
                        co.Stop();
                    continue;
                }

                if (SetWait(co, top.Current))
                    return;
            }
        }

        private static bool SetWait(Coroutine co, object yielded)
        {
            switch (yielded)
            {
                case null:
                    co.m_Wait = Wait.NextFrame;
                    co.m_ResumeFrame = Time.frameCount + 1;
                    return true;
                case WaitForSeconds seconds:
                    co.m_Wait = Wait.Seconds;
                    co.m_ResumeFrame = Time.frameCount + 1;
                    co.m_ResumeTime = Time.time + seconds.m_Seconds;
                    return true;
                case WaitForEndOfFrame _:
                    co.m_Wait = Wait.EndOfFrame;
                    co.m_ResumeFrame = s_EndOfFramePassed ? Time.frameCount + 1 : Time.frameCount;
                    return true;
                case Coroutine other:
                    if (other.m_Finished)
                        return false;
                    co.m_Wait = Wait.Coroutine;
                    co.m_WaitTarget = other;
                    (other.m_Waiters ?? (other.m_Waiters = new List<Coroutine>())).Add(co);
                    return true;
                case AsyncOperation op:
                    co.m_Wait = Wait.Async;
                    co.m_WaitTarget = op;
                    return true;
                case IEnumerator nested:
                    co.m_Stack.Push(nested);
                    return false;
                default:
                    co.m_Wait = Wait.NextFrame;
                    co.m_ResumeFrame = Time.frameCount + 1;
                    return true;
            }
        }

        private static bool Ready(Coroutine co, bool endOfFrame)
        {
            switch (co.m_Wait)
            {
                case Wait.NextFrame:
                    return !endOfFrame && Time.frameCount >= co.m_ResumeFrame;
                case Wait.Seconds:
                    return !endOfFrame && Time.frameCount >= co.m_ResumeFrame && Time.time >= co.m_ResumeTime;
                case Wait.EndOfFrame:
                    return endOfFrame && Time.frameCount >= co.m_ResumeFrame;
                case Wait.Coroutine:
                    return !endOfFrame && ((Coroutine)co.m_WaitTarget).m_Finished;
                case Wait.Async:
                    return !endOfFrame && ((AsyncOperation)co.m_WaitTarget).isDone;
                default:
                    return false;
            }
        }

        // One pass: after Update (endOfFrame false) or after the frame (endOfFrame true).
        internal static void RunPass(bool endOfFrame)
        {
            if (endOfFrame)
                s_EndOfFramePassed = true;
            Coroutine[] snapshot = s_Running.ToArray();
            foreach (Coroutine co in snapshot)
            {
                if (co.m_Finished)
                    continue;
                MonoBehaviour owner = co.m_Owner;
                if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy)
                {
                    co.Stop();
                    continue;
                }

                if (Ready(co, endOfFrame))
                    Advance(co);
            }

            s_Running.RemoveAll(c => c.m_Finished);
        }

        internal static void Resume(List<Coroutine> waiters)
        {
            foreach (Coroutine co in waiters)
            {
                MonoBehaviour owner = co.m_Owner;
                if (co.m_Finished || co.m_Wait != Wait.Coroutine)
                    continue;
                if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy)
                    co.Stop();
                else
                    Advance(co);
            }
        }

        internal static void NewFrame() => s_EndOfFramePassed = false;
    }
}
