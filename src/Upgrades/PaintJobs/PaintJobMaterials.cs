/*
 * Supplies donor paint materials from a sidecar asset bundle and turns vanilla ship materials into
 * painted copies. Get loads the three donors of one scheme (vinyl, metal, grate) the first time
 * that scheme is asked for, then keeps either all of them or none. FamilyOf decides whether a
 * vanilla material is painted and with which donor family. Clone builds the painted copy from the
 * original plus the donor's textures. Donors and vanilla materials must both be HDRP/Lit with
 * base-color and mask-map properties, which SupportsMaps checks on both sides.
 */
using UnityEngine;
using TelviVia.ShipSystems.Assets;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Upgrades.PaintJobs
{
    /// <summary>
    /// Values 0 to 2 are also the column index into the donor table and line up with Suffixes, so
    /// Vinyl loads the unsuffixed asset; None is -1 and must never reach Get.
    /// </summary>
    internal enum PaintMaterialFamily
    {
        None = -1,
        Vinyl = 0,
        Metal = 1,
        Grate = 2
    }

    // Loads a scheme's donor paint materials once, on first use.
    internal sealed class PaintJobMaterials
    {
        private const string BundleName = "zenririx-ship-paint.bundle";
        /// <summary>
        /// The row index is level minus FirstPaintedLevel, so level 2 loads "hazard-orange" and
        /// level 8 "safety-yellow", in the same order as the tints in ShipPaintScheme.TryGetTint.
        /// </summary>
        private static readonly string[] Schemes =
        {
            "hazard-orange", "deep-navy", "matte-black", "forest-green",
            "arctic-white", "crimson-red", "safety-yellow"
        };
        private static readonly string[] Suffixes = { string.Empty, "-metal", "-grate" };
        internal static readonly int BaseMap = Shader.PropertyToID("_BaseColorMap");
        internal static readonly int MaskMap = Shader.PropertyToID("_MaskMap");
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int Metallic = Shader.PropertyToID("_Metallic");
        private static readonly int Smoothness = Shader.PropertyToID("_Smoothness");
        /// <summary>
        /// Paired by index with RemapMax; Clone sets each pair to the range 0 to 1 for metallic, AO
        /// and smoothness.
        /// </summary>
        private static readonly int[] RemapMin =
        {
            Shader.PropertyToID("_MetallicRemapMin"),
            Shader.PropertyToID("_AORemapMin"),
            Shader.PropertyToID("_SmoothnessRemapMin")
        };
        private static readonly int[] RemapMax =
        {
            Shader.PropertyToID("_MetallicRemapMax"),
            Shader.PropertyToID("_AORemapMax"),
            Shader.PropertyToID("_SmoothnessRemapMax")
        };

        /// <summary>
        /// Rows are schemes and columns are families; a row is either fully filled or all null.
        /// </summary>
        private readonly Material[,] _donors = new Material[Schemes.Length, Suffixes.Length];
        /// <summary>
        /// Set before the load is tried, so a scheme whose bundle or maps fail is never retried and
        /// keeps returning null.
        /// </summary>
        private readonly bool[] _attempted = new bool[Schemes.Length];

        /// <summary>
        /// Precondition: level lies in 2..8 and family is not None, or the array index throws.
        /// Example: level 4 with Metal reads row 2 and, on the first call, loads
        /// ".../matte-black-metal.mat".
        /// </summary>
        internal Material Get(int level, PaintMaterialFamily family)
        {
            int scheme = level - ShipPaintScheme.FirstPaintedLevel;
            if (!_attempted[scheme])
            {
                _attempted[scheme] = true;
                if (!SidecarBundle.TryLoad(BundleName, out AssetBundle bundle))
                {
                    return null;
                }

                for (int index = 0; index < Suffixes.Length; index++)
                {
                    string address = "assets/zenririx/shipsystems/paint/" + Schemes[scheme] + Suffixes[index] + ".mat";
                    Material donor = bundle.LoadAsset<Material>(address);
                    // One bad donor clears the whole row, so a scheme paints either all three
                    // families or none.
                    if (!SupportsMaps(donor)
                        || donor.GetTexture(BaseMap) == null
                        || donor.GetTexture(MaskMap) == null)
                    {
                        for (int clear = 0; clear < Suffixes.Length; clear++)
                        {
                            _donors[scheme, clear] = null;
                        }
                        RefitEffects.WarningSink?.Invoke(
                            "[ShipSystems.PaintJobs] Missing HDRP paint maps: " + address);
                        return null;
                    }
                    _donors[scheme, index] = donor;
                }
            }

            // After a successful load this is the cached donor; after a failed one it is null for
            // every family of that scheme.
            return _donors[scheme, (int)family];
        }

        /// <summary>
        /// Both sides of a paint job must pass this test: FamilyOf applies it to vanilla materials
        /// and Get applies it to donors, so Clone can rely on both maps existing.
        /// </summary>
        internal static bool SupportsMaps(Material material)
        {
            return material != null
                   && material.shader != null
                   && material.shader.name == "HDRP/Lit"
                   && material.HasProperty(BaseMap)
                   && material.HasProperty(MaskMap);
        }

        /// <summary>
        /// The copy keeps the original's shader settings but takes the donor's textures; e.g. level
        /// 3 on "HangarShipHull" is named "ZENRIRIX.PaintJobs.3.HangarShipHull".
        /// </summary>
        internal static Material Clone(Material original, Material donor, int level)
        {
            // new Material(original) copies the original's shader and settings and leaves the
            // original untouched; the caller owns the returned clone.
            var material = new Material(original)
            {
                name = string.Format("ZENRIRIX.PaintJobs.{0}.{1}", level, original.name)
            };
            material.SetTexture(BaseMap, donor.GetTexture(BaseMap));
            material.SetTexture(MaskMap, donor.GetTexture(MaskMap));

            // Identity remaps: raw metallic, unoccluded AO, and continuous smoothness.
            if (material.HasProperty(BaseColor)) material.SetColor(BaseColor, Color.white);
            if (material.HasProperty(Metallic)) material.SetFloat(Metallic, 1f);
            if (material.HasProperty(Smoothness)) material.SetFloat(Smoothness, 1f);
            for (int index = 0; index < RemapMin.Length; index++)
            {
                if (material.HasProperty(RemapMin[index])) material.SetFloat(RemapMin[index], 0f);
                if (material.HasProperty(RemapMax[index])) material.SetFloat(RemapMax[index], 1f);
            }
            // Turns on HDRP/Lit's mask-map keyword so the newly assigned mask texture is sampled.
            material.EnableKeyword("_MASKMAP");
            return material;
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive, on the name with Unity's instance and clone
        /// suffixes stripped.
        /// </summary>
        internal static PaintMaterialFamily FamilyOf(Material material)
        {
            // Only the selected vanilla surfaces are painted.
            if (!SupportsMaps(material))
            {
                return PaintMaterialFamily.None;
            }

            string name = material.name;
            int length = name.Length;
            // Peels stacked suffixes: "HangarShipHull (Instance) (Clone)" has length 33, drops 8
            // to 25, then 11 to 14, and then equals "HangarShipHull".
            while (EndsWith(name, length, " (Instance)") || EndsWith(name, length, " (Clone)"))
            {
                // 11 and 8 are the lengths of " (Instance)" and " (Clone)".
                length -= EndsWith(name, length, " (Instance)") ? 11 : 8;
            }

            if (EqualsName(name, length, "HangarShipHull") || EqualsName(name, length, "HangarShipHull.002"))
            {
                return PaintMaterialFamily.Vinyl;
            }
            if (EqualsName(name, length, "HangarShipRoomMetal") || EqualsName(name, length, "HangarShipFloor"))
            {
                return PaintMaterialFamily.Metal;
            }
            if (EqualsName(name, length, "CatwalkGrate"))
            {
                return PaintMaterialFamily.Grate;
            }
            // Rail materials are painted as vinyl only while they have no base texture of their
            // own, so textured rails keep their look.
            if ((EqualsName(name, length, "CatwalkRail") || EqualsName(name, length, "CatwalkRailB")
                 || EqualsName(name, length, "CatwalkRailBase") || EqualsName(name, length, "Rail"))
                && material.GetTexture(BaseMap) == null)
            {
                return PaintMaterialFamily.Vinyl;
            }

            return PaintMaterialFamily.None;
        }

        /// <summary>
        /// Compares the first length characters without allocating a substring; a length mismatch
        /// fails before any comparison.
        /// </summary>
        private static bool EqualsName(string name, int length, string expected)
        {
            return length == expected.Length && string.CompareOrdinal(name, 0, expected, 0, length) == 0;
        }

        /// <summary>
        /// Tests against the trimmed length rather than the full string, so each loop pass removes
        /// one more suffix.
        /// </summary>
        private static bool EndsWith(string name, int length, string suffix)
        {
            return length >= suffix.Length && string.CompareOrdinal(name, length - suffix.Length, suffix, 0, suffix.Length) == 0;
        }
    }
}
