namespace BelroTia.Rendering
{
    // A layer of a loaded model and the material it is shown as.
    public sealed class LoadedLayer
    {
        /// <summary>
        /// Key identifies the layer. Name is its display text.
        /// </summary>
        public LoadedLayer(string key, string name, MaterialSpec shownAs)
        {
            Key = key;
            Name = name;
            ShownAs = shownAs;
        }

        public string Key { get; }
        public string Name { get; }
        public MaterialSpec ShownAs { get; }
    }
}
