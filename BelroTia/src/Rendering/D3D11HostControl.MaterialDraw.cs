/*
 * Draws gem and metal material groups on a shared Direct3D 11 context. Each draw fills the
 * per-material constant buffer through a write-discard map and binds it to pixel shader slot 1. It
 * then sets the input layout, the vertex and index buffers and the shaders, and issues an indexed
 * draw. Vertex and index buffers are held per MaterialSpec in MaterialDrawBuffers, beside
 * bloom-chain arrays, sizes, orbit and quality state. The draw methods expect _context, the
 * constant buffer, the layouts and the shaders to exist already.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Numerics;
using System.Windows.Threading;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace BelroTia.Rendering;

/// <summary>
/// Hosts a Direct3D 11 device-and-render-target surface inside a WPF FrameworkElement layout.
/// </summary>
public sealed partial class D3D11HostControl : HwndHost
{
    /// <summary>
    /// In Direct3D a sample count of 1 means one sample per pixel, so no multisampling.
    /// </summary>
    private int _sampleCount = 1;

    private readonly Stopwatch _frameClock = Stopwatch.StartNew();

    /// <summary>
    /// These five arrays are parallel, indexed by bloom level from 0 to BloomLevels - 1, and their
    /// entries stay null until a level's resources are created.
    /// </summary>
    private readonly ID3D11Texture2D?[] _bloomTextures = new ID3D11Texture2D?[BloomLevels];
    private readonly ID3D11RenderTargetView?[] _bloomTargets = new ID3D11RenderTargetView?[BloomLevels];
    private readonly ID3D11ShaderResourceView?[] _bloomViews = new ID3D11ShaderResourceView?[BloomLevels];
    private readonly int[] _bloomWidths = new int[BloomLevels];
    private readonly int[] _bloomHeights = new int[BloomLevels];

    private int _windowWidth = 1;
    private int _windowHeight = 1;
    private int _renderWidth = 1;
    private int _renderHeight = 1;

    private RenderQualitySettings _qualitySettings = RenderQualitySettings.For(RenderQuality.Medium);

    /// <summary>
    /// One buffer pair per distinct MaterialSpec, so MaterialSpec equality decides which meshes
    /// share a draw.
    /// </summary>
    private readonly Dictionary<MaterialSpec, MaterialDrawBuffers> _materialBuffers = new();

    private float _boundsRadius = 1.0f;
    private float _orbitDistance = 5.0f;
    private float _orbitPitch = 0.35f;

    public Color4 ClearColor { get; set; } = new(0.96862745f, 0.9647059f, 0.9490196f, 1.0f);

    public BackgroundSettings Background { get; } = new();

    private bool _rayTracing = true;

    private RenderQuality _quality = RenderQuality.Medium;

    private float _exposure = 1.0f;

    private float _bloomStrength = 0.05f;

    public float StartPitch { get; set; } = 0.35f;

    public float FramingDistanceFactor { get; set; } = 2.5f;

    public float AutoOrbitSecondsPerTurn { get; set; } = 12.0f;

    private void DrawGemGroup(MaterialSpec material, MaterialDrawBuffers buffers)
    {
        // Opaque goes to the shader as a float, 1.0 for opaque catalog entries and 0.0 otherwise.
        var gemConstants = new PerGemConstants
        {
            GemTint = MaterialPresets.GetGemTint(material),
            Ior = MaterialPresets.GetGemIor(material.Kind),
            Dispersion = MaterialPresets.GetGemDispersion(material.Kind),
            Opaque = GemCatalog.For(material).Opaque ? 1.0f : 0.0f,
            PlayOfColor = MaterialPresets.GetPlayOfColor(material)
        };

        // WriteDiscard throws away the buffer's earlier contents, so the whole struct must be
        // written before Unmap.
        MappedSubresource gemMappedResource = _context!.Map(
            _perMaterialConstantBuffer!,
            0,
            MapMode.WriteDiscard,
            Vortice.Direct3D11.MapFlags.None);
        Marshal.StructureToPtr(gemConstants, gemMappedResource.DataPointer, false);
        // The buffer must be unmapped before the GPU can read it in the draw below.
        _context.Unmap(_perMaterialConstantBuffer!, 0);

        // Gem constants go in pixel shader slot 1; the metal path uses the same buffer and slot,
        // so each draw must refill it.
        _context.PSSetConstantBuffer(1, _perMaterialConstantBuffer);

        // Solid fill in every mode.
        _context.OMSetBlendState(null);

        _context.IASetInputLayout(_diamondInputLayout);
        // The stride must match VertexInputElements, which places NORMAL at byte 12, after three
        // 4-byte position floats.
        _context.IASetVertexBuffer(0, buffers.VertexBuffer, VertexPositionNormal.SizeInBytes);
        // Indices are 32-bit unsigned, starting at byte 0 of the buffer.
        _context.IASetIndexBuffer(buffers.IndexBuffer, Format.R32_UInt, 0);

        _context.VSSetShader(_diamondVertexShader!);
        _context.PSSetShader(_diamondPixelShader!);

        // Draws all indices from index 0 with base vertex 0, so each group's buffers hold one
        // self-contained mesh.
        _context.DrawIndexed((uint)buffers.IndexCount, 0, 0);
    }

    /// <summary>
    /// Follows the same map, bind and draw order as the gem path, but sends only a color and a
    /// roughness to the metal shaders.
    /// </summary>
    private void DrawMetalGroup(MaterialSpec material, MaterialDrawBuffers buffers)
    {
        var constants = new PerMaterialConstants
        {
            MaterialColor = MaterialPresets.GetMetalColor(material),
            Roughness = MaterialPresets.GetRoughness(material.Kind)
        };

        MappedSubresource mappedResource = _context!.Map(
            _perMaterialConstantBuffer!,
            0,
            MapMode.WriteDiscard,
            Vortice.Direct3D11.MapFlags.None);
        Marshal.StructureToPtr(constants, mappedResource.DataPointer, false);
        _context.Unmap(_perMaterialConstantBuffer!, 0);

        _context.OMSetBlendState(null);

        _context.IASetInputLayout(_metalInputLayout);
        _context.IASetVertexBuffer(0, buffers.VertexBuffer, VertexPositionNormal.SizeInBytes);
        _context.IASetIndexBuffer(buffers.IndexBuffer, Format.R32_UInt, 0);

        _context.VSSetShader(_metalVertexShader!);
        _context.PSSetConstantBuffer(1, _perMaterialConstantBuffer);
        _context.PSSetShader(_metalPixelShader!);

        _context.DrawIndexed((uint)buffers.IndexCount, 0, 0);
    }

    /// <summary>
    /// Owns one mesh's GPU buffers, and Dispose releases both of them.
    /// </summary>
    private sealed class MaterialDrawBuffers
    {
        public ID3D11Buffer VertexBuffer { get; }
        public ID3D11Buffer IndexBuffer { get; }
        public int IndexCount { get; }

        public MaterialDrawBuffers(ID3D11Buffer vertexBuffer, ID3D11Buffer indexBuffer, int indexCount)
        {
            VertexBuffer = vertexBuffer;
            IndexBuffer = indexBuffer;
            IndexCount = indexCount;
        }

        public void Dispose()
        {
            VertexBuffer.Dispose();
            IndexBuffer.Dispose();
        }
    }

    /// <summary>
    /// Ordered from the highest feature level down.
    /// </summary>
    private static readonly FeatureLevel[] FeatureLevels =
    {
        FeatureLevel.Level_11_1,
        FeatureLevel.Level_11_0
    };

    /// <summary>
    /// Both elements are float3 in vertex buffer slot 0, at offsets 0 and 12.
    /// </summary>
    private static readonly InputElementDescription[] VertexInputElements =
    {
        new("POSITION", 0, Format.R32G32B32_Float, 0, 0),
        new("NORMAL", 0, Format.R32G32B32_Float, 12, 0)
    };

    /// <summary>
    /// Compiles one HLSL entry of the shared post-process shader source into a D3D11 object.
    /// All of these share one cbuffer layout and sampler state; only the entry point differs.
    /// </summary>
    private ID3D11PixelShader CompilePostPixelShader(string entry)
    {
        // The entry name is passed both as entry point and as source name, and the ps_5_0 profile
        // needs shader model 5.
        var bytecode = Compiler.Compile(
            PostProcessShaderSource.Hlsl,
            entry,
            entry,
            "ps_5_0").Span;
        return _device!.CreatePixelShader(bytecode);
    }

    /// <summary>
    /// Laid out like the Win32 POINT and RECT structs, with int fields in native order.
    /// </summary>
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Matches the Win32 RAWINPUTDEVICE layout, with Target as a window handle.
    /// </summary>
    private struct RawInputDevice
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public nint Target;
    }

    /// <summary>
    /// Has the Win32 window procedure signature: window handle, message, wParam and lParam.
    /// </summary>
    private delegate nint RawWndProcDelegate(nint hWnd, uint msg, nint wParam, nint lParam);
}
