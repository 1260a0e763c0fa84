// Stand-in for Unity (UnityEngine.AssetBundle, AssetBundleRequest, ResourceRequest): there is no bundle format here,
// so no bundle ever loads (LoadFromFile returns null) and the code's own fallbacks run.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;

        public Object asset => m_Asset;
    }

    public sealed class AssetBundleRequest : ResourceRequest
    {
    }

    public sealed class AssetBundle : Object
    {
        private AssetBundle() { }

        public static AssetBundle LoadFromFile(string path) => null;

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Array.Empty<AssetBundle>();

        public bool Contains(string name) => false;

        public string[] GetAllAssetNames() => new string[0];

        public T LoadAsset<T>(string name) where T : Object => null;

        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object => new AssetBundleRequest { m_IsDone = true };

        public void Unload(bool unloadAllLoadedObjects) { }
    }
}
