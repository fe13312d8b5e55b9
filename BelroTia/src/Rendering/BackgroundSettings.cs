using System.Collections.Generic;
using System.Numerics;

namespace BelroTia.Rendering
{
    /// <summary>
    /// What the render surface draws behind the model. Colours are RGB in 0..1, as drawn.
    /// </summary>
    public sealed class BackgroundSettings
    {
        // Bumped by every change, so Signature differs after any change (a hash could collide).
        private long _version;
        private BackgroundMode _mode = BackgroundMode.Solid;
        // The surface's clear colour, so the default backdrop looks the same as an empty frame.
        private Vector3 _solidColor = new(0.96862745f, 0.9647059f, 0.9490196f);
        private IReadOnlyList<Vector3> _gradientStops = new[] { new Vector3(1f, 1f, 1f), new Vector3(0.55f, 0.56f, 0.58f) };
        private float _gradientAngleDegrees;
        private SkyPreset _sky = SkyPreset.Studio;
        private float _skyRotationDegrees;

        public BackgroundMode Mode { get => _mode; set => Set(ref _mode, value); }

        public Vector3 SolidColor { get => _solidColor; set => Set(ref _solidColor, value); }

        /// <summary>
        /// Top to bottom at angle 0; the shader uses the first 4. Assign a new list to change
        /// them: a list changed in place is not noticed.
        /// </summary>
        public IReadOnlyList<Vector3> GradientStops { get => _gradientStops; set => Set(ref _gradientStops, value); }

        public float GradientAngleDegrees { get => _gradientAngleDegrees; set => Set(ref _gradientAngleDegrees, value); }

        /// <summary>Custom shows the picture given to D3D11HostControl.LoadSkyImage.</summary>
        public SkyPreset Sky { get => _sky; set => Set(ref _sky, value); }

        /// <summary>Turns the sky about the vertical (Z) axis.</summary>
        public float SkyRotationDegrees { get => _skyRotationDegrees; set => Set(ref _skyRotationDegrees, value); }

        /// <summary>Differs from every earlier value once any setting has changed.</summary>
        public long Signature() => _version;

        private void Set<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            _version++;
        }
    }
}
