using System;

namespace BelroTia.Rendering
{
    /// <summary>
    /// What a mesh is made of: a <see cref="MaterialKind"/> plus, for metals, an
    /// optional purity (e.g. "14K" gold, "950" platinum, "925" sterling silver).
    /// Only metals have purities — it is meaningless for gems.
    /// </summary>
    public readonly partial struct MaterialSpec : IEquatable<MaterialSpec>
    {
        public MaterialKind Kind { get; }

        /// <summary>Metal purity name (e.g. "14K"); null when none is set.</summary>
        public string Purity { get; }

        /// <summary>
        /// The default material is a gem, so it has no purity.
        /// </summary>
        public static MaterialSpec Default => new MaterialSpec(MaterialKind.Diamond, null);

        public bool IsGemstone => Kind.IsGemstone();

        public bool Equals(MaterialSpec other)
        {
            // Purity is compared ordinally, so "14K" and "14k" are different specs and hash
            // differently.
            return Kind == other.Kind && string.Equals(Purity, other.Purity, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is MaterialSpec other && Equals(other);
        }

        /// <summary>
        /// Multiplying Kind by 397 mixes it into the purity hash. A null purity contributes 0.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return ((int)Kind * 397) ^ (Purity?.GetHashCode() ?? 0);
            }
        }

        /// <summary>Display name, including purity for metals (e.g. "14K Gold").</summary>
        public string DisplayName => IsGemstone
            ? GemCatalog.For(this).Name
            : ToString();

        public override string ToString()
        {
            if (IsGemstone)
                return GemCatalog.For(this).Name;
            // Metals with no purity show only the kind name, for example "Gold". With a purity set
            // they read as "14K Gold".
            return Purity == null ? Kind.DisplayName() : Purity + " " + Kind.DisplayName();
        }
    }
}
