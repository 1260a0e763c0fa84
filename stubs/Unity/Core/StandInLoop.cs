// Stand-in for Unity's player loop: the host steps frames through StandInLoop.Step; it also keeps the live objects.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StandInLoop
    {
        private static readonly SortedDictionary<int, Object> s_Live = new SortedDictionary<int, Object>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static bool s_BehavioursDirty;
        private static readonly List<KeyValuePair<Object, float>> s_PendingDestroy = new List<KeyValuePair<Object, float>>();
        private static bool s_InStep;

        /// <summary>Fired once per frame after LateUpdate, where Unity would render (for canvas/render stand-ins).</summary>
        public static event Action BeforeRender;

        /// <summary>Exceptions thrown by script messages and coroutines (logged, as Unity does).</summary>
        public static int ExceptionCount { get; private set; }

        public static Exception LastException { get; private set; }

        // ---- registry ----

        internal static void Register(Object o) => s_Live[o.m_InstanceID] = o;

        internal static void Unregister(Object o) => s_Live.Remove(o.m_InstanceID);

        // A copy, in creation order, so callers may create or destroy while walking it.
        internal static List<Object> LiveObjects() => new List<Object>(s_Live.Values);

        internal static void RegisterBehaviour(MonoBehaviour mb)
        {
            mb.m_ExecutionOrder = Lifecycle.MessagesOf(mb.GetType()).ExecutionOrder;
            s_Behaviours.Add(mb);
            s_BehavioursDirty = true;
        }

        internal static void ReportException(Exception e)
        {
            ExceptionCount++;
            LastException = e;
            Debug.LogException(e);
        }

        private static MonoBehaviour[] Behaviours()
        {
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            if (s_BehavioursDirty)
            {
                // Stable: by [DefaultExecutionOrder], then by creation.
                s_Behaviours.Sort((a, b) => a.m_ExecutionOrder != b.m_ExecutionOrder
                    ? a.m_ExecutionOrder.CompareTo(b.m_ExecutionOrder)
                    : a.m_InstanceID.CompareTo(b.m_InstanceID));
                s_BehavioursDirty = false;
            }

            return s_Behaviours.ToArray();
        }

        // ---- the frame ----

        /// <summary>
        /// One frame: advance Time, FixedUpdate (0.02 s steps), Start for the newly enabled, Update, coroutines waiting on
        /// null/seconds/other coroutines/async ops, navmesh agents walking, LateUpdate, deferred Destroy, BeforeRender, end-of-frame coroutines,
        /// deferred Destroy again.
        /// </summary>
        public static void Step(float deltaTime)
        {
            if (s_InStep)
                throw new InvalidOperationException("StandInLoop.Step called from inside a frame.");
            s_InStep = true;
            try
            {
                Time.Advance(deltaTime);
                CoroutineRunner.NewFrame();

                RunStarts();
                int fixedSteps = 0;
                while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f)
                {
                    if (++fixedSteps > 20)
                    {
                        // Unity caps the catch-up too (maximumDeltaTime); drop the rest.
                        Time.SkipFixed();
                        break;
                    }

                    Time.AdvanceFixed();
                    foreach (MonoBehaviour mb in Behaviours())
                        if (Runs(mb))
                            Lifecycle.Send(mb, Lifecycle.MessagesOf(mb.GetType()).FixedUpdate);
                }

                RunStarts();
                foreach (MonoBehaviour mb in Behaviours())
                    if (Runs(mb))
                        Lifecycle.Send(mb, Lifecycle.MessagesOf(mb.GetType()).Update);

                CoroutineRunner.RunPass(false);
                AI.NavMeshAgent.StandInMove(deltaTime);

                foreach (MonoBehaviour mb in Behaviours())
                    if (Runs(mb))
                        Lifecycle.Send(mb, Lifecycle.MessagesOf(mb.GetType()).LateUpdate);

                ProcessDestroys();
                BeforeRender?.Invoke();
                CoroutineRunner.RunPass(true);
                ProcessDestroys();
            }
            finally
            {
                s_InStep = false;
            }
        }

        /// <summary>Steps several frames of the same length.</summary>
        public static void Step(float deltaTime, int frames)
        {
            for (int i = 0; i < frames; i++)
                Step(deltaTime);
        }

        private static bool Runs(MonoBehaviour mb) => !mb.m_Destroyed && mb.m_Started && mb.m_EnabledState;

        // Start runs once, before the first Update after the behaviour is active and enabled.
        private static void RunStarts()
        {
            for (int pass = 0; pass < 16; pass++)
            {
                bool any = false;
                foreach (MonoBehaviour mb in Behaviours())
                {
                    if (mb.m_Destroyed || mb.m_Started || !mb.m_EnabledState)
                        continue;
                    mb.m_Started = true;
                    any = true;
                    Lifecycle.Send(mb, Lifecycle.MessagesOf(mb.GetType()).Start);
                }

                if (!any)
                    return;
            }
        }

        /// <summary>Sends OnApplicationQuit to every awake behaviour, raises Application.quitting, then destroys everything.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour mb in Behaviours())
                if (!mb.m_Destroyed && mb.m_Awoken && mb.m_GameObject != null && mb.m_GameObject.activeInHierarchy)
                    Lifecycle.Send(mb, Lifecycle.MessagesOf(mb.GetType()).OnApplicationQuit);
            Application.RaiseQuitting();
            DestroyAll();
        }

        /// <summary>
        /// A clean slate for tests: destroys every live object (sending OnDisable/OnDestroy), drops coroutines and
        /// pending destroys, and resets Time, scenes, layer names, Random's seed and the exception counter.
        /// </summary>
        public static void Reset()
        {
            DestroyAll();
            CoroutineRunner.Clear();
            s_PendingDestroy.Clear();
            s_Behaviours.Clear();
            Time.ResetClock();
            SceneManager.ResetScenes();
            LayerMask.ResetNames();
            Application.ResetState();
            Random.InitState(0);
            ExceptionCount = 0;
            LastException = null;
        }

        private static void DestroyAll()
        {
            foreach (Object o in LiveObjects())
                if (o is GameObject go && !go.m_Destroyed && go.m_Transform != null && go.m_Transform.m_Parent == null)
                    DestroyNow(go);
            foreach (Object o in LiveObjects())
                if (!o.m_Destroyed)
                    DestroyNow(o);
            s_PendingDestroy.Clear();
        }

        /// <summary>Loads a scene by name (host side): Single unloads the other scenes and their objects first.</summary>
        public static Scene LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single) => SceneManager.HostLoadScene(name, mode);

        /// <summary>Unloads a loaded scene (host side): destroys its objects and raises sceneUnloaded.</summary>
        public static void UnloadScene(Scene scene) => SceneManager.HostUnloadScene(scene);

        /// <summary>Names a layer (as the game's project settings would), for LayerMask.NameToLayer / LayerToName.</summary>
        public static void SetLayerName(int layer, string name) => LayerMask.SetName(layer, name);

        // ---- destroy ----

        internal static void QueueDestroy(Object obj, float delay)
        {
            float at = delay > 0f ? Time.time + delay : float.NegativeInfinity;
            s_PendingDestroy.Add(new KeyValuePair<Object, float>(obj, at));
        }

        /// <summary>Runs the Destroy calls that are due now (Step does this itself after LateUpdate and at the end of the frame).</summary>
        public static void ProcessDestroys()
        {
            for (int pass = 0; pass < 64 && s_PendingDestroy.Count > 0; pass++)
            {
                List<Object> due = new List<Object>();
                for (int i = s_PendingDestroy.Count - 1; i >= 0; i--)
                {
                    KeyValuePair<Object, float> entry = s_PendingDestroy[i];
                    if (entry.Key.m_Destroyed)
                    {
                        s_PendingDestroy.RemoveAt(i);
                    }
                    else if (entry.Value <= Time.time)
                    {
                        due.Insert(0, entry.Key);
                        s_PendingDestroy.RemoveAt(i);
                    }
                }

                if (due.Count == 0)
                    return;
                foreach (Object o in due)
                    DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null || obj.m_Destroyed)
                return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform _:
                    Debug.LogError("Can't destroy the Transform component of '" + obj.name + "'; destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                case ScriptableObject so:
                    ScriptableObject.SendDestroy(so);
                    MarkDestroyed(so);
                    break;
                default:
                    MarkDestroyed(obj);
                    break;
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            List<GameObject> tree = new List<GameObject>();
            Collect(go, tree);

            // OnDisable for the whole tree first, then OnDestroy for whatever was ever awake.
            foreach (GameObject g in tree)
                foreach (Component c in g.m_Components.ToArray())
                    Lifecycle.Deactivate(c);
            foreach (GameObject g in tree)
                foreach (Component c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed)
                        Lifecycle.Send(mb, Lifecycle.MessagesOf(mb.GetType()).OnDestroy);

            Transform t = go.m_Transform;
            if (t != null && t.m_Parent != null)
            {
                t.m_Parent.m_Children.Remove(t);
                t.m_Parent = null;
            }

            foreach (GameObject g in tree)
            {
                foreach (Component c in g.m_Components)
                    MarkDestroyed(c);
                MarkDestroyed(g);
            }
        }

        private static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.m_Transform.m_Children)
                Collect(child.m_GameObject, into);
        }

        private static void DestroyComponent(Component c)
        {
            Lifecycle.Deactivate(c);
            if (c is MonoBehaviour mb && mb.m_Awoken)
                Lifecycle.Send(mb, Lifecycle.MessagesOf(mb.GetType()).OnDestroy);
            c.m_GameObject?.m_Components.Remove(c);
            MarkDestroyed(c);
        }

        private static void MarkDestroyed(Object o)
        {
            o.m_Destroyed = true;
            Unregister(o);
        }
    }
}
