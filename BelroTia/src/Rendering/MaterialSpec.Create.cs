namespace BelroTia.Rendering
{
    public readonly partial struct MaterialSpec
    {
        /// <summary>
        /// Kept as given: metals carry a purity name, gems the GemCatalog preset id (or null).
        /// </summary>
        public MaterialSpec(MaterialKind kind, string purity)
        {
            Kind = kind;
            Purity = purity;
        }
    }
}
