namespace PixelLab.Common.Extensions
{
    /// <summary>
    /// Registry key of Color Theme
    /// </summary>
    public enum Theme
    {
        /// <summary>
        /// Light theme
        /// </summary>
        Light,
        /// <summary>
        /// Dark theme
        /// </summary>
        Dark
    }
    
}
