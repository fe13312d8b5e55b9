/*
 * Classifies material kinds by exclusion: the five gold, platinum and silver kinds are metals, and
 * every other kind counts as a gem. Category maps this split to two categories, and
 * GemCatalog.FromName uses it to pick gem families.
 */
namespace BelroTia.Rendering
{
    // Metal/gem classification and display names for material kinds.
    public static class MaterialKindExtensions
    {
        public static bool IsGemstone(this MaterialKind kind) =>
            kind != MaterialKind.Gold && kind != MaterialKind.WhiteGold && kind != MaterialKind.RoseGold &&
            kind != MaterialKind.Platinum && kind != MaterialKind.Silver;

        public static MaterialCategory Category(this MaterialKind kind)
        {
            if (!kind.IsGemstone()) return MaterialCategory.Metal;
            return MaterialCategory.Gem;
        }

        public static string DisplayName(this MaterialKind kind)
        {
            switch (kind)
            {
                case MaterialKind.Gold: return "Yellow Gold";
                case MaterialKind.WhiteGold: return "White Gold";
                case MaterialKind.RoseGold: return "Rose Gold";
                case MaterialKind.CubicZirconia: return "Cubic Zirconia";
                // Any other kind shows its enum identifier unchanged, such as "Sapphire".
                default: return kind.ToString();
            }
        }
    }
}
