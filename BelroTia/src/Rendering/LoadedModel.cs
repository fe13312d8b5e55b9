/*
 * Holds what loading a model produced, namely per-material triangle batches, layers and counts,
 * and turns those counts into a one-line status message.
 */
using System.Collections.Generic;
using System.Numerics;

namespace BelroTia.Rendering {
public sealed class LoadedModel
{
    public List<MaterialGeometry> Groups { get; }
    public List<LoadedLayer> Layers { get; }
    public int TriangleCount { get; }
    public int SurfacesWithoutMeshes { get; }

    public LoadedModel(List<MaterialGeometry> groups, List<LoadedLayer> layers, int triangleCount, int surfacesWithoutMeshes)
    {
        Groups = groups;
        Layers = layers;
        TriangleCount = triangleCount;
        SurfacesWithoutMeshes = surfacesWithoutMeshes;
    }

    public string StatusText()
    {
        // Zero triangles means there is nothing to draw; the count of skipped surfaces decides
        // which explanation is shown.
        if (TriangleCount == 0)
        {
            return SurfacesWithoutMeshes > 0
                ? "This file was saved without display meshes (\"Save Small\"), so there's nothing to draw. " +
                  "Open it in Rhino, switch a viewport to Shaded, save, and open it again."
                : "No 3D geometry was found in this file.";
        }
        var layerText = Layers.Count == 1 ? "1 layer" : $"{Layers.Count} layers";
        // N0 groups thousands according to the current culture, so 12345 triangles on 3 layers
        // read "12,345 triangles · 3 layers" in English cultures.
        return $"{TriangleCount:N0} triangles · {layerText}" +
               (SurfacesWithoutMeshes > 0 ? $" · {SurfacesWithoutMeshes} surface(s) skipped (saved without display meshes)" : "");
    }
}
}
