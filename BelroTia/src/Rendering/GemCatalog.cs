/*
 * Maps gem ids and free-form gem names to entries of a fixed preset table, and turns a preset's
 * swatch into the linear body tint a renderer uses. The table All is the single source: ById
 * indexes it case-insensitively, DefaultFor takes the first entry of a family, and For, IsValidId
 * and FindById all resolve through ById. FromName folds both the text and each preset name with
 * Normalize before comparing them, then falls back to family names. BodyTint converts the swatch
 * with ToLinear, then normalizes, clamps and softens it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace BelroTia.Rendering
{
    // The benchmark list of gem varieties. Each names its family, an id, a display name and the
    // swatch color its body tint is derived from.
    public static class GemCatalog
    {
        /// <summary>
        /// Order matters because DefaultFor returns the first entry of a family: White Sapphire,
        /// not Blue Sapphire, is the Sapphire default, and Rock Crystal is the Quartz default.
        /// Diamond, entry 0, is the fallback for any kind with no entry. Only the three opals pass
        /// opaque: true, which makes BodyTint skip normalization for them. ById keeps only the
        /// first entry per id, so a repeated id would make later entries unreachable by id.
        /// </summary>
        public static IReadOnlyList<GemPreset> All { get; } = new[]
        {
            new GemPreset(MaterialKind.Diamond, "diamond", "Diamond", "#d0d1d3"),
            new GemPreset(MaterialKind.Moissanite, "moissanite", "Moissanite", "#d0d1d3"),
            new GemPreset(MaterialKind.Sapphire, "white-sapphire", "White Sapphire", "#c1c2c5"),
            new GemPreset(MaterialKind.Topaz, "white-topaz", "White Topaz", "#e9eaea"),
            new GemPreset(MaterialKind.CubicZirconia, "cubic-zirconia", "Cubic Zirconia", "#ececeb"),
            new GemPreset(MaterialKind.Quartz, "rock-crystal", "Rock Crystal", "#e9eae5"),
            new GemPreset(MaterialKind.Diamond, "faint-yellow-diamond", "Faint Yellow Diamond", "#efefe7"),
            new GemPreset(MaterialKind.Diamond, "light-yellow-diamond", "Light Yellow Diamond", "#efefe0"),
            new GemPreset(MaterialKind.Diamond, "fancy-yellow-diamond", "Fancy Yellow Diamond", "#e9e3ca"),
            new GemPreset(MaterialKind.Diamond, "champagne-diamond", "Champagne Diamond", "#c5bc90"),
            new GemPreset(MaterialKind.Diamond, "cognac-diamond", "Cognac Diamond", "#ab9164"),
            new GemPreset(MaterialKind.Diamond, "light-pink-diamond", "Light Pink Diamond", "#eae1e1"),
            new GemPreset(MaterialKind.Diamond, "black-diamond", "Black Diamond", "#3a3c3e"),
            new GemPreset(MaterialKind.Emerald, "emerald", "Emerald", "#3f8c6f"),
            new GemPreset(MaterialKind.Emerald, "deep-emerald", "Deep Emerald", "#227361"),
            new GemPreset(MaterialKind.Emerald, "colombian-emerald", "Colombian Emerald", "#408973"),
            new GemPreset(MaterialKind.Emerald, "zambian-emerald", "Zambian Emerald", "#448970"),
            new GemPreset(MaterialKind.Emerald, "brazilian-emerald", "Brazilian Emerald", "#408973"),
            new GemPreset(MaterialKind.Emerald, "light-emerald", "Light Emerald", "#408e74"),
            new GemPreset(MaterialKind.Emerald, "bright-emerald", "Bright Emerald", "#4a9a7d"),
            new GemPreset(MaterialKind.Beryl, "aquamarine", "Aquamarine", "#90afc5"),
            new GemPreset(MaterialKind.Beryl, "light-aquamarine", "Light Aquamarine", "#c7d1dc"),
            new GemPreset(MaterialKind.Beryl, "morganite", "Morganite", "#cdadb7"),
            new GemPreset(MaterialKind.Beryl, "peach-morganite", "Peach Morganite", "#bda289"),
            new GemPreset(MaterialKind.Beryl, "golden-beryl", "Golden Beryl", "#baa070"),
            new GemPreset(MaterialKind.Ruby, "ruby", "Ruby", "#8c414b"),
            new GemPreset(MaterialKind.Ruby, "thai-ruby", "Thai Ruby", "#904449"),
            new GemPreset(MaterialKind.Ruby, "pigeon-blood-ruby", "Pigeon Blood Ruby", "#9f3e4c"),
            new GemPreset(MaterialKind.Ruby, "mozambique-ruby", "Mozambique Ruby", "#96424f"),
            new GemPreset(MaterialKind.Ruby, "dark-ruby", "Dark Ruby", "#873c42"),
            new GemPreset(MaterialKind.Sapphire, "blue-sapphire", "Blue Sapphire", "#4b5778"),
            new GemPreset(MaterialKind.Sapphire, "deep-blue-sapphire", "Deep Blue Sapphire", "#434d65"),
            new GemPreset(MaterialKind.Sapphire, "midnight-sapphire", "Midnight Sapphire", "#1d2031"),
            new GemPreset(MaterialKind.Sapphire, "australian-sapphire", "Australian Sapphire", "#1f2a4a"),
            new GemPreset(MaterialKind.Sapphire, "cornflower-sapphire", "Cornflower Sapphire", "#7582b5"),
            new GemPreset(MaterialKind.Sapphire, "ceylon-sapphire", "Ceylon Sapphire", "#6b759b"),
            new GemPreset(MaterialKind.Sapphire, "montana-sapphire", "Montana Sapphire", "#717da1"),
            new GemPreset(MaterialKind.Sapphire, "blue-grey-sapphire", "Blue-Grey Sapphire", "#536587"),
            new GemPreset(MaterialKind.Sapphire, "pink-sapphire", "Pink Sapphire", "#cb7ca3"),
            new GemPreset(MaterialKind.Sapphire, "yellow-sapphire", "Yellow Sapphire", "#c9b283"),
            new GemPreset(MaterialKind.Sapphire, "green-sapphire", "Green Sapphire", "#408f76"),
            new GemPreset(MaterialKind.Garnet, "garnet", "Garnet", "#623e46"),
            new GemPreset(MaterialKind.Garnet, "red-garnet", "Red Garnet", "#802e32"),
            new GemPreset(MaterialKind.Garnet, "almandine-garnet", "Almandine Garnet", "#8b3d44"),
            new GemPreset(MaterialKind.Garnet, "pyrope-garnet", "Pyrope Garnet", "#823840"),
            new GemPreset(MaterialKind.Garnet, "rhodolite-garnet", "Rhodolite Garnet", "#a8517a"),
            new GemPreset(MaterialKind.Garnet, "tsavorite", "Tsavorite", "#419678"),
            new GemPreset(MaterialKind.Garnet, "demantoid", "Demantoid", "#43966f"),
            new GemPreset(MaterialKind.Tourmaline, "pink-tourmaline", "Pink Tourmaline", "#ba536b"),
            new GemPreset(MaterialKind.Tourmaline, "rubellite", "Rubellite", "#9d3f54"),
            new GemPreset(MaterialKind.Tourmaline, "green-tourmaline", "Green Tourmaline", "#4a9b7d"),
            new GemPreset(MaterialKind.Tourmaline, "dark-green-tourmaline", "Dark Green Tourmaline", "#3b6c5a"),
            new GemPreset(MaterialKind.Tourmaline, "chrome-tourmaline", "Chrome Tourmaline", "#51946d"),
            new GemPreset(MaterialKind.Tourmaline, "seafoam-tourmaline", "Seafoam Tourmaline", "#72a997"),
            new GemPreset(MaterialKind.Spinel, "red-spinel", "Red Spinel", "#9a3e43"),
            new GemPreset(MaterialKind.Spinel, "blue-spinel", "Blue Spinel", "#535a76"),
            new GemPreset(MaterialKind.Spinel, "mauve-spinel", "Mauve Spinel", "#8b575a"),
            new GemPreset(MaterialKind.Quartz, "amethyst", "Amethyst", "#886f9b"),
            new GemPreset(MaterialKind.Quartz, "citrine", "Citrine", "#bd9e66"),
            new GemPreset(MaterialKind.Quartz, "madeira-citrine", "Madeira Citrine", "#bb9b65"),
            new GemPreset(MaterialKind.Quartz, "lemon-quartz", "Lemon Quartz", "#c0b082"),
            new GemPreset(MaterialKind.Quartz, "smoky-quartz", "Smoky Quartz", "#816755"),
            new GemPreset(MaterialKind.Quartz, "rose-quartz", "Rose Quartz", "#c0a0a7"),
            new GemPreset(MaterialKind.Quartz, "green-amethyst", "Green Amethyst", "#98c5a8"),
            new GemPreset(MaterialKind.Quartz, "pale-green-amethyst", "Pale Green Amethyst", "#d3dfd9"),
            new GemPreset(MaterialKind.Quartz, "moldavite", "Moldavite", "#486e5a"),
            new GemPreset(MaterialKind.Topaz, "london-blue-topaz", "London Blue Topaz", "#325262"),
            new GemPreset(MaterialKind.Topaz, "imperial-topaz", "Imperial Topaz", "#c8a26b"),
            new GemPreset(MaterialKind.Peridot, "peridot", "Peridot", "#8db16e"),
            new GemPreset(MaterialKind.Tanzanite, "tanzanite", "Tanzanite", "#6f79ad"),
            new GemPreset(MaterialKind.Iolite, "iolite", "Iolite", "#585d7a"),
            new GemPreset(MaterialKind.Opal, "white-opal", "White Opal", "#e6e4df", opaque: true),
            new GemPreset(MaterialKind.Opal, "black-opal", "Black Opal", "#2b3344", opaque: true),
            new GemPreset(MaterialKind.Opal, "fire-opal", "Fire Opal", "#d9783a", opaque: true),
        };

        /// <summary>
        /// Grouping before ToDictionary keeps the first preset for each id instead of throwing on a
        /// duplicate key; lookups ignore case, so "Deep-Emerald" finds deep-emerald.
        /// </summary>
        private static readonly Dictionary<string, GemPreset> ById =
            All.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Linear scan in table order, so DefaultFor(MaterialKind.Garnet) gives "garnet". A kind
        /// with no preset, such as Gold, falls back to All[0], the plain Diamond.
        /// </summary>
        public static GemPreset DefaultFor(MaterialKind kind) =>
            All.FirstOrDefault(p => p.Kind == kind) ?? All[0];

        /// <summary>
        /// True only when the id exists, ignoring case, and belongs to the given family:
        /// IsValidId(Ruby, "ruby") is true, while IsValidId(Sapphire, "ruby") and a null id are
        /// false.
        /// </summary>
        public static bool IsValidId(MaterialKind kind, string id) =>
            id != null && ById.TryGetValue(id, out var p) && p.Kind == kind;

        // The gem preset a spec picked when the user chose one, otherwise the default for its kind.
        public static GemPreset For(MaterialSpec spec) =>
            spec.Purity != null && ById.TryGetValue(spec.Purity, out var p) && p.Kind == spec.Kind
                ? p
                : DefaultFor(spec.Kind);

        /// <summary>
        /// Case-insensitive lookup that returns null for a null or unknown id instead of throwing.
        /// </summary>
        public static GemPreset FindById(string id) =>
            id != null && ById.TryGetValue(id, out var p) ? p : null;

        // A preset chosen from a browser gem's name ("Lab Grown Diamond White (Round)" → Diamond).
        // A preset matches when its name appears in the text or all its words do, and the longest
        // matching preset name wins. Without a match, a family named in the text gives that
        // family's default; otherwise the result is null.
        public static GemPreset FromName(string raw)
        {
            // Null, empty or whitespace-only text has nothing to match.
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            // The input and the preset names are folded the same way, so punctuation and digits
            // never block a match: "Pink Sapphire 1.5ct (Oval)" becomes "pink sapphire ct oval".
            var folded = Normalize(raw);
            GemPreset best = null;
            var bestLength = 0;
            foreach (var preset in All)
            {
                var name = Normalize(preset.Name);
                // A preset qualifies on a substring hit or when every word of its name is a whole
                // word of the text. The word test lets "Diamond, Champagne" match Champagne
                // Diamond. The substring test also hits inside longer words, so "rubyred" matches
                // Ruby.
                if (!folded.Contains(name) &&
                    !name.Split(' ').All(word => folded.Split(' ').Contains(word)))
                    continue;
                // The comparison is strictly greater, so among names of equal length the earlier
                // table entry stays. With "pink sapphire ct oval" only the 13-letter Pink Sapphire
                // matches, and it wins.
                if (name.Length > bestLength)
                {
                    best = preset;
                    bestLength = name.Length;
                }
            }
            if (best != null)
                return best;
            // A gem family named in the text: the family's default.
            foreach (var kind in Enum.GetValues(typeof(MaterialKind)).Cast<MaterialKind>().Where(k => k.IsGemstone()))
            {
                // Whole-word test against the lower-cased enum identifier, reached only when no
                // preset name matched. For example, "green beryl" matches no preset name, but it
                // names the Beryl family and so yields that family's default, Aquamarine.
                if (folded.Split(' ').Contains(kind.ToString().ToLowerInvariant()))
                    return DefaultFor(kind);
            }
            return null;
        }

        /// <summary>
        /// Lower-cases the text, turns every non-letter into a space and collapses runs of spaces;
        /// RemoveEmptyEntries also trims both ends. "Blue-Grey Sapphire" becomes "blue grey
        /// sapphire".
        /// </summary>
        private static string Normalize(string s)
        {
            var folded = new string(s.ToLowerInvariant().Select(c => char.IsLetter(c) ? c : ' ').ToArray());
            return string.Join(" ", folded.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        // The color a gem's material uses: the preset's swatch converted to linear light, then
        // normalized to its brightest channel. Opaque gems (opal) keep the linear swatch as is.
        public static Vector3 BodyTint(GemPreset preset)
        {
            // ToLinear applies the sRGB decoding curve to each channel; a swatch channel of 0.5
            // becomes about 0.214.
            var linear = new Vector3(ToLinear(preset.Swatch.X), ToLinear(preset.Swatch.Y), ToLinear(preset.Swatch.Z));
            // Opals return here, so their tint keeps its true brightness with no floor,
            // normalization or softening.
            if (preset.Opaque)
                return linear;
            var max = Math.Max(linear.X, Math.Max(linear.Y, linear.Z));
            if (max <= 1e-4f) // black swatches: a near-zero tint would render the gem black
                return new Vector3(0.05f);
            // Dividing by the brightest channel sets that channel to 1 and keeps the ratios:
            // linear (0.5, 0.25, 0.1) gives n = (1, 0.5, 0.2).
            var n = linear / max;
            // Near-neutral, fairly bright swatches snap to pure white so colorless gems get no
            // cast. Both tests are needed, because a dark gray also has every normalized channel
            // near 1.
            if (Math.Min(n.X, Math.Min(n.Y, n.Z)) > 0.93f && max > 0.5f)
                return Vector3.One;
            // Normalized colors keep their hue, but their brightness tracks the true color: dark
            // gems (garnet, ruby body color) render darker than bright ones.
            const float neutral = 0.22f; // reference brightness, roughly a mid gray
            // Brightness is max/0.22 clamped to [0.12, 1]: max 0.5 gives 1, max 0.05 gives about
            // 0.23, and max 0.02 hits the 0.12 floor.
            var brightness = Math.Max(0.12f, Math.Min(1f, max / neutral));
            // Raising channels below 1 to the 0.6 power pulls them toward 1: (1, 0.5, 0.2) becomes
            // about (1, 0.66, 0.38).
            n = new Vector3(
                (float)Math.Pow(n.X, SofteningExponent), (float)Math.Pow(n.Y, SofteningExponent), (float)Math.Pow(n.Z, SofteningExponent));
            // The 0.9 factor caps every channel at 0.9; the example with brightness 1 ends at
            // about (0.9, 0.59, 0.34).
            return n * (0.9f * brightness);
        }

        /// <summary>
        /// The sRGB-to-linear transfer: a linear segment up to 0.04045, and the 2.4 power curve
        /// above it.
        /// </summary>
        private static float ToLinear(float c) =>
            c <= 0.04045f ? c / 12.92f : (float)Math.Pow((c + 0.055f) / 1.055f, 2.4f);

        // Exponent that softens normalized colors: 1 keeps the full hue, lower gives a milder one.
        private const double SofteningExponent = 0.6;
    }
}
