// Stand-in for Unity (UnityEngine.LayerMask): Unity's built-in layer names; the host names the game's own layers
// through StandInLoop.SetLayerName (unnamed layers give -1 / "", as in Unity).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        private static readonly string[] s_Names = new string[32];

        static LayerMask()
        {
            ResetNames();
        }

        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        /// <summary>
        /// Only the int-to-mask conversion exists here, whereas Unity also converts a mask to an
        /// int implicitly and offers LayerMask.GetMask.
        /// </summary>
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
                return -1;
            for (int i = 0; i < s_Names.Length; i++)
                if (s_Names[i] == layerName)
                    return i;
            return -1;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_Names[layer] ?? string.Empty : string.Empty;

        internal static void SetName(int layer, string name)
        {
            if (layer < 0 || layer >= 32)
                throw new ArgumentOutOfRangeException(nameof(layer));
            s_Names[layer] = name;
        }

        internal static void ResetNames()
        {
            Array.Clear(s_Names, 0, s_Names.Length);
            s_Names[0] = "Default";
            s_Names[1] = "TransparentFX";
            s_Names[2] = "Ignore Raycast";
            s_Names[4] = "Water";
            s_Names[5] = "UI";
        }
    }
}
