/*
 * Holds one HLSL source string with the resources and functions the scene shaders build on. The
 * vertex stage projects model-space positions with WorldViewProjection and passes position and
 * normal through unchanged. SampleEnvironment rotates a direction about z by the rotation cosine
 * and sine, maps it to equirectangular coordinates and picks a blur level from roughness. TraceRay
 * walks the BVH with an explicit stack and per-triangle intersection tests. TraceReflectionPath
 * calls it in a loop, multiplying a throughput by Schlick Fresnel at metal hits, dimming it
 * through gems and finishing with an environment lookup. Data is read from registers b0, b2, t0 to
 * t4 and s1.
 */
namespace BelroTia.Rendering;

/// <summary>
/// HLSL shared by the scene shaders: the constant buffers, the BVH ray tracing, the
/// environment lookup and the metal reflection path.
/// </summary>
internal static class SceneShaderCommon
{
    /// <summary>
    /// The traversal relies on this node layout: node 0 is the root, and a node with Count &gt; 0
    /// is a leaf whose triangles run from LeftOrFirst to LeftOrFirst+Count-1. Any other node has
    /// its two children at LeftOrFirst and LeftOrFirst+1. A hit at or beyond tMax comes back as
    /// NoHit. Example lookup with no rotation (cos 1, sin 0): dir (1,0,0) gives uv (0.5, 0.5), and
    /// roughness 0.5 with EnvironmentMaxMip 8 reads mip 4. In the reflection loop, a gem with tint
    /// (1,1,1) scales throughput by 0.85 per pass. With MetalBounces 0 the loop is skipped and the
    /// result is half the environment.
    /// </summary>
    public const string Hlsl = @"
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
}
