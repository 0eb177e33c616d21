namespace SpatialBehaviorEngine.Apps.SpatialMusicDesktop
{
    /// <summary>The desktop languages; English is the saved default (0).</summary>
    public enum SpatialMusicDesktopLanguage
    {
        /// <summary>
        /// Stored as an int preference and clamped by count, so keep these contiguous from zero.
        /// </summary>
        English,
        ChineseSimplified,
        German,
        Japanese
    }
}
