/*
 * Builds image-based lighting on the GPU from an HDR equirectangular image. Create uploads the
 * pixels as a 32-bit float texture and draws them into level 0 of a 16-bit mip chain. The GPU then
 * downsamples that chain, and a GGX shader renders every level of a second texture from it, with
 * roughness rising from 0 at the top level to 1 at the last. Images come from embedded resources
 * or files through HdrImage.Load. Create resets the context with ClearState and leaves its own
 * shaders bound, so callers must bind their state again afterwards.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Format = Vortice.DXGI.Format;

namespace BelroTia.Rendering
{
    /// <summary>
    /// A complete wrap-around lighting environment: an equirectangular image plus a mip chain
    /// pre-filtered for rough surfaces — the mip level is effectively the material's roughness.
    /// </summary>
    internal sealed class EnvironmentMap : IDisposable
    {
        /// <summary>Environment IBLs that ship with the app.</summary>
        public sealed class BuiltIn
        {
            public string DisplayName { get; }
            public string ResourceName { get; }

            public BuiltIn(string displayName, string resourceName)
            {
                DisplayName = displayName;
                ResourceName = resourceName;
            }
        }

        /// <summary>
        /// Each ResourceName must match an embedded manifest resource name exactly, or
        /// LoadBuiltInImage throws.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<BuiltIn> BuiltIns =
            new[]
            {
                new BuiltIn("Photo studio (default)", "BelroTia.Environments.brown_photostudio_02_2k.hdr"),
                new BuiltIn("Studio strips", "BelroTia.Environments.monochrome_studio_02_2k.hdr"),
                new BuiltIn("Tube lights (high contrast)", "BelroTia.Environments.ferndale_studio_11_2k.hdr"),
            };

        /// <summary>
        /// The prefiltered texture that View reads; this object owns it and releases it in Dispose.
        /// </summary>
        private readonly ID3D11Texture2D _texture;

        /// <summary>
        /// Covers every mip level of the filtered texture, so shaders can pick a roughness with an
        /// explicit level of detail.
        /// </summary>
        public ID3D11ShaderResourceView View { get; }
        /// <summary>
        /// The last level holds roughness 1. Level k holds k / (MipLevels - 1), or 0 when there is
        /// only one level.
        /// </summary>
        public int MipLevels { get; }

        /// <summary>Direction of the image's dominant light — used to aim the desktop light rig.</summary>
        public Vector3 KeyLightDirection { get; }

        private EnvironmentMap(ID3D11Texture2D texture, ID3D11ShaderResourceView view, int mipLevels, Vector3 keyLightDirection)
        {
            _texture = texture;
            View = view;
            MipLevels = mipLevels;
            KeyLightDirection = keyLightDirection;
        }

        public static HdrImage LoadBuiltInImage(BuiltIn builtIn)
        {
            // A missing resource becomes a FileNotFoundException instead of a null stream. The
            // stream is disposed once Load returns.
            using var stream = typeof(EnvironmentMap).Assembly.GetManifestResourceStream(builtIn.ResourceName)
                               ?? throw new System.IO.FileNotFoundException("Missing built-in environment " + builtIn.ResourceName);
            return HdrImage.Load(stream);
        }

        public static HdrImage LoadImageFile(string path)
        {
            using var stream = System.IO.File.OpenRead(path);
            return HdrImage.Load(stream);
        }

        /// <summary>
        /// Unit direction for a point of the equirectangular map, with u and v running from 0 to 1.
        /// </summary>
        public static Vector3 DirectionFromUv(float u, float v)
        {
            // Uses the same maths as the shader's DirectionFromUv, so CPU and GPU agree on
            // directions. For example, u = 0.5, v = 0.5 gives phi 0 and theta π/2, which is (1, 0,
            // 0). v = 0 gives +Z, and u = 0.75 gives phi -π/2, which is (0, -1, 0).
            var phi = (0.5 - u) * 2.0 * Math.PI;
            var theta = v * Math.PI;
            return new Vector3(
                (float)(Math.Sin(theta) * Math.Cos(phi)),
                (float)(Math.Sin(theta) * Math.Sin(phi)),
                (float)Math.Cos(theta));
        }

        /// <summary>
        /// VSMain draws one oversized triangle from vertex ids 0, 1 and 2 (clip corners (-1,1),
        /// (3,1) and (-1,-3)), so three vertices cover the viewport. CopyPS copies level-0 texels
        /// one to one. PrefilterPS takes 192 Hammersley GGX samples around each pixel's direction,
        /// treating the view as equal to the normal, and weights each sample by n·l. It picks each
        /// sample's source level by comparing the sample's solid angle with one level-0 pixel's
        /// solid angle. The cbuffer layout must match PrefilterConstants.
        /// </summary>
        private const string EnvironmentShaderSource = @"
cbuffer Prefilter : register(b0)
{
    float Roughness;
    float SourceWidth;
    float SourceHeight;
    float SourceMipCount;
    float2 TargetSize;
    float2 _Padding;
};

Texture2D Source : register(t0);
SamplerState LinearSampler : register(s0);

static const float Pi = 3.14159265;

float4 VSMain(uint vertexId : SV_VertexID) : SV_POSITION
{
    float2 uv = float2((vertexId << 1) & 2, vertexId & 2);
    return float4(uv * float2(2.0, -2.0) + float2(-1.0, 1.0), 0.0, 1.0);
}

float4 CopyPS(float4 position : SV_POSITION) : SV_TARGET
{
    return float4(Source.Load(int3(position.xy, 0)).rgb, 1.0);
}

float3 DirectionFromUv(float2 uv)
{
    float phi = (0.5 - uv.x) * 2.0 * Pi;
    float theta = uv.y * Pi;
    return float3(sin(theta) * cos(phi), sin(theta) * sin(phi), cos(theta));
}

float2 UvFromDirection(float3 dir)
{
    return float2(0.5 - atan2(dir.y, dir.x) / (2.0 * Pi), acos(clamp(dir.z, -1.0, 1.0)) / Pi);
}

float2 Hammersley(uint i, uint count)
{
    return float2((float)i / (float)count, reversebits(i) * 2.3283064365386963e-10);
}

float4 PrefilterPS(float4 position : SV_POSITION) : SV_TARGET
{
    float2 uv = position.xy / TargetSize;
    if (Roughness <= 0.0)
    {
        return float4(Source.SampleLevel(LinearSampler, uv, 0).rgb, 1.0);
    }

    float3 n = DirectionFromUv(uv);
    float3 up = abs(n.z) < 0.999 ? float3(0.0, 0.0, 1.0) : float3(1.0, 0.0, 0.0);
    float3 tangent = normalize(cross(up, n));
    float3 bitangent = cross(n, tangent);

    float alpha = Roughness * Roughness;
    float alpha2 = alpha * alpha;
    // Average solid angle of one source pixel (the whole sphere split evenly).
    float pixelSolidAngle = 4.0 * Pi / (SourceWidth * SourceHeight);

    const uint sampleCount = 192;
    float3 total = float3(0.0, 0.0, 0.0);
    float totalWeight = 0.0;

    [loop]
    for (uint i = 0; i < sampleCount; i++)
    {
        float2 xi = Hammersley(i, sampleCount);
        // GGX-distributed half vector around n
        float phi = 2.0 * Pi * xi.x;
        float cosTheta = sqrt((1.0 - xi.y) / (1.0 + (alpha2 - 1.0) * xi.y));
        float sinTheta = sqrt(1.0 - cosTheta * cosTheta);
        float3 h = tangent * (sinTheta * cos(phi)) + bitangent * (sinTheta * sin(phi)) + n * cosTheta;
        float3 l = 2.0 * dot(n, h) * h - n;

        float nDotL = dot(n, l);
        if (nDotL > 0.0)
        {
            float nDotH = cosTheta;
            float d = (nDotH * nDotH) * (alpha2 - 1.0) + 1.0;
            float ggx = alpha2 / (Pi * d * d);
            float pdf = ggx * 0.25; // view = normal, so pdf = D * NdotH / (4 * VdotH) = D / 4
            float sampleSolidAngle = 1.0 / (sampleCount * pdf + 1e-6);
            float lod = clamp(0.5 * log2(sampleSolidAngle / pixelSolidAngle) + 1.0, 0.0, SourceMipCount - 1.0);

            total += Source.SampleLevel(LinearSampler, UvFromDirection(l), lod).rgb * nDotL;
            totalWeight += nDotL;
        }
    }

    return float4(total / max(totalWeight, 1e-6), 1.0);
}
";

        public static EnvironmentMap Create(ID3D11Device device, ID3D11DeviceContext context, HdrImage image)
        {
            // Keep the authored ambient/tint character; stretching this gently pulls in dim scenes
            // without ever pushing a deliberately colourful pink, green, or blue environment too white.
            image.NormalizeBrightness(0.18f, 0.58f);

            var width = image.Width;
            var height = image.Height;
            // Mip count depends only on width: levels are added while the next level would still
            // be at least 16 wide, up to 8 levels. A 2048-wide image reaches the cap of 8, with
            // the smallest level 16 wide. A 256-wide image stops at 5 levels, since 256 >> 5 = 8.
            var mipLevels = 1;
            while ((width >> mipLevels) >= 16 && mipLevels < 8)
            {
                mipLevels++;
            }

            // Upload the full-resolution source, then copy it into the top of a mip chain that the
            // GPU generates before the rough levels are filtered from it.
            ID3D11Texture2D sourceTexture;
            // Pinning keeps the pixel array still while D3D reads the initial data, and finally
            // frees the pin even if creation throws. The row pitch of Width * 16 bytes means four
            // tightly packed 32-bit floats per texel.
            var handle = GCHandle.Alloc(image.Pixels, GCHandleType.Pinned);
            try
            {
                sourceTexture = device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)image.Width,
                    Height = (uint)image.Height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.R32G32B32A32_Float,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.ShaderResource
                }, new[] { new SubresourceData(handle.AddrOfPinnedObject(), (uint)image.Width * 16) });
            }
            finally
            {
                handle.Free();
            }

            // An intermediate chain: level 0 receives the copy, and GenerateMips fills the rest.
            // GenerateMips needs both RenderTarget and ShaderResource binding plus the
            // GenerateMips flag.
            var texture = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = (uint)mipLevels,
                ArraySize = 1,
                Format = Format.R16G16B16A16_Float,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
                MiscFlags = ResourceOptionFlags.GenerateMips
            });

            // The output texture. It has no GenerateMips flag because every level is rendered
            // explicitly by the prefilter pass.
            var filtered = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = (uint)mipLevels,
                ArraySize = 1,
                Format = Format.R16G16B16A16_Float,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget
            });

            // Shaders are compiled from the embedded source on every Create call. The using
            // declarations release them when Create returns.
            using var vertexShader = device.CreateVertexShader(
                Compiler.Compile(EnvironmentShaderSource, "VSMain", "EnvironmentVS", "vs_5_0").Span);
            using var copyShader = device.CreatePixelShader(
                Compiler.Compile(EnvironmentShaderSource, "CopyPS", "EnvironmentCopyPS", "ps_5_0").Span);
            using var prefilterShader = device.CreatePixelShader(
                Compiler.Compile(EnvironmentShaderSource, "PrefilterPS", "EnvironmentPrefilterPS", "ps_5_0").Span);
            using var sourceView = device.CreateShaderResourceView(sourceTexture);
            using var mipChainView = device.CreateShaderResourceView(texture);
            // Wrap across u so samples cross the longitude seam smoothly. Clamp v so samples near
            // the poles don't bleed to the opposite edge. MaxLOD lets SampleLevel reach every
            // level.
            using var sampler = device.CreateSamplerState(new SamplerDescription
            {
                Filter = Filter.MinMagMipLinear,
                AddressU = TextureAddressMode.Wrap,
                AddressV = TextureAddressMode.Clamp,
                AddressW = TextureAddressMode.Clamp,
                ComparisonFunc = ComparisonFunction.Never,
                MaxLOD = float.MaxValue
            });
            // Dynamic and CPU-writable so each level's constants can be replaced with Map and
            // WriteDiscard. Its 32-byte size is a multiple of 16, as constant buffers require.
            using var constants = device.CreateBuffer(new BufferDescription
            {
                ByteWidth = PrefilterConstants.SizeInBytes,
                Usage = ResourceUsage.Dynamic,
                BindFlags = BindFlags.ConstantBuffer,
                CPUAccessFlags = CpuAccessFlags.Write
            });

            context.ClearState();
            context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            context.VSSetShader(vertexShader);
            context.PSSetSampler(0, sampler);
            context.PSSetConstantBuffer(0, constants);

            // The 32-bit source and the 16-bit chain have different formats, so a draw converts
            // the data instead of a resource copy.
            using (var baseMip = device.CreateRenderTargetView(texture,
                       new RenderTargetViewDescription(texture, RenderTargetViewDimension.Texture2D, Format.R16G16B16A16_Float,
                           mipSlice: 0, firstArraySlice: 0, arraySize: 1)))
            {
                context.OMSetRenderTargets(baseMip);
                context.RSSetViewport(new Vortice.Mathematics.Viewport(width, height));
                context.PSSetShader(copyShader);
                context.PSSetShaderResource(0, sourceView);
                context.Draw(3, 0);
                // The source view and the render target are unbound before GenerateMips, which
                // reads and writes the same texture.
                context.PSSetShaderResource(0, null);
                context.OMSetRenderTargets((ID3D11RenderTargetView)null);
            }

            context.GenerateMips(mipChainView);

            // Filter each mip (rougher as it gets smaller) from the GPU-generated mip chain.
            // One GGX draw can be too long for a remote-display TDR, so long rows are sliced while
            // still preserving the complete importance-sampling result.
            using var prefilterQuery = device.CreateQuery(new QueryDescription(QueryType.Event));
            context.PSSetShader(prefilterShader);
            // The prefilter reads the generated chain and writes the separate filtered texture, so
            // no level is read and written at the same time.
            context.PSSetShaderResource(0, mipChainView);
            for (var mip = 0; mip < mipLevels; mip++)
            {
                var targetWidth = Math.Max(1, width >> mip);
                var targetHeight = Math.Max(1, height >> mip);
                // With 8 levels, mip 0 gets roughness 0 (a straight resampled copy), mip 3 gets
                // 3/7 ≈ 0.43 and mip 7 gets 1.
                var roughness = mipLevels > 1 ? (float)mip / (mipLevels - 1) : 0f;
                // The source size is always level 0's, so the shader's per-pixel solid angle and
                // its chosen levels are measured from the top of the chain.
                var constantsData = new PrefilterConstants
                {
                    Roughness = roughness,
                    SourceWidth = width,
                    SourceHeight = height,
                    SourceMipCount = mipLevels,
                    TargetWidth = targetWidth,
                    TargetHeight = targetHeight
                };
                // WriteDiscard hands back fresh memory, so draws already queued for earlier levels
                // keep their own constants.
                var mapped = context.Map(constants, 0, MapMode.WriteDiscard);
                Marshal.StructureToPtr(constantsData, mapped.DataPointer, false);
                context.Unmap(constants, 0);

                using var rtv = device.CreateRenderTargetView(filtered,
                    new RenderTargetViewDescription(filtered, RenderTargetViewDimension.Texture2D, Format.R16G16B16A16_Float,
                        mipSlice: (uint)mip, firstArraySlice: 0, arraySize: 1));
                context.OMSetRenderTargets(rtv);
                // Each slice holds about 65536 pixels. A 2048-wide level gets 32 rows per slice,
                // which is 32 slices for 1024 rows. A 16-wide level needs only one slice, and
                // levels wider than 65536 still get one row.
                var rowsPerSlice = Math.Max(1, (1 << 16) / targetWidth);
                for (var y = 0; y < targetHeight; y += rowsPerSlice)
                {
                    var rows = Math.Min(rowsPerSlice, targetHeight - y);
                    // The shader reads SV_POSITION in render-target pixels, so uv stays correct
                    // when the viewport covers only a band of rows.
                    context.RSSetViewport(new Vortice.Mathematics.Viewport(0, y, targetWidth, rows));
                    context.Draw(3, 0);
                    // The event query plus the GetData spin waits for the GPU to finish each slice
                    // before the next is submitted. The loop ends on any result other than
                    // S_FALSE.
                    context.End(prefilterQuery);
                    Result result;
                    do
                    {
                        result = context.GetData(prefilterQuery, IntPtr.Zero, 0, AsyncGetDataFlags.None);
                    } while (result.Code == Result.False.Code);
                }
                context.OMSetRenderTargets((ID3D11RenderTargetView)null);
            }
            context.PSSetShaderResource(0, null);

            // Only the filtered texture survives. Its new view covers all levels, and the key
            // light direction is taken from the image.
            sourceTexture.Dispose();
            texture.Dispose();
            return new EnvironmentMap(filtered, device.CreateShaderResourceView(filtered), mipLevels, image.FindKeyLightDirection());
        }

        /// <summary>
        /// Mirrors cbuffer Prefilter field for field. TargetWidth and TargetHeight fill TargetSize,
        /// and the two padding floats bring the size to 32 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PrefilterConstants
        {
            public float Roughness;
            public float SourceWidth;
            public float SourceHeight;
            public float SourceMipCount;
            public float TargetWidth;
            public float TargetHeight;
            public float Padding0;
            public float Padding1;

            public const int SizeInBytes = 32;
        }

        public void Dispose()
        {
            // The view is released before the texture it refers to.
            View.Dispose();
            _texture.Dispose();
        }
    }
}
