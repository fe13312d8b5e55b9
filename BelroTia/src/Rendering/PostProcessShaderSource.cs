/*
 * Post-processing for the HDR scene. The MSAA or single-sample image is first resolved into a
 * compressed texture. Bloom is built from its coverage-weighted part above BloomThreshold through
 * a prefilter, repeated four-tap downsamples, and tent-filtered upsamples added onto each larger
 * level. The composite pass then decompresses the scene, adds scaled bloom, tone maps with an ACES
 * fit and encodes sRGB. PostConstants feeds cbuffer Post, and SourceTexelSize must describe the
 * texture bound as Source for the pass reading it.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace BelroTia.Rendering
{
    // Must match cbuffer Post in the HLSL below.
    [StructLayout(LayoutKind.Sequential)]
    public struct PostConstants
    {
        public Vector2 SourceTexelSize; // 1 / size of the texture being read
        /// <summary>
        /// Subtracted per channel from decompressed color times coverage in BloomPrefilterPS: a
        /// fully covered channel at 3.0 with threshold 1.0 contributes 2.0, and anything at or
        /// below the threshold contributes nothing.
        /// </summary>
        public float BloomThreshold;
        /// <summary>
        /// AcesFilmic multiplies color by Exposure / 0.6 before its input matrix, so Exposure 0.6
        /// leaves the scene unscaled.
        /// </summary>
        public float Exposure;
        /// <summary>
        /// Multiplies the bloom sample in CompositePS before it is added to model pixels and
        /// screened onto background pixels; 0 removes the glow entirely.
        /// </summary>
        public float BloomStrength;
        /// <summary>
        /// Pads the struct to two full 16-byte rows, since Direct3D constant buffer sizes must be
        /// multiples of 16.
        /// </summary>
        public Vector3 Padding0;

        /// <summary>
        /// 8 + 4 + 4 + 4 + 12 = 32 bytes.
        /// </summary>
        public const int SizeInBytes = 16 * 2;
    }

    /// <summary>
    /// The vertex shader builds one oversized triangle from SV_VertexID with no vertex buffer. Ids
    /// 0, 1 and 2 give uv (0,0), (2,0), (0,2) and clip positions (-1,1), (3,1), (-1,-3), which
    /// covers the screen with uv 0 to 1 inside it. Compress divides by 1 + the largest channel and
    /// Decompress inverts it: (50, 40, 10) becomes about (0.98, 0.78, 0.20) and returns to (50, 40,
    /// 10). The 1e-4 floor caps recovered values near 10000. The resolve passes Load at the output
    /// pixel, so their target must match the source size, while CompositePS samples by uv and can
    /// stretch.
    /// </summary>
    internal static class PostProcessShaderSource
    {
        // Tone mapping (ACES) + bloom, run over the scene each frame: ray-traced metal gives the
        // highlights HDR values above white, and ACES rolls those off the way three.js's
        // ACESFilmicToneMapping does. Alpha records how much of each pixel the model covers:
        // 0 = the chosen background color, so the picker still decides exactly what the
        // background is.
        //
        // Bloom: only the model glows (alpha-weighted), and only its part above BloomThreshold.
        public const string Hlsl = @"
cbuffer Post : register(b0)
{
    float2 SourceTexelSize; // 1 / size of the texture being read
    float BloomThreshold;
    float Exposure;
    float BloomStrength;
    float3 _PostPadding;
};

Texture2D Source : register(t0);
Texture2D Bloom : register(t1);
Texture2DMS<float4> MultisampledSource : register(t2);
SamplerState LinearClamp : register(s0);

// FIREFLY-SAFE AVERAGING (2026-09-25, the other half of the speckle bug). This renderer's
// colors are HDR: a reflected softbox can be 50x brighter than the gold around it. Averaging
// such values directly -- the anti-aliasing samples inside one pixel, or 64 frames of
// progressive refinement -- lets a single very bright sample dominate: an edge pixel with one
// highlight sample, or the rare frame where a bounced ray found a light, stays a bright dot
// (a 'firefly') instead of blending away. So every average here is taken on COMPRESSED colors,
// c / (1 + brightness), which squeezes extreme values toward 1 while leaving normal ones nearly
// unchanged, and is decompressed afterwards. The resolved and accumulated textures therefore
// hold compressed colors; Decompress() before using them as light. (Karis 2014 / standard
// in TAA implementations.)
float4 Compress(float4 c)
{
    return float4(c.rgb / (1.0 + max(c.r, max(c.g, c.b))), c.a);
}

float4 Decompress(float4 c)
{
    return float4(c.rgb / max(1.0 - max(c.r, max(c.g, c.b)), 1e-4), c.a);
}

struct VSOutput
{
    float4 Position : SV_POSITION;
    float2 Uv : TEXCOORD0;
};

VSOutput VSMain(uint vertexId : SV_VertexID)
{
    VSOutput output;
    float2 uv = float2((vertexId << 1) & 2, vertexId & 2);
    output.Position = float4(uv * float2(2.0, -2.0) + float2(-1.0, 1.0), 0.0, 1.0);
    output.Uv = uv;
    return output;
}

float4 CopyPS(VSOutput input) : SV_TARGET
{
    return Source.Load(int3(input.Position.xy, 0));
}

// Replaces the GPU's built-in MSAA resolve (a plain average): averages the anti-aliasing
// samples in compressed space. Output stays compressed (see Compress).
float4 ResolveMultisampledPS(VSOutput input) : SV_TARGET
{
    uint width, height, samples;
    MultisampledSource.GetDimensions(width, height, samples);
    float4 total = float4(0.0, 0.0, 0.0, 0.0);
    for (uint i = 0; i < samples; i++)
    {
        total += Compress(MultisampledSource.Load(int2(input.Position.xy), i));
    }
    return total / (float)samples;
}

// Same for the no-anti-aliasing case (Ultra Low quality): just compress.
float4 ResolveSinglePS(VSOutput input) : SV_TARGET
{
    return Compress(Source.Load(int3(input.Position.xy, 0)));
}

// 4 bilinear taps = a 4x4 pixel average of the (twice as large) source.
float3 Downsample4(float2 uv)
{
    float2 o = SourceTexelSize;
    return 0.25 * (
        Source.SampleLevel(LinearClamp, uv + float2(-o.x, -o.y), 0).rgb +
        Source.SampleLevel(LinearClamp, uv + float2(o.x, -o.y), 0).rgb +
        Source.SampleLevel(LinearClamp, uv + float2(-o.x, o.y), 0).rgb +
        Source.SampleLevel(LinearClamp, uv + float2(o.x, o.y), 0).rgb);
}

float4 BloomPrefilterPS(VSOutput input) : SV_TARGET
{
    float2 o = SourceTexelSize;
    float3 total = float3(0.0, 0.0, 0.0);
    [unroll]
    for (int i = 0; i < 4; i++)
    {
        float2 offset = float2((i & 1) ? o.x : -o.x, (i & 2) ? o.y : -o.y);
        float4 c = Decompress(Source.SampleLevel(LinearClamp, input.Uv + offset, 0));
        // Only the model glows (alpha = coverage), and only its part above the threshold.
        total += max(c.rgb * c.a - BloomThreshold, 0.0);
    }
    return float4(total * 0.25, 1.0);
}

float4 DownsamplePS(VSOutput input) : SV_TARGET
{
    return float4(Downsample4(input.Uv), 1.0);
}

// 3x3 tent filter while growing back up; added onto the next larger level (additive blend).
float4 UpsamplePS(VSOutput input) : SV_TARGET
{
    float2 o = SourceTexelSize;
    float2 uv = input.Uv;
    float3 c = Source.SampleLevel(LinearClamp, uv, 0).rgb * 4.0;
    c += (Source.SampleLevel(LinearClamp, uv + float2(-o.x, 0), 0).rgb + Source.SampleLevel(LinearClamp, uv + float2(o.x, 0), 0).rgb
        + Source.SampleLevel(LinearClamp, uv + float2(0, -o.y), 0).rgb + Source.SampleLevel(LinearClamp, uv + float2(0, o.y), 0).rgb) * 2.0;
    c += Source.SampleLevel(LinearClamp, uv + float2(-o.x, -o.y), 0).rgb + Source.SampleLevel(LinearClamp, uv + float2(o.x, -o.y), 0).rgb
        + Source.SampleLevel(LinearClamp, uv + float2(-o.x, o.y), 0).rgb + Source.SampleLevel(LinearClamp, uv + float2(o.x, o.y), 0).rgb;
    return float4(c / 16.0, 1.0);
}

// three.js ACESFilmicToneMapping (Stephen Hill's fit of the ACES RRT+ODT), including its
// exposure / 0.6 pre-scale. GLSL's mat3(a, b, c) takes COLUMNS; mul(color, float3x3(a, b, c))
// with those same vectors as rows is the identical math.
float3 AcesFilmic(float3 color)
{
    const float3x3 inputMat = float3x3(
        0.59719, 0.07600, 0.02840,
        0.35458, 0.90834, 0.13383,
        0.04823, 0.01566, 0.83777);
    const float3x3 outputMat = float3x3(
        1.60475, -0.10208, -0.00327,
        -0.53108, 1.10813, -0.07276,
        -0.07367, -0.00605, 1.07602);

    color *= Exposure / 0.6;
    color = mul(color, inputMat);
    float3 a = color * (color + 0.0245786) - 0.000090537;
    float3 b = color * (0.983729 * color + 0.4329510) + 0.238081;
    color = a / b;
    return saturate(mul(color, outputMat));
}

float3 LinearToSrgb(float3 c)
{
    return c <= 0.0031308 ? c * 12.92 : 1.055 * pow(abs(c), 1.0 / 2.4) - 0.055;
}

float4 CompositePS(VSOutput input) : SV_TARGET
{
    // Sampled (not loaded pixel-for-pixel): the scene may be rendered smaller or larger than
    // the window (Quality setting's render scale) and is stretched to fit here.
    float4 c = Decompress(Source.SampleLevel(LinearClamp, input.Uv, 0));
    float3 glow = Bloom.SampleLevel(LinearClamp, input.Uv, 0).rgb * BloomStrength;

    float3 model = LinearToSrgb(AcesFilmic(c.rgb + glow));
    // Background pixels: exact chosen color, with any glow spilling onto it screened on top.
    float3 background = c.rgb + (1.0 - saturate(c.rgb)) * LinearToSrgb(AcesFilmic(glow));

    return float4(lerp(background, model, saturate(c.a)), 1.0);
}
";
    }
}
