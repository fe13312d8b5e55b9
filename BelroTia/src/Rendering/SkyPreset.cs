namespace BelroTia.Rendering
{
    /// <summary>The built-in skies. Custom means a panorama the user chose.</summary>
    public enum SkyPreset
    {
        /// <summary>
        /// Values are ordered, so inserting a member renumbers those after it for any code that
        /// stores or compares the integer value.
        /// </summary>
        Studio,
        ClearSky,
        Sunset,
        Night,
        /// <summary>
        /// A panorama the user picked rather than a built-in sky.
        /// </summary>
        Custom,
    }
}
