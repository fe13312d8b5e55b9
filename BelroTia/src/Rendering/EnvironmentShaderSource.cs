/*
 * Produces the HLSL for preparing the environment panorama as one constant string. One vertex
 * shader draws a single triangle covering the screen from the vertex index alone, so no vertex
 * buffer is read. CopyPS copies the source texel under each pixel. PrefilterPS fills a target of
 * size TargetSize with a version blurred for the current Roughness, reading lower-resolution
 * source mips where samples are sparse.
 */
namespace BelroTia.Rendering
{
    /// <summary>
    /// HLSL for preparing the studio panorama: a full-screen triangle that either copies the
    /// source image or pre-blurs it (GGX-weighted samples around each direction) for a given
    /// roughness, so reflections of rough surfaces need only one lookup.
    /// </summary>
    internal static class EnvironmentShaderSource
    {
        /// <summary>
        /// Vertex ids 0, 1 and 2 map to clip positions (-1,1), (3,1) and (-1,-3), a triangle that
        /// covers the whole viewport. PrefilterPS treats each target pixel's uv as a direction
        /// (DirectionFromUv inverts UvFromDirection) and averages 192 source samples, each weighted
        /// by its cosine to that direction. Half vectors follow GGX with alpha = Roughness squared,
        /// driven by Hammersley points whose second coordinate is the bit-reversed index divided by
        /// 2^32. Each sample's mip grows with the ratio of its solid angle to one source pixel's,
        /// clamped to the available mips. Roughness 0 returns a plain bilinear lookup.
        /// </summary>
        public const string Hlsl = @"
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
    }
}
