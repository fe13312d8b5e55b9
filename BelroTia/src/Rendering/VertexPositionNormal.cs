/*
 * Pairs a position with a normal for each mesh vertex; the two three-float vectors fill the 24
 * bytes given by SizeInBytes.
 */
using System.Numerics;

namespace BelroTia.Rendering
{
    /// <summary>
    /// Interleaved mesh vertex: position + normal, 24 bytes.
    /// </summary>
    public readonly struct VertexPositionNormal
    {
        public readonly Vector3 Position;
        public readonly Vector3 Normal;

        public const int SizeInBytes = 24;

        public VertexPositionNormal(Vector3 position, Vector3 normal)
        {
            Position = position;
            Normal = normal;
        }
    }
}
