using System.Linq;
using System.Text.RegularExpressions;

namespace BelroTia.Rendering
{
    // Name rules that recognize a gem, or a metal and its purity, from a material's name or from
    // its layer path.
    public static class MaterialNameRules
    {
        /// <summary>
        /// Each entry is a regular expression, so plain words match anywhere in the name, including
        /// inside longer words.
        /// </summary>
        private static bool Has(string n, string[] patterns) =>
            patterns.Any(p => System.Text.RegularExpressions.Regex.IsMatch(n, p));

        // A MaterialSpec for a material name: the default gem when the name reads as a gemstone,
        // else a metal with the purity found in its karat number or fineness, or null when the
        // name reads as neither.
        public static MaterialSpec? FromMaterialName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var n = raw.ToLowerInvariant();
            // This strips a trailing "-" plus hex run suffix, and the next steps strip leading
            // slashes and a leading "number." prefix, before matching.
            n = Regex.Replace(n, @"-[0-9a-f]{8}-[0-9a-f-]{27,}$", "");
            n = Regex.Replace(n, @"^[/\\]+", "");
            n = Regex.Replace(n, @"^\d+\.", "");
            // Any gem name, whatever its family, yields the Diamond kind with no preset here. Gems
            // are tested first, so "blue topaz 14k" stays a gem.
            if (Has(n, RedGems) || Has(n, GreenGems) || Has(n, BlueGems) || Has(n, OtherGems))
                return new MaterialSpec(MaterialKind.Diamond, null);

            // A one- or two-digit number before k, kt, ct, karat or carat gives the karat, for
            // example "18kt" gives 18.
            var karatPurity = Match(n, @"(\d{1,2})\s*(k|kt|ct|karat|carat)\b");
            var finenessPurity = Match(n, @"\b(375|417|585|750|916|999|900|950|925|958|800)\b");
            // Titanium, palladium and "black metal" also render as platinum. Only the 900, 950 and
            // 999 finenesses are kept.
            if (Has(n, new[] { @"platinum|\bplat\b|\bpt\d*\b|titanium|black metal|palladium" }))
                return Spec(MaterialKind.Platinum,
                    finenessPurity == "900" || finenessPurity == "950" || finenessPurity == "999" ? finenessPurity : null);
            if (Has(n, new[] { @"silver|sterling" }))
                return Spec(MaterialKind.Silver, n.Contains("sterling") ? @"925" : finenessPurity);

            string purity;
            if (karatPurity != null)
                purity = $"{karatPurity}K";
            else
            {
                switch (finenessPurity)
                {
                    case @"375":
                    // Both 375 and 417 round to 10K.
                    case @"417": purity = @"10K"; break;
                    case @"585": purity = @"14K"; break;
                    case @"750": purity = @"18K"; break;
                    case @"916": purity = @"22K"; break;
                    case @"999": purity = @"24K"; break;
                    default: purity = null; break;
                }
            }
            if (Has(n, new[] { @"rose|pink gold|red gold|\brg\b" }))
                return Spec(MaterialKind.RoseGold, purity);
            // "white" alone counts as white gold only when a purity was also found, so "white 14k"
            // qualifies and "white" alone does not.
            if (Has(n, new[] { @"white ?gold|white ?metal|\bwg\b|^white\b" }) ||
                (n.Contains("white") && purity != null))
                return Spec(MaterialKind.WhiteGold, purity);

            // A bare purity with no color word defaults to yellow gold.
            if (Has(n, new[] { @"gold|yellow|\byg\b" }) || purity != null)
                return Spec(MaterialKind.Gold, purity);

            return null;
        }

        // A MaterialSpec for a layer path: gem-named layers get the default gem, metal-part
        // layers gold with no purity.
        public static MaterialSpec? FromLayerName(string fullPath)
        {
            var n = (fullPath ?? string.Empty).ToLowerInvariant();
            // These words are plain substrings, so any path containing "stone" or "gem", such as
            // "milestone", reads as a gem.
            if (n.Contains("gem") || n.Contains("stone") || n.Contains("diamond")) return MaterialSpec.Default;
            foreach (var hint in MetalNameHints)
                if (n.Contains(hint)) return new MaterialSpec(MaterialKind.Gold, null);
            return null;
        }

        private static string Match(string n, string pattern)
        {
            var match = Regex.Match(n, pattern);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// A purity that MaterialPresets rejects for the kind is dropped rather than kept.
        /// </summary>
        private static MaterialSpec Spec(MaterialKind kind, string purity) =>
            new MaterialSpec(kind, MaterialPresets.IsValidPurity(kind, purity) ? purity : null);

        // Gem names are tested before any metal: "white topaz" or "blue diamond" must not read as metal.
        private static readonly string[] BlueGems =
        {
            "sapphire", "aquamarine", "tanzanite", "topaz blue", "blue topaz", "bltopaz",
            "blue zircon", "blzircon", "diamond blue", "blue diamond", "london blue", "iolite",
        };
        private static readonly string[] RedGems =
        {
            "ruby", "garnet", "sapphire pink", "pink sapphire", "rhodolite", "spinel",
            "rubellite", "morganite",
        };
        private static readonly string[] GreenGems = { "emerald", "peridot", "tsavorite", "green tourmaline", "tourmaline green", "green amethyst", "prasiolite" };
        private static readonly string[] OtherGems = { "diamond", "moissanite", "zircon", @"\bcz\b", "amethyst", "citrine", "topaz", "tourmaline", "onyx", "opal", "pearl", "quartz", @"\bgem\b", @"\bstone\b" };
        private static readonly string[] MetalNameHints = { "metal", "head", "setting", "prong", "shank" };
    }
}
