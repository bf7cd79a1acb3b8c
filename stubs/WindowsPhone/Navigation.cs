// Stand-in for the Windows Phone 8 SDK (System.Windows.Navigation, the frame and pages of
// Microsoft.Phone.Controls): navigation by XAML file name, carried out from the dispatcher as on
// the phone, with a back stack of page instances.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace System.Windows.Navigation
{
    public enum NavigationMode { New, Back }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(Uri uri, object content, NavigationMode mode)
        {
            Uri = uri;
            Content = content;
            NavigationMode = mode;
        }

        public Uri Uri { get; }
        public object Content { get; }
        public NavigationMode NavigationMode { get; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        internal NavigationFailedEventArgs(Uri uri, Exception exception)
        {
            Uri = uri;
            Exception = exception;
        }

        public Uri Uri { get; }
        public Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> queryString)
        {
            QueryString = queryString;
        }

        public IDictionary<string, string> QueryString { get; }
    }

    public sealed class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool CanGoBack
        {
            get { return frame.CanGoBack; }
        }

        public bool Navigate(Uri source)
        {
            return frame.Navigate(source);
        }

        public void GoBack()
        {
            frame.GoBack();
        }

        /// <summary>
        /// Returns nothing in this stub, while the SDK's RemoveBackEntry returns the JournalEntry
        /// it removed.
        /// </summary>
        public void RemoveBackEntry()
        {
            frame.RemoveBackEntry();
        }
    }
}

namespace System.Windows.Controls
{
    public class Page : UserControl
    {
        internal Uri Source;

        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        internal void NavigatedTo(NavigationEventArgs e)
        {
            OnNavigatedTo(e);
        }

        internal void NavigatedFrom(NavigationEventArgs e)
        {
            OnNavigatedFrom(e);
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : Page
    {
        public ApplicationBar ApplicationBar { get; set; }

        protected virtual void OnBackKeyPress(CancelEventArgs e)
        {
        }

        internal void BackKeyPress(CancelEventArgs e)
        {
            OnBackKeyPress(e);
        }
    }

    public class PhoneApplicationFrame : ContentControl
    {
        internal readonly List<PhoneApplicationPage> BackStack = new List<PhoneApplicationPage>();

        public PhoneApplicationFrame()
        {
            StandIn.PhoneHost.Frame = this;
        }

        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;

        public bool CanGoBack
        {
            get { return BackStack.Count > 0; }
        }

        public bool Navigate(Uri source)
        {
            Dispatcher.BeginInvoke(() => NavigateNow(source));
            return true;
        }

        public void GoBack()
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (!CanGoBack)
                {
                    throw new InvalidOperationException("Cannot go back when CanGoBack is false.");
                }
                PhoneApplicationPage page = BackStack[BackStack.Count - 1];
                BackStack.RemoveAt(BackStack.Count - 1);
                (Content as Page)?.NavigatedFrom(new NavigationEventArgs(page.Source, page, NavigationMode.Back));
                Show(page, NavigationMode.Back);
            });
        }

        public void RemoveBackEntry()
        {
            if (CanGoBack)
            {
                BackStack.RemoveAt(BackStack.Count - 1);
            }
        }

        private void NavigateNow(Uri source)
        {
            string[] parts = source.OriginalString.Split(new[] { '?' }, 2);
            Type pageType = XamlLoader.ClassOf(Application.Current.GetType().Assembly, parts[0]);
            if (pageType == null)
            {
                var failed = new NavigationFailedEventArgs(source, new InvalidOperationException("No XAML was found at the location '" + parts[0] + "'."));
                NavigationFailed?.Invoke(this, failed);
                if (!failed.Handled)
                {
                    throw failed.Exception;
                }
                return;
            }
            PhoneApplicationPage page;
            try
            {
                page = (PhoneApplicationPage)Activator.CreateInstance(pageType);
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
            var query = new Dictionary<string, string>();
            foreach (string pair in (parts.Length > 1 ? parts[1] : String.Empty).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                query[WebUtility.UrlDecode(kv[0])] = kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : String.Empty;
            }
            page.Source = source;
            page.NavigationContext = new NavigationContext(query);
            page.NavigationService = new NavigationService(this);
            // No page gets an OnNavigatingFrom call before it is left, and the frame raises no
            // Navigating event, so a navigation cannot be cancelled in this stub. The SDK calls
            // OnNavigatingFrom first and lets the page cancel.
            if (Content is PhoneApplicationPage old)
            {
                old.NavigatedFrom(new NavigationEventArgs(source, page, NavigationMode.New));
                BackStack.Add(old);
            }
            Show(page, NavigationMode.New);
        }

        private void Show(PhoneApplicationPage page, NavigationMode mode)
        {
            Content = page;
            page.Parent = this;
            var e = new NavigationEventArgs(page.Source, page, mode);
            Navigated?.Invoke(this, e);
            page.NavigatedTo(e);
            page.RaiseLoaded();
        }
    }

