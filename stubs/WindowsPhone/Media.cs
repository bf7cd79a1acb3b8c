// Stand-in for the Windows Phone 8 SDK (System.Windows.Input, Media, Documents, Ink, Animation):
// the input events, brushes, images and text runs the app names. Nothing is drawn.
using System;
using System.Globalization;

namespace System.Windows.Input
{
    /// <summary>
    /// The SDK's Key has many more members; only these keys exist in this stub.
    /// </summary>
    public enum Key { Back, Enter, Delete, D0, D1, D2, D3, D4, D5, D6, D7, D8, D9, Go }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; internal set; }
        public bool Handled { get; set; }
    }

    public class MouseButtonEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
    }

    public class GestureEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        /// <summary>Reads "#AARRGGBB".</summary>
        internal static Color Parse(string hex)
        {
            uint v = uint.Parse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public class Brush : DependencyObject
    {
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    public class FontFamily
    {
        /// <summary>
        /// The family name is dropped in this stub, while the SDK's FontFamily keeps it and returns
        /// it as Source.
        /// </summary>
        public FontFamily(string familyName)
        {
        }
    }

    public class ImageSource : DependencyObject
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        /// <summary>
        /// The image is never fetched or decoded in this stub, while the SDK's BitmapImage
        /// downloads and decodes the image at the address.
        /// </summary>
        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; set; }
    }
}

namespace System.Windows.Media.Animation
{
    /// <summary>Only here because the app imports the namespace; it animates nothing.</summary>
    public class Storyboard : DependencyObject
    {
    }
}

namespace System.Windows.Ink
{
    /// <summary>Only here because the app imports the namespace.</summary>
    public class Stroke : DependencyObject
    {
    }
}

namespace System.Windows.Documents
{
    public class Inline : DependencyObject
    {
    }

    public class Run : Inline
    {
        public string Text { get; set; }
    }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
    /// <summary>Only here because the app imports the namespace.</summary>
    public static class DeviceNetworkInformation
    {
    }
}
