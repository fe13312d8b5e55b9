/*
 * Sequential layout keeps these fields in the same order and offsets as cbuffer PerFrame at
 * register b0.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace BelroTia.Rendering
{
    // Must match cbuffer PerFrame in MetalShaderSource.Hlsl.
    [StructLayout(LayoutKind.Sequential)]
    public struct PerFrameConstants
    {
        public Matrix4x4 WorldViewProjection;
        public Vector3 CameraPosition;
        public float Padding0;
        public Vector3 BoundsCenter;
        public float BoundsRadius;

        /// <summary>
        /// One 64-byte matrix plus two 16-byte rows gives 96.
        /// </summary>
        public const int SizeInBytes = 16 * 4 + 16 * 2;
    }
}
