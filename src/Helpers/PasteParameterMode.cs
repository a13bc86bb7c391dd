namespace CopyCat.Helpers
{
    /// <summary>Paste mode for the typed-param pipeline.</summary>
    internal enum PasteParameterMode
    {
        /// <summary>
        /// Selected by the component's internal PasteMode; only Reference links, every other mode
        /// maps here.
        /// </summary>
        NewInstance,
        Reference
    }
}
