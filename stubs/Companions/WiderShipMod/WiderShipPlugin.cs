// Stand-in for the Wider Ship Mod: its plug-in (GUID mborsh.WiderShipMod), which loads its asset bundle "newship" from
// its own folder into the static field ShipSystems reads (ShipLayoutModIntegration).
using System.IO;
using BepInEx;
using UnityEngine;

namespace WiderShipMod
{
    [BepInPlugin("mborsh.WiderShipMod", "Wider Ship Mod", "1.0.0")]
    public class WiderShipPlugin : BaseUnityPlugin
    {
        public static AssetBundle mainAssetBundle;

        private void Awake()
        {
            mainAssetBundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), "newship"));
        }
    }
}
