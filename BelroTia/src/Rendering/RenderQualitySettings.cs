namespace BelroTia.Rendering
{
    /// <summary>
    /// Things the render-quality preset controls.
    /// </summary>
    public sealed class RenderQualitySettings
    {
        public RenderQualitySettings()
        {
        }

        /// <summary>Fraction of the target resolution to render at.</summary>
        public float RenderScale { get; private set; }

        /// <summary>Multisample count for the offscreen buffer.</summary>
        public int MsaaSamples { get; private set; }

        /// <summary>Trace rays for metal materials?</summary>
        public bool MetalRayTracing { get; private set; }

        /// <summary>Ray bounces for metals (1 = direct only).</summary>
        public int MetalBounces { get; private set; }

        /// <summary>Ambient-occlusion rays per hit on metals (0 = off).</summary>
        public int OcclusionRays { get; private set; }

        /// <summary>Extra shadow rays sampled in the cone toward the light.</summary>
        public int ShadowRays { get; private set; }

        /// <summary>Bounce budget inside a gem.</summary>
        public int GemBounces { get; private set; }

        /// <summary>Frames a render accumulates.</summary>
        public int AccumulatedFrames { get; private set; }

        /// <summary>
        /// Quality presets. Any value not listed, presumably the high tier, gets the default
        /// branch, which sits between Medium and Ultra.
        /// </summary>
        public static RenderQualitySettings For(RenderQuality quality)
        {
            switch (quality)
            {
                case RenderQuality.UltraLow:
                    // UltraLow turns off metal ray tracing and occlusion but still traces gems
                    // with 3 bounces.
                    return new RenderQualitySettings { RenderScale = 0.5f, MsaaSamples = 1, MetalRayTracing = false, MetalBounces = 1, OcclusionRays = 0, ShadowRays = 0, GemBounces = 3, AccumulatedFrames = 8 };
                case RenderQuality.Low:
                    return new RenderQualitySettings { RenderScale = 0.75f, MsaaSamples = 2, MetalRayTracing = true, MetalBounces = 1, OcclusionRays = 2, ShadowRays = 1, GemBounces = 4, AccumulatedFrames = 16 };
                case RenderQuality.Medium:
                    return new RenderQualitySettings { RenderScale = 1.0f, MsaaSamples = 4, MetalRayTracing = true, MetalBounces = 2, OcclusionRays = 2, ShadowRays = 1, GemBounces = 6, AccumulatedFrames = 32 };
                case RenderQuality.Ultra:
                    // Ultra renders at 1.5× the target resolution, so the offscreen buffer is
                    // 2.25× the pixels.
                    return new RenderQualitySettings { RenderScale = 1.5f, MsaaSamples = 4, MetalRayTracing = true, MetalBounces = 4, OcclusionRays = 8, ShadowRays = 4, GemBounces = 12, AccumulatedFrames = 128 };
                default:
                    return new RenderQualitySettings { RenderScale = 1.0f, MsaaSamples = 4, MetalRayTracing = true, MetalBounces = 3, OcclusionRays = 4, ShadowRays = 2, GemBounces = 8, AccumulatedFrames = 64 };
            }
        }

        public static string DisplayName(RenderQuality quality)
        {
            // Only UltraLow gets a custom label. Every other value shows its enum name.
            return quality == RenderQuality.UltraLow ? "Ultra low" : quality.ToString();
        }
    }
}
