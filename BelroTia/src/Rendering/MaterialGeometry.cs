/*
 * Collects one material's triangle batch in mutable position, normal and index lists that callers
 * fill; the material is fixed at construction.
 */
using System.Collections.Generic;
using System.Numerics;

namespace BelroTia.Rendering
{
    // One triangle batch drawn with a single material.
    public sealed class MaterialGeometry
    {
        public MaterialGeometry(MaterialSpec material)
        {
            Material = material;
        }

        public MaterialSpec Material { get; }
        public List<Vector3> Positions { get; } = new List<Vector3>();
        public List<Vector3> Normals { get; } = new List<Vector3>();
        public List<int> Indices { get; } = new List<int>();
    }
}
