using System;
using System.Runtime.InteropServices;
using System.Numerics;

namespace BelroTia.Rendering;

/// <summary>
/// Background constants uploaded to the background pixel shader (128 bytes, 16-byte aligned).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct BackgroundConstants
{
    public Vector4 Color0;         // start color
    public Vector4 Color1;         // end color for gradient or horizon color for sky
    public Vector4 Color2;         // accent color
    public Vector4 Color3;         // secondary accent color
    /// <summary>
    /// Params is a full Vector4 so every field stays on a 16-byte register boundary.
    /// </summary>
    public Vector4 Params;         // mode and shading parameters
    public Vector4 CameraForward;  // camera forward vector
    public Vector4 CameraRight;    // camera right vector
    public Vector4 CameraUp;       // camera up vector

    /// <summary>Size in bytes, used when creating and updating constant buffers.</summary>
    public const int SizeInBytes = 128;
}

/// <summary>
/// Environment background mode index.
/// </summary>
public enum BackgroundMode { Solid = 0, Gradient = 1, Sky = 2 }
