using System;
using System.Numerics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace BelroTia.Rendering;

public sealed partial class D3D11HostControl : HwndHost
{
    /// <summary>A WPF size in device pixels at this view's DPI, never below 1.</summary>
    private (int Width, int Height) ToPixels(double width, double height)
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        return (Math.Max(1, (int)Math.Round(width * dpi.DpiScaleX)),
                Math.Max(1, (int)Math.Round(height * dpi.DpiScaleY)));
    }

    /// <summary>
    /// The orbit camera's position. The scene is Z-up: pitch lifts the eye above the XY plane, and
    /// yaw 0 looks from -Y (the front). Growing yaw swings the eye to the screen's left, so a
    /// rightward drag, which grows it, turns the model with the pointer.
    /// </summary>
    private Vector3 ComputeCameraEye()
    {
        float horizontal = _orbitDistance * (float)Math.Cos(_orbitPitch);
        return _orbitTarget + new Vector3(
            -horizontal * (float)Math.Sin(_orbitYaw),
            -horizontal * (float)Math.Cos(_orbitYaw),
            _orbitDistance * (float)Math.Sin(_orbitPitch));
    }

    /// <summary>
    /// The screen's right and up in world space, the same axes CreateLookAt(eye, target, UnitZ)
    /// gives RenderGeometry. Pitch stays short of +-90 degrees, so forward is never along Z.
    /// </summary>
    private (Vector3 Right, Vector3 Up) GetCameraBasis()
    {
        Vector3 forward = Vector3.Normalize(_orbitTarget - ComputeCameraEye());
        Vector3 right = Vector3.Normalize(Vector3.Cross(forward, Vector3.UnitZ));
        return (right, Vector3.Cross(right, forward));
    }

    private static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));

    private void CreateDeviceAndSwapChain(int width, int height)
    {
        // BGRA support lets the B8G8R8A8 back buffer be used; the default adapter is taken.
        D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
            FeatureLevels, out ID3D11Device device, out ID3D11DeviceContext context).CheckError();
        _device = device;
        _context = context;

        // The swap chain has to come from the factory that made the device's adapter.
        using IDXGIDevice dxgiDevice = device.QueryInterface<IDXGIDevice>();
        using IDXGIAdapter adapter = dxgiDevice.GetAdapter();
        using IDXGIFactory2 factory = adapter.GetParent<IDXGIFactory2>();
        // Two buffers in B8G8R8A8_UNorm, the values OnSizeChanged passes to ResizeBuffers.
        _swapChain = factory.CreateSwapChainForHwnd(device, _childHwnd, new SwapChainDescription1
        {
            Width = (uint)width,
            Height = (uint)height,
            Format = Format.B8G8R8A8_UNorm,
            BufferCount = 2,
            BufferUsage = Usage.RenderTargetOutput,
            SampleDescription = new SampleDescription(1, 0),
            SwapEffect = SwapEffect.FlipDiscard,
            Scaling = Scaling.Stretch,
            AlphaMode = AlphaMode.Ignore,
        });

        CreateSizeDependentResources(width, height);
    }
}
