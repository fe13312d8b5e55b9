/*
 * Turns a model file into per-material triangle groups and a per-layer material list: `.stl` paths
 * go to `StlLoader`, and every other path is read as a Rhino model. For Rhino models, `Load3dm`
 * first indexes layers, material names, block definitions and objects. It then walks the top-level
 * objects through `Collect`. `Collect` recurses into block instances, skips hidden objects and
 * layers, turns geometry into meshes with `MeshesOf` and picks a material through `ResolveSpec`.
 * The pieces are then merged into one `MaterialGeometry` per spec by `MeshAppend`. A count of
 * surfaces that had no mesh is threaded by `ref` through `Collect` and `MeshesOf` into the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelroTia.Rendering;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using GeoMesh = Rhino.Geometry.Mesh;

namespace BelroTia.Loading;

public static class FileModelLoader
{
    /// <summary>
    /// `ReadTag` reads these keys as layer user strings. The material value must parse as a
    /// `MaterialKind` name.
    /// </summary>
    private const string KindKey = "BelroTia.Material";
    private const string PurityKey = "BelroTia.Purity";

    public static LoadedModel Load(
        string path,
        IReadOnlyDictionary<string, MaterialSpec> choices)
    {
        // The extension is compared case-insensitively, so `model.STL` also goes to the STL path.
        // Any other extension, or none at all, is treated as a Rhino file.
        if (!Path.GetExtension(path).Equals(".stl", StringComparison.OrdinalIgnoreCase))
            return Load3dm(path, choices);

        return StlLoader.Load(path, choices);
    }

    private static LoadedModel Load3dm(
        string path,
        IReadOnlyDictionary<string, MaterialSpec> choices)
    {
        File3dm? file = File3dm.Read(path);
        if (file is null)
            throw new InvalidDataException("This file couldn't be read as a Rhino model.");

        // The Rhino file is disposed once the model is built. `MeshAppend` has already copied the
        // vertex and index data out of it into plain vectors by then.
        using (file)
        {

        var layers = new Dictionary<int, Layer>();
        foreach (Layer layer in file.AllLayers) layers[layer.Index] = layer;

        var materialNames = new Dictionary<int, string>();
        foreach (Material material in file.AllMaterials)
            materialNames[material.Index] = material.Name;

        var idefs = new Dictionary<Guid, InstanceDefinitionGeometry>();
        foreach (InstanceDefinitionGeometry idef in file.AllInstanceDefinitions)
            idefs[idef.Id] = idef;

        var objectsById = new Dictionary<Guid, File3dmObject>();
        // Block-definition members are indexed here too, because `Collect` finds an instance's
        // children by their ids.
        foreach (File3dmObject obj in file.Objects)
            objectsById[obj.Attributes.ObjectId] = obj;

        int surfacesWithoutMeshes = 0;

        var pieces = new List<Piece>();
        foreach (File3dmObject obj in file.Objects)
        {
            // Definition members are reached only through the instance references that place them.
            if (obj.Attributes.IsInstanceDefinitionObject) continue;
            pieces.AddRange(Collect(
                obj, Transform.Identity, 0, choices, layers, materialNames,
                idefs, objectsById,
                ref surfacesWithoutMeshes));
        }

        // Pieces whose specs compare equal share one group, whatever layer or object they came
        // from.
        var groups = new Dictionary<MaterialSpec, MaterialGeometry>();
        var layerSpecs = new Dictionary<int, LoadedLayer>();
        var totalTriangles = 0;
        foreach (Piece piece in pieces)
        {
            if (!groups.TryGetValue(piece.Spec, out MaterialGeometry? group))
            {
                group = new MaterialGeometry(piece.Spec);
                groups[piece.Spec] = group;
            }

            totalTriangles += MeshAppend.Append(piece.Mesh, group);

            // The first piece seen on a layer fixes that layer's listed spec. If a later piece on
            // the same layer resolves to another spec, its triangles still go to that spec's
            // group, but the layer entry does not change.
            if (!layerSpecs.ContainsKey(piece.LayerIndex))
            {
                // An index with no matching layer still gets an entry, named `Default` with path
                // `#index`.
                Layer? layer = LayerOrNull(piece.LayerIndex, layers);
                layerSpecs[piece.LayerIndex] = new LoadedLayer(
                    PathOf(layer, piece.LayerIndex),
                    layer?.Name ?? "Default",
                    piece.Spec);
            }
        }

        return new LoadedModel(
            groups.Values.ToList(),
            layerSpecs.Values.ToList(),
            totalTriangles,
            surfacesWithoutMeshes);

        }
    }

    /// <summary>
    /// Returns null when the kind string is missing or is not an enum name. A purity that
    /// `IsValidPurity` rejects for that kind is dropped, but the kind is kept.
    /// </summary>
    private static MaterialSpec? ReadTag(Layer layer)
    {
        string? kind = layer.GetUserString(KindKey);
        if (string.IsNullOrEmpty(kind) || !Enum.TryParse(kind, out MaterialKind parsed))
            return null;
        var purity = layer.GetUserString(PurityKey);
        return new MaterialSpec(
            parsed,
            MaterialPresets.IsValidPurity(parsed, purity) ? purity : null);
    }

    /// <summary>
    /// Plain meshes are returned as they are, not copied. Extrusions and Brep faces use the render
    /// mesh stored in the file. A Brep counts once when none of its faces has a mesh. SubDs use
    /// their control-net cage and are never counted. Any other geometry yields an empty list.
    /// </summary>
    private static List<GeoMesh> MeshesOf(GeometryBase geometry, ref int surfacesWithoutMeshes)
    {
        var result = new List<GeoMesh>();
        switch (geometry)
        {
            case GeoMesh mesh:
                result.Add(mesh);
                break;
            case Extrusion extrusion:
                GeoMesh? extruded = extrusion.GetMesh(MeshType.Any);
                if (extruded is not null) result.Add(extruded);
                else surfacesWithoutMeshes++;
                break;
            case Brep brep:
                foreach (BrepFace face in brep.Faces)
                {
                    GeoMesh? faceMesh = face.GetMesh(MeshType.Any);
                    if (faceMesh is not null) result.Add(faceMesh);
                }
                if (result.Count == 0) surfacesWithoutMeshes++;
                break;
            case SubD subD:
                GeoMesh? cage = GeoMesh.CreateFromSubDControlNet(subD);
                if (cage is not null) result.Add(cage);
                break;
        }
        return result;
    }

    private static Layer? LayerOrNull(int index, Dictionary<int, Layer> layers)
        => layers.TryGetValue(index, out Layer? layer) ? layer : null;

    private static string? MaterialNameOrNull(int index, Dictionary<int, string> names)
        => names.TryGetValue(index, out string? name) ? name : null;

    /// <summary>
    /// The same string is the key looked up in `choices` and the path shown on the `LoadedLayer`.
    /// `FullPath` is preferred, then `Name`, then `#index`.
    /// </summary>
    internal static string PathOf(Layer? layer, int index)
        => layer?.FullPath ?? layer?.Name ?? $"#{index}";

    /// <summary>
    /// The lookup goes in this order: a user choice for the layer path, then the layer's tag, then
    /// a guess from the layer's render-material name, then one from the layer name. Only the first
    /// two set `explicitChoice`.
    /// </summary>
    private static MaterialSpec? LayerChoice(Layer? layer, int index, out bool explicitChoice, IReadOnlyDictionary<string, MaterialSpec> choices, Dictionary<int, string> materialNames)
    {
        explicitChoice = false;
        if (layer is null) return null;
        if (choices.TryGetValue(PathOf(layer, index), out MaterialSpec choice))
        {
            explicitChoice = true;
            return choice;
        }
        MaterialSpec? tag = ReadTag(layer);
        if (tag is not null) { explicitChoice = true; return tag; }
        return MaterialNameRules.FromMaterialName(MaterialNameOrNull(layer.RenderMaterialIndex, materialNames))
            ?? MaterialNameRules.FromLayerName(layer.FullPath ?? layer.Name);
    }

    /// <summary>
    /// An object's own material is consulted only when the layer gave no explicit choice and the
    /// object takes its material from itself. If that material name matches nothing, the layer's
    /// guess is returned, which may be null.
    /// </summary>
    private static MaterialSpec? ResolveSpec(ObjectAttributes attrs, out bool explicitChoice, IReadOnlyDictionary<string, MaterialSpec> choices, Dictionary<int, Layer> layers, Dictionary<int, string> materialNames)
    {
        MaterialSpec? spec = LayerChoice(LayerOrNull(attrs.LayerIndex, layers), attrs.LayerIndex, out explicitChoice, choices, materialNames);
        if (explicitChoice) return spec;
        if (attrs.MaterialSource == ObjectMaterialSource.MaterialFromObject)
        {
            MaterialSpec? byName = MaterialNameRules.FromMaterialName(
                MaterialNameOrNull(attrs.MaterialIndex, materialNames));
            if (byName is not null) return byName;
        }
        return spec;
    }

    private static List<Piece> Collect(
        File3dmObject obj, Transform xform, int depth,
        IReadOnlyDictionary<string, MaterialSpec> choices,
        Dictionary<int, Layer> layers, Dictionary<int, string> materialNames,
        Dictionary<Guid, InstanceDefinitionGeometry> idefs,
        Dictionary<Guid, File3dmObject> objectsById,
        ref int surfacesWithoutMeshes)
    {
        var pieces = new List<Piece>();
        ObjectAttributes attrs = obj.Attributes;
        // The depth cap ends runaway block nesting. Top-level objects are depth 0, so depth 12 is
        // still collected and depth 13 yields nothing.
        if (depth > 12 || !attrs.Visible) return pieces;
        Layer? layer = LayerOrNull(attrs.LayerIndex, layers);
        // A layer index with no matching layer is treated as visible.
        if (layer is not null && !layer.IsVisible) return pieces; // off layer

        if (obj.Geometry is InstanceReferenceGeometry reference)
        {
            if (!idefs.TryGetValue(reference.ParentIdefId, out InstanceDefinitionGeometry? idef)) return pieces;
            // Each child's points get the reference transform first and then the parent's.
            Transform combined = xform * reference.Xform;
            var inner = new List<Piece>();
            foreach (Guid id in idef.GetObjectIds())
            {
                if (!objectsById.TryGetValue(id, out File3dmObject? child)) continue;
                inner.AddRange(Collect(
                    child, combined, depth + 1, choices, layers, materialNames,
                    idefs, objectsById,
                    ref surfacesWithoutMeshes));
            }
            if (inner.Count == 0) return pieces;
            // When every piece inside agrees (only gemstones, or no
            // gemstones), the instance's own material applies to all of
            // them if it is of that same kind or was chosen explicitly.
            bool all = inner.All(p => p.Spec.IsGemstone);
            bool none = inner.All(p => !p.Spec.IsGemstone); // mixed → keep per-piece tags
            if (!all && !none) return inner;
            // Suppose every child is a gemstone. The instance's spec replaces theirs if it is also
            // a gemstone, or if it came from a user choice or a layer tag. A metal guessed from a
            // name leaves the children's specs as they were.
            MaterialSpec? instanceChoice = ResolveSpec(attrs, out bool explicitChoice, choices, layers, materialNames);
            bool wholeChoice = instanceChoice is not null
                && (instanceChoice.Value.IsGemstone == all
                || explicitChoice);
            foreach (Piece p in inner)
                pieces.Add(new Piece(p.Mesh, attrs.LayerIndex,
                    wholeChoice ? instanceChoice!.Value : p.Spec));
            return pieces;
        }

        // `MaterialSpec.Default` applies when nothing in the lookup chain matched.
        MaterialSpec spec = ResolveSpec(attrs, out _, choices, layers, materialNames) ?? MaterialSpec.Default;

        foreach (GeoMesh mesh in MeshesOf(obj.Geometry, ref surfacesWithoutMeshes))
        {
            GeoMesh applied = mesh;
            // The same definition member is collected once per instance. Transforming a copy
            // leaves the shared source mesh unchanged for the next instance.
            if (!xform.Equals(Transform.Identity))
            {
                applied = mesh.DuplicateMesh();
                applied.Transform(xform);
            }
            pieces.Add(new Piece(applied, attrs.LayerIndex, spec));
        }
        return pieces;
    }

    private sealed class Piece(
        GeoMesh mesh,
        int layerIndex,
        MaterialSpec spec)
    {
        public GeoMesh Mesh { get; } = mesh;

        public int LayerIndex { get; } = layerIndex;

        public MaterialSpec Spec { get; } = spec;
    }
}
