// Stand-in for the Windows Phone 8 SDK (System.Windows.Controls): the controls the app's pages
// hold, keeping their values and raising their events. Nothing is drawn or laid out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
    }

    public class Control : FrameworkElement
    {
        /// <summary>The element that has the focus, if any.</summary>
        internal static Control Focused;

        public Brush Foreground { get; set; }
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Focus here always moves the focus and returns true, even for a disabled control, unlike
        /// Silverlight, which returns false when a control cannot take the focus.
        /// </summary>
        public bool Focus()
        {
            if (Focused != this)
            {
                Control old = Focused;
                Focused = this;
                old?.RaiseFocus(false);
                RaiseFocus(true);
            }
            return true;
        }
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }

        internal override IEnumerable<FrameworkElement> LogicalChildren()
        {
            return One(Content);
        }

        internal override void AddChild(object child)
        {
            Content = child;
            Adopt(child);
        }
    }

    public class UserControl : Control
    {
        public UIElement Content { get; set; }

        internal override IEnumerable<FrameworkElement> LogicalChildren()
        {
            return One(Content);
        }

        internal override void AddChild(object child)
        {
            Content = (UIElement)child;
            Adopt(child);
        }
    }

    public class Button : ButtonBase
    {
    }

    public class TextBlock : FrameworkElement
    {
        private readonly List<Inline> inlines = new List<Inline>();
        private string text;

        public Brush Foreground { get; set; }

        /// <summary>Without its own text, the text of its runs.</summary>
        public string Text
        {
            get { return text ?? String.Concat(inlines.OfType<Run>().Select(r => r.Text)); }
            set { text = value; }
        }

        internal override void AddChild(object child)
        {
            inlines.Add((Inline)child);
        }
    }

    public class TextBox : Control
    {
        /// <summary>
        /// Setting Text raises no TextChanged in this stub, unlike the SDK's TextBox.
        /// </summary>
        public string Text { get; set; } = String.Empty;
    }

    public class PasswordBox : Control
    {
        /// <summary>
        /// Setting Password raises no PasswordChanged here, unlike the SDK's PasswordBox.
        /// </summary>
        public string Password { get; set; } = String.Empty;
    }

    public class Panel : FrameworkElement
    {
        public List<UIElement> Children { get; } = new List<UIElement>();

        internal override IEnumerable<FrameworkElement> LogicalChildren()
        {
            return Children.OfType<FrameworkElement>();
        }

        internal override void AddChild(object child)
        {
            Children.Add((UIElement)child);
            Adopt(child);
        }
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    public class Border : FrameworkElement
    {
        public UIElement Child { get; set; }

        internal override IEnumerable<FrameworkElement> LogicalChildren()
        {
            return One(Child);
        }

        internal override void AddChild(object child)
        {
            Child = (UIElement)child;
            Adopt(child);
        }
    }

    public class ScrollViewer : ContentControl
    {
    }

    public class ProgressBar : Control
    {
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        /// <summary>
        /// Nothing here loads Source or raises ImageFailed, which the SDK raises when an image
        /// cannot be loaded.
        /// </summary>
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;
    }

    /// <summary>Creates one element per item, from the item template when there is one.</summary>
    public class ItemsControl : Control
    {
        private IEnumerable itemsSource;

        internal List<object> ItemList = new List<object>();
        internal List<FrameworkElement> Containers = new List<FrameworkElement>();

        public DataTemplate ItemTemplate { get; set; }

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                itemsSource = value;
                // The items are copied once, when ItemsSource is set, and later changes to an
                // observable collection are not followed, unlike the SDK's ItemsControl, which
                // tracks them.
                ItemList = value == null ? new List<object>() : value.Cast<object>().ToList();
                Containers = ItemList.Select(CreateContainer).ToList();
                OnItemsChanged();
            }
        }

        internal virtual void OnItemsChanged()
        {
        }

        private FrameworkElement CreateContainer(object item)
        {
            FrameworkElement container = ItemTemplate != null
                ? (FrameworkElement)XamlLoader.CreateTemplate(ItemTemplate, item)
                : new TextBlock { Text = Convert.ToString(item) };
            container.DataContext = item;
            container.Parent = this;
            return container;
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren()
        {
            return Containers;
        }
    }

    public class ListBox : ItemsControl
    {
        private int selectedIndex = -1;

        public event SelectionChangedEventHandler SelectionChanged;

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (selectedIndex != value)
                {
                    selectedIndex = value;
                    SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
                }
            }
        }

        public object SelectedItem
        {
            get { return selectedIndex >= 0 && selectedIndex < ItemList.Count ? ItemList[selectedIndex] : null; }
        }

        internal override void OnItemsChanged()
        {
            SelectedIndex = -1;
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void RaiseClick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class RepeatButton : ButtonBase
    {
    }

    /// <summary>An open popup is on screen, in a page or on its own.</summary>
    public class Popup : FrameworkElement
    {
        internal static readonly List<Popup> Open = new List<Popup>();
        private bool isOpen;

        public UIElement Child { get; set; }

        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                isOpen = value;
                Open.Remove(this);
                if (value)
                {
                    Open.Add(this);
                }
            }
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren()
        {
            return One(Child);
        }

        internal override void AddChild(object child)
        {
            Child = (UIElement)child;
            Adopt(child);
        }
    }
}
