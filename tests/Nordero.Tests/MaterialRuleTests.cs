/*
 * Pins down how names become materials. MaterialNameRules reads a kind and purity from material
 * and layer names, GemCatalog finds gem presets by name or spec, and MaterialPresets holds the
 * valid metal purities, their colours and the display names of specs.
 */
using System.Numerics;
using BelroTia.Rendering;
using Xunit;

namespace Nordero.Tests;

public class MaterialRuleTests
{
    /// <summary>
    /// Purities come out as upper-case K whatever the spelling, and "750" reads as 18K. A number
    /// that is not a purity for that kind, such as 585 for platinum, leaves the purity null. A gem
    /// name such as "Blue Topaz 14k" gives Diamond with no purity.
    /// </summary>
    [Theory]
    [InlineData("18kt White Gold", MaterialKind.WhiteGold, "18K")]
    [InlineData("Gold 750", MaterialKind.Gold, "18K")]
    [InlineData("Sterling", MaterialKind.Silver, "925")]
    [InlineData("Platinum 585", MaterialKind.Platinum, null)]
    [InlineData("Rose 14k", MaterialKind.RoseGold, "14K")]
    [InlineData("Blue Topaz 14k", MaterialKind.Diamond, null)]
    public void MaterialNamesReadAsKindAndPurity(string name, MaterialKind kind, string? purity)
    {
        Assert.Equal(new MaterialSpec(kind, purity), MaterialNameRules.FromMaterialName(name));
    }

    [Fact]
    public void UnknownNamesGiveNoMaterialAndLayerNamesGuess()
    {
        // Names that match nothing, including blank ones, give null rather than a default spec.
        Assert.Null(MaterialNameRules.FromMaterialName("Default"));
        Assert.Null(MaterialNameRules.FromMaterialName("  "));
        // Layer names are matched on their parts: a stone layer gives the default spec, a shank
        // layer gives gold, and an unrelated layer gives null.
        Assert.Equal(MaterialSpec.Default, MaterialNameRules.FromLayerName("Ring::Center Stone"));
        Assert.Equal(new MaterialSpec(MaterialKind.Gold, null), MaterialNameRules.FromLayerName("Ring::Shank"));
        Assert.Null(MaterialNameRules.FromLayerName("Curves"));
    }

    [Fact]
    public void GemPresetsComeFromNamesAndSpecs()
    {
        // Preset ids come out of longer names that carry a lab-grown prefix, a shape in brackets
        // or a size.
        Assert.Equal("light-pink-diamond", GemCatalog.FromName("Lab Grown Diamond Light Pink (Round)").Id);
        Assert.Equal("ruby", GemCatalog.FromName("Ruby (Oval) 8x6").Id);
        Assert.Null(GemCatalog.FromName("Curves"));
        // The purity slot of a gem spec holds a preset id, and the display name comes from that
        // preset.
        Assert.Equal("Deep Emerald", new MaterialSpec(MaterialKind.Emerald, "deep-emerald").DisplayName);
        // A preset id of another family falls back to the family's default.
        Assert.Equal("Emerald", GemCatalog.For(new MaterialSpec(MaterialKind.Emerald, "ruby")).Name);
    }

    [Fact]
    public void MetalPuritiesAreExact()
    {
        Assert.Contains("14K", MaterialPresets.GetPurities(MaterialKind.Gold));
        Assert.True(MaterialPresets.IsValidPurity(MaterialKind.Platinum, MaterialPresets.GetDefaultPurity(MaterialKind.Platinum)));
        // Purity checks are exact and case-sensitive: "14K" is valid, "14k" is not.
        Assert.False(MaterialPresets.IsValidPurity(MaterialKind.Gold, "14k"));
        Assert.Empty(MaterialPresets.GetPurities(MaterialKind.Ruby));
        Assert.Equal("14K Rose Gold", new MaterialSpec(MaterialKind.RoseGold, "14K").ToString());
        // A metal with no purity is drawn in its default purity's colour, not plain white.
        Assert.Equal(MaterialPresets.GetMetalColor(new MaterialSpec(MaterialKind.Gold, "14K")),
            MaterialPresets.GetMetalColor(new MaterialSpec(MaterialKind.Gold, null)));
        // A purity not in the metal's list gets plain white (Vector3.One) instead of a metal
        // colour.
        Assert.Equal(Vector3.One, MaterialPresets.GetMetalColor(new MaterialSpec(MaterialKind.Gold, "15K")));
    }
}
