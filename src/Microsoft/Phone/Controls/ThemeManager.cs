using System.Windows;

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
}
