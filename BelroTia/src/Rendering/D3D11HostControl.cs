/*
 * Hosts a Direct3D 11 view inside WPF through a native child window, and turns raw mouse input
 * into orbit, pan and zoom of a camera around loaded geometry. BuildWindowCore creates and
 * subclasses the child window, registers it for raw mouse input, builds the device and shader
 * pipeline, and hooks per-frame rendering; DestroyWindowCore undoes these steps and releases every
 * GPU resource. WM_INPUT messages flow from ChildWndProc into HandleRawInput, which updates the
 * shared orbit fields that the renderer reads. The public setters share one rule: any change that
 * alters the image sets _accumulatedFrames to 0, so progressive accumulation restarts. Geometry,
 * environment and sky loaders need the device first, so they only take effect after
 * BuildWindowCore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace BelroTia.Rendering;

public sealed partial class D3D11HostControl : HwndHost
{
    /// <summary>
    /// Window styles for the hosted child: a visible child that clips its own children and
    /// overlapping siblings out of its painting.
    /// </summary>
    private const int WsChild = 0x40000000;
    private const int WsVisible = 0x10000000;
    private const int WsClipChildren = 0x02000000;
    private const int WsClipSiblings = 0x04000000;
    /// <summary>
    /// GetAncestor flag for the root window, used by IsPointerOverView to accept hits on the
    /// top-level window.
    /// </summary>
    private const uint GaRoot = 2;
    /// <summary>
    /// Index passed to SetWindowLongPtr to swap the child's window procedure.
    /// </summary>
    private const int GwlpWndProc = -4;

    /// <summary>
    /// Kept in a field so the delegate stays reachable while the native window holds a function
    /// pointer to it; a collected delegate would leave that pointer dangling.
    /// </summary>
    private RawWndProcDelegate? _childWndProcDelegate;
    /// <summary>
    /// Window procedure that was in place before subclassing; every message is forwarded to it, and
    /// DestroyWindowCore puts it back.
    /// </summary>
    private nint _originalChildWndProc = IntPtr.Zero;
    private nint _childHwnd;

    // Raw Input constants
    private const int WmInput = 0x00FF;
    private const uint RidInput = 0x10000003;
    private const uint RidevInputSink = 0x00000100;
    private const ushort HidUsagePageGeneric = 0x01;
    private const ushort HidUsageGenericMouse = 0x02;
    private const uint RimTypeMouse = 0;
    /// <summary>
    /// Header size handed to GetRawInputData; the mouse offsets below count from the start of the
    /// buffer, so they begin at this value.
    /// </summary>
    private const uint RawInputHeaderSize = 24;
    private const int RawMouseButtonFlagsOffset = 28;
    private const int RawMouseButtonDataOffset = 30;
    private const int RawMouseLastXOffset = 36;
    private const int RawMouseLastYOffset = 40;
    // usFlags opens RAWMOUSE; MOUSE_MOVE_ABSOLUTE marks lLastX/lLastY as positions, not motion.
    private const int RawMouseFlagsOffset = 24;
    private const ushort MouseMoveAbsolute = 0x0001;
    private const ushort RiMouseRightButtonDown = 0x0004;
    private const ushort RiMouseRightButtonUp = 0x0008;
    private const ushort RiMouseMiddleButtonDown = 0x0010;
    private const ushort RiMouseMiddleButtonUp = 0x0020;
    private const ushort RiMouseWheel = 0x0400;

    /// <summary>
    /// Device and context are created in BuildWindowCore and set back to null in DestroyWindowCore;
    /// the loaders test them to tell whether the view is ready.
    /// </summary>
    private Vortice.Direct3D11.ID3D11Device? _device;
    private Vortice.Direct3D11.ID3D11DeviceContext? _context;
    private IDXGISwapChain1? _swapChain;
    private ID3D11Texture2D? _swapChainBackBuffer;
    private int _sampleQuality;
    private ID3D11Texture2D? _msaaColorTexture;
    private ID3D11RenderTargetView? _msaaRenderTargetView;
    private ID3D11Texture2D? _depthStencilTexture;
    private ID3D11DepthStencilView? _depthStencilView;
    private ID3D11RasterizerState? _rasterizerState;
    private ID3D11VertexShader? _diamondVertexShader;
    private ID3D11PixelShader? _diamondPixelShader;
    private ID3D11InputLayout? _diamondInputLayout;
    private ID3D11VertexShader? _metalVertexShader;
    private ID3D11PixelShader? _metalPixelShader;
    private ID3D11InputLayout? _metalInputLayout;
    private ID3D11VertexShader? _backgroundVertexShader;
    private ID3D11PixelShader? _backgroundPixelShader;
    private ID3D11Buffer? _backgroundConstantBuffer;
    private ID3D11DepthStencilState? _noDepthState;
    private ID3D11DepthStencilState? _depthTestOnlyState;
    private ID3D11SamplerState? _skySampler;
    private ID3D11Texture2D? _skyTexture;
    private ID3D11ShaderResourceView? _skyTextureView;
    private ID3D11Texture2D? _captureStagingTexture;
    /// <summary>
    /// Timestamp of the previous frame.
    /// </summary>
    private double _lastFrameSeconds;

    private ID3D11Buffer? _perFrameConstantBuffer;
    private ID3D11Buffer? _perMaterialConstantBuffer;
    private ID3D11Buffer? _sceneConstantBuffer;
    /// <summary>
    /// Structured buffers and views that make up the uploaded ray tracing scene;
    /// ReleaseRayTracingScene frees them as a set.
    /// </summary>
    private ID3D11Buffer? _bvhNodeBuffer;
    private ID3D11ShaderResourceView? _bvhNodeView;
    private ID3D11Buffer? _sceneTriangleBuffer;
    private ID3D11ShaderResourceView? _sceneTriangleView;
    private ID3D11Buffer? _sceneMaterialBuffer;
    private ID3D11ShaderResourceView? _sceneMaterialView;
    private ID3D11Buffer? _sceneNormalBuffer;
    private ID3D11ShaderResourceView? _sceneNormalView;
    private ID3D11Texture2D? _resolvedTexture;
    private ID3D11ShaderResourceView? _resolvedView;
    private ID3D11Texture2D? _accumulationTexture;
    private ID3D11RenderTargetView? _accumulationTargetView;
    private ID3D11ShaderResourceView? _accumulationView;
    private ID3D11RenderTargetView? _backBufferTargetView;
    private ID3D11BlendState? _accumulateBlendState;
    private ID3D11VertexShader? _postVertexShader;
    private ID3D11PixelShader? _copyPixelShader;
    private ID3D11PixelShader? _resolveMultisampledPixelShader;
    private ID3D11PixelShader? _resolveSinglePixelShader;
    private ID3D11ShaderResourceView? _msaaColorView;
    private ID3D11RenderTargetView? _resolvedTargetView;
    private ID3D11PixelShader? _bloomPrefilterPixelShader;
    private ID3D11PixelShader? _downsamplePixelShader;
    private ID3D11PixelShader? _upsamplePixelShader;
    private ID3D11PixelShader? _compositePixelShader;
    private ID3D11BlendState? _additiveBlendState;
    private ID3D11SamplerState? _linearClampSampler;
    private ID3D11Buffer? _postConstantBuffer;
    private const int BloomLevels = 5;
    private const float BloomThreshold = 1.0f;

    private EnvironmentMap? _environment;
    private ID3D11SamplerState? _environmentSampler;
    /// <summary>
    /// Count of frames blended into the progressive image; zero means the next frame starts
    /// accumulation over.
    /// </summary>
    private int _accumulatedFrames;
    private Vector3 _lastFrameEye;
    private Vector3 _lastFrameTarget;
    private long _backgroundSignature;
    /// <summary>
    /// Raised when a quality change alters render scale or MSAA sample count.
    /// </summary>
    private bool _sizeResourcesStale;
    /// <summary>
    /// 16-bit float per channel, so scene colours can go above 1.0 before tone mapping.
    /// </summary>
    private const Format SceneFormat = Format.R16G16B16A16_Float;

    private Vector3 _boundsCenter;
    private Vector3 _orbitTarget;
    private float _orbitYaw;
    private const float MaxPitch = 1.55334f;
    private const float OrbitSensitivity = 0.006f;
    private const float PanSensitivity = 0.0015f;
    private bool _isOrbiting;
    /// <summary>
    /// Last absolute mouse position, in screen units, used to turn absolute packets into motion;
    /// _hasAbsolutePosition is false until the first such packet arrives.
    /// </summary>
    private int _lastAbsoluteX, _lastAbsoluteY;
    private bool _hasAbsolutePosition;
    private bool _isPanning;
    /// <summary>
    /// Set once the camera has been framed on geometry, so later LoadGeometry calls keep the user's
    /// view.
    /// </summary>
    private bool _hasFramedCamera;
    private float _environmentRotationDegrees = -102f;

    [DllImport("user32.dll", EntryPoint = "CreateWindowEx", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(int dwExStyle, string lpClassName, string lpWindowName, int dwStyle, int x, int y, int nWidth, int nHeight, nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

    [DllImport("user32.dll", EntryPoint = "DestroyWindow", SetLastError = true)]
    private static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll", EntryPoint = "ScreenToClient")]
    private static extern bool ScreenToClient(nint hWnd, ref NativePoint point);

    [DllImport("user32.dll", EntryPoint = "GetClientRect")]
    private static extern bool GetClientRect(nint hWnd, out NativeRect rect);

    [DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
    private static extern nint WindowFromPoint(NativePoint point);

    [DllImport("user32.dll", EntryPoint = "GetAncestor")]
    private static extern nint GetAncestor(nint hWnd, uint flags);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);

    [DllImport("user32.dll", EntryPoint = "CallWindowProc")]
    private static extern nint CallWindowProc(nint lpPrevWndFunc, nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "RegisterRawInputDevices", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RawInputDevice[] devices, uint numDevices, uint size);

    [DllImport("user32.dll", EntryPoint = "GetRawInputData")]
    private static extern uint GetRawInputData(nint hRawInput, uint command, nint data, ref uint size, uint headerSize);

    public Vector3 ModelCenter => _boundsCenter;
    public float ModelRadius => _boundsRadius;
    public bool AutoOrbit { get; set; }

    public float StartYaw { get; set; }
    public bool AutoOrbitReverse { get; set; }
    public event Action<double>? FrameTick;
    public Action<nint, int, int, int>? FrameCaptured { get; set; }
    /// <summary>
    /// Switching rendering mode invalidates the accumulated image.
    /// </summary>
    public bool RayTracing
    {
        get
        {
            return _rayTracing;
        }

        set
        {
            _rayTracing = value;
            _accumulatedFrames = 0;
        }
    }

    public RenderQuality Quality
    {
        get
        {
            return _quality;
        }

        // Looks up the settings for the new level and sets the stale flag only when render scale
        // or MSAA sample count differ from the current settings; a change that keeps both leaves
        // the flag untouched but still restarts accumulation.
        set
        {
            var settings = RenderQualitySettings.For(value);
            if (settings.RenderScale != _qualitySettings.RenderScale || settings.MsaaSamples != _qualitySettings.MsaaSamples)
            {
                _sizeResourcesStale = true;
            }

            _quality = value;
            _qualitySettings = settings;
            _accumulatedFrames = 0;
        }
    }

    public float Exposure
    {
        get
        {
            return _exposure;
        }

        set
        {
            _exposure = value;
            _accumulatedFrames = 0;
        }
    }

    public float BloomStrength
    {
        get
        {
            return _bloomStrength;
        }

        set
        {
            _bloomStrength = value;
            _accumulatedFrames = 0;
        }
    }

    public float EnvironmentRotationDegrees
    {
        get
        {
            return _environmentRotationDegrees;
        }

        set
        {
            _environmentRotationDegrees = value;
            _accumulatedFrames = 0;
        }
    }

    public CameraState Camera
    {
        get => new(_orbitTarget, _orbitDistance, _orbitYaw, _orbitPitch);
        // Distance is clamped to 0.01 to 50 times the model radius and pitch to plus or minus
        // MaxPitch; target and yaw are taken as given. For a radius of 2, a requested distance of
        // 500 becomes 100.
        set
        {
            _orbitTarget = value.Target;
            _orbitDistance = Clamp(value.Distance, _boundsRadius * 0.01f, _boundsRadius * 50f);
            _orbitYaw = value.Yaw;
            _orbitPitch = Clamp(value.Pitch, -MaxPitch, MaxPitch);
        }
    }

    /// <summary>
    /// Returns null on success or the exception message; an index outside BuiltIns throws inside
    /// the try and comes back as a message.
    /// </summary>
    public string? SetBuiltInEnvironment(int index)
    {
        try
        {
            return ReplaceEnvironment(EnvironmentMap.LoadBuiltInImage(EnvironmentMap.BuiltIns[index]));
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    public string? LoadEnvironmentFile(string path)
    {
        try
        {
            return ReplaceEnvironment(EnvironmentMap.LoadImageFile(path));
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// The new map is built before the old one is disposed, so if Create throws, the current
    /// environment stays in use and the caller gets the message.
    /// </summary>
    private string? ReplaceEnvironment(HdrImage image)
    {
        if (_device is not { } device || _context is not { } context)
        {
            return "The 3D view isn't ready yet.";
        }

        var environment = EnvironmentMap.Create(device, context, image);
        _environment?.Dispose();
        _environment = environment;
        _accumulatedFrames = 0;
        return null;
    }

    /// <summary>
    /// Returns null on success or an error message. Images larger than 8192 on a side are scaled
    /// down uniformly: a 16384 by 8192 image gets scale 0.5 and becomes 8192 by 4096.
    /// </summary>
    public string LoadSkyImage(string path)
    {
        if (_device == null)
        {
            return "The 3D view isn't ready yet.";
        }

        try
        {
            BitmapSource source = BitmapDecoder.Create(
                new Uri(path),
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad).Frames[0];
            if (source.PixelWidth > 8192 || source.PixelHeight > 8192)
            {
                double scale = 8192.0 / Math.Max(source.PixelWidth, source.PixelHeight);
                source = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            }
            // Converting to Bgra32 gives exactly 4 bytes per pixel, which matches the B8G8R8A8
            // texture format and the stride of width times 4.
            FormatConvertedBitmap image = new(source, PixelFormats.Bgra32, null, 0);
            int width = image.PixelWidth, height = image.PixelHeight;
            int stride = width * 4;
            byte[] pixels = new byte[stride * height];
            image.CopyPixels(pixels, stride, 0);
            var description = new Texture2DDescription
            {
                Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource
            };
            // The pixel array is pinned so its address stays fixed while CreateTexture2D copies
            // from it; the handle is freed even when creation throws.
            GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                var data = new SubresourceData(pin.AddrOfPinnedObject(), (uint)stride);
                ID3D11Texture2D texture = _device.CreateTexture2D(description, new[] { data });
                // The old view is disposed before the texture it refers to, and the swap happens
                // only after the new texture exists.
                _skyTextureView?.Dispose();
                _skyTexture?.Dispose();
                _skyTexture = texture;
                _skyTextureView = _device.CreateShaderResourceView(texture);
                _accumulatedFrames = 0;
            }
            finally
            {
                pin.Free();
            }
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Does nothing before the device exists. Old draw buffers are disposed first. Groups with no
    /// positions or no indices get no buffers and add nothing to the bounds. Each kept group must
    /// have a normal for every position.
    /// </summary>
    public void LoadGeometry(IReadOnlyList<MaterialGeometry> materialGroups)
    {
        if (_device == null)
        {
            return;
        }

        foreach (var buffers in _materialBuffers.Values)
        {
            buffers.Dispose();
        }

        _materialBuffers.Clear();

        // Bounds cover the positions of all non-empty groups; hasBounds makes the first position
        // seed both min and max instead of the zero vector.
        Vector3 min = Vector3.Zero, max = Vector3.Zero;
        bool hasBounds = false;
        foreach (var group in materialGroups)
        {
            if (group.Positions.Count == 0 || group.Indices.Count == 0)
            {
                continue;
            }

            var vertices = new VertexPositionNormal[group.Positions.Count];
            for (int i = 0; i < group.Positions.Count; i++)
            {
                vertices[i] = new VertexPositionNormal(group.Positions[i], group.Normals[i]);
                if (!hasBounds)
                {
                    min = max = group.Positions[i];
                    hasBounds = true;
                }
                else
                {
                    min = Vector3.Min(min, group.Positions[i]);
                    max = Vector3.Max(max, group.Positions[i]);
                }
            }

            ID3D11Buffer vertexBuffer = _device.CreateBuffer<VertexPositionNormal>(vertices, BindFlags.VertexBuffer);
            ID3D11Buffer indexBuffer = _device.CreateBuffer<int>(group.Indices.ToArray(), BindFlags.IndexBuffer);
            // Draw buffers are keyed by material; the index count is stored for drawing.
            _materialBuffers[group.Material] = new MaterialDrawBuffers(vertexBuffer, indexBuffer, group.Indices.Count);
        }

        // The ray tracing scene is rebuilt from every group, including empty ones, and
        // accumulation restarts even when no bounds were found.
        UploadRayTracingScene(RayTracingScene.Build(materialGroups));
        _accumulatedFrames = 0;

        if (!hasBounds)
        {
            return;
        }

        // Center is the box midpoint and radius is half the diagonal: min (0,0,0) and max (2,2,1)
        // give center (1,1,0.5) and radius 1.5. The 0.001 floor keeps a single-point model from
        // producing a zero radius, which would collapse the zoom clamp range.
        _boundsCenter = (min + max) * 0.5f;
        _boundsRadius = Math.Max(0.001f, (max - min).Length() * 0.5f);
        // Only the first geometry with bounds frames the camera from StartYaw and StartPitch;
        // later loads keep the current view.
        if (!_hasFramedCamera)
        {
            _orbitTarget = _boundsCenter;
            _orbitDistance = _boundsRadius * FramingDistanceFactor;
            _orbitYaw = StartYaw;
            _orbitPitch = Clamp(StartPitch, -MaxPitch, MaxPitch);
            _hasFramedCamera = true;
        }
    }

    /// <summary>
    /// Frees the previous scene first, so a null scene or a missing device leaves no scene bound at
    /// all. Each array becomes an immutable structured buffer with its element size as stride;
    /// materials are Vector4, 16 bytes each.
    /// </summary>
    private void UploadRayTracingScene(RayTracingScene scene)
    {
        ReleaseRayTracingScene();
        if (scene == null || _device == null)
        {
            return;
        }

        _bvhNodeBuffer = _device.CreateBuffer<RayTracingScene.GpuNode>(scene.Nodes, BindFlags.ShaderResource, ResourceUsage.Immutable, CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, 0, RayTracingScene.GpuNode.SizeInBytes);
        _sceneTriangleBuffer = _device.CreateBuffer<RayTracingScene.GpuTriangle>(scene.Triangles, BindFlags.ShaderResource, ResourceUsage.Immutable, CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, 0, RayTracingScene.GpuTriangle.SizeInBytes);
        _sceneMaterialBuffer = _device.CreateBuffer<Vector4>(scene.Materials, BindFlags.ShaderResource, ResourceUsage.Immutable, CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, 0, 16);
        _sceneNormalBuffer = _device.CreateBuffer<RayTracingScene.GpuTriangleNormals>(scene.TriangleNormals, BindFlags.ShaderResource, ResourceUsage.Immutable, CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, 0, RayTracingScene.GpuTriangleNormals.SizeInBytes);
        _bvhNodeView = _device.CreateShaderResourceView(_bvhNodeBuffer);
        _sceneTriangleView = _device.CreateShaderResourceView(_sceneTriangleBuffer);
        _sceneMaterialView = _device.CreateShaderResourceView(_sceneMaterialBuffer);
        _sceneNormalView = _device.CreateShaderResourceView(_sceneNormalBuffer);
    }

    /// <summary>
    /// Aims at the sphere's center at the framing distance for its radius, floored at 0.0001 and
    /// clamped to the same range as zoom; yaw and pitch are kept.
    /// </summary>
    public void FrameSphere(Vector3 center, float radius)
    {
        _orbitTarget = center;
        _orbitDistance = Clamp(
            Math.Max(radius, 0.0001f) * FramingDistanceFactor,
            _boundsRadius * 0.01f,
            _boundsRadius * 50f);
    }

    /// <summary>False if the view has no window, the cursor position can't be read, or the cursor is outside the view's client area.</summary>
    public bool TryGetCursorInFrame(int frameWidth, int frameHeight, out int x, out int y)
    {
        // Outputs are zeroed first so every false return leaves x and y at 0.
        x = y = 0;
        if (_childHwnd == IntPtr.Zero
            || !GetCursorPos(out NativePoint cursor)
            || !ScreenToClient(_childHwnd, ref cursor)
            || !GetClientRect(_childHwnd, out NativeRect client))
        {
            return false;
        }

        int width = client.Right - client.Left, height = client.Bottom - client.Top;
        if (width <= 0 || height <= 0 || cursor.X < 0 || cursor.Y < 0 || cursor.X >= width || cursor.Y >= height)
        {
            return false;
        }

        // Scales client pixels to frame pixels with integer division: cursor x 400 in an 800-wide
        // client over a 1600-wide frame gives 800.
        x = cursor.X * frameWidth / width;
        y = cursor.Y * frameHeight / height;
        return true;
    }

    /// <summary>
    /// True once at least one non-empty material group has draw buffers.
    /// </summary>
    public bool HasGeometry => _materialBuffers.Count > 0;

    /// <summary>
    /// Progressive rendering settles after the quality's accumulated frame count; otherwise a
    /// single frame is enough.
    /// </summary>
    public bool IsSettled => _accumulatedFrames >= (IsProgressive ? _qualitySettings.AccumulatedFrames : 1);

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        // Initial size of the child window in device pixels.
        var (width, height) = ToPixels(ActualWidth, ActualHeight);

        _childHwnd = CreateWindowEx(
            0,
            "static",
            string.Empty,
            WsChild | WsVisible | WsClipChildren | WsClipSiblings,
            0,
            0,
            width,
            height,
            hwndParent.Handle,
            IntPtr.Zero,
            IntPtr.Zero,
            IntPtr.Zero);

        // Subclassing, raw input registration and the device all need the window handle, so
        // creation failure stops here.
        if (_childHwnd == IntPtr.Zero)
        {
            throw new InvalidOperationException("Failed to create the child window that hosts Direct3D.");
        }

        // Subclass the child window so WM_INPUT reaches ChildWndProc before the original window procedure.
        _childWndProcDelegate = ChildWndProc;
        var procPtr = Marshal.GetFunctionPointerForDelegate(_childWndProcDelegate);
        _originalChildWndProc = SetWindowLongPtr(_childHwnd, GwlpWndProc, procPtr);

        RawInputDevice[] rawDevices = new[]
        {
            new RawInputDevice
            {
                UsagePage = HidUsagePageGeneric,
                Usage = HidUsageGenericMouse,
                Flags = 0, // no background mouse capture; input arrives only while the window is in the foreground
                Target = _childHwnd
            }
        };
        // Raw mouse input is delivered as WM_INPUT to the child window, which the subclassed
        // procedure intercepts.
        RegisterRawInputDevices(rawDevices, 1, (uint)Marshal.SizeOf<RawInputDevice>());

        CreateDeviceAndSwapChain(width, height);

        CreateShaderPipeline();

        // Render and resize hooks are attached only after the device and pipeline exist, so the
        // first frame finds them ready.
        CompositionTarget.Rendering += OnCompositionTargetRendering;
        SizeChanged += OnSizeChanged;

        return new HandleRef(this, _childHwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        // Unhooks rendering first so no frame runs against resources that are about to be
        // disposed.
        CompositionTarget.Rendering -= OnCompositionTargetRendering;
        SizeChanged -= OnSizeChanged;

        if (_originalChildWndProc != IntPtr.Zero)
        {
            // Puts the original procedure back before the window is destroyed, so no message
            // reaches ChildWndProc after teardown.
            SetWindowLongPtr(hwnd.Handle, GwlpWndProc, _originalChildWndProc);
        }

        foreach (var buffers in _materialBuffers.Values)
        {
            buffers.Dispose();
        }

        _materialBuffers.Clear();

        _perFrameConstantBuffer?.Dispose();
        _perMaterialConstantBuffer?.Dispose();
        _sceneConstantBuffer?.Dispose();
        ReleaseRayTracingScene();
        _accumulateBlendState?.Dispose();
        _postVertexShader?.Dispose();
        _copyPixelShader?.Dispose();
        _resolveMultisampledPixelShader?.Dispose();
        _resolveSinglePixelShader?.Dispose();
        _bloomPrefilterPixelShader?.Dispose();
        _downsamplePixelShader?.Dispose();
        _upsamplePixelShader?.Dispose();
        _compositePixelShader?.Dispose();
        _additiveBlendState?.Dispose();
        _linearClampSampler?.Dispose();
        _postConstantBuffer?.Dispose();
        _environment?.Dispose();
        _environmentSampler?.Dispose();
        _diamondInputLayout?.Dispose();
        _diamondVertexShader?.Dispose();
        _diamondPixelShader?.Dispose();
        _metalInputLayout?.Dispose();
        _metalVertexShader?.Dispose();
        _metalPixelShader?.Dispose();
        _backgroundVertexShader?.Dispose();
        _backgroundPixelShader?.Dispose();
        _backgroundConstantBuffer?.Dispose();
        _noDepthState?.Dispose();
        _depthTestOnlyState?.Dispose();
        _skySampler?.Dispose();
        _skyTextureView?.Dispose();
        _skyTexture?.Dispose();
        _rasterizerState?.Dispose();
        // Size-dependent resources are released before the swap chain, and the context before the
        // device; the fields are then nulled so loaders see the view as not ready.
        ReleaseSizeDependentResources();
        _swapChain?.Dispose();
        _swapChain = null;
        _context?.Dispose();
        _device?.Dispose();
        _context = null;
        _device = null;

        DestroyWindow(hwnd.Handle);
    }

    /// <summary>
    /// Reads WM_INPUT and then forwards every message, WM_INPUT included, to the original window
    /// procedure so its normal handling still runs.
    /// </summary>
    private nint ChildWndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == WmInput)
        {
            HandleRawInput(lParam);
        }

        return CallWindowProc(_originalChildWndProc, hWnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Queries the payload size with a null buffer first, then reads into an unmanaged buffer of
    /// that size; a size mismatch or a non-mouse packet is ignored. Button edges start and stop
    /// orbit or pan, the wheel zooms, and motion moves the camera.
    /// </summary>
    private void HandleRawInput(IntPtr hRawInput)
    {
        uint size = 0;
        GetRawInputData(hRawInput, RidInput, IntPtr.Zero, ref size, RawInputHeaderSize);
        if (size == 0)
        {
            return;
        }

        IntPtr buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (GetRawInputData(hRawInput, RidInput, buffer, ref size, RawInputHeaderSize) != size)
            {
                return;
            }

            // The first field of the header is the device type.
            if ((uint)Marshal.ReadInt32(buffer, 0) != RimTypeMouse)
            {
                return;
            }

            ushort buttonFlags = (ushort)Marshal.ReadInt16(buffer, RawMouseButtonFlagsOffset);
            int lastX = Marshal.ReadInt32(buffer, RawMouseLastXOffset);
            int lastY = Marshal.ReadInt32(buffer, RawMouseLastYOffset);
            // With absolute packets, a value of 32768 on a 1920-wide screen maps to x 960; if the
            // previous x was 900 the motion is 60. The first absolute packet only records the
            // position and yields no motion.
            if ((Marshal.ReadInt16(buffer, RawMouseFlagsOffset) & MouseMoveAbsolute) != 0)
            {
                // Remote desktop and virtual machines send positions from 0 to 65535 across the
                // screen: the motion is the change since the previous packet, in screen units.
                int x = (int)(lastX * SystemParameters.PrimaryScreenWidth / 65535);
                int y = (int)(lastY * SystemParameters.PrimaryScreenHeight / 65535);
                (lastX, lastY) = _hasAbsolutePosition ? (x - _lastAbsoluteX, y - _lastAbsoluteY) : (0, 0);
                (_lastAbsoluteX, _lastAbsoluteY, _hasAbsolutePosition) = (x, y, true);
            }

            // Presses and wheel zoom count only when the cursor is over the view; releases always
            // count, so letting go outside the view still ends orbit or pan.
            bool cursorInView = IsPointerOverView();

            if ((buttonFlags & RiMouseRightButtonDown) != 0 && cursorInView) _isOrbiting = true;
            if ((buttonFlags & RiMouseRightButtonUp) != 0) _isOrbiting = false;
            if ((buttonFlags & RiMouseMiddleButtonDown) != 0 && cursorInView) _isPanning = true;
            if ((buttonFlags & RiMouseMiddleButtonUp) != 0) _isPanning = false;

            if ((buttonFlags & RiMouseWheel) != 0 && cursorInView)
            {
                short wheelData = Marshal.ReadInt16(buffer, RawMouseButtonDataOffset);
                // Each 120 units of wheel data multiply distance by 0.9: +120 gives 0.9 (closer),
                // -240 gives about 1.23 (farther). The result is clamped to 0.01 to 50 times the
                // model radius.
                float zoomFactor = (float)Math.Pow(0.9, wheelData / 120.0);
                _orbitDistance = Clamp(_orbitDistance * zoomFactor, _boundsRadius * 0.01f, _boundsRadius * 50f);
            }

            // Packets without motion stop here, after button and wheel state has been applied.
            if (lastX == 0 && lastY == 0)
            {
                return;
            }

            // Orbit wins when both buttons are held. A motion of 100 counts turns yaw by 0.6
            // radians; pitch is clamped to plus or minus MaxPitch.
            if (_isOrbiting)
            {
                _orbitYaw += lastX * OrbitSensitivity;
                _orbitPitch = Clamp(_orbitPitch + lastY * OrbitSensitivity, -MaxPitch, MaxPitch);
            }
            else if (_isPanning)
            {
                var (right, up) = GetCameraBasis();
                // Pan speed grows with distance: at distance 10 each count moves 0.015 units, so a
                // motion of 20 shifts the target by 0.3 along the camera's right axis, opposite to
                // the mouse.
                float panScale = _orbitDistance * PanSensitivity;

                _orbitTarget -= right * (lastX * panScale);
                _orbitTarget += up * (lastY * panScale);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Each field is nulled after disposal so repeated calls are harmless and a failed upload
    /// leaves no stale references.
    /// </summary>
    private void ReleaseRayTracingScene()
    {
        _bvhNodeView?.Dispose();
        _bvhNodeView = null;
        _sceneTriangleView?.Dispose();
        _sceneTriangleView = null;
        _sceneMaterialView?.Dispose();
        _sceneMaterialView = null;
        _bvhNodeBuffer?.Dispose();
        _bvhNodeBuffer = null;
        _sceneTriangleBuffer?.Dispose();
        _sceneTriangleBuffer = null;
        _sceneMaterialBuffer?.Dispose();
        _sceneMaterialBuffer = null;
        _sceneNormalView?.Dispose();
        _sceneNormalView = null;
        _sceneNormalBuffer?.Dispose();
        _sceneNormalBuffer = null;
    }

    /// <summary>
    /// Besides the client-area bounds check, the window under the cursor must be the child or its
    /// root window, so a window overlapping the view makes this false.
    /// </summary>
    private bool IsPointerOverView()
    {
        NativePoint cursor;
        if (_childHwnd == IntPtr.Zero || !GetCursorPos(out cursor))
        {
            return false;
        }

        NativePoint localCursor = cursor;
        NativeRect clientRect;
        if (!ScreenToClient(_childHwnd, ref localCursor) ||
            !GetClientRect(_childHwnd, out clientRect) ||
            localCursor.X < clientRect.Left ||
            localCursor.Y < clientRect.Top ||
            localCursor.X >= clientRect.Right ||
            localCursor.Y >= clientRect.Bottom)
        {
            return false;
        }

        IntPtr hwndUnderCursor = WindowFromPoint(cursor);
        return hwndUnderCursor == _childHwnd || hwndUnderCursor == GetAncestor(_childHwnd, GaRoot);
    }
}
