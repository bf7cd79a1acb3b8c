using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// Define the Theme of the phone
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

    /// <summary>
    /// To control the override option of the <see cref="ThemeManager"/>
    /// </summary>
    public enum ThemeManagerOverrideOptions
    {
        /// <summary>
        /// No colors are overridden
        /// </summary>
        None,
        /// <summary>
        /// Defines the Tray Colors
        /// </summary>
        SystemTrayColors,
        /// <summary>
        /// Defines the Application Bar colors
        /// </summary>
        ApplicationBarColors,
        /// <summary>
        /// Defines both the SystemTrayColor and the Application Bar colors
        /// </summary>
        SystemTrayAndApplicationBars
    }

    /// <summary>
    /// Switches the app's theme whatever the phone's theme is.
    /// </summary>
    public static class ThemeManager
    {
        /// <summary>
        /// The dark theme's brushes, as ARGB.
        /// </summary>
        private static readonly Dictionary<string, Color> DarkBrushes = new Dictionary<string, Color>
        {
            { "PhoneBackgroundBrush", Color.FromArgb(255, 0, 0, 0) },
            { "PhoneForegroundBrush", Color.FromArgb(255, 255, 255, 255) },
            { "PhoneChromeBrush", Color.FromArgb(255, 31, 31, 31) }
        };

        /// <summary>
        /// Sets the theme brushes in the application's resources to the dark palette; the brushes
        /// are changed in place, so every element that uses one follows.
        /// </summary>
        public static void ToDarkTheme()
        {
            foreach (KeyValuePair<string, Color> brush in DarkBrushes)
            {
                ((SolidColorBrush)Application.Current.Resources[brush.Key]).Color = brush.Value;
            }
        }
    }
}
