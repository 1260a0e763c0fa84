// Stand-in for the 2 Story Ship mod: its plug-in (GUID MelanieMelicious.2StoryShip), which loads its asset bundle
// "deckmakership2story" from its own folder into the static field ShipSystems reads (ShipLayoutModIntegration).
using System.IO;
using BepInEx;
using UnityEngine;

namespace MelMel2SS
{
    [BepInPlugin("MelanieMelicious.2StoryShip", "2 Story Ship", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static AssetBundle bundle;

        private void Awake()
        {
            bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), "deckmakership2story"));
        }
    }
}
