using System;
using System.Numerics;

namespace BelroTia.Rendering
{
    /// <summary>A named material the artist can drop a gem into, with a swatch for the ribbon.</summary>
    public sealed class GemPreset
    {
        public MaterialKind Kind { get; }
        public string Id { get; }
        public string Name { get; }
        public Vector3 Swatch { get; }
        /// <summary>Metal and opaque settings skip the Gem-roughness line (it'd do nothing).</summary>
        public bool Opaque { get; }
        /// <summary>
        /// A new MaterialSpec is built on every read.
        /// </summary>
        public MaterialSpec Spec => new MaterialSpec(Kind, Id);

        public GemPreset(MaterialKind kind, string id, string name, string hex, bool opaque = false)
        {
            Kind = kind;
            Id = id;
            Name = name;
            // The hex must be "#RRGGBB": the first character is skipped whatever it is. "#FF8000"
            // gives (1, 0.502, 0). A shorter string throws ArgumentOutOfRangeException, and a
            // non-hex digit throws FormatException.
            Swatch = new Vector3(
                Convert.ToInt32(hex.Substring(1, 2), 16) / 255f,
                Convert.ToInt32(hex.Substring(3, 2), 16) / 255f,
                Convert.ToInt32(hex.Substring(5, 2), 16) / 255f);
            Opaque = opaque;
        }
    }
}
