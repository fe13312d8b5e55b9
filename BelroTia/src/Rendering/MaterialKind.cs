/*
 * Declares two enumerations with no explicit values, so each member's number is its position
 * counting from zero.
 */
namespace BelroTia.Rendering
{
    public enum MaterialCategory
    {
        Gem,
        Metal
    }

    /// <summary>
    /// Diamond is 0, the default value, and Silver is 20.
    /// </summary>
    public enum MaterialKind
    {
        Diamond,
        Ruby,
        Sapphire,
        Emerald,
        Moissanite,
        Beryl,
        Topaz,
        Quartz,
        Garnet,
        Tourmaline,
        Spinel,
        Peridot,
        Tanzanite,
        Iolite,
        CubicZirconia,
        Opal,
        Gold,
        WhiteGold,
        RoseGold,
        Platinum,
        Silver
    }
}
