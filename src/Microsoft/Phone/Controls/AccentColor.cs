using System.Windows;

namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// Registry key of the System Accent color
    /// </summary>
    public enum AccentColor
    {
        /// <summary>
        /// Blue Color
        /// </summary>
        Blue,
        /// <summary>
        /// Brown color
        /// </summary>
        Brown,
        /// <summary>
        /// Green color
        /// </summary>
        Green,
        /// <summary>
        /// Pink color
        /// </summary>
        Pink,
        /// <summary>
        /// Purple color
        /// </summary>
        Purple,
        /// <summary>
        /// Red color
        /// </summary>
        Red,
        /// <summary>
        /// Teal color
        /// </summary>
        Teal,
        /// <summary>
        /// Lime color
        /// </summary>
        Lime,
        /// <summary>
        /// Magenta Color
        /// </summary>
        Magenta,
        /// <summary>
        /// Mango Color
        /// </summary>
        Mango,
        /// <summary>
        /// Nokia Blue color
        /// </summary>
        NokiaBlue,
        /// <summary>
        /// Gray color
        /// </summary>
        Gray,
        /// <summary>
        /// UK Orange color
        /// </summary>
        OrangeUK,
        /// <summary>
        /// O2 Blue color
        /// </summary>
        O2Blue,
    }
}
