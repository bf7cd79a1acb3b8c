// Stand-in for the Windows Phone 8 SDK (System.Windows): plain classes with the members the app
// uses, run on one UI thread by the stand-in phone in stubs/Phone. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

[assembly: InternalsVisibleTo("Phone")]

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }

    public enum MessageBoxButton { OK, OKCancel }

    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
    }

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class DependencyObject
    {
        public Dispatcher Dispatcher
        {
            get { return Deployment.Current.Dispatcher; }
        }
    }

    /// <summary>
    /// Holds no setters or target type in this stub, unlike the SDK's Style, so the theme styles
    /// put in resources carry no values.
    /// </summary>
    public class Style
    {
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    /// <summary>Holds the XAML of an item template; the list creates one copy per item.</summary>
    public class DataTemplate : DependencyObject
    {
        internal Xml.Linq.XElement Content;
        internal object Root;
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }

        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event EventHandler<GestureEventArgs> Tap;
        public event KeyEventHandler KeyDown;
        public event RoutedEventHandler GotFocus;
        public event RoutedEventHandler LostFocus;

        internal void RaiseMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            MouseLeftButtonUp?.Invoke(this, e);
        }

        internal void RaiseTap(GestureEventArgs e)
        {
            Tap?.Invoke(this, e);
        }

        internal void RaiseKeyDown(KeyEventArgs e)
        {
            KeyDown?.Invoke(this, e);
        }

        internal void RaiseFocus(bool got)
        {
            (got ? GotFocus : LostFocus)?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class FrameworkElement : UIElement
    {
        private object dataContext;

        public string Name { get; set; }
        public DependencyObject Parent { get; internal set; }
        public event RoutedEventHandler Loaded;

        /// <summary>Inherited down the tree, as a dependency property is.</summary>
        public object DataContext
        {
            get { return dataContext ?? (Parent as FrameworkElement)?.DataContext; }
            set { dataContext = value; }
        }

        /// <summary>Names registered by the XAML loader on the root of the tree.</summary>
        internal Dictionary<string, object> NameScope;

        public object FindName(string name)
        {
            for (FrameworkElement e = this; e != null; e = e.Parent as FrameworkElement)
            {
                object found;
                if (e.NameScope != null && e.NameScope.TryGetValue(name, out found))
                {
                    return found;
                }
            }
            return null;
        }

        internal void RaiseLoaded()
        {
            Loaded?.Invoke(this, new RoutedEventArgs());
        }

        internal virtual IEnumerable<FrameworkElement> LogicalChildren()
        {
            return One(null);
        }

        /// <summary>The child as a list of children: none when it is no element.</summary>
        internal static IEnumerable<FrameworkElement> One(object child)
        {
            return child is FrameworkElement element ? new[] { element } : new FrameworkElement[0];
        }

        /// <summary>Called by the XAML loader for each child element of this one.</summary>
        internal virtual void AddChild(object child)
        {
        }

        internal void Adopt(object child)
        {
            if (child is FrameworkElement element)
            {
                element.Parent = this;
            }
        }
    }

    public class Deployment
    {
        public static Deployment Current { get; internal set; } = new Deployment();

        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    public class Application
    {
        public Application()
        {
            Current = this;
            Resources = ThemeResources.Light();
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; set; }

        public IList ApplicationLifetimeObjects { get; } = new List<object>();

        public UIElement RootVisual { get; set; }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.Load(component, resourceLocator);
        }

        /// <summary>True when the app's handler marked the exception handled.</summary>
        internal bool RaiseUnhandledException(Exception ex)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(ex, false);
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }
    }

    /// <summary>The phone's theme resources, in the light theme the phone starts in.</summary>
    internal static class ThemeResources
    {
        internal static ResourceDictionary Light()
        {
            var resources = new ResourceDictionary();
            string[] brushes = { "PhoneBackgroundBrush=#FFFFFFFF", "PhoneForegroundBrush=#DE000000", "PhoneChromeBrush=#FFDDDDDD", "PhoneAccentBrush=#FF1BA1E2" };
            foreach (string entry in brushes)
            {
                string[] pair = entry.Split('=');
                resources[pair[0]] = new SolidColorBrush(Color.Parse(pair[1]));
            }
            foreach (string style in new[] { "PhoneTextNormalStyle", "PhoneTextSubtleStyle", "PhoneTextLargeStyle", "PhoneTextExtraLargeStyle", "PhoneTextTitle2Style" })
            {
                resources[style] = new Style();
            }
            resources["PhoneFontFamilyNormal"] = new FontFamily("Segoe WP");
            resources["PhoneFontSizeNormal"] = 20.0;
            return resources;
        }
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, String.Empty, MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return StandIn.PhoneHost.AnswerMessageBox(caption, messageBoxText, button);
        }
    }

    public static class Clipboard
    {
        /// <summary>What the clipboard holds; the stand-in phone sets it for its "clipboard" command.</summary>
        internal static string text = String.Empty;

        public static bool ContainsText()
        {
            return text.Length > 0;
        }

        public static string GetText()
        {
            return text;
        }

        public static void SetText(string value)
        {
            text = value ?? String.Empty;
            StandIn.PhoneHost.Record("clipboard set: " + text);
        }
    }
}
