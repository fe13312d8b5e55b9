/*
 * Vertex positions and normals are appended to the group's lists, and each face's indices are
 * shifted past the vertices the group already held.
 */
using System.Numerics;
using BelroTia.Rendering;
using RhinoMesh = Rhino.Geometry.Mesh;

namespace BelroTia.Loading;

/// <summary>
/// Copies a mesh's triangles into a material group, splitting quads, and
/// computing vertex normals when the file didn't carry usable ones.
/// </summary>
internal static class MeshAppend
{
    public static int Append(RhinoMesh mesh, MaterialGeometry group)
    {
        // Normals are recomputed whenever their count differs from the vertex count. This writes
        // the normals onto the passed mesh itself.
        if (mesh.Normals.Count != mesh.Vertices.Count)
            mesh.Normals.ComputeNormals();
        // For example, if the group already holds 100 positions, a face corner at vertex 0 is
        // stored as index 100.
        int baseVertex = group.Positions.Count;
        for (int v = 0; v < mesh.Vertices.Count; v++)
        {
            var p = mesh.Vertices[v];
            var n = mesh.Normals[v];
            group.Positions.Add(new Vector3(p.X, p.Y, p.Z));
            group.Normals.Add(new Vector3(n.X, n.Y, n.Z));
        }
        var triangles = 0;
        foreach (var f in mesh.Faces)
        {
            group.Indices.Add(baseVertex + f.A);
            group.Indices.Add(baseVertex + f.B);
            group.Indices.Add(baseVertex + f.C);
            triangles++;
            // A quad A-B-C-D is split along the A–C diagonal into ABC and ACD, which keeps the
            // winding. It counts as two triangles.
            if (f.IsQuad)
            {
                group.Indices.Add(baseVertex + f.A);
                group.Indices.Add(baseVertex + f.C);
                group.Indices.Add(baseVertex + f.D);
                triangles++;
            }
        }
        return triangles;
    }
}
