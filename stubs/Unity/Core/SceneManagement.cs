// Stand-in for Unity (UnityEngine.SceneManagement.Scene, SceneManager, LoadSceneMode): named scenes the host loads
// through StandInLoop.LoadScene; objects belong to the scene that was active when they were made.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    [Serializable]
    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        public int handle => m_Handle;

        public string name => SceneManager.Info(m_Handle)?.Name;

        public bool isLoaded => SceneManager.Info(m_Handle)?.Loaded ?? false;

        public bool IsValid() => SceneManager.Info(m_Handle) != null;

        /// <summary>
        /// Internal here, though Unity makes GetRootGameObjects public.
        /// </summary>
        internal GameObject[] GetRootGameObjects()
        {
            List<GameObject> roots = new List<GameObject>();
            foreach (Object o in StandInLoop.LiveObjects())
                if (o is GameObject go && go.m_Transform != null && go.m_Transform.m_Parent == null && go.scene.m_Handle == m_Handle)
                    roots.Add(go);
            return roots.ToArray();
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;

        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;

        public bool Equals(Scene other) => m_Handle == other.m_Handle;

        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;

        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneInfo
        {
            public string Name;
            public bool Loaded;
            public int BuildIndex;
        }

        private const int DontDestroyHandle = -1;
        private const string FirstSceneName = "SampleScene";

        private static readonly Dictionary<int, SceneInfo> s_Scenes = new Dictionary<int, SceneInfo>();
        private static int s_NextHandle;
        private static int s_Active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static event UnityAction<Scene> sceneUnloaded;

        static SceneManager()
        {
            ResetScenes();
        }

        internal static int ActiveHandle => s_Active;

        internal static Scene DontDestroyOnLoadScene => new Scene(DontDestroyHandle);

        internal static SceneInfo Info(int handle) => s_Scenes.TryGetValue(handle, out SceneInfo info) ? info : null;

        // The DontDestroyOnLoad scene is not counted, as in Unity.
        public static int sceneCount
        {
            get
            {
                int n = 0;
                foreach (KeyValuePair<int, SceneInfo> kv in s_Scenes)
                    if (kv.Key != DontDestroyHandle && kv.Value.Loaded)
                        n++;
                return n;
            }
        }

        public static Scene GetActiveScene() => new Scene(s_Active);

        /// <summary>
        /// Internal in this stub, while Unity's SceneManager.SetActiveScene is public.
        /// </summary>
        internal static bool SetActiveScene(Scene scene)
        {
            SceneInfo info = Info(scene.handle);
            if (info == null || !info.Loaded || scene.handle == DontDestroyHandle)
                return false;
            s_Active = scene.handle;
            return true;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // A null object, an invalid scene or a child object makes this return silently in this
            // stub, whereas Unity raises an argument error for these.
            if (go == null || !scene.IsValid() || go.m_Transform.m_Parent != null)
                return;
            go.m_DontDestroyOnLoad = scene.handle == DontDestroyHandle;
            if (scene.handle != DontDestroyHandle)
                go.m_SceneHandle = scene.handle;
        }

        internal static Scene HostLoadScene(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                List<int> loaded = new List<int>();
                foreach (KeyValuePair<int, SceneInfo> kv in s_Scenes)
                    if (kv.Key != DontDestroyHandle && kv.Value.Loaded)
                        loaded.Add(kv.Key);
                foreach (int handle in loaded)
                    HostUnloadScene(new Scene(handle));
            }

            int h = ++s_NextHandle;
            // Any name loads at once here and sceneLoaded fires before returning; Unity's
            // LoadScene finishes only in a later frame and takes its build index from the build
            // settings, not from a load counter.
            s_Scenes[h] = new SceneInfo { Name = name, Loaded = true, BuildIndex = h - 1 };
            Scene scene = new Scene(h);
            if (mode == LoadSceneMode.Single || Info(s_Active) == null || !Info(s_Active).Loaded)
                SetActiveScene(scene);
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }

        internal static void HostUnloadScene(Scene scene)
        {
            SceneInfo info = Info(scene.handle);
            if (info == null || !info.Loaded || scene.handle == DontDestroyHandle)
                return;
            foreach (GameObject root in scene.GetRootGameObjects())
                StandInLoop.DestroyNow(root);
            info.Loaded = false;
            sceneUnloaded?.Invoke(scene);
        }

        internal static void ResetScenes()
        {
            s_Scenes.Clear();
            s_Scenes[DontDestroyHandle] = new SceneInfo { Name = "DontDestroyOnLoad", Loaded = true, BuildIndex = -1 };
            s_NextHandle = 1;
            s_Scenes[1] = new SceneInfo { Name = FirstSceneName, Loaded = true, BuildIndex = 0 };
            s_Active = 1;
        }
    }
}
