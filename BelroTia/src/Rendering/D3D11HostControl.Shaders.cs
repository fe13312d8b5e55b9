/*
 * Builds the GPU pipeline the host control draws with. HLSL source held in string constants is
 * compiled into vertex and pixel shaders, and the matching input layouts, constant buffers,
 * samplers, blend, depth and rasterizer states and the starting environment map are created and
 * stored in fields of the partial class. A shared scene block is prepended to both the gem and the
 * metal source, so both materials read the same registers and call the same helpers. That block
 * holds the constant buffers, BVH and triangle buffers, the environment lookup and a BVH ray
 * tracer. The background and post-processing shaders each compile from their own source and draw
 * one screen-covering triangle. The method uses _device, _context and VertexInputElements, so
 * those must exist first.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace BelroTia.Rendering
{
    public sealed partial class D3D11HostControl : HwndHost
    {
        /// <summary>
        /// Objects are created in this order: diamond, metal and background shaders, the two depth
        /// states and the sky sampler, the per-frame and per-material buffers, the post shaders and
        /// their states, the scene buffer, the rasterizer state, the environment sampler and
        /// finally the environment. Gem and metal shaders expect b0 = PerFrame, b1 = PerGem or
        /// PerMaterial, b2 = Scene, t0-t3 = BVH nodes, triangles, materials and normals, t4 =
        /// environment and s1 = its sampler. BvhNode is 32 bytes and SceneTriangle and
        /// SceneTriangleNormals are 48 bytes each, so the structured buffers bound there need those
        /// strides.
        /// </summary>
        private void CreateShaderPipeline()
        {
            // Shared by the diamond and metal shaders: constant buffers, scene buffers, vertex shader,
            // environment lookup and ray tracing.
            const string sceneHlsl = @"
cbuffer PerFrame : register(b0)
{
    row_major float4x4 WorldViewProjection;
    float3 CameraPosition;
    float _Padding0;
    float3 BoundsCenter;
    float BoundsRadius;
};

cbuffer Scene : register(b2)
{
    uint RayTracingEnabled;   // metal only: 0 = no inter-reflection/occlusion/shadow rays
    float RayEpsilon;         // how far rays start off a surface, so they don't hit it again
    float OcclusionRadius;    // how far ambient-occlusion rays look for nearby geometry
    uint SampleIndex;         // which rotating ray pattern this frame uses (0 while moving)
    float3 KeyLightDirection; // brightest part of the environment (already rotated)
    float EnvironmentMaxMip;  // blurriest level of the pre-blurred environment
    float EnvironmentRotationCos;
    float EnvironmentRotationSin;
    float2 _ScenePadding;
    // Quality preset (D3D11HostControl.Quality / RenderQuality.cs): how much ray tracing work
    // each pixel gets per frame.
    uint MetalBounces;        // max hits a metal reflection ray follows (metal -> metal -> ...)
    uint OcclusionRays;       // ambient-occlusion rays per metal pixel per frame (0 = none)
    uint ShadowRays;          // key-light shadow rays per metal pixel per frame (0 = none)
    uint GemBounces;          // max internal bounces inside a stone
};

struct BvhNode
{
    float3 Min;
    int LeftOrFirst;
    float3 Max;
    int Count;
};

struct SceneTriangle
{
    float3 V0;
    int Material;
    float3 Edge1;
    float _Pad1;
    float3 Edge2;
    float _Pad2;
};

struct SceneTriangleNormals
{
    float3 N0;
    float _Pad0;
    float3 N1;
    float _Pad1;
    float3 N2;
    float _Pad2;
};

StructuredBuffer<BvhNode> BvhNodes : register(t0);
StructuredBuffer<SceneTriangle> SceneTriangles : register(t1);
StructuredBuffer<float4> SceneMaterials : register(t2); // rgb = metal F0 / gem tint, w = 1 for gems
StructuredBuffer<SceneTriangleNormals> SceneNormals : register(t3);
Texture2D EnvironmentMap : register(t4);                // see EnvironmentMap.cs
SamplerState EnvironmentSampler : register(s1);

static const float Pi = 3.14159265;
static const float NoHit = 1e30;

// PROGRESSIVE SAMPLING: each frame fires only a few rays per pixel. While the camera is still,
// every frame uses a DIFFERENT, rotated set of directions (SampleIndex counts up) and
// D3D11HostControl averages the frames, so the image smooths out over about a second into far
// more samples than one frame could afford. While the camera moves, SampleIndex stays 0 so the
// image doesn't shimmer.
static const float GoldenAngle = 2.39996323;

struct VSInput
{
    float3 Position : POSITION0;
    float3 Normal : NORMAL0;
};

// 'centroid': with anti-aliasing (MSAA), a pixel on the edge of a triangle is shaded once,
// normally at the pixel's CENTER -- which may lie outside the triangle, so the position gets
// extrapolated past the edge, into or behind the neighboring surface. Rays started from there
// hit that surface immediately: bright/dark dots exactly along creases and prong edges (part
// of the 2026-09-25 speckle bug). Centroid moves the evaluation point inside the covered part
// of the pixel instead.
struct PSInput
{
    float4 ClipPosition : SV_POSITION;
    centroid float3 WorldPosition : TEXCOORD0;
    centroid float3 Normal : NORMAL0;
};

PSInput VSMain(VSInput input)
{
    PSInput output;
    output.ClipPosition = mul(float4(input.Position, 1.0), WorldViewProjection);
    output.WorldPosition = input.Position; // world == model space, we never move the mesh
    output.Normal = input.Normal;
    return output;
}

// ---------------------------------------------------------------- environment

// Light arriving from direction dir, as seen by a surface of the given roughness (0 = mirror,
// 1 = fully matte) -- one lookup into the pre-blurred environment.
float3 SampleEnvironment(float3 dir, float roughness)
{
    // Turn the world direction into the panorama's own frame (the user's rotation slider).
    float3 d = float3(
        EnvironmentRotationCos * dir.x + EnvironmentRotationSin * dir.y,
        -EnvironmentRotationSin * dir.x + EnvironmentRotationCos * dir.y,
        dir.z);
    float2 uv = float2(0.5 - atan2(d.y, d.x) / (2.0 * Pi), acos(clamp(d.z, -1.0, 1.0)) / Pi);
    return EnvironmentMap.SampleLevel(EnvironmentSampler, uv, saturate(roughness) * EnvironmentMaxMip).rgb;
}

// ---------------------------------------------------------------- ray tracing

struct Hit
{
    float T;      // distance along the ray, NoHit if nothing was hit
    uint Triangle;
    float2 Bary;  // barycentric coordinates, for blending the corner normals
};

// Slab test: distance at which the ray enters the box, or NoHit if it misses it (or the box is
// farther away than something already found).
float RayBoxEntry(float3 origin, float3 invDir, float3 boxMin, float3 boxMax, float tMax)
{
    float3 t0 = (boxMin - origin) * invDir;
    float3 t1 = (boxMax - origin) * invDir;
    float3 tNear3 = min(t0, t1);
    float3 tFar3 = max(t0, t1);
    float tNear = max(max(tNear3.x, tNear3.y), max(tNear3.z, 0.0));
    float tFar = min(min(tFar3.x, tFar3.y), tFar3.z);
    return (tNear <= tFar && tNear < tMax) ? tNear : NoHit;
}

// Walks the BVH: descend only into boxes the ray passes through, nearer child first, keeping
// the farther one on a small to-do stack for later. With stopAtFirst, returns as soon as ANY
// triangle is hit (within tMax) instead of searching for the nearest -- all a shadow or
// occlusion ray needs to know is 'is something in the way', and stopping early skips much of
// the tree (the parameter is a literal at every call, so the compiler builds two specialized
// copies rather than branching at runtime).
Hit TraceRay(float3 origin, float3 dir, float tMax, bool stopAtFirst)
{
    Hit hit;
    hit.T = tMax;
    hit.Triangle = 0;
    hit.Bary = float2(0.0, 0.0);

    // A zero direction component would give 1/0 -- nudge it to a tiny number instead.
    float3 safeDir = float3(
        abs(dir.x) > 1e-8 ? dir.x : 1e-8,
        abs(dir.y) > 1e-8 ? dir.y : 1e-8,
        abs(dir.z) > 1e-8 ? dir.z : 1e-8);
    float3 invDir = 1.0 / safeDir;

    uint stack[32];
    uint stackSize = 0;
    uint nodeIndex = 0;

    if (RayBoxEntry(origin, invDir, BvhNodes[0].Min, BvhNodes[0].Max, hit.T) >= NoHit)
    {
        hit.T = NoHit;
        return hit;
    }

    [loop]
    for (uint guard = 0; guard < 4096; guard++)
    {
        BvhNode node = BvhNodes[nodeIndex];
        if (node.Count > 0)
        {
            // Leaf: test its triangles (Moller-Trumbore ray/triangle intersection).
            [loop]
            for (int i = 0; i < node.Count; i++)
            {
                uint triIndex = (uint)(node.LeftOrFirst + i);
                SceneTriangle tri = SceneTriangles[triIndex];
                float3 p = cross(dir, tri.Edge2);
                float det = dot(tri.Edge1, p);
                if (abs(det) < 1e-20)
                {
                    continue; // ray is parallel to the triangle
                }
                float invDet = 1.0 / det;
                float3 s = origin - tri.V0;
                float u = dot(s, p) * invDet;
                float3 q = cross(s, tri.Edge1);
                float v = dot(dir, q) * invDet;
                float t = dot(tri.Edge2, q) * invDet;
                if (u >= 0.0 && v >= 0.0 && u + v <= 1.0 && t > RayEpsilon && t < hit.T)
                {
                    hit.T = t;
                    hit.Triangle = triIndex;
                    hit.Bary = float2(u, v);
                    if (stopAtFirst)
                    {
                        return hit;
                    }
                }
            }
        }
        else
        {
            uint leftIndex = (uint)node.LeftOrFirst;
            BvhNode leftNode = BvhNodes[leftIndex];
            BvhNode rightNode = BvhNodes[leftIndex + 1];
            float tLeft = RayBoxEntry(origin, invDir, leftNode.Min, leftNode.Max, hit.T);
            float tRight = RayBoxEntry(origin, invDir, rightNode.Min, rightNode.Max, hit.T);

            if (tLeft < NoHit && tRight < NoHit)
            {
                uint nearIndex = tLeft <= tRight ? leftIndex : leftIndex + 1;
                uint farIndex = tLeft <= tRight ? leftIndex + 1 : leftIndex;
                if (stackSize < 32)
                {
                    stack[stackSize++] = farIndex;
                }
                nodeIndex = nearIndex;
                continue;
            }
            if (tLeft < NoHit)
            {
                nodeIndex = leftIndex;
                continue;
            }
            if (tRight < NoHit)
            {
                nodeIndex = leftIndex + 1;
                continue;
            }
        }

        if (stackSize == 0)
        {
            break;
        }
        nodeIndex = stack[--stackSize];
    }

    if (hit.T >= tMax)
    {
        hit.T = NoHit;
    }
    return hit;
}

// The nearest triangle along the ray (reflections, the inside of stones).
Hit TraceClosest(float3 origin, float3 dir, float tMax)
{
    return TraceRay(origin, dir, tMax, false);
}

// Any triangle along the ray (shadow and occlusion tests).
Hit TraceAny(float3 origin, float3 dir, float tMax)
{
    return TraceRay(origin, dir, tMax, true);
}

// Smooth surface normal at a hit point, blended from the triangle's three corner normals.
float3 HitNormal(Hit hit)
{
    SceneTriangleNormals tri = SceneNormals[hit.Triangle];
    float w = 1.0 - hit.Bary.x - hit.Bary.y;
    return normalize(tri.N0 * w + tri.N1 * hit.Bary.x + tri.N2 * hit.Bary.y);
}

// The triangle's true flat normal (gem facets are flat, so this is exact for them).
float3 FacetNormal(Hit hit)
{
    SceneTriangle tri = SceneTriangles[hit.Triangle];
    return normalize(cross(tri.Edge1, tri.Edge2));
}

float4 HitMaterial(Hit hit)
{
    return SceneMaterials[SceneTriangles[hit.Triangle].Material];
}

// Orthonormal pair perpendicular to dir (any one works -- used to spread several rays around a
// central direction).
void BasisAround(float3 dir, out float3 tangent, out float3 bitangent)
{
    float3 up = abs(dir.z) < 0.999 ? float3(0.0, 0.0, 1.0) : float3(1.0, 0.0, 0.0);
    tangent = normalize(cross(up, dir));
    bitangent = cross(dir, tangent);
}

float3 FaceForwardNormal(float3 normal, float3 viewDir)
{
    // Rhino mesh winding isn't guaranteed consistent, so instead of depending on correct
    // backface culling, flip the normal to face the viewer.
    return dot(normal, viewDir) < 0.0 ? -normal : normal;
}

// SELF-HIT GUARD (2026-09-25, the 'speckles along prong edges' bug). A Rhino render mesh is
// flat triangles with SMOOTHED normals blended across them. Near an edge that curves away
// from the camera, a ray computed from the smoothed normal can point slightly INTO the flat
// triangle it starts on, so it immediately hits the neighboring triangles of the same prong --
// one extra gold-on-gold bounce (an orange dot) or a false occlusion (a dark dot), differing
// triangle to triangle, which reads as speckle. Fix: rays start just above the triangle's TRUE
// flat surface (facetNormal), and any ray direction dipping below it is tilted back up to skim
// just above it. Only affects grazing rays -- everywhere else nothing changes.
float3 KeepAboveSurface(float3 dir, float3 facetNormal)
{
    const float minimumLift = 0.02; // ~1 degree above the surface
    float lift = dot(dir, facetNormal);
    if (lift >= minimumLift)
    {
        return dir;
    }
    return normalize(dir + facetNormal * (minimumLift - lift));
}

// Schlick Fresnel for a metal: reflectance = its F0 color head-on, rising to white at grazing.
float3 MetalFresnel(float3 f0, float cosTheta)
{
    return f0 + (1.0 - f0) * pow(1.0 - saturate(cosTheta), 5.0);
}

// Follows one reflected ray around the model. When it escapes, it sees the environment; when
// it hits metal, it bounces again off that metal (tinted by that metal's own color, so gold
// reflecting gold gets deeper/richer); when it hits a gem, it passes through tinted (a cheap
// stand-in for running the whole gem shader again from here). This is what puts the piece's
// own reflection INTO the metal -- a band's inside mirroring the far side, a shank reflecting
// the head, the crown facets of a stone reflecting its prongs.
float3 TraceReflectionPath(float3 origin, float3 dir, float roughness)
{
    float3 throughput = float3(1.0, 1.0, 1.0);

    [loop]
    for (uint bounce = 0; bounce < MetalBounces; bounce++)
    {
        Hit hit = TraceClosest(origin, dir, NoHit);
        if (hit.T >= NoHit)
        {
            return throughput * SampleEnvironment(dir, roughness);
        }

        float3 hitPos = origin + dir * hit.T;
        float4 material = HitMaterial(hit);

        if (material.w > 0.5)
        {
            throughput *= lerp(float3(1.0, 1.0, 1.0), material.rgb, 0.5) * 0.85;
            origin = hitPos + dir * (RayEpsilon * 4.0);
            continue;
        }

        float3 n = HitNormal(hit);
        if (dot(n, dir) > 0.0)
        {
            n = -n;
        }
        float3 facet = FacetNormal(hit);
        if (dot(facet, dir) > 0.0)
        {
            facet = -facet; // face the side the ray arrived from
        }
        throughput *= MetalFresnel(material.rgb, dot(n, -dir));
        dir = KeepAboveSurface(reflect(dir, n), facet);
        origin = hitPos + facet * RayEpsilon;
    }

    // Still bouncing after the last allowed hit (deep in a crevice): not much light makes it
    // back out.
    return throughput * SampleEnvironment(dir, roughness) * 0.5;
}
";

            // ---------------------------------------------------------------- diamond shader
            {
                // PerGem shares register b1 with the metal shader's PerMaterial, so one buffer
                // sized for the larger struct serves both. With Opaque above 0.5 the pixel shader
                // skips refraction and calls ShadeOpal: a Fresnel-weighted mirror reflection over
                // a milky body lit by the fully blurred environment, plus flashes from noise-bent
                // grid cells. A cell flashes where its hash clears roughly 0.45 to 0.65, fading
                // toward its edges. The flash replaces body colour with weight lit * min(0.85,
                // PlayOfColor * 0.6): PlayOfColor 1 blends up to 60%, while 2 hits the 85% cap and
                // also doubles the flash brightness.
                const string gemHlsl = @"
cbuffer PerGem : register(b1)
{
    float3 GemTint;     // body color (1,1,1 = colorless), MaterialPresets.GetGemTint
    float Ior;          // index of refraction (diamond 2.42)
    float Dispersion;   // how much further blue bends than red (diamond ~0.044)
    float Opaque;       // 1 = opal: a milky body you can't see into (GemTint is then its color)
    float PlayOfColor;  // strength of an opal's rainbow flashes
    float _GemPadding;
};


// Fraction of light reflected at a smooth boundary (unpolarized Fresnel). eta = index on the
// far side / index on this side. Returns 1 for total internal reflection.
float FresnelDielectric(float cosI, float eta)
{
    float sinT2 = (1.0 - cosI * cosI) / (eta * eta);
    if (sinT2 >= 1.0)
    {
        return 1.0;
    }
    float cosT = sqrt(1.0 - sinT2);
    float rs = (cosI - eta * cosT) / (cosI + eta * cosT);
    float rp = (eta * cosI - cosT) / (eta * cosI + cosT);
    return 0.5 * (rs * rs + rp * rp);
}

// Light leaving the stone through a facet (normal n faces back INTO the stone, against dir),
// with each color bent by its own index of refraction.
float3 ExitLight(float3 dir, float3 n)
{
    float3 iors = float3(Ior - 0.5 * Dispersion, Ior, Ior + 0.5 * Dispersion);
    float3 light = float3(0.0, 0.0, 0.0);

    [unroll]
    for (int c = 0; c < 3; c++)
    {
        float3 t = refract(dir, n, iors[c]);
        if (dot(t, t) > 0.0)
        {
            light[c] = SampleEnvironment(t, 0.0)[c];
        }
    }
    return light;
}

float3 TraceInside(float3 origin, float3 dir, float3 throughput)
{
    // Color picked up per crossing of the stone. Light usually crosses 2-4 times, so this
    // compounds into a deep, saturated body color (a gentler per-crossing tint made sapphire
    // read as a pale, washed-out blue).
    float3 tintPerCrossing = GemTint;
    float3 light = float3(0.0, 0.0, 0.0);

    [loop]
    for (uint bounce = 0; bounce < GemBounces; bounce++)
    {
        Hit hit = TraceClosest(origin, dir, NoHit);
        if (hit.T >= NoHit)
        {
            // Escaped without hitting a facet (an open/damaged mesh) -- just see the environment.
            return light + throughput * SampleEnvironment(dir, 0.0);
        }

        float3 hitPos = origin + dir * hit.T;
        throughput *= tintPerCrossing;
        float4 material = HitMaterial(hit);

        if (material.w < 0.5)
        {
            // Metal seen from inside the stone (a prong, the seat of the setting): a dim,
            // metal-colored reflection of the environment, and the path ends there.
            float3 metalNormal = HitNormal(hit);
            if (dot(metalNormal, dir) > 0.0)
            {
                metalNormal = -metalNormal;
            }
            return light + throughput * material.rgb * SampleEnvironment(reflect(dir, metalNormal), 0.1) * 0.6;
        }

        float3 n = FacetNormal(hit);
        if (dot(n, dir) > 0.0)
        {
            n = -n; // face back into the stone, against the ray
        }

        float reflectance = FresnelDielectric(saturate(-dot(dir, n)), 1.0 / Ior);
        if (reflectance < 1.0)
        {
            light += throughput * (1.0 - reflectance) * ExitLight(dir, n);
        }

        throughput *= reflectance;
        if (max(throughput.r, max(throughput.g, throughput.b)) < 0.01)
        {
            return light;
        }
        dir = reflect(dir, n);
        origin = hitPos + n * RayEpsilon;
    }

    // Light still trapped after the last allowed bounce: let it out the way it's heading.
    return light + throughput * SampleEnvironment(dir, 0.0) * 0.5;
}

// ---- opal (2026-11-02) ----
// An opal isn't a clear crystal: light scatters in it, so its body is a soft, milky color lit
// by the whole studio, with a thin glossy reflection on top (like a polished cabochon). Its
// famous 'play of color' comes from tiny ordered spheres of silica acting like a prism: patches
// that flash a pure rainbow color, changing as the stone (or the viewer) turns. Faked here with
// smooth 3D noise fixed to the stone (the patches) and a hue that shifts with viewing angle.
float OpalHash(float3 p)
{
    p = frac(p * 0.1031);
    p += dot(p, p.yzx + 33.33);
    return frac((p.x + p.y) * p.z);
}

float OpalNoise(float3 p)
{
    float3 i = floor(p);
    float3 f = frac(p);
    f = f * f * (3.0 - 2.0 * f);
    float a = lerp(OpalHash(i), OpalHash(i + float3(1, 0, 0)), f.x);
    float b = lerp(OpalHash(i + float3(0, 1, 0)), OpalHash(i + float3(1, 1, 0)), f.x);
    float c = lerp(OpalHash(i + float3(0, 0, 1)), OpalHash(i + float3(1, 0, 1)), f.x);
    float d = lerp(OpalHash(i + float3(0, 1, 1)), OpalHash(i + float3(1, 1, 1)), f.x);
    return lerp(lerp(a, b, f.y), lerp(c, d, f.y), f.z);
}

float3 OpalRainbow(float t)
{
    return saturate(0.5 + 0.5 * cos(6.28318 * (t + float3(0.0, 0.33, 0.67))));
}

float3 ShadeOpal(float3 position, float3 normal, float3 viewDir)
{
    float cosI = saturate(dot(normal, viewDir));
    float reflectance = FresnelDielectric(cosI, Ior);
    float3 surface = TraceReflectionPath(position + normal * RayEpsilon, reflect(-viewDir, normal), 0.0);

    // Milky body: the stone's color lit by the blurred studio around the surface direction.
    float3 light = SampleEnvironment(normal, 1.0);
    float3 body = GemTint * light * 0.85;

    // Play of color: irregular patches (a few per stone) that each flash ONE color, like the
    // 'harlequin' pattern of real opal. Cells of a 3D grid, with their edges bent by noise so
    // they don't look square; each cell gets its own hue and decides whether it flashes at all,
    // and its hue drifts a little as the viewing angle changes. Where a patch flashes it
    // replaces part of the milky body (adding to it washed the colors out to white).
    float3 q = position * 1.1 + (OpalNoise(position * 1.8) - 0.5) * 1.4;
    float3 cell = floor(q);
    float lit = smoothstep(0.45, 0.65, OpalHash(cell + 11.7));
    float3 edge = abs(frac(q) - 0.5);
    lit *= smoothstep(0.5, 0.38, max(edge.x, max(edge.y, edge.z))); // soft edges between cells
    float hue = OpalHash(cell) + cosI * 0.35;
    float3 flash = OpalRainbow(hue);
    flash = lerp(flash, dot(flash, float3(0.3, 0.5, 0.2)).xxx, 0.2);
    flash *= dot(light, float3(0.3, 0.5, 0.2)) * (0.55 + 0.45 * cosI) * max(1.0, PlayOfColor);
    float3 play = lerp(body, flash, lit * min(0.85, PlayOfColor * 0.6));
    return surface * reflectance + (1.0 - reflectance) * play;
}

float4 PSMain(PSInput input) : SV_TARGET
{
    float3 viewDir = normalize(CameraPosition - input.WorldPosition);

    // The facet's own flat normal, from how the surface position changes across the screen --
    // exact for a cut stone, even if the mesh came in with smoothed (averaged) normals.
    float3 normal = normalize(cross(ddx(input.WorldPosition), ddy(input.WorldPosition)));
    if (any(isnan(normal)))
    {
        normal = normalize(input.Normal);
    }
    normal = FaceForwardNormal(normal, viewDir);

    if (Opaque > 0.5)
    {
        // Opals are usually round cabochons: use the mesh's smooth normal, not the facet's.
        float3 smoothNormal = FaceForwardNormal(normalize(input.Normal), viewDir);
        return float4(ShadeOpal(input.WorldPosition, smoothNormal, viewDir), 1.0);
    }

    float cosI = saturate(dot(normal, viewDir));
    float reflectance = FresnelDielectric(cosI, Ior);

    float3 surface = TraceReflectionPath(input.WorldPosition + normal * RayEpsilon, reflect(-viewDir, normal), 0.0);

    float3 inside = float3(0.0, 0.0, 0.0);
    float3 refracted = refract(-viewDir, normal, 1.0 / Ior);
    if (dot(refracted, refracted) > 0.0)
    {
        inside = TraceInside(input.WorldPosition - normal * RayEpsilon, normalize(refracted), (1.0 - reflectance).xxx);
    }

    return float4(surface * reflectance + inside, 1.0);
}
";
                // Both materials use TraceReflectionPath from the shared block: the gem for its
                // surface reflection and for opals, the metal through TraceReflection, so gem
                // reflections are also limited by MetalBounces. Each pass traces the nearest hit.
                // An escape returns throughput times the environment. A gem hit multiplies
                // throughput by its tint blended halfway toward white, times 0.85, and the ray
                // continues straight on; tint (0.2, 0.4, 1.0) gives (0.51, 0.595, 0.85). A metal
                // hit multiplies in the Fresnel term and reflects. With MetalBounces 0 the loop
                // never runs and half the environment along the start direction is returned.
                string hlsl = sceneHlsl + gemHlsl;
                // Each Compile call parses the whole concatenated string, so the scene and gem
                // blocks must compile together and may not declare the same name twice. Gem and
                // metal use shader model 5.0, while the background source targets 4.0.
                ReadOnlyMemory<byte> vertexBlob = Vortice.D3DCompiler.Compiler.Compile(hlsl, "VSMain", "DiamondVertexShader", "vs_5_0");
                // The gem pixel shader takes the facet normal from screen-space derivatives of the
                // position and falls back to the interpolated normal where that cross product is
                // NaN. It then flips the normal toward the camera. Head-on with Ior 2.42,
                // FresnelDielectric gives rs = -1.42/3.42 and rp = 1.42/3.42, so about 17%
                // reflects and 83% enters. The mirror path is weighted by that reflectance, and
                // TraceInside starts with (1 - reflectance) as throughput. The returned colour is
                // therefore already the sum of both parts.
                ReadOnlyMemory<byte> pixelBlob = Vortice.D3DCompiler.Compiler.Compile(hlsl, "PSMain", "DiamondPixelShader", "ps_5_0");
                // The vertex shader multiplies the position by the row_major WorldViewProjection
                // with the vector on the left. It passes position and normal on untransformed, so
                // all lighting and ray work happens in the mesh's own coordinates, and the BVH has
                // to be built in that same space.
                _diamondVertexShader = _device.CreateVertexShader(vertexBlob.Span, null);
                // Inside the stone, each pass multiplies throughput by GemTint. A metal hit ends
                // the path with a dim reflection; otherwise the facet is tested with eta = 1 /
                // Ior. For Ior 2.42, total internal reflection starts once the sine of the
                // incidence angle exceeds 1/2.42, about 24 degrees. Below that, ExitLight refracts
                // red, green and blue with Ior minus half, exactly, and plus half Dispersion, each
                // sampling its own sharp environment direction. The path stops once every
                // throughput channel is under 0.01. Light left after GemBounces leaves at half
                // strength.
                _diamondPixelShader = _device.CreatePixelShader(pixelBlob.Span, null);
                // D3D checks VertexInputElements against the vertex shader's input signature, so
                // the layout must supply POSITION0 and NORMAL0 in formats the shader can read as
                // float3.
                _diamondInputLayout = _device.CreateInputLayout(VertexInputElements, vertexBlob.Span);
            }

            // ---------------------------------------------------------------- metal shader
            {
                // PerMaterial shares register b1 with the gem's PerGem. EnvironmentBrdf scales F0
                // and adds a bias from an analytic fit. For roughness 0 viewed head-on, r = (1,
                // 0.0425, 1.04, -0.04) and a004 = 2^-9.28 + 0.0425 ≈ 0.044, so the result is about
                // 0.994 * F0 + 0.006. The ray functions below run only when RayTracingEnabled is
                // nonzero; with it off, reflection is one environment lookup blurred by Roughness.
                const string metalHlsl = @"
cbuffer PerMaterial : register(b1)
{
    float3 MaterialColor; // F0: the metal's LINEAR reflectance color (MaterialPresets)
    float Roughness;      // 0 = mirror polish
};

// How much of the environment a metal reflects overall, for its F0 and roughness -- the
// standard 'split sum' approximation (Karis 2014, the analytic mobile fit), so no lookup
// texture is needed. Slightly darkens rough metals at grazing angles vs. plain Schlick.
float3 EnvironmentBrdf(float3 f0, float roughness, float nDotV)
{
    const float4 c0 = float4(-1.0, -0.0275, -0.572, 0.022);
    const float4 c1 = float4(1.0, 0.0425, 1.04, -0.04);
    float4 r = roughness * c0 + c1;
    float a004 = min(r.x * r.x, exp2(-9.28 * nDotV)) * r.x + r.y;
    float2 ab = float2(-1.04, 1.04) * a004 + r.zw;
    return f0 * ab.x + ab.y;
}

// One reflection ray per frame, nudged within the roughness around the mirror direction -- a
// different nudge every frame (spiral), so blended frames soften the edge where a reflected
// part of the model meets the environment. Sample 0 is the exact mirror direction.
float3 TraceReflection(float3 origin, float3 dir, float roughness, float3 facet)
{
    float3 tangent, bitangent;
    BasisAround(dir, tangent, bitangent);

    float index = (float)(SampleIndex % 16);
    float radius = sqrt(index / 16.0) * 0.5;
    float angle = index * GoldenAngle;
    float3 jittered = normalize(dir + (tangent * cos(angle) + bitangent * sin(angle)) * (radius * roughness));
    return TraceReflectionPath(origin, KeepAboveSurface(jittered, facet), roughness);
}

// Ambient occlusion: how enclosed this spot is by nearby geometry (1 = open, 0 = buried).
// (facet = the triangle's flat normal, for the self-hit guard -- see KeepAboveSurface.)
// OcclusionRays short rays over the hemisphere, closer hits count more; the same directions
// for every pixel in a frame (no grain), rotated from frame to frame.
float TraceOcclusion(float3 origin, float3 normal, float3 facet)
{
    float3 tangent, bitangent;
    BasisAround(normal, tangent, bitangent);

    float rotation = (float)SampleIndex * GoldenAngle;
    float heightShift = frac((float)SampleIndex * 0.618034);

    if (OcclusionRays == 0)
    {
        return 1.0;
    }
    float rayCount = (float)OcclusionRays;

    float occluded = 0.0;
    [loop]
    for (uint i = 0; i < OcclusionRays; i++)
    {
        // Cosine-weighted hemisphere directions, spread evenly around the normal.
        float u = frac(((float)i + 0.5) / rayCount + heightShift);
        float angle = rotation + (float)i * (2.0 * Pi / rayCount);
        float sideways = sqrt(u);
        float3 d = KeepAboveSurface(normalize(tangent * (cos(angle) * sideways) + bitangent * (sin(angle) * sideways) + normal * sqrt(1.0 - u)), facet);

        Hit hit = TraceAny(origin, d, OcclusionRadius);
        if (hit.T < NoHit)
        {
            float weight = 1.0 - hit.T / OcclusionRadius;
            if (HitMaterial(hit).w > 0.5)
            {
                weight *= 0.4; // gems let most light through
            }
            occluded += weight;
        }
    }
    return 1.0 - occluded / rayCount;
}

// Soft shadow from the environment's brightest light: ShadowRays rays toward it per frame, spread a
// little (differently every frame). 1 = fully lit. Only surfaces facing the light can be
// shadowed -- one facing away would otherwise always shadow itself.
float TraceKeyLightVisibility(float3 origin, float3 normal, float3 facet)
{
    // Light arriving from below the flat triangle can't reach it (and a ray that way would
    // just hit the neighboring triangles) -- same self-hit guard as the other rays.
    if (ShadowRays == 0 || dot(normal, KeyLightDirection) <= 0.0 || dot(facet, KeyLightDirection) <= 0.0)
    {
        return 1.0;
    }

    float3 tangent, bitangent;
    BasisAround(KeyLightDirection, tangent, bitangent);

    float visible = 0.0;
    [loop]
    for (uint i = 0; i < ShadowRays; i++)
    {
        float index = (float)((SampleIndex * ShadowRays + i) % 32);
        float radius = sqrt((index + 0.5) / 32.0) * 0.15;
        float angle = index * GoldenAngle;
        float3 d = normalize(KeyLightDirection + (tangent * cos(angle) + bitangent * sin(angle)) * radius);
        Hit hit = TraceAny(origin, d, NoHit);
        if (hit.T >= NoHit)
        {
            visible += 1.0;
        }
        else if (HitMaterial(hit).w > 0.5)
        {
            visible += 0.5;
        }
    }
    return visible / (float)ShadowRays;
}

float4 PSMain(PSInput input) : SV_TARGET
{
    float3 viewDir = normalize(CameraPosition - input.WorldPosition);
    float3 normal = FaceForwardNormal(normalize(input.Normal), viewDir);
    float nDotV = saturate(dot(normal, viewDir));
    float3 reflectDir = reflect(-viewDir, normal);

    float3 reflected;
    float occlusion = 1.0;
    float keyVisibility = 1.0;
    if (RayTracingEnabled != 0)
    {
        // The flat triangle's true normal, from how the position changes across the screen,
        // flipped to the camera's side like the smooth one (see KeepAboveSurface).
        float3 facet = normalize(cross(ddx(input.WorldPosition), ddy(input.WorldPosition)));
        if (any(isnan(facet)))
        {
            facet = normal;
        }
        facet = FaceForwardNormal(facet, viewDir);

        float3 origin = input.WorldPosition + facet * RayEpsilon;
        reflected = TraceReflection(origin, reflectDir, Roughness, facet);
        occlusion = TraceOcclusion(origin, normal, facet);
        keyVisibility = TraceKeyLightVisibility(origin, normal, facet);
    }
    else
    {
        reflected = SampleEnvironment(reflectDir, Roughness);
    }

    float3 color = reflected * EnvironmentBrdf(MaterialColor, Roughness, nDotV);

    // Crevice darkening and key-light shadow -- the 'how much light gets here' part that
    // reflection rays alone don't cover. Strengths (0.6, 0.35) are hand-tuned knobs.
    color *= lerp(1.0, occlusion, 0.6);
    float facingKey = saturate(dot(normal, KeyLightDirection) * 3.0);
    color *= 1.0 - 0.35 * (1.0 - keyVisibility) * facingKey;

    return float4(color, 1.0);
}
";
                // TraceRay in the shared block first tests the root box and returns NoHit on a
                // miss. A node with Count above zero is a leaf holding triangles LeftOrFirst to
                // LeftOrFirst + Count - 1; any other node's children sit at LeftOrFirst and
                // LeftOrFirst + 1. The nearer child is visited next and the farther one pushed on
                // a 32-entry stack. The walk ends when the stack empties or after 4096 steps. Each
                // box test passes the current hit.T, so boxes beyond the best hit are skipped. A
                // final hit.T still equal to tMax is reported as NoHit.
                string hlsl = sceneHlsl + metalHlsl;
                // The slab test multiplies by a precomputed inverse direction whose zero
                // components were nudged to 1e-8. Example: origin (0,0,0) and direction (1,0,0)
                // give invDir (1, 1e8, 1e8). For a box from (2,-1,-1) to (4,1,1), the near
                // distances are (2, -1e8, -1e8) and the far ones (4, 1e8, 1e8), so the ray enters
                // at 2. An origin inside a box gives 0. A box wholly behind the origin has tFar
                // below zero, which fails against tNear clamped to 0, so it reports NoHit.
                ReadOnlyMemory<byte> vertexBlob = Vortice.D3DCompiler.Compiler.Compile(hlsl, "VSMain", "MetalVertexShader", "vs_5_0");
                // The metal pixel shader multiplies the reflected light by EnvironmentBrdf and
                // then darkens it. Occlusion enters as lerp(1, occlusion, 0.6), so a fully
                // enclosed spot keeps 40%. A fully shadowed pixel keeps 65% where its normal's dot
                // with the key light is at least 1/3, and keeps more where saturate(dot * 3) is
                // below one. Rays start RayEpsilon above the derivative-based flat normal, which
                // falls back to the smooth normal where that cross product is NaN.
                ReadOnlyMemory<byte> pixelBlob = Vortice.D3DCompiler.Compiler.Compile(hlsl, "PSMain", "MetalPixelShader", "ps_5_0");
                // TraceReflection cycles its single ray through 16 spiral positions: index =
                // SampleIndex % 16, radius = sqrt(index / 16) * 0.5 * Roughness, angle = index *
                // GoldenAngle. Index 0 is the exact mirror ray; index 4 with Roughness 0.2 adds a
                // 0.05 sideways offset before normalizing. KeepAboveSurface then adds the facet
                // normal times (0.02 - dot) to any direction whose dot with that normal is below
                // 0.02. For example, a dot of -0.1 adds 0.12 of the normal, raising the dot to
                // 0.02 before renormalizing.
                _metalVertexShader = _device.CreateVertexShader(vertexBlob.Span, null);
                // TraceOcclusion spreads OcclusionRays cosine-weighted directions. Ray i has u =
                // frac((i + 0.5) / count + heightShift), sideways length sqrt(u), height sqrt(1 -
                // u) and angle rotation + i * 2 pi / count. With four rays at SampleIndex 0, u is
                // 0.125, 0.375, 0.625 and 0.875 at 0, 90, 180 and 270 degrees. A metal hit at half
                // of OcclusionRadius adds 0.5, a gem hit there 0.2. The result is 1 minus the sum
                // over the ray count, and 1 when OcclusionRays is 0.
                _metalPixelShader = _device.CreatePixelShader(pixelBlob.Span, null);
                // TraceKeyLightVisibility returns 1 without tracing when ShadowRays is 0 or either
                // normal faces away from KeyLightDirection. Otherwise ray i takes spiral position
                // (SampleIndex * ShadowRays + i) % 32, with radius up to 0.15. With two rays,
                // frame 0 uses positions 0 and 1, frame 1 uses 2 and 3, and the pattern repeats
                // every 16 frames. An escaped ray counts 1, a gem hit 0.5 and a metal hit 0,
                // averaged over ShadowRays.
                _metalInputLayout = _device.CreateInputLayout(VertexInputElements, vertexBlob.Span);
            }

            // ---------------------------------------------------------------- background shader
            {
                // The background shader uses its own register layout: b0 is Background, t0 the sky
                // texture and s0 its sampler, so those slots must hold the background resources
                // while it draws, not the scene ones. Params.x picks the mode: 0 gives a solid
                // Colors[0], 1 a gradient, 3 the panorama image, and any other value a procedural
                // sky chosen by Params.w (1 clear, 2 sunset, 3 night, anything else studio). Every
                // result has alpha 0.
                const string hlsl = @"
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
                // The background vertex shader builds one triangle from SV_VertexID, so three
                // vertices with no vertex buffer or input layout cover the screen. Ids 0, 1 and 2
                // give uv (0,0), (2,0), (0,2) and clip positions (-1,1), (3,1), (-1,-3). The part
                // past the screen is clipped, and across the visible area uv runs 0 to 1 with y
                // growing downward.
                ReadOnlyMemory<byte> vertexBlob = Vortice.D3DCompiler.Compiler.Compile(hlsl, "VSMain", "BackgroundVertexShader", "vs_4_0");
                // Gradient projects uv onto (sin angle, cos angle), scaled so the far screen
                // corners land on 0 and 1, then blends a pair of neighbouring colours. With angle
                // 0, dir = (0,1), extent = 0.5 and t = uv.y. With three colours, t = 0.75 gives
                // scaled = 1.5, i = 1 and a half blend of Colors[1] and Colors[2]. The min with
                // count - 2 keeps t = 1 on the last pair, giving exactly the last colour.
                ReadOnlyMemory<byte> pixelBlob = Vortice.D3DCompiler.Compiler.Compile(hlsl, "PSMain", "BackgroundPixelShader", "ps_4_0");
                // ViewDirection turns a pixel into a camera ray. ndc runs -1 to 1 with y up; the
                // right vector is scaled by tan of half the vertical field of view times the
                // aspect ratio, and the up vector by that tangent alone. The normalized ray is
                // then spun about Z by CameraUp.w, so every procedural sky and the panorama treat
                // Z as up and turn with the sky rotation.
                _backgroundVertexShader = _device.CreateVertexShader(vertexBlob.Span, null);
                // ImageSky maps a ray to u = atan2(y, x) / 2 pi + 0.5 and v = acos(z) / pi, so
                // straight up reads the top row and straight down the bottom row. The night sky's
                // stars come from a hash of the ray cut into cells of 1/300. They appear only
                // above the horizon and reach full strength at elevation 1/6.
                _backgroundPixelShader = _device.CreatePixelShader(pixelBlob.Span, null);
                // The buffer is dynamic with CPU write access, so its contents are replaced by
                // mapping it for writing rather than with UpdateSubresource; the same holds for
                // every constant buffer below. BackgroundConstants.SizeInBytes must match the
                // 128-byte Background block: four colours plus four float4 values.
                _backgroundConstantBuffer = _device.CreateBuffer(new BufferDescription(BackgroundConstants.SizeInBytes, BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
            }
            // The background: no depth test, no depth write.
            _noDepthState = _device.CreateDepthStencilState(new DepthStencilDescription
            {
                DepthEnable = false,
                DepthWriteMask = DepthWriteMask.Zero,
                DepthFunc = ComparisonFunction.Always,
                StencilEnable = false,
            });
            // Depth test without writes: a pixel passes where its depth is less than or equal to
            // the stored one, so geometry redrawn at the depth it already wrote is not rejected,
            // and nothing drawn with this state changes the depth buffer.
            _depthTestOnlyState = _device.CreateDepthStencilState(new DepthStencilDescription
            {
                DepthEnable = true,
                DepthWriteMask = DepthWriteMask.Zero,
                DepthFunc = ComparisonFunction.LessEqual,
                StencilEnable = false,
            });
            // The background shader binds this sampler at s0. U wraps so longitude continues
            // across the panorama seam at u = 0 and 1, V clamps so the poles do not blend into
            // each other, and MaxLOD float.MaxValue leaves every mip level reachable.
            _skySampler = _device.CreateSamplerState(new SamplerDescription
            {
                Filter = Filter.MinMagMipLinear,
                AddressU = TextureAddressMode.Wrap,
                AddressV = TextureAddressMode.Clamp,
                AddressW = TextureAddressMode.Clamp,
                ComparisonFunc = ComparisonFunction.Never,
                MaxLOD = float.MaxValue,
            });

            // PerFrame, at b0 in the gem and metal shaders, holds one row-major matrix plus
            // CameraPosition and the bounds centre and radius in two float4 rows, 96 bytes.
            // PerFrameConstants.SizeInBytes has to match that packing.
            _perFrameConstantBuffer = _device.CreateBuffer(new BufferDescription(
                PerFrameConstants.SizeInBytes, BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
            // One buffer serves both the gem's PerGem and the metal's PerMaterial at b1, so it is
            // sized to the larger struct. The struct written for a draw must match the block
            // declared by the shader bound for it.
            _perMaterialConstantBuffer = _device.CreateBuffer(new BufferDescription(
                (uint)System.Math.Max(PerMaterialConstants.SizeInBytes, PerGemConstants.SizeInBytes), BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));

            // ---------------------------------------------------------------- post-processing shaders
            {
                // Every post pass reads t0 through Source; t1 is read only by the composite and t2
                // only by the multisampled resolve. Compress divides a colour by one plus its
                // brightest channel, and Decompress undoes it: (4, 2, 1) becomes (0.8, 0.4, 0.2)
                // and back. Plainly averaged, one channel of 9 and 0 gives 4.5. Compressed it
                // gives 0.9 and 0, mean 0.45, decompressed 0.45 / 0.55 ≈ 0.82. The 1e-4 floor
                // keeps Decompress finite as a channel nears 1.
                const string hlsl = @"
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
                // One vertex shader serves every post pass. It draws the same screen-covering
                // triangle from SV_VertexID, so none of these passes needs an input layout or
                // vertex buffer.
                var vsBlob = Vortice.D3DCompiler.Compiler.Compile(hlsl, "VSMain", "PostVertexShader", "vs_5_0");
                // CopyPS and both resolve shaders read texels by pixel position with Load instead
                // of sampling. They map one-to-one only when render target and source are the same
                // size, whereas CompositePS samples by uv and can stretch.
                var copyBlob = Vortice.D3DCompiler.Compiler.Compile(hlsl, "CopyPS", "CopyPixelShader", "ps_5_0");
                // ResolveMultisampledPS queries the sample count itself and averages compressed
                // samples. Four samples of 9, 0, 0 and 0 in one channel give 0.9 / 4 = 0.225
                // compressed, about 0.29 once decompressed, instead of the plain 2.25. The result
                // stays compressed, so anything using it as light must Decompress first.
                var resolveMsBlob = Vortice.D3DCompiler.Compiler.Compile(hlsl, "ResolveMultisampledPS", "ResolveMultisampledPixelShader", "ps_5_0");
                // ResolveSinglePS only compresses, so the path without anti-aliasing leaves its
                // texture in the same compressed form as the multisampled resolve.
                var resolveSingleBlob = Vortice.D3DCompiler.Compiler.Compile(hlsl, "ResolveSinglePS", "ResolveSinglePixelShader", "ps_5_0");
                // BloomPrefilterPS decompresses four bilinear taps one texel away diagonally and
                // multiplies each by alpha, so background pixels with alpha 0 add nothing. It
                // keeps only what exceeds BloomThreshold: a model value of 3 against threshold 1
                // contributes 2. Its output is not compressed, so the down and up passes work on
                // plain light values.
                var prefilterBlob = Vortice.D3DCompiler.Compiler.Compile(hlsl, "BloomPrefilterPS", "BloomPrefilterPixelShader", "ps_5_0");
                // DownsamplePS averages four bilinear taps set one source texel diagonally from
                // the output centre. Each tap already blends a 2x2 block, so the result covers a
                // 4x4 block of a source twice the target's size, with SourceTexelSize set to that
                // source's 1 / size.
                var downsampleBlob = Vortice.D3DCompiler.Compiler.Compile(hlsl, "DownsamplePS", "DownsamplePixelShader", "ps_5_0");
                // UpsamplePS weights the centre 4, the four edge neighbours 2 and the four corners
                // 1, a total of 16. Its result is added onto the next larger level through the
                // additive blend state created below.
                var upsampleBlob = Vortice.D3DCompiler.Compiler.Compile(hlsl, "UpsamplePS", "UpsamplePixelShader", "ps_5_0");
                // For model pixels, CompositePS decompresses the scene, adds bloom times
                // BloomStrength, tone maps with the ACES fit and converts to sRGB. Background
                // pixels keep their chosen colour and get only the tone-mapped glow, screened so
                // the sum stays at or below 1. Alpha blends the two, so partly covered edge pixels
                // mix both. Through the / 0.6 pre-scale, Exposure 1 multiplies colour by about
                // 1.67 before the fit.
                var compositeBlob = Vortice.D3DCompiler.Compiler.Compile(hlsl, "CompositePS", "CompositePixelShader", "ps_5_0");
                _postVertexShader = _device.CreateVertexShader(vsBlob.Span, null);
                _copyPixelShader = _device.CreatePixelShader(copyBlob.Span, null);
                _resolveMultisampledPixelShader = _device.CreatePixelShader(resolveMsBlob.Span, null);
                _resolveSinglePixelShader = _device.CreatePixelShader(resolveSingleBlob.Span, null);
                _bloomPrefilterPixelShader = _device.CreatePixelShader(prefilterBlob.Span, null);
                _downsamplePixelShader = _device.CreatePixelShader(downsampleBlob.Span, null);
                _upsamplePixelShader = _device.CreatePixelShader(upsampleBlob.Span, null);
                _compositePixelShader = _device.CreatePixelShader(compositeBlob.Span, null);
            }
            // Bloom: each upsampled level is added onto the next larger one.
            _additiveBlendState = _device.CreateBlendState(new BlendDescription(Blend.One, Blend.One, Blend.One, Blend.One));
            // The post passes offset their taps past the border, so this clamp sampler repeats
            // edge texels there instead of wrapping to the opposite side of the image.
            _linearClampSampler = _device.CreateSamplerState(new SamplerDescription
            {
                Filter = Filter.MinMagMipLinear,
                AddressU = TextureAddressMode.Clamp,
                AddressV = TextureAddressMode.Clamp,
                AddressW = TextureAddressMode.Clamp,
                ComparisonFunc = ComparisonFunction.Never,
                MaxLOD = float.MaxValue,
            });
            // SourceTexelSize, BloomThreshold, Exposure, BloomStrength and padding fill two float4
            // rows, so PostConstants.SizeInBytes must match that 32-byte packing. SourceTexelSize
            // has to match each pass's source texture.
            _postConstantBuffer = _device.CreateBuffer(new BufferDescription(
                PostConstants.SizeInBytes, BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));

            // Each new frame is blended into the history, weighted by the blend factor.
            _accumulateBlendState = _device.CreateBlendState(new BlendDescription(Blend.BlendFactor, Blend.InverseBlendFactor, Blend.BlendFactor, Blend.InverseBlendFactor));

            // Scene constants at b2 pack into four float4 rows, 64 bytes: the ray switch, epsilon,
            // radius and SampleIndex, then the key light and mip count, then the rotation, then
            // four ray budgets. SampleEnvironment rotates a direction about Z by the given cos and
            // sin, then maps it to u = 0.5 - atan2(y, x) / 2 pi and v = acos(z) / pi. Unrotated +X
            // reads u = 0.5, +Z reads the top row, and the mip is roughness clamped to 0-1 times
            // EnvironmentMaxMip.
            _sceneConstantBuffer = _device.CreateBuffer(new BufferDescription(
                SceneConstants.SizeInBytes, BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));

            // No culling: both windings are rasterized, and the shaders turn normals toward the
            // camera with FaceForwardNormal instead of relying on triangle order.
            _rasterizerState = _device.CreateRasterizerState(new RasterizerDescription
            {
                FillMode = FillMode.Solid,
                CullMode = CullMode.None,
            });

            // SampleEnvironment in the gem and metal shaders uses this sampler at s1. Linear
            // filtering between mips lets a fractional level, such as 0.3 times EnvironmentMaxMip,
            // blend two neighbouring blur levels.
            _environmentSampler = _device.CreateSamplerState(new SamplerDescription
            {
                Filter = Filter.MinMagMipLinear,
                AddressU = TextureAddressMode.Wrap,     // horizontal: one loop
                AddressV = TextureAddressMode.Clamp,    // vertical: poles can't wrap around to each other
                AddressW = TextureAddressMode.Clamp,
                ComparisonFunc = ComparisonFunction.Never,
                MaxLOD = float.MaxValue,                // everywhere -- the blur levels live in mip chain
            });

            // Builds the pre-blurred environment read at t4 from the first entry of BuiltIns. Its
            // mip chain supplies the blur levels that SampleEnvironment chooses by roughness.
            _environment = Rendering.EnvironmentMap.Create(_device, _context, Rendering.EnvironmentMap.LoadBuiltInImage(Rendering.EnvironmentMap.BuiltIns[0]));
        }
    }
}
