/*
 * Quality levels and the constant-buffer image of cbuffer Scene. Field order, 4-byte sizes and
 * padding follow the HLSL, with int standing in for uint.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace BelroTia.Rendering
{
    /// <summary>
    /// Ordered lowest to highest, with values 0 to 4.
    /// </summary>
    public enum RenderQuality
    {
        UltraLow,
        Low,
        Medium,
        High,
        Ultra
    }

    // MUST MATCH cbuffer Scene in MetalShaderSource.cs.
    [StructLayout(LayoutKind.Sequential)]
    public struct SceneConstants
    {
        public int RayTracingEnabled;
        public float RayEpsilon;
        public float OcclusionRadius;
        public int SampleIndex;
        public Vector3 KeyLightDirection;
        public float EnvironmentMaxMip;
        public float EnvironmentRotationCos;
        public float EnvironmentRotationSin;
        public Vector2 Padding0;
        public int MetalBounces;
        public int OcclusionRays;
        public int ShadowRays;
        public int GemBounces;

        /// <summary>
        /// 16 + 12 + 4 + 8 + 8 + 16 = 64 bytes, four full rows.
        /// </summary>
        public const int SizeInBytes = 4 * 4 + 3 * 4 + 4 + 2 * 4 + 2 * 4 + 4 * 4;
    }
}
