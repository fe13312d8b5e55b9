/*
 * Eight 4-byte values: a tint vector and five scalar gem settings, filling two 16-byte rows.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace BelroTia.Rendering
{
    // Transparent-material (gem) constants.
    [StructLayout(LayoutKind.Sequential)]
    public struct PerGemConstants
    {
        public Vector3 GemTint;
        public float Ior;
        public float Dispersion;
        public float Opaque;
        public float PlayOfColor;
        public float Padding0;

        public const int SizeInBytes = 3 * 4 + 4 * 5; // 32 bytes
    }
}
