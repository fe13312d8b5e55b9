/*
 * Checks types that need no network or renderer: BagSummary read from portal JSON, the status text
 * of LoadedModel, the Radiance HDR reader and the embedded environment maps.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BelroTia.Cloud;
using BelroTia.Rendering;
using Xunit;

namespace Nordero.Tests;

public class ModelTests
{
    [Fact]
    public void BagSummaryReadsTitleSubtitleAndFieldsInOrder()
    {
        // The whitespace-only ring size is left out of the fields, and a missing status reads as
        // "active".
        var bag = BagSummary.From(JsonNode.Parse(
            "{\"id\":\"b1\",\"metal\":\"18k\",\"customer_name\":\"Ada\",\"company_name\":\"Acme\",\"piece_type\":\"ring\",\"ring_size\":\" \"}"));
        // The customer becomes the title; the subtitle joins company, piece type and metal with "
        // · ".
        Assert.Equal(("b1", "active", "Ada", "Acme · ring · 18k"), (bag.Id, bag.Status, bag.Title, bag.Subtitle));
        // The fields follow this fixed order with friendly labels, and only the piece type value
        // is capitalised here.
        Assert.Equal(new[] { "Customer=Ada", "Company=Acme", "Piece type=Ring", "Metal=18k" },
            bag.Fields.Select(f => f.Key + "=" + f.Value));

        var noCustomer = BagSummary.From(JsonNode.Parse("{\"company_name\":\"Acme\",\"status\":\"finished\",\"piece_type\":\"pendant\"}"));
        // With no customer, the company becomes the title and is not repeated in the subtitle.
        Assert.Equal(("Acme", "pendant", "finished"), (noCustomer.Title, noCustomer.Subtitle, noCustomer.Status));
        // A null JSON node still gives a summary, with a fallback title.
        Assert.Equal("Untitled job bag", BagSummary.From(new JsonNode(null)).Title);
    }

    [Fact]
    public void StatusTextTellsEmptyAndUnmeshedFilesApart()
    {
        var layer = new LoadedLayer("Model", "Model", MaterialSpec.Default);
        Assert.Equal("No 3D geometry was found in this file.", Model(0, 0).StatusText());
        // No triangles but some unmeshed surfaces gives a message about display meshes instead of
        // "no geometry".
        Assert.StartsWith("This file was saved without display meshes", Model(0, 2).StatusText());
        // One layer reads as "1 layer"; more take the plural, and skipped surfaces are added only
        // when there are any.
        Assert.Equal("12 triangles · 1 layer", Model(12, 0, layer).StatusText());
        Assert.Equal("12 triangles · 2 layers · 3 surface(s) skipped (saved without display meshes)", Model(12, 3, layer, layer).StatusText());
    }

    /// <summary>
    /// Builds a model with no geometry groups, since StatusText reads only the counts and layers.
    /// </summary>
    private static LoadedModel Model(int triangles, int unmeshed, params LoadedLayer[] layers) =>
        new(new List<MaterialGeometry>(), layers.ToList(), triangles, unmeshed);

    [Fact]
    public void HdrImageReadsFlatAndRunLengthRows()
    {
        // Header: the format line, a blank line, then the size line; "-Y 2 +X 8" means 2 rows of 8
        // pixels.
        var data = new List<byte>(Encoding.ASCII.GetBytes("#?RADIANCE\nFORMAT=32-bit_rle_rgbe\n\n-Y 2 +X 8\n"));
        // Row 0 flat: every pixel mantissa 128, exponent 129 = 1.0.
        for (var x = 0; x < 8; x++) data.AddRange(new byte[] { 128, 128, 128, 129 });
        // Row 1 run-length: R and B as runs, G as literals, E as a run (value 2.0 for R).
        data.AddRange(new byte[] { 2, 2, 0, 8 });
        // A count above 128 is a run: 128 + 8 repeats the next byte eight times, so R is 128
        // across the row.
        data.AddRange(new byte[] { 128 + 8, 128 });
        // A count of 128 or less is followed by that many literal bytes, so G is 0 for the first
        // four pixels and 64 for the last four.
        data.AddRange(new byte[] { 8, 0, 0, 0, 0, 64, 64, 64, 64 });
        data.AddRange(new byte[] { 128 + 8, 0 });
        // The exponent 130 scales the values by 2^(130−136): R 128 gives 2.0, G 64 gives 1.0 and 0
        // stays 0.
        data.AddRange(new byte[] { 128 + 8, 130 });

        var image = HdrImage.Load(new MemoryStream(data.ToArray()));

        Assert.Equal((8, 2), (image.Width, image.Height));
        // Pixels are stored as four floats per pixel (R, G, B, then 1).
        Assert.Equal(new[] { 1f, 1f, 1f, 1f }, image.Pixels.Take(4));
        // Pixel 8 is the first of row 1: R 2, G 0, B 0.
        Assert.Equal(new[] { 2f, 0f, 0f, 1f }, image.Pixels.Skip(8 * 4).Take(4));
        // Pixel 15 is the last of row 1, where G comes from the literal 64 and reads as 1.
        Assert.Equal(new[] { 2f, 1f, 0f, 1f }, image.Pixels.Skip(15 * 4).Take(4));
    }

    [Fact]
    public void BuiltInEnvironmentsAreEmbedded()
    {
        // Every built-in environment must load from the assembly's embedded data and have a
        // non-zero width.
        Assert.All(EnvironmentMap.BuiltIns, b => Assert.True(EnvironmentMap.LoadBuiltInImage(b).Width > 0));
    }

    [Fact]
    public void HdrImageRefusesOtherFiles()
    {
        // A PPM header is refused with this message.
        var e = Assert.Throws<InvalidDataException>(() => HdrImage.Load(new MemoryStream(Encoding.ASCII.GetBytes("P6\n8 2\n255\n"))));
        Assert.Equal("Not a Radiance .hdr file.", e.Message);
        // A Radiance header with no FORMAT line and a +Y size line is refused too; its message is
        // not checked.
        Assert.Throws<InvalidDataException>(() => HdrImage.Load(new MemoryStream(Encoding.ASCII.GetBytes("#?RADIANCE\n\n+Y 2 +X 8\n"))));
    }
}
