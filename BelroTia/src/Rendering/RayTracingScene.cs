/*
 * Flattens every material group into one triangle list, gives each group its own entry in a
 * material table, and builds a bounding-volume hierarchy over the triangles on the CPU. Build
 * first expands indexed geometry into edge-form triangles with per-vertex normals. It then splits
 * nodes with a 12-bin surface-area heuristic driven by an explicit stack. Finally it reorders
 * triangles and normals together so that each leaf's triangles sit in one contiguous run. The
 * properties are set only by the private constructor, which is called from Build.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;

namespace BelroTia.Rendering
{
    /// <summary>
    /// Ray-tracing scene: all loaded geometry merged into one triangle list with a
    /// binned surface-area bounding-volume hierarchy, built on the CPU.
    /// </summary>
    internal sealed class RayTracingScene
    {
        /// <summary>BVH node, 32 bytes. Leaf when <see cref="Count"/> > 0.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct GpuNode
        {
            /// <summary>
            /// Min and Max enclose every triangle under the node; two Vector3 and two int fields
            /// make the 32 bytes under Pack = 4.
            /// </summary>
            public Vector3 Min;
            public int LeftOrFirst;   // inner: left child index (right child is +1) · leaf: first triangle index
            public Vector3 Max;
            public int Count;          // 0 inner · >0 leaf
            public const int SizeInBytes = 32;
        }

        /// <summary>Triangle, 48 bytes.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct GpuTriangle
        {
            public Vector3 V0;
            public int Material;      // index into Materials (xyz tint, w = 1 for gems)
            public Vector3 Edge1;     // v1 - v0
            /// <summary>
            /// The pad fields fill each Vector3 out to a 16-byte row, which gives 48 bytes.
            /// </summary>
            public float Pad1;
            public Vector3 Edge2;     // v2 - v0
            public float Pad2;
            public const int SizeInBytes = 48;
        }

        /// <summary>
        /// Holds the three per-vertex normals of one triangle, kept at the same index as its
        /// GpuTriangle through the final reorder, so a hit on Triangles[i] reads its normals from
        /// TriangleNormals[i].
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct GpuTriangleNormals
        {
            public Vector3 N0; public float Pad0;
            public Vector3 N1; public float Pad1;
            public Vector3 N2; public float Pad2;
            public const int SizeInBytes = 48;
        }

        public GpuNode[] Nodes { get; }
        public GpuTriangle[] Triangles { get; }
        public GpuTriangleNormals[] TriangleNormals { get; }
        /// <summary>
        /// There is one entry per group that yields triangles, in group order; the same material
        /// used in two groups gets two entries.
        /// </summary>
        public Vector4[] Materials { get; }

        private RayTracingScene(GpuNode[] nodes, GpuTriangle[] triangles,
            GpuTriangleNormals[] normals, Vector4[] materials)
        {
            Nodes = nodes;
            Triangles = triangles;
            TriangleNormals = normals;
            Materials = materials;
        }

        /// <summary>
        /// Returns null rather than an empty scene when no group yields a triangle.
        /// </summary>
        public static RayTracingScene Build(System.Collections.Generic.IReadOnlyList<MaterialGeometry> groups)
        {
            var tris = new List<GpuTriangle>();
            var normals = new List<GpuTriangleNormals>();
            var materials = new List<Vector4>();
            foreach (var group in groups)
            {
                // A skipped group adds no material entry, so material indices count only groups
                // that produce triangles.
                if (group.Positions.Count == 0 || group.Indices.Count < 3)
                    continue;
                int materialIndex = materials.Count;
                materials.Add(group.Material.IsGemstone
                    ? new Vector4(MaterialPresets.GetGemTint(group.Material), 1.0f)
                    : new Vector4(MaterialPresets.GetMetalColor(group.Material), 0.0f));
                var positions = group.Positions;
                var normalList = group.Normals;
                var indices = group.Indices;
                // Indices are read three at a time; one or two trailing indices are ignored.
                for (int t = 0; t + 2 < indices.Count; t += 3)
                {
                    var p0 = positions[indices[t]];
                    var p1 = positions[indices[t + 1]];
                    var p2 = positions[indices[t + 2]];
                    // A triangle is stored as V0 plus two edges; the other corners are recovered
                    // below as V0 + Edge1 and V0 + Edge2.
                    tris.Add(new GpuTriangle
                    {
                        V0 = p0, Material = materialIndex,
                        Edge1 = p1 - p0, Edge2 = p2 - p0
                    });
                    normals.Add(new GpuTriangleNormals
                    {
                        N0 = normalList[indices[t]],
                        N1 = normalList[indices[t + 1]],
                        N2 = normalList[indices[t + 2]]
                    });
                }
            }
            int count = tris.Count;
            if (count == 0) return null;

            // Precompute centroids/bounds for the build sweeps.
            var bmin = new Vector3[count];
            var bmax = new Vector3[count];
            var centroid = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                var t = tris[i];
                var p1 = t.V0 + t.Edge1;
                var p2 = t.V0 + t.Edge2;
                bmin[i] = Vector3.Min(t.V0, Vector3.Min(p1, p2));
                bmax[i] = Vector3.Max(t.V0, Vector3.Max(p1, p2));
                // The centroid is the centre of the triangle's bounding box, not the average of
                // its vertices; both binning and partitioning use it.
                centroid[i] = (bmin[i] + bmax[i]) * 0.5f;
            }

            const int leafSize = 4;
            var order = new int[count];
            for (int i = 0; i < count; i++) order[i] = i;

            // Binned SAH build (12 bins per axis) with an explicit work stack.
            const int BinCount = 12;
            var nodesList = new List<GpuNode>(System.Math.Max(1, 2 * count / leafSize));
            // Slot 0 is reserved for the root and filled when its stack entry is popped; each
            // child pair is reserved the same way before its entries are pushed.
            nodesList.Add(new GpuNode()); // root placeholder
            var stack = new Stack<(int node, int first, int count)>();
            stack.Push((0, 0, count));

            // Bin scratch arrays, reused for every node.
            var binTriangleCount = new int[BinCount];
            var binMin = new Vector3[BinCount];
            var binMax = new Vector3[BinCount];
            var rightArea = new float[BinCount];
            var rightCount = new int[BinCount];

            while (stack.Count > 0)
            {
                var (nodeIndex, first, cnt) = stack.Pop();
                var boundsMin = new Vector3(float.MaxValue);
                var boundsMax = new Vector3(float.MinValue);
                var centroidMin = new Vector3(float.MaxValue);
                var centroidMax = new Vector3(float.MinValue);
                for (int i = first; i < first + cnt; i++)
                {
                    int tri = order[i];
                    boundsMin = Vector3.Min(boundsMin, bmin[tri]);
                    boundsMax = Vector3.Max(boundsMax, bmax[tri]);
                    centroidMin = Vector3.Min(centroidMin, centroid[tri]);
                    centroidMax = Vector3.Max(centroidMax, centroid[tri]);
                }

                // The node starts as a leaf over order[first..first+cnt) and becomes an inner node
                // below only if a split wins.
                var node = new GpuNode { Min = boundsMin, Max = boundsMax, LeftOrFirst = first, Count = cnt };
                int bestAxis = -1;
                int bestSplit = 0;
                // Because bestCost starts at the leaf cost, a split is taken only when its
                // two-child cost is strictly lower; otherwise bestAxis stays -1.
                if (cnt > leafSize)
                {
                    // Surface-area cost (SAH): split only when it beats keeping
                    // the node as a leaf.
                    float bestCost = cnt * HalfSurfaceArea(boundsMin, boundsMax);
                    for (int axis = 0; axis < 3; axis++)
                    {
                        float min = AxisComponent(centroidMin, axis), max = AxisComponent(centroidMax, axis);
                        // An axis on which all centroids coincide cannot be binned; if all three
                        // are skipped, the node stays a leaf even above leafSize.
                        if (max - min < 1e-12f) continue;
                        // Worked example: centroids spanning 0 to 6 give a scale of 2, so a
                        // centroid at 2.4 lands in bin 4, and one at 6 gives 12, which is clamped
                        // to bin 11.
                        float scale = BinCount / (max - min);
                        for (int i = 0; i < BinCount; i++)
                        {
                            binTriangleCount[i] = 0;
                            binMin[i] = new Vector3(float.MaxValue);
                            binMax[i] = new Vector3(float.MinValue);
                        }
                        for (int i = first; i < first + cnt; i++)
                        {
                            int tri = order[i];
                            int b = System.Math.Min(BinCount - 1, (int)((AxisComponent(centroid[tri], axis) - min) * scale));
                            binTriangleCount[b]++;
                            binMin[b] = Vector3.Min(binMin[b], bmin[tri]);
                            binMax[b] = Vector3.Max(binMax[b], bmax[tri]);
                        }
                        var rightMin = new Vector3(float.MaxValue);
                        var rightMax = new Vector3(float.MinValue);
                        int rightTotal = 0;
                        // This suffix sweep makes rightCount[i] and rightArea[i] cover bins i
                        // through 11 together.
                        for (int i = BinCount - 1; i > 0; i--)
                        {
                            rightTotal += binTriangleCount[i];
                            rightMin = Vector3.Min(rightMin, binMin[i]);
                            rightMax = Vector3.Max(rightMax, binMax[i]);
                            rightCount[i] = rightTotal;
                            rightArea[i] = rightTotal > 0 ? HalfSurfaceArea(rightMin, rightMax) : 0;
                        }
                        var leftMin = new Vector3(float.MaxValue);
                        var leftMax = new Vector3(float.MinValue);
                        int leftTotal = 0;
                        for (int i = 0; i < BinCount - 1; i++)
                        {
                            leftTotal += binTriangleCount[i];
                            leftMin = Vector3.Min(leftMin, binMin[i]);
                            leftMax = Vector3.Max(leftMax, binMax[i]);
                            // Planes with an empty side are skipped, so a chosen split always
                            // leaves at least one triangle in each child.
                            if (leftTotal == 0 || rightCount[i + 1] == 0) continue;
                            // The plane after bin i puts bins 0..i on the left and bins i+1..11 on
                            // the right.
                            float cost = leftTotal * HalfSurfaceArea(leftMin, leftMax) + rightCount[i + 1] * rightArea[i + 1];
                            if (cost < bestCost)
                            {
                                bestCost = cost;
                                bestAxis = axis;
                                bestSplit = i;
                            }
                        }
                    }
                }

                if (bestAxis < 0)
                {
                    nodesList[nodeIndex] = node; // leaf
                    continue;
                }
                float axisMin = AxisComponent(centroidMin, bestAxis);
                float axisMax = AxisComponent(centroidMax, bestAxis);
                // Uses the same bin formula as the sweep, so the partition agrees exactly with the
                // counts that chose this split.
                float scaleAxis = BinCount / (axisMax - axisMin);
                int lo = first, hi = first + cnt - 1;
                // In-place two-pointer partition: triangles in bins up to bestSplit stay at the
                // front and the rest swap to the back, so lo ends one past the left range.
                while (lo <= hi)
                {
                    if (System.Math.Min(BinCount - 1, (int)((AxisComponent(centroid[order[lo]], bestAxis) - axisMin) * scaleAxis)) <= bestSplit)
                        lo++;
                    else { int t = order[lo]; order[lo] = order[hi]; order[hi--] = t; }
                }
                int leftCount = lo - first;
                // The two children occupy adjacent slots, matching the rule that the right child
                // is LeftOrFirst + 1.
                int leftIndex = nodesList.Count;
                nodesList.Add(new GpuNode());
                nodesList.Add(new GpuNode());
                node.LeftOrFirst = leftIndex;
                node.Count = 0;
                nodesList[nodeIndex] = node;
                // The children own disjoint ranges of order, so the order in which they are popped
                // does not affect the result.
                stack.Push((leftIndex, first, leftCount));
                stack.Push((leftIndex + 1, first + leftCount, cnt - leftCount));
            }

            // Reorder triangles (and their normals) into BVH leaf order.
            var orderedTris = new GpuTriangle[count];
            var orderedNormals = new GpuTriangleNormals[count];
            // After the build, order lists triangles leaf by leaf, so a leaf's LeftOrFirst and
            // Count address a contiguous run in these arrays.
            for (int i = 0; i < count; i++)
            {
                orderedTris[i] = tris[order[i]];
                orderedNormals[i] = normals[order[i]];
            }
            return new RayTracingScene(nodesList.ToArray(), orderedTris, orderedNormals, materials.ToArray());
        }

        private static float AxisComponent(Vector3 v, int axis) => axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;

        /// <summary>
        /// Returns half the box's surface area; the factor of two cancels in every SAH comparison.
        /// </summary>
        private static float HalfSurfaceArea(Vector3 min, Vector3 max)
        {
            var d = max - min;
            return d.X * d.Y + d.Y * d.Z + d.Z * d.X;
        }
    }
}
