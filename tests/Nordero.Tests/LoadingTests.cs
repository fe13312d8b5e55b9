/*
 * Checks FileModelLoader and StlLoader on small files each test builds: a binary STL, an ASCII
 * STL, an STL with no facets, and a Rhino .3dm written with Rhino3dm. Each test writes its file to
 * a TestFolder path, loads it, and compares the material groups, the layers, the triangle count
 * and the status text. Material choices go in as a dictionary keyed by layer key, and an entry
 * there wins over what the file says about that layer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using BelroTia.Loading;
using BelroTia.Rendering;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Xunit;

namespace Nordero.Tests;

public class LoadingTests
{
    /// <summary>
    /// No remembered choices, so layers keep the material the file or the loader's defaults give
    /// them.
    /// </summary>
    private static readonly Dictionary<string, MaterialSpec> NoChoices = new();

    [Fact]
    public void BinaryStlGivesFlatTrianglesOnOneGoldLayer()
    {
        // The upper-case extension must still be recognised as STL.
        var path = TestFolder.NewFile("ring.STL");
        // Binary STL: an 80-byte header, a 4-byte triangle count at offset 80, then 50 bytes per
        // triangle (12 for the normal, 36 for three corners, 2 attribute bytes). Two triangles
        // need 84 + 100 bytes.
        var bytes = new byte[84 + 2 * 50];
        BitConverter.GetBytes(2u).CopyTo(bytes, 80);
        WriteTriangle(bytes, 84, new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0));
        WriteTriangle(bytes, 134, new Vector3(0, 0, 0), new Vector3(0, 0, 1), new Vector3(1, 0, 0));
        File.WriteAllBytes(path, bytes);

        var model = FileModelLoader.Load(path, NoChoices);

        Assert.Equal(2, model.TriangleCount);
        var group = Assert.Single(model.Groups);
        // With no choice given, the STL layer defaults to gold with no purity.
        Assert.Equal(new MaterialSpec(MaterialKind.Gold, null), group.Material);
        Assert.Equal(6, group.Positions.Count);
        // Normals come from the corners: (1,0,0)×(0,1,0) is +Z for the first triangle, and
        // (0,0,1)×(1,0,0) is +Y for the second, repeated on each corner.
        Assert.Equal(new[] { Vector3.UnitZ, Vector3.UnitZ, Vector3.UnitZ, Vector3.UnitY, Vector3.UnitY, Vector3.UnitY }, group.Normals);
        // Flat shading gives each triangle three vertices of its own, so the indices simply run 0
        // to 5.
        Assert.Equal(Enumerable.Range(0, 6), group.Indices);
        var layer = Assert.Single(model.Layers);
        Assert.Equal((StlLoader.LayerKey, StlLoader.LayerKey), (layer.Key, layer.Name));
    }

    [Fact]
    public void AsciiStlTakesTheRememberedChoice()
    {
        var path = TestFolder.NewFile("band.stl");
        // The facet's stated normal is zero, as in the binary test; the loader works out its own.
        File.WriteAllText(path, "solid band\n facet normal 0 0 0\n  outer loop\n   vertex 0 0 0\n   vertex 2.5 0 0\n"
            + "   vertex 0 2.5 0\n  endloop\n endfacet\nendsolid band\n");
        var chosen = new MaterialSpec(MaterialKind.Platinum, "950");

        // The choice is keyed by StlLoader.LayerKey, the single layer every STL loads onto, so it
        // replaces the gold default on both the group and the layer.
        var model = FileModelLoader.Load(path, new Dictionary<string, MaterialSpec> { [StlLoader.LayerKey] = chosen });

        Assert.Equal(1, model.TriangleCount);
        Assert.Equal(chosen, Assert.Single(model.Groups).Material);
        Assert.Equal(chosen, Assert.Single(model.Layers).ShownAs);
        Assert.Equal(new Vector3(2.5f, 0, 0), model.Groups[0].Positions[1]);
    }

    [Fact]
    public void StlWithoutTrianglesIsRefused()
    {
        var path = TestFolder.NewFile("empty.stl");
        File.WriteAllText(path, "solid empty\nendsolid empty\n");

        // Called on StlLoader directly; a file with no facets is refused with this message rather
        // than loading as an empty model.
        var e = Assert.Throws<InvalidDataException>(() => StlLoader.Load(path, NoChoices));
        Assert.Equal("No triangles were found in this .stl file.", e.Message);
    }

    [SkippableFact]
    public void RhinoModelResolvesMaterialsPerLayer()
    {
        // Runs everywhere except Linux on a non-x64 process.
        Skip.IfNot(!RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.ProcessArchitecture == Architecture.X64,
            "Rhino3dm ships its native library for linux-x64 only");
        var path = TestFolder.NewFile("ring.3dm");
        var file = new File3dm();
        file.AllMaterials.Add(new Material { Name = "18K Rose Gold" });
        // Index of the material just added, used as the Shank layer's render material.
        var roseGold = file.AllMaterials.Count - 1;
        var metal = file.AllLayers.AddLayer("Metal", System.Drawing.Color.Gray);
        // Shank is a child of Metal, so its key becomes "Metal::Shank". Its render material is
        // named "18K Rose Gold", which the expected layers read as rose gold, 18K.
        var shank = AddLayer(file, new Layer { Name = "Shank", ParentLayerId = file.AllLayers.FindIndex(metal).Id, RenderMaterialIndex = roseGold });
        var stones = new Layer { Name = "Stones" };
        stones.SetUserString("BelroTia.Material", "Ruby");
        // The expected layers give Stones as ruby with a null purity, so the 14K user string is
        // not carried onto the gem.
        stones.SetUserString("BelroTia.Purity", "14K");
        var stonesIndex = AddLayer(file, stones);
        var prongs = file.AllLayers.AddLayer("Prongs", System.Drawing.Color.Gray);
        var chosen = new Layer { Name = "Chosen" };
        // The file says silver, but the choices map below passes platinum 950 for "Chosen", and
        // the expected result shows the choice wins.
        chosen.SetUserString("BelroTia.Material", "Silver");
        var chosenIndex = AddLayer(file, chosen);
        // A hidden layer; its triangle and the layer itself are left out.
        var off = AddLayer(file, new Layer { Name = "Off", IsVisible = false });

        var quad = new Rhino.Geometry.Mesh();
        quad.Vertices.Add(0, 0, 0); quad.Vertices.Add(1, 0, 0); quad.Vertices.Add(1, 1, 0); quad.Vertices.Add(0, 1, 0);
        // One four-corner face, which counts as two triangles.
        quad.Faces.AddFace(0, 1, 2, 3);
        file.Objects.AddMesh(quad, new ObjectAttributes { LayerIndex = shank });
        file.Objects.AddMesh(Triangle(0), new ObjectAttributes { LayerIndex = stonesIndex });
        file.Objects.AddMesh(Triangle(5), new ObjectAttributes { LayerIndex = prongs });
        // A hidden object on a visible layer is left out as well.
        file.Objects.AddMesh(Triangle(6), new ObjectAttributes { LayerIndex = prongs, Visible = false });
        file.Objects.AddMesh(Triangle(7), new ObjectAttributes { LayerIndex = off });
        file.Objects.AddMesh(Triangle(8), new ObjectAttributes { LayerIndex = chosenIndex });
        var block = file.AllInstanceDefinitions.Add("Head", "", Point3d.Origin, Triangle(0), new ObjectAttributes { LayerIndex = metal });
        // The instance sits on Prongs and is moved 10 along X, so the definition's (1,0,0) corner
        // lands at (11,0,0).
        file.Objects.AddInstanceObject(block, Transform.Translation(10, 0, 0), new ObjectAttributes { LayerIndex = prongs });
        // A box with no display mesh, reported as one skipped surface rather than loaded.
        file.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1, 1, 1)), new ObjectAttributes { LayerIndex = metal });
        Assert.True(file.Write(path, new File3dmWriteOptions()));

        var model = FileModelLoader.Load(path, new Dictionary<string, MaterialSpec>
        {
            ["Chosen"] = new MaterialSpec(MaterialKind.Platinum, "950"),
        });

        var layers = model.Layers.ToDictionary(l => l.Key, l => l.ShownAs);
        Assert.Equal(new Dictionary<string, MaterialSpec>
        {
            ["Metal::Shank"] = new MaterialSpec(MaterialKind.RoseGold, "18K"),
            ["Stones"] = new MaterialSpec(MaterialKind.Ruby, null),
            ["Prongs"] = new MaterialSpec(MaterialKind.Gold, null),
            ["Chosen"] = new MaterialSpec(MaterialKind.Platinum, "950"),
        }, layers);
        // 2 from the quad, plus 1 each from Stones, the visible Prongs mesh, Chosen and the
        // instance, gives 6. The hidden object and the Off layer add none.
        Assert.Equal(6, model.TriangleCount);
        var gold = model.Groups.Single(g => g.Material.Kind == MaterialKind.Gold);
        // The instanced triangle lands in the gold group at its moved position.
        Assert.Contains(new Vector3(11, 0, 0), gold.Positions);
        Assert.Equal("6 triangles · 4 layers · 1 surface(s) skipped (saved without display meshes)", model.StatusText());
    }

    /// <summary>
    /// Returns the new layer's index, so objects can be placed on it.
    /// </summary>
    private static int AddLayer(File3dm file, Layer layer)
    {
        file.AllLayers.Add(layer);
        return file.AllLayers.Count - 1;
    }

    /// <summary>
    /// Builds one triangle at height z, so the test meshes are told apart by their Z value.
    /// </summary>
    private static Rhino.Geometry.Mesh Triangle(double z)
    {
        var mesh = new Rhino.Geometry.Mesh();
        mesh.Vertices.Add(0, 0, z); mesh.Vertices.Add(1, 0, z); mesh.Vertices.Add(0, 1, z);
        mesh.Faces.AddFace(0, 1, 2);
        return mesh;
    }

    /// <summary>
    /// The corners start 12 bytes into the 50-byte record, at 12 bytes apart with X, Y and Z 4
    /// bytes each. The attribute bytes stay zero.
    /// </summary>
    private static void WriteTriangle(byte[] bytes, int offset, params Vector3[] corners)
    {
        // The stored normal is left zero: the loader computes its own.
        for (var i = 0; i < 3; i++)
        {
            BitConverter.GetBytes(corners[i].X).CopyTo(bytes, offset + 12 + i * 12);
            BitConverter.GetBytes(corners[i].Y).CopyTo(bytes, offset + 16 + i * 12);
            BitConverter.GetBytes(corners[i].Z).CopyTo(bytes, offset + 20 + i * 12);
        }
    }
}
