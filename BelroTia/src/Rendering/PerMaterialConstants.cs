/*
 * Matches cbuffer PerMaterial at b1: the linear F0 color and roughness used for the BRDF, the
 * environment mip and reflection jitter.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace BelroTia.Rendering
{
    // Must match cbuffer PerMaterial in MetalShaderSource.Hlsl.
    [StructLayout(LayoutKind.Sequential)]
    public struct PerMaterialConstants
    {
        public Vector3 MaterialColor;
        public float Roughness;
        public const int SizeInBytes = 4 * 4;
    }
}
