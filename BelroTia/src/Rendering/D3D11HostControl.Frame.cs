/*
 * Manages the size-dependent render targets of a Direct3D 11 host and draws each frame from them.
 * CreateSizeDependentResources and ReleaseSizeDependentResources build and tear down the textures,
 * and a resize or a stale flag runs them again. The per-tick handler advances time and resets
 * progressive accumulation when the camera or background changes. It then draws the background and
 * geometry into the multisampled target, resolves it, blends it into a running average, runs a
 * bloom down/up chain and composites onto the swap-chain back buffer. An optional capture reads
 * that back buffer before Present.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System;
using System.Collections.Generic;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace BelroTia.Rendering;

public sealed partial class D3D11HostControl : HwndHost
{
    /// <summary>
    /// Must run only after ReleaseSizeDependentResources (or on empty fields), because it
    /// overwrites every resource field without disposing what was there.
    /// </summary>
    private void CreateSizeDependentResources(int windowWidth, int windowHeight)
    {
        _swapChainBackBuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0);
        _windowWidth = windowWidth;
        _windowHeight = windowHeight;

        // Render size is the window size times RenderScale, clamped to at least 1; for example
        // 1920 x 1080 at scale 0.5 gives 960 x 540.
        _renderWidth = Math.Max(1, (int)Math.Round(windowWidth * _qualitySettings.RenderScale));
        _renderHeight = Math.Max(1, (int)Math.Round(windowHeight * _qualitySettings.RenderScale));
        int sceneW = _renderWidth;
        int sceneH = _renderHeight;

        // Tries the requested sample count and then halves it until it finds one the device
        // supports for SceneFormat, taking the highest quality level. For example, 8 unsupported
        // and 4 with 17 levels gives count 4, quality 16. If none is supported it stays at 1/0.
        _sampleCount = 1;
        _sampleQuality = 0;
        for (int sc = _qualitySettings.MsaaSamples; sc > 1; sc /= 2)
        {
            int qualityLevels = (int)_device.CheckMultisampleQualityLevels(SceneFormat, (uint)sc);
            if (qualityLevels > 0) { _sampleCount = sc; _sampleQuality = qualityLevels - 1; break; }
        }
        // Clearing the flag here stops the per-tick handler from rebuilding again on the next
        // frame.
        _sizeResourcesStale = false;

        var sampleDescription = new SampleDescription((uint)_sampleCount, (uint)_sampleQuality);
        var msaaTextureDescription = new Texture2DDescription
        {
            Width = (uint)sceneW,
            Height = (uint)sceneH,
            MipLevels = 1,
            ArraySize = 1,
            Format = SceneFormat,
            SampleDescription = sampleDescription,
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
        };
        _msaaColorTexture = _device.CreateTexture2D(msaaTextureDescription);
        _msaaColorView = _device.CreateShaderResourceView(_msaaColorTexture);
        _msaaRenderTargetView = _device.CreateRenderTargetView(_msaaColorTexture);

        // Depth uses the same sample description as the colour target because the two are bound
        // together as one output-merger pair.
        var depthDescription = new Texture2DDescription
        {
            Width = (uint)sceneW,
            Height = (uint)sceneH,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.D32_Float,
            SampleDescription = sampleDescription,
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.DepthStencil
        };
        _depthStencilTexture = _device.CreateTexture2D(depthDescription);
        _depthStencilView = _device.CreateDepthStencilView(_depthStencilTexture);

        // The resolved and accumulation textures are single-sampled at render size. The
        // accumulation texture reuses this description so the two can be averaged texel for texel.
        var resolvedDescription = new Texture2DDescription
        {
            Width = (uint)sceneW,
            Height = (uint)sceneH,
            MipLevels = 1,
            ArraySize = 1,
            Format = SceneFormat,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
        };
        _resolvedTexture = _device.CreateTexture2D(resolvedDescription);
        _resolvedView = _device.CreateShaderResourceView(_resolvedTexture);
        _resolvedTargetView = _device.CreateRenderTargetView(_resolvedTexture);

        _accumulationTexture = _device.CreateTexture2D(resolvedDescription);
        _accumulationTargetView = _device.CreateRenderTargetView(_accumulationTexture);
        _accumulationView = _device.CreateShaderResourceView(_accumulationTexture);

        _backBufferTargetView = _device.CreateRenderTargetView(_swapChainBackBuffer);

        // Each bloom level halves the previous one, starting at half the scene size and never
        // dropping below 1. At 960 x 540, level 0 is 480 x 270 and level 1 is 240 x 135.
        for (int level = 0; level < BloomLevels; level++)
        {
            _bloomWidths[level] = Math.Max(1, sceneW >> (level + 1));
            _bloomHeights[level] = Math.Max(1, sceneH >> (level + 1));
            _bloomTextures[level] = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)_bloomWidths[level],
                Height = (uint)_bloomHeights[level],
                MipLevels = 1,
                ArraySize = 1,
                Format = SceneFormat,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
            });
            _bloomTargets[level] = _device.CreateRenderTargetView(_bloomTextures[level]);
            _bloomViews[level] = _device.CreateShaderResourceView(_bloomTextures[level]);
        }

        // New textures hold no history, so progressive accumulation restarts from the first
        // sample.
        _accumulatedFrames = 0;
    }

    /// <summary>
    /// The null-conditional disposes let this run on a partly built or already released set.
    /// Nulling each field lets the per-tick guard see that resources are gone.
    /// </summary>
    private void ReleaseSizeDependentResources()
    {
        for (int level = 0; level < BloomLevels; level++)
        {
            _bloomViews[level]?.Dispose(); _bloomViews[level] = null;
            _bloomTargets[level]?.Dispose(); _bloomTargets[level] = null;
            _bloomTextures[level]?.Dispose(); _bloomTextures[level] = null;
        }
        // The back-buffer view and the buffer itself must both be released before the swap chain's
        // ResizeBuffers can succeed.
        _backBufferTargetView?.Dispose(); _backBufferTargetView = null;
        _accumulationView?.Dispose(); _accumulationView = null;
        _accumulationTargetView?.Dispose(); _accumulationTargetView = null;
        _accumulationTexture?.Dispose(); _accumulationTexture = null;
        _resolvedView?.Dispose(); _resolvedView = null;
        _resolvedTargetView?.Dispose(); _resolvedTargetView = null;
        _msaaColorView?.Dispose(); _msaaColorView = null;
        _resolvedTexture?.Dispose(); _resolvedTexture = null;
        _msaaRenderTargetView?.Dispose(); _msaaRenderTargetView = null;
        _msaaColorTexture?.Dispose(); _msaaColorTexture = null;
        _depthStencilView?.Dispose(); _depthStencilView = null;
        _depthStencilTexture?.Dispose(); _depthStencilTexture = null;
        // The staging texture is dropped as well, so CaptureFrame rebuilds it at the new size.
        _captureStagingTexture?.Dispose(); _captureStagingTexture = null;
        _swapChainBackBuffer?.Dispose(); _swapChainBackBuffer = null;
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Size changes that arrive before the device and swap chain exist are ignored.
        if (_device == null || _swapChain == null)
        {
            return;
        }

        var (pixelWidth, pixelHeight) = ToPixels(e.NewSize.Width, e.NewSize.Height);
        ReleaseSizeDependentResources();
        // Resizes to two buffers in B8G8R8A8_UNorm, which is also the format CaptureFrame
        // receives.
        _swapChain.ResizeBuffers(2, (uint)pixelWidth, (uint)pixelHeight, Format.B8G8R8A8_UNorm, SwapChainFlags.None);
        CreateSizeDependentResources(pixelWidth, pixelHeight);
    }

    private void OnCompositionTargetRendering(object? sender, EventArgs e)
    {
        // Skips the tick while any resource needed for drawing is missing, for example between
        // release and re-creation.
        if (_context == null || _swapChain == null || _swapChainBackBuffer == null
            || _msaaRenderTargetView == null || _depthStencilView == null)
        {
            return;
        }

        // Another part of the control can mark resources stale. They are then rebuilt at the last
        // window size so that, for example, a new RenderScale or MSAA count takes effect.
        if (_sizeResourcesStale)
        {
            ReleaseSizeDependentResources();
            CreateSizeDependentResources(_windowWidth, _windowHeight);
        }

        // Time advances on every tick, even one that ends up drawing nothing. An auto-orbit
        // therefore keeps moving the eye, and that movement resets accumulation just below.
        AdvanceTime();

        // A moving camera or a new background restarts the accumulation.
        Vector3 cameraEye = ComputeCameraEye();
        if (cameraEye != _lastFrameEye || _orbitTarget != _lastFrameTarget)
        {
            _accumulatedFrames = 0;
            _lastFrameEye = cameraEye;
            _lastFrameTarget = _orbitTarget;
        }
        long backgroundSignature = Background.Signature();
        if (backgroundSignature != _backgroundSignature)
        {
            _accumulatedFrames = 0;
            _backgroundSignature = backgroundSignature;
        }

        // Progressive rendering stops at its sample budget; otherwise one frame is
        // drawn until something changes, unless a capture is requested.
        int frameBudget = IsProgressive ? _qualitySettings.AccumulatedFrames : 1;
        bool wantsCapture = FrameCaptured != null;
        if (_accumulatedFrames >= frameBudget && !wantsCapture)
        {
            return;
        }

        int width = _renderWidth;
        int height = _renderHeight;
        // Scene passes use the render size, not the window size; the composite step scales back up
        // to the window.
        _context.RSSetViewport(new Viewport(width, height));
        _context.RSSetState(_rasterizerState);

        _context.OMSetRenderTargets(_msaaRenderTargetView, _depthStencilView);
        _context.ClearRenderTargetView(_msaaRenderTargetView, ClearColor);
        // Depth clears to 1, the far plane, so any geometry depth passes the test.
        _context.ClearDepthStencilView(_depthStencilView, DepthStencilClearFlags.Depth, 1, 0);

        DrawBackground(width, height);
        // With no material buffers only the background is drawn.
        if (_materialBuffers.Count > 0)
        {
            RenderGeometry(width, height);
        }

        // Resolve MSAA straight into the HDR buffer, average this frame in, then run the
        // bloom chain and composite onto the back buffer.
        ResolveScene(width, height);
        AccumulateAndDisplay(width, height);
        if (wantsCapture)
        {
            // Capture happens after compositing and before Present, so it reads the exact image
            // that will be shown.
            CaptureFrame();
        }
        // Sync interval 1 waits for vertical blank, which limits the tick rate to the display
        // refresh.
        _swapChain.Present(1, PresentFlags.None);
    }

    private void AdvanceTime()
    {
        // The step is capped at 0.1 s so a stall does not make the orbit jump or pass FrameTick a
        // huge delta.
        double now = _frameClock.Elapsed.TotalSeconds;
        double dt = Math.Min(now - _lastFrameSeconds, 0.1);
        _lastFrameSeconds = now;

        // The 0.1-second floor also keeps the division below away from zero.
        if (AutoOrbit && AutoOrbitSecondsPerTurn > 0.1f)
        {
            // One full turn (2π) takes AutoOrbitSecondsPerTurn seconds; at 10 s per turn and dt of
            // 1/60 s the step is about 0.0105 radians.
            float step = (float)(2 * Math.PI * dt / AutoOrbitSecondsPerTurn);
            _orbitYaw += AutoOrbitReverse ? -step : step;
        }

        FrameTick?.Invoke(dt);
    }

    /// <summary>
    /// Fills the multisampled target with a background generated in the shader. It uses no vertex
    /// buffer and no depth writes, so geometry drawn later is not occluded by it.
    /// </summary>
    private void DrawBackground(int width, int height)
    {
        BackgroundSettings settings = Background;
        var constants = default(BackgroundConstants);

        float mode;
        switch (settings.Mode)
        {
            case BackgroundMode.Gradient:
                mode = 1;
                // Sends between 2 and 4 stops; missing stops repeat the last stop, or black when
                // the list is empty. With three stops, Color3 repeats stop 2 and Params.Y is 3.
                // With one stop, Color1 repeats it and Params.Y is 2.
                int stopCount = Math.Max(2, Math.Min(settings.GradientStops.Count, 4));
                Vector3 last = settings.GradientStops.Count > 0
                    ? settings.GradientStops[settings.GradientStops.Count - 1] : Vector3.Zero;
                Vector3 StopAt(int i) => i < settings.GradientStops.Count ? settings.GradientStops[i] : last;
                constants.Color0 = new Vector4(StopAt(0), 1);
                constants.Color1 = new Vector4(StopAt(1), 1);
                constants.Color2 = new Vector4(StopAt(2), 1);
                constants.Color3 = new Vector4(StopAt(3), 1);
                constants.Params.Y = stopCount;
                break;
            case BackgroundMode.Sky:
                // Mode 3 samples the custom sky texture; a custom preset with no texture loaded
                // falls back to mode 2. For presets Params.W carries the enum value, while custom
                // sends 0.
                mode = settings.Sky == SkyPreset.Custom && _skyTextureView != null ? 3 : 2;
                constants.Params.W = settings.Sky == SkyPreset.Custom ? 0 : (int)settings.Sky;
                break;
            default:
                mode = 0;
                constants.Color0 = new Vector4(settings.SolidColor, 1);
                break;
        }
        constants.Params.X = mode;
        // The gradient angle is converted to radians for the shader.
        constants.Params.Z = settings.GradientAngleDegrees * (float)Math.PI / 180f;

        // Camera basis for the background's view rays; the W components carry
        // tan(fov/2), the aspect ratio and the sky rotation.
        Vector3 eye = ComputeCameraEye();
        Vector3 forward = Vector3.Normalize(_orbitTarget - eye);
        var (right, up) = GetCameraBasis();
        // tan(π/8) is half of the 45° vertical field of view that RenderGeometry uses, so
        // background rays match the geometry projection.
        constants.CameraForward = new Vector4(forward, (float)Math.Tan(Math.PI / 8));
        constants.CameraRight = new Vector4(right, (float)width / height);
        constants.CameraUp = new Vector4(up, settings.SkyRotationDegrees * (float)Math.PI / 180f);

        // WriteDiscard gives a fresh buffer region each frame, so the CPU does not overwrite data
        // the GPU may still be reading.
        MappedSubresource mapped = _context!.Map(_backgroundConstantBuffer!, 0, MapMode.WriteDiscard);
        Marshal.StructureToPtr(constants, mapped.DataPointer, fDeleteOld: false);
        _context.Unmap(_backgroundConstantBuffer!, 0);

        _context.OMSetDepthStencilState(_noDepthState, 0);
        _context.OMSetBlendState(null);
        _context.IASetInputLayout(null);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_backgroundVertexShader);
        _context.PSSetShader(_backgroundPixelShader);
        _context.PSSetConstantBuffer(0, _backgroundConstantBuffer!);
        _context.PSSetSampler(0, _skySampler!);
        _context.PSSetShaderResource(0, _skyTextureView);

        // Three vertices with no input layout: the vertex shader must derive positions from the
        // vertex index alone.
        _context.Draw(3, 0);

        _context.OMSetDepthStencilState(null, 0);
        // Unbinding the sky texture keeps slot 0 free for the scene resources bound later in the
        // frame.
        _context.PSSetShaderResource(0, null);
    }

    /// <summary>
    /// A frame is progressive only when a BVH node view exists; this switches on accumulation
    /// budgets, blend weights and camera jitter.
    /// </summary>
    private bool IsProgressive => _bvhNodeView != null;

    /// <summary>Resolves (or, unantialiased, copies) the MSAA scene into the HDR buffer.</summary>
    private void ResolveScene(int width, int height)
    {
        _context!.OMSetRenderTargets(_resolvedTargetView, null);
        _context.RSSetViewport(new Viewport(width, height));
        _context.OMSetDepthStencilState(_noDepthState, 0);
        _context.OMSetBlendState(null);
        _context.IASetInputLayout(null);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_postVertexShader);
        // The multisampled shader reads its source from slot 2, the single-sample shader from slot
        // 0. Each unbinds its slot after the draw.
        if (_sampleCount > 1)
        {
            _context.PSSetShader(_resolveMultisampledPixelShader);
            _context.PSSetShaderResource(2, _msaaColorView);
            _context.Draw(3, 0);
            _context.PSSetShaderResource(2, null);
        }
        else
        {
            _context.PSSetShader(_resolveSinglePixelShader);
            _context.PSSetShaderResource(0, _msaaColorView);
            _context.Draw(3, 0);
            _context.PSSetShaderResource(0, null);
        }

        // Unbinding the resolved target lets the next pass read the same texture as a shader
        // resource, which D3D11 does not allow while it is bound for output.
        _context.UnsetRenderTargets();
    }

    /// <summary>Running average over the accumulated passes, then bloom + present.</summary>
    private void AccumulateAndDisplay(int width, int height)
    {
        // The weight is 1/(n+1): the first sample (n=0) replaces the buffer outright, and the
        // fourth (n=3) contributes 0.25. Non-progressive frames always overwrite.
        float newWeight = IsProgressive ? 1f / (_accumulatedFrames + 1) : 1f;

        _context!.OMSetDepthStencilState(_noDepthState, 0);
        _context.IASetInputLayout(null);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_postVertexShader);
        _context.PSSetSampler(0, _linearClampSampler);
        _context.PSSetConstantBuffer(0, _postConstantBuffer);

        // Running average over the accumulated passes: accum = mix(accum, new, 1/n).
        _context.RSSetViewport(new Viewport(width, height));
        _context.OMSetRenderTargets(_accumulationTargetView, null);
        // The per-frame weight reaches the blend through the blend factor, so one copy shader
        // serves every accumulation step.
        _context.OMSetBlendState(_accumulateBlendState, new Color4(newWeight, newWeight, newWeight, newWeight));
        _context.PSSetShader(_copyPixelShader);
        _context.PSSetShaderResource(0, _resolvedView);
        _context.Draw(3, 0);
        _context.PSSetShaderResource(0, null);
        _context.OMSetBlendState(null);

        // The prefilter reads the full-size accumulated image into level 0. Each downsample then
        // reads the level above it, sizing texel steps from that source level.
        BloomPass(_bloomPrefilterPixelShader, _accumulationView!, width, height, 0);
        for (int level = 1; level < BloomLevels; level++)
        {
            BloomPass(_downsamplePixelShader, _bloomViews[level - 1], _bloomWidths[level - 1], _bloomHeights[level - 1], level);
        }

        // Upsampling goes from the smallest level back toward level 0 and adds into each target,
        // so level 0 ends up holding the combined bloom.
        _context.OMSetBlendState(_additiveBlendState);
        for (int level = BloomLevels - 1; level > 0; level--)
        {
            BloomPass(_upsamplePixelShader, _bloomViews[level], _bloomWidths[level], _bloomHeights[level], level - 1);
        }
        _context.OMSetBlendState(null);

        // The bloom passes left the post constants set to a bloom level's texel size; this
        // restores the full render size for the composite.
        WritePostConstants(width, height);

        // The composite draws at window size from render-size textures, which rescales the image
        // whenever RenderScale is not 1.
        _context.RSSetViewport(new Viewport(_windowWidth, _windowHeight));
        _context.OMSetRenderTargets(_backBufferTargetView, null);
        _context.PSSetShader(_compositePixelShader);
        _context.PSSetShaderResource(0, _accumulationView);
        _context.PSSetShaderResource(1, _bloomViews[0]);
        _context.Draw(3, 0);
        _context.PSSetShaderResource(0, null);
        _context.PSSetShaderResource(1, null);
        _context.OMSetDepthStencilState(null, 0);

        // The count rises only after a frame is fully drawn, which the budget check and the next
        // frame's blend weight both depend on.
        _accumulatedFrames++;
    }

    /// <summary>
    /// Renders one bloom step into targetLevel. The texel size comes from the source and the
    /// viewport from the target, so the source and target may differ in size.
    /// </summary>
    private void BloomPass(ID3D11PixelShader shader, ID3D11ShaderResourceView source,
        int sourceWidth, int sourceHeight, int targetLevel)
    {
        // This maps the shared post constant buffer with WriteDiscard, so each pass's texel size
        // is in place before its own draw.
        WritePostConstants(sourceWidth, sourceHeight);
        _context!.RSSetViewport(new Viewport(_bloomWidths[targetLevel], _bloomHeights[targetLevel]));
        _context.OMSetRenderTargets(_bloomTargets[targetLevel], null);
        _context.PSSetShader(shader);
        _context.PSSetShaderResource(0, source);
        _context.Draw(3, 0);
        _context.PSSetShaderResource(0, null);
        _context.UnsetRenderTargets();
    }

    /// <summary>
    /// Uses 1/size for the source texel step; for a 480-pixel-wide source, X is about 0.00208.
    /// </summary>
    private void WritePostConstants(int sourceWidth, int sourceHeight)
    {
        var constants = new PostConstants
        {
            SourceTexelSize = new Vector2(1f / sourceWidth, 1f / sourceHeight),
            BloomThreshold = BloomThreshold,
            Exposure = Exposure,
            BloomStrength = BloomStrength
        };
        MappedSubresource mapped = _context!.Map(_postConstantBuffer!, 0, MapMode.WriteDiscard);
        Marshal.StructureToPtr(constants, mapped.DataPointer, fDeleteOld: false);
        _context.Unmap(_postConstantBuffer!, 0);
    }

    private void CaptureFrame()
    {
        Texture2DDescription desc = _swapChainBackBuffer!.Description;
        // The staging texture is reused across captures and rebuilt only when it is missing or the
        // back-buffer size no longer matches.
        if (_captureStagingTexture == null
            || _captureStagingTexture.Description.Width != desc.Width
            || _captureStagingTexture.Description.Height != desc.Height)
        {
            _captureStagingTexture?.Dispose();
            _captureStagingTexture = _device!.CreateTexture2D(new Texture2DDescription
            {
                Width = desc.Width,
                Height = desc.Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = desc.Format,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.Read
            });
        }

        // Copying needs matching size and format, which the rebuild above ensures. Mapping the
        // staging texture for reading then waits for the GPU to finish the copy.
        _context!.CopyResource(_captureStagingTexture, _swapChainBackBuffer);

        MappedSubresource mapped = _context.Map(_captureStagingTexture, 0, MapMode.Read);
        try
        {
            // The callback gets the row pitch as well as the width, because rows may be padded
            // beyond width times bytes per pixel. The pointer is valid only during the call, since
            // Unmap follows in finally.
            FrameCaptured?.Invoke(mapped.DataPointer, (int)mapped.RowPitch, (int)desc.Width, (int)desc.Height);
        }
        finally
        {
            _context.Unmap(_captureStagingTexture, 0);
        }
    }

    private void RenderGeometry(int width, int height)
    {
        Vector3 eye = ComputeCameraEye();
        // The camera uses Z as up, the same axis the auto-orbit yaw and the environment rotation
        // turn about.
        Matrix4x4 view = Matrix4x4.CreateLookAt(eye, _orbitTarget, Vector3.UnitZ);
        float fovY = (float)(Math.PI / 4);
        // Near and far planes scale with the scene bounds and orbit distance; with radius 1 and
        // distance 5, near is 0.05 and far is 20.
        Matrix4x4 projection = Matrix4x4.CreatePerspectiveFieldOfView(
            fovY,
            (float)width / height,
            Math.Min(_boundsRadius * 0.05f, _orbitDistance * 0.1f),
            Math.Max(_boundsRadius * 20f, _orbitDistance + _boundsRadius * 4f));

        // The first sample is left unjittered, so a non-progressive or freshly reset frame is
        // centred on pixel centres.
        if (IsProgressive && _accumulatedFrames > 0)
        {
            // Subpixel camera jitter (cycles Halton(2,3) over 64 frames): every sample sees
            // a slightly different sub-texel, which is what makes the accumulated result
            // converge to an anti-aliased image instead of a single aliased one.
            int jitterIndex = (_accumulatedFrames % 64) + 1;
            float jitterX = Halton(jitterIndex, 2) - 0.5f;
            float jitterY = Halton(jitterIndex, 3) - 0.5f;
            // Shifting these matrix terms offsets the projected position by a fixed amount in
            // normalized device coordinates. 2/width in those coordinates equals one pixel, so
            // each jitter stays within half a pixel.
            projection.M31 -= 2f * jitterX / width;
            projection.M32 -= 2f * jitterY / height;
        }

        var frame = new PerFrameConstants
        {
            WorldViewProjection = view * projection,
            CameraPosition = eye,
            BoundsCenter = _boundsCenter,
            BoundsRadius = _boundsRadius
        };
        MappedSubresource mapped = _context!.Map(_perFrameConstantBuffer!, 0, MapMode.WriteDiscard);
        Marshal.StructureToPtr(frame, mapped.DataPointer, fDeleteOld: false);
        _context.Unmap(_perFrameConstantBuffer!, 0);

        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetConstantBuffer(0, _perFrameConstantBuffer);
        _context.PSSetConstantBuffer(0, _perFrameConstantBuffer);

        // The scene constants below are written even when the geometry pass is skipped, so
        // register 2 always holds current values.
        bool geometryPass = _bvhNodeView != null && _environment != null;
        double rotation = _environmentRotationDegrees * Math.PI / 180;
        // The key light is turned about Z by the environment rotation, keeping it aligned with the
        // rotated environment map; without an environment it points along +Z.
        Vector3 key = _environment?.KeyLightDirection ?? Vector3.UnitZ;
        var scene = new SceneConstants
        {
            RayTracingEnabled = (RayTracing && _qualitySettings.MetalRayTracing) ? 1 : 0,
            RayEpsilon = _boundsRadius * 0.0002f,
            OcclusionRadius = _boundsRadius * 0.15f,
            SampleIndex = _accumulatedFrames,
            KeyLightDirection = new Vector3(
                (float)(Math.Cos(rotation) * key.X - Math.Sin(rotation) * key.Y),
                (float)(Math.Sin(rotation) * key.X + Math.Cos(rotation) * key.Y),
                key.Z),
            EnvironmentMaxMip = (_environment?.MipLevels ?? 1) - 1,
            EnvironmentRotationCos = (float)Math.Cos(rotation),
            EnvironmentRotationSin = (float)Math.Sin(rotation),
            MetalBounces = _qualitySettings.MetalBounces,
            OcclusionRays = _qualitySettings.OcclusionRays,
            ShadowRays = _qualitySettings.ShadowRays,
            GemBounces = _qualitySettings.GemBounces
        };
        MappedSubresource sceneMapped = _context!.Map(_sceneConstantBuffer!, 0, MapMode.WriteDiscard);
        Marshal.StructureToPtr(scene, sceneMapped.DataPointer, fDeleteOld: false);
        _context.Unmap(_sceneConstantBuffer!, 0);
        _context.PSSetConstantBuffer(2, _sceneConstantBuffer);

        if (!geometryPass)
        {
            return;
        }

        // Slots 0 to 4 hold the BVH, triangles, materials, normals and environment; they are
        // unbound together at the end.
        _context.PSSetShaderResource(0, _bvhNodeView);
        _context.PSSetShaderResource(1, _sceneTriangleView);
        _context.PSSetShaderResource(2, _sceneMaterialView);
        _context.PSSetShaderResource(3, _sceneNormalView);
        _context.PSSetShaderResource(4, _environment!.View);
        _context.PSSetSampler(1, _environmentSampler);
        _context.OMSetBlendState(null);
        _context.IASetInputLayout(_metalInputLayout);
        _context.VSSetShader(_metalVertexShader);
        // With no pixel shader bound, these draws write only depth, so the colour passes see just
        // the nearest surface.
        _context.PSSetShader(null);

        // Depth pre-pass: nearest surface per pixel, metals and gems alike.
        foreach (MaterialDrawBuffers buffers in _materialBuffers.Values)
        {
            _context.IASetVertexBuffer(0, buffers.VertexBuffer, VertexPositionNormal.SizeInBytes, 0);
            _context.IASetIndexBuffer(buffers.IndexBuffer, Format.R32_UInt, 0);
            _context.DrawIndexed((uint)buffers.IndexCount, 0, 0);
        }

        // Color pass with depth test on, depth write off.
        _context.OMSetDepthStencilState(_depthTestOnlyState, 0);
        // Metals and gems are split by walking the same dictionary twice, so every metal group
        // draws before any gem group.
        foreach (KeyValuePair<MaterialSpec, MaterialDrawBuffers> metal in _materialBuffers)
        {
            if (metal.Key.IsGemstone)
            {
                continue;
            }
            DrawMetalGroup(metal.Key, metal.Value);
        }

        // Gems draw after all metals.
        foreach (KeyValuePair<MaterialSpec, MaterialDrawBuffers> gem in _materialBuffers)
        {
            if (!gem.Key.IsGemstone)
            {
                continue;
            }
            DrawGemGroup(gem.Key, gem.Value);
        }

        _context.OMSetBlendState(null);
        _context.OMSetDepthStencilState(null, 0);
        // Slots 0 to 4 are cleared so later passes that reuse these slots start with nothing
        // bound.
        for (int slot = 0; slot <= 4; slot++)
        {
            _context.PSSetShaderResource((uint)slot, null);
        }
    }

    /// <summary>Van der Corput radical inverse, bases 2 and 3: a fixed low-discrepancy pattern.</summary>
    private static float Halton(int index, int radix)
    {
        // Writes the index's base-radix digits in mirror order after the point. For index 6 in
        // base 2 (binary 110) this gives 0.25 + 0.125 = 0.375; index 2 in base 3 gives 2/3.
        float result = 0;
        float scale = 1f / radix;
        // A non-positive index returns 0.
        while (index > 0)
        {
            result += (index % radix) * scale;
            index /= radix;
            scale /= radix;
        }
        return result;
    }
}
