/*
 * Holds the HLSL source for a full-screen background pass that fills each pixel with a solid
 * color, an angled gradient, a procedural sky or a sampled panorama. The vertex stage builds one
 * covering triangle from SV_VertexID alone, so it needs a three-vertex draw with no vertex buffer.
 * The pixel stage reads the Background constant buffer and branches on Params.x. For the sky
 * branches, it first turns each pixel into a view ray from the camera vectors. Every branch writes
 * alpha 0.
 */
namespace BelroTia.Rendering;

/// <summary>
/// Holds only the shader text; whoever compiles it must use VSMain and PSMain as the entry points.
/// </summary>
internal static class BackgroundShaderSource
{
    /// <summary>
    /// The cbuffer is seven float4 registers (112 bytes) in this order, so the CPU-side struct must
    /// match field for field. Gradient needs a color count of 2 to 4. With 3 colors and t = 0.75,
    /// scaled is 1.5, so i is 1 and the result is halfway between Colors[1] and Colors[2]. Modes 0,
    /// 1 and 3 are handled explicitly, and any other mode falls to the preset skies. Presets other
    /// than 1 to 3 become Studio. Only the preset skies are saturated; panorama samples pass
    /// through unclamped.
    /// </summary>
    public const string Hlsl = @"
cbuffer Background : register(b0)
{
    float4 Colors[4];
    float4 Params;        // x = mode, y = color count, z = gradient angle (radians), w = sky preset
    float4 CameraForward; // w = tan(half vertical fov)
    float4 CameraRight;   // w = aspect ratio
    float4 CameraUp;      // w = sky rotation (radians)
};

Texture2D SkyTexture : register(t0);
SamplerState SkySampler : register(s0);

static const float Pi = 3.14159265;

struct VSOutput
{
    float4 Position : SV_POSITION;
    float2 Uv : TEXCOORD0;
};

// Vertex 0/1/2 -> uv (0,0), (2,0), (0,2): one oversized triangle that covers the whole screen.
VSOutput VSMain(uint id : SV_VertexID)
{
    VSOutput output;
    float2 uv = float2((id << 1) & 2, id & 2);
    output.Position = float4(uv * float2(2.0, -2.0) + float2(-1.0, 1.0), 0.0, 1.0);
    output.Uv = uv;
    return output;
}

float3 Gradient(float2 uv)
{
    // angle 0 points down the screen (uv.y grows downward), so the first color is at the top.
    float angle = Params.z;
    float2 dir = float2(sin(angle), cos(angle));
    float extent = 0.5 * (abs(dir.x) + abs(dir.y));
    float t = saturate(dot(uv - 0.5, dir) / (2.0 * extent) + 0.5);

    int count = (int)Params.y;
    float scaled = t * (count - 1);
    int i = min((int)floor(scaled), count - 2);
    return lerp(Colors[i].rgb, Colors[i + 1].rgb, scaled - i);
}

float3 ViewDirection(float2 uv)
{
    float2 ndc = float2(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0);
    float tanHalfFov = CameraForward.w;
    float3 dir = CameraForward.xyz
        + CameraRight.xyz * (ndc.x * tanHalfFov * CameraRight.w)
        + CameraUp.xyz * (ndc.y * tanHalfFov);
    dir = normalize(dir);

    float c = cos(CameraUp.w);
    float s = sin(CameraUp.w);
    return float3(c * dir.x - s * dir.y, s * dir.x + c * dir.y, dir.z); // spin around Z (up)
}

// Same neutral photography lightbox the diamond reflects (DiamondShaderSource.SampleLightbox),
// so the Studio backdrop matches the lighting on the stones.
float3 StudioSky(float3 dir)
{
    float elevation = dir.z;
    float azimuth = atan2(dir.y, dir.x);
    float overhead = pow(saturate(elevation), 0.6);
    float3 box = lerp(float3(0.16, 0.16, 0.18), float3(0.92, 0.93, 0.95), saturate(elevation * 0.5 + 0.5));
    box = lerp(box, float3(1.0, 1.0, 1.0), overhead * 0.5);
    float ring = saturate(1.0 - abs(elevation) * 2.2);
    float3 color = box;
    color = lerp(color, float3(1.0, 0.97, 0.90), smoothstep(0.965, 0.995, cos(azimuth - 0.6)) * ring);
    color = lerp(color, float3(0.90, 0.96, 1.0), smoothstep(0.965, 0.995, cos(azimuth - 2.4)) * ring);
    color = lerp(color, float3(1.0, 1.0, 1.0), smoothstep(0.965, 0.995, cos(azimuth + 2.0)) * ring);
    return color;
}

float3 Sun(float3 dir, float3 sunDir, float3 sunColor)
{
    float d = saturate(dot(dir, sunDir));
    return sunColor * (smoothstep(0.9990, 0.9996, d) + pow(d, 48.0) * 0.35);
}

float3 ClearSky(float3 dir)
{
    float h = dir.z;
    float3 sky = lerp(float3(0.72, 0.84, 0.95), float3(0.16, 0.38, 0.80), pow(saturate(h), 0.5));
    float3 ground = lerp(float3(0.62, 0.66, 0.70), float3(0.36, 0.35, 0.33), saturate(-h * 3.0));
    float3 color = lerp(ground, sky, smoothstep(-0.12, 0.02, h)); // soft hazy horizon, no hard line
    return color + Sun(dir, normalize(float3(0.4, 0.6, 0.45)), float3(1.0, 0.95, 0.80));
}

float3 SunsetSky(float3 dir)
{
    float h = dir.z;
    float3 horizon = float3(1.00, 0.55, 0.25);
    float3 middle = float3(0.85, 0.42, 0.52);
    float3 zenith = float3(0.18, 0.13, 0.38);
    float up = saturate(h);
    float3 sky = up < 0.25 ? lerp(horizon, middle, up / 0.25) : lerp(middle, zenith, saturate((up - 0.25) / 0.75));
    float3 ground = lerp(float3(0.55, 0.30, 0.22), float3(0.10, 0.06, 0.09), saturate(-h * 2.5));
    float3 color = lerp(ground, sky, smoothstep(-0.15, 0.02, h));
    return color + Sun(dir, normalize(float3(0.0, 1.0, 0.06)), float3(1.0, 0.75, 0.45));
}

float3 NightSky(float3 dir)
{
    float h = dir.z;
    float3 sky = lerp(float3(0.05, 0.08, 0.16), float3(0.01, 0.02, 0.06), pow(saturate(h), 0.6));
    float3 cell = floor(dir * 300.0);
    float n = frac(sin(dot(cell, float3(12.9898, 78.233, 37.719))) * 43758.5453);
    float stars = step(0.9965, n) * saturate(h * 6.0);
    return lerp(float3(0.02, 0.02, 0.03), sky + stars * 0.9, smoothstep(-0.12, 0.02, h));
}

float3 ImageSky(float3 dir)
{
    // Equirectangular panorama: longitude across the width, latitude down the height.
    float u = atan2(dir.y, dir.x) / (2.0 * Pi) + 0.5;
    float v = acos(clamp(dir.z, -1.0, 1.0)) / Pi;
    return SkyTexture.SampleLevel(SkySampler, float2(u, v), 0).rgb;
}

// Alpha 0 = 'background, not model': the final pass (PostProcessShaderSource) shows these
// colors exactly as chosen, without the tone mapping it applies to the model.
float4 PSMain(VSOutput input) : SV_TARGET
{
    int mode = (int)Params.x;

    if (mode == 0)
    {
        return float4(Colors[0].rgb, 0.0);
    }

    if (mode == 1)
    {
        return float4(Gradient(input.Uv), 0.0);
    }

    float3 dir = ViewDirection(input.Uv);

    if (mode == 3)
    {
        return float4(ImageSky(dir), 0.0);
    }

    int preset = (int)Params.w;
    float3 color;
    if (preset == 1) color = ClearSky(dir);
    else if (preset == 2) color = SunsetSky(dir);
    else if (preset == 3) color = NightSky(dir);
    else color = StudioSky(dir);

    return float4(saturate(color), 0.0);
}
";
}