    public class NavigatingEventArgs : CancelEventArgs
    {
        internal NavigatingEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    /// <summary>
    /// The browser control: fetches its Source over HTTP and keeps the page's HTML; following a
    /// link raises Navigating first; a page that cannot be fetched raises NavigationFailed.
    /// </summary>
    public class WebBrowser : Control
    {
        private static readonly System.Net.Http.HttpClient Http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private Uri source;

        internal string Html = String.Empty;

        /// <summary>
        /// The setting is stored but never read, and no script runs in this stub, while the SDK's
        /// browser runs the page's script when this is true.
        /// </summary>
        public bool IsScriptEnabled { get; set; }

        public event EventHandler<NavigatingEventArgs> Navigating;
        public event NavigationFailedEventHandler NavigationFailed;

        public Uri Source
        {
            get { return source; }
            set
            {
                source = value;
                Follow(value);
            }
        }

        public void NavigateToString(string html)
        {
            // The HTML is only stored, and nothing is rendered, while the SDK's browser renders
            // the string as its page.
            Html = html;
        }

        /// <summary>Goes to the address as a tap on a link to it does.</summary>
        internal void Follow(Uri uri)
        {
            var dispatcher = Dispatcher;
            dispatcher.BeginInvoke(() =>
            {
                var navigating = new NavigatingEventArgs(uri);
                Navigating?.Invoke(this, navigating);
                if (navigating.Cancel)
                {
                    return;
                }
                // The fetch is outstanding work: the app is not idle until its result is posted.
                dispatcher.OperationStarted();
                Http.GetStringAsync(uri).ContinueWith(fetch =>
                {
                    dispatcher.BeginInvoke(() =>
                    {
                        if (fetch.IsCompletedSuccessfully)
                        {
                            // A fetched page raises no Navigated or LoadCompleted event in this
                            // stub, unlike the SDK's browser, which raises both once the page is
                            // loaded. This stub does not declare those events.
                            source = uri;
                            Html = fetch.Result;
                            return;
                        }
                        var failed = new NavigationFailedEventArgs(uri, fetch.Exception?.InnerException ?? new WebException("The page could not be fetched."));
                        NavigationFailed?.Invoke(this, failed);
                    });
                    dispatcher.OperationCompleted();
                });
            });
        }
    }

    /// <summary>The toolkit's list picker; the app keeps one hidden.</summary>
    public class ListPicker : ItemsControl
    {
    }

    public class FlickGestureEventArgs : EventArgs
    {
        internal FlickGestureEventArgs(double angle)
        {
            Angle = angle;
        }

        public double Angle { get; }
    }

    /// <summary>The toolkit's gesture listener; its events come with the element it is attached to as sender.</summary>
    public class GestureListener : DependencyObject
    {
        public event EventHandler<FlickGestureEventArgs> Flick;

        internal void RaiseFlick(object element, double angle)
        {
            Flick?.Invoke(element, new FlickGestureEventArgs(angle));
        }
    }

    public static class GestureService
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject, GestureListener> Listeners =
            new System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject, GestureListener>();

        public static GestureListener GetGestureListener(DependencyObject obj)
        {
            return Listeners.GetValue(obj, o => new GestureListener());
        }

        public static void SetGestureListener(DependencyObject obj, GestureListener value)
        {
            Listeners.AddOrUpdate(obj, value);
        }

        internal static GestureListener Find(DependencyObject obj)
        {
            GestureListener listener;
            return Listeners.TryGetValue(obj, out listener) ? listener : null;
        }
    }
}
