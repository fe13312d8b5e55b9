/*
 * Supplies the fixed optical parameters the renderer reads for each material: metal colours by
 * kind and purity name, roughness, gem refractive index and dispersion, and gem tint and opal
 * play-of-colour looked up through GemCatalog. Metal colour and the purity queries all read the
 * one MetalPurities table, so a row added there becomes listed, valid and coloured at once. The
 * index and dispersion switches use the kind alone and fall back to a shared default for any kind
 * they do not name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace BelroTia.Rendering
{
    public static class MaterialPresets
    {
        /// <summary>
        /// Every kind's row contains the name GetDefaultPurity returns for it, so a metal spec with
        /// no purity always finds a colour. Kinds with no row have no purities.
        /// </summary>
        private static readonly Dictionary<MaterialKind, (string name, Vector3 color)[]> MetalPurities =
            new Dictionary<MaterialKind, (string name, Vector3 color)[]>
            {
                [MaterialKind.Gold] = new[]
                {
                    ("10K", new Vector3(0.960f, 0.740f, 0.420f)),
                    ("12K", new Vector3(0.975f, 0.730f, 0.370f)),
                    ("14K", new Vector3(0.985f, 0.720f, 0.320f)),
                    ("18K", new Vector3(1.000f, 0.705f, 0.260f)),
                    ("22K", new Vector3(1.000f, 0.690f, 0.215f)),
                    ("24K", new Vector3(1.000f, 0.680f, 0.190f)),
                },
                [MaterialKind.WhiteGold] = new[]
                {
                    ("10K", new Vector3(0.760f, 0.745f, 0.710f)),
                    ("14K", new Vector3(0.790f, 0.770f, 0.720f)),
                    ("18K", new Vector3(0.830f, 0.795f, 0.715f)),
                },
                [MaterialKind.RoseGold] = new[]
                {
                    ("10K", new Vector3(0.970f, 0.570f, 0.420f)),
                    ("14K", new Vector3(0.980f, 0.610f, 0.400f)),
                    ("18K", new Vector3(0.990f, 0.650f, 0.370f)),
                },
                [MaterialKind.Platinum] = new[]
                {
                    ("900", new Vector3(0.700f, 0.680f, 0.645f)),
                    ("950", new Vector3(0.720f, 0.700f, 0.665f)),
                    ("999", new Vector3(0.730f, 0.710f, 0.675f)),
                },
                [MaterialKind.Silver] = new[]
                {
                    ("800", new Vector3(0.955f, 0.920f, 0.850f)),
                    ("925", new Vector3(0.965f, 0.945f, 0.890f)),
                    ("958", new Vector3(0.968f, 0.952f, 0.902f)),
                    ("999", new Vector3(0.972f, 0.960f, 0.915f)),
                },
            };

        /// <summary>
        /// Each name returned for a metal kind appears in that kind's MetalPurities row; kinds
        /// without a row get an empty string.
        /// </summary>
        public static string GetDefaultPurity(MaterialKind kind)
        {
            switch (kind)
            {
                case MaterialKind.Gold:
                case MaterialKind.WhiteGold:
                case MaterialKind.RoseGold:
                    return "14K";
                case MaterialKind.Platinum:
                    return "950";
                case MaterialKind.Silver:
                    return "925";
                default:
                    return "";
            }
        }

        public static IReadOnlyList<string> GetPurities(MaterialKind kind)
        {
            // A new list is built on each call, in table order, so callers can keep or change it
            // without touching the table; a kind with no row yields an empty list.
            var list = new List<string>();
            if (MetalPurities.TryGetValue(kind, out var rows))
                foreach (var (name, _) in rows)
                    list.Add(name);
            return list;
        }

        public static bool IsValidPurity(MaterialKind kind, string purity)
        {
            // The match is exact and case-sensitive, so "14k" is rejected for gold, and any purity
            // is rejected for a kind that has no row.
            return purity != null && GetPurities(kind).Contains(purity);
        }

        /// <summary>
        /// Exact, case-sensitive match on the purity name; a null purity takes the kind's default.
        /// An unknown kind or an unlisted purity gives Vector3.One, which renders as plain white.
        /// </summary>
        public static Vector3 GetMetalColor(MaterialSpec spec)
        {
            var kind = spec.Kind;
            // An explicit purity is used even when it is unlisted; only null falls back to the
            // default.
            var purity = spec.Purity ?? GetDefaultPurity(kind);
            // Worked example: Gold with a null purity resolves to "14K" and returns (0.985, 0.720,
            // 0.320). Gem kinds have no row and fall through to Vector3.One.
            if (MetalPurities.TryGetValue(kind, out var rows))
                foreach (var (name, color) in rows)
                    if (name == purity)
                        return color;
            return Vector3.One;
        }

        public static float GetRoughness(MaterialKind kind)
        {
            // The gold family gets 0.08, platinum and silver get 0.07, and every other kind, gems
            // included, gets 0.
            switch (kind)
            {
                case MaterialKind.Gold:
                case MaterialKind.WhiteGold:
                case MaterialKind.RoseGold:
                    return 0.08f;
                case MaterialKind.Platinum:
                case MaterialKind.Silver:
                    return 0.07f;
                default:
                    return 0.0f;
            }
        }

        // Cut-stone body tint, looked up in the gem catalog.
        public static Vector3 GetGemTint(MaterialSpec spec)
        {
            // The tint depends on whatever entry GemCatalog.For resolves from the whole spec, not
            // on the kind alone.
            return GemCatalog.BodyTint(GemCatalog.For(spec));
        }

        /// <summary>
        /// Opal play-of-colour intensity per opal variety; every other gem
        /// gets none.
        /// </summary>
        public static float GetPlayOfColor(MaterialSpec spec)
        {
            // The lookup compares the catalog entry's Id exactly, so only these three Ids get
            // play-of-colour and any other Id returns 0.
            switch (GemCatalog.For(spec).Id)
            {
                case "white-opal": return 0.90f;
                case "black-opal": return 1.40f;
                case "fire-opal": return 0.25f;
                default: return 0.0f;
            }
        }
        /// <summary>
        /// Several kinds share an index: ruby and sapphire, emerald and beryl, quartz and iolite.
        /// </summary>
        public static float GetGemIor(MaterialKind kind)
        {
            switch (kind)
            {
                case MaterialKind.Moissanite:
                    return 2.65f;
                case MaterialKind.CubicZirconia:
                    return 2.16f;
                case MaterialKind.Ruby:
                case MaterialKind.Sapphire:
                    return 1.77f;
                case MaterialKind.Garnet:
                    return 1.76f;
                case MaterialKind.Spinel:
                    return 1.72f;
                case MaterialKind.Tanzanite:
                    return 1.70f;
                case MaterialKind.Peridot:
                    return 1.67f;
                case MaterialKind.Tourmaline:
                    return 1.63f;
                case MaterialKind.Topaz:
                    return 1.62f;
                case MaterialKind.Emerald:
                case MaterialKind.Beryl:
                    return 1.58f;
                case MaterialKind.Quartz:
                case MaterialKind.Iolite:
                    return 1.55f;
                case MaterialKind.Opal:
                    return 1.45f;
                default:
                    // Unlisted kinds, Diamond among them, take 2.418.
                    return 2.418f;
            }
        }
        /// <summary>
        /// The grouping matches GetGemIor except for quartz and iolite, which share an index but
        /// get different dispersion.
        /// </summary>
        public static float GetGemDispersion(MaterialKind kind)
        {
            switch (kind)
            {
                case MaterialKind.Moissanite:
                    return 0.104f;
                case MaterialKind.CubicZirconia:
                    return 0.060f;
                case MaterialKind.Ruby:
                case MaterialKind.Sapphire:
                    return 0.018f;
                case MaterialKind.Garnet:
                    return 0.022f;
                case MaterialKind.Spinel:
                    return 0.020f;
                case MaterialKind.Tanzanite:
                    return 0.019f;
                case MaterialKind.Peridot:
                    return 0.020f;
                case MaterialKind.Tourmaline:
                    return 0.017f;
                case MaterialKind.Topaz:
                    return 0.014f;
                case MaterialKind.Emerald:
                case MaterialKind.Beryl:
                    return 0.014f;
                case MaterialKind.Quartz:
                    return 0.013f;
                case MaterialKind.Iolite:
                    return 0.017f;
                case MaterialKind.Opal:
                    // Opal's colour play is not angular dispersion.
                    return 0.000f;
                // Unlisted kinds, Diamond included, take 0.044.
                default:
                    return 0.044f;
            }
        }
    }
}
