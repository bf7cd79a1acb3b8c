// The stand-in phone: the host's part of running the app. It creates the App, raises Launching,
// carries out the user's commands (taps, typing, keys, lists, the app bar, links, Back, the
// clipboard) on the UI thread, lets the app run until idle and prints the screen.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace StandIn
{
    public sealed class Phone
    {
        private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);
        private readonly TextWriter output;
        private readonly Func<string> readLine;
        private int recordsShown;

        /// <summary>The phone writes to output; an OK/Cancel message box takes its answer from readLine.</summary>
        public Phone(TextWriter output, Func<string> readLine)
        {
            this.output = output;
            this.readLine = readLine;
        }

        public bool Ended { get; private set; }

        /// <summary>A new install: the app's isolated storage emptied.</summary>
        public static void ClearStorage()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            foreach (string file in store.GetFileNames("*"))
            {
                store.DeleteFile(file);
            }
        }

        public void Start()
        {
            System.Windows.Deployment.Current = new System.Windows.Deployment();
            PhoneHost.Records.Clear();
            PhoneHost.EndedBy = null;
            PhoneHost.MessageBoxHandler = AnswerMessageBox;
            Popup.Open.Clear();
            Control.Focused = null;
            Clipboard.text = String.Empty;
            _0800_Wizard.App app = null;
            Run(() =>
            {
                app = new _0800_Wizard.App();
                app.ApplicationLifetimeObjects.OfType<PhoneApplicationService>().First().RaiseLaunching();
            });
        }

        /// <summary>Carries out one command line and prints the screen after it.</summary>
        public void Execute(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1].Trim() : String.Empty;
            try
            {
                switch (words[0])
                {
                    case "tap":
                        Tap(rest);
                        return;
                    case "type":
                        Type(rest);
                        return;
                    case "key":
                        Key(rest);
                        return;
                    case "select":
                        string[] select = rest.Split(' ');
                        var list = (ListBox)Find(select[0]);
                        Run(() => list.SelectedIndex = int.Parse(select[1]));
                        return;
                    case "flick":
                        Flick(rest);
                        return;
                    case "appbar":
                        var page = (PhoneApplicationPage)PhoneHost.Frame.Content;
                        var button = page.ApplicationBar?.Buttons.OfType<ApplicationBarIconButton>().FirstOrDefault(b => b.Text == rest);
                        if (button == null)
                        {
                            throw new InvalidOperationException("no app bar button \"" + rest + "\"");
                        }
                        Run(button.RaiseClick);
                        return;
                    case "link":
                        var browser = Visible().OfType<WebBrowser>().FirstOrDefault();
                        if (browser == null)
                        {
                            throw new InvalidOperationException("no browser on screen");
                        }
                        Run(() => browser.Follow(new Uri(rest, UriKind.Absolute)));
                        return;
                    case "back":
                        Back();
                        return;
                    case "clipboard":
                        Clipboard.text = rest;
                        Run(null);
                        return;
                    default:
                        throw new InvalidOperationException("unknown command \"" + words[0] + "\"");
                }
            }
            catch (Exception ex)
            {
                // The app's own exceptions go to its UnhandledException on the UI thread; what
                // reaches here is a command the phone could not carry out.
                output.WriteLine("phone: " + ex.Message);
            }
        }

        private void Tap(string target)
        {
            FrameworkElement element = Find(target);
            Run(() =>
            {
                (element as Control)?.Focus();
                if (element is ButtonBase button)
                {
                    button.RaiseClick();
                    return;
                }
                var tap = new GestureEventArgs();
                for (var e = element; e != null && !tap.Handled; e = e.Parent as FrameworkElement)
                {
                    e.RaiseTap(tap);
                }
                var up = new MouseButtonEventArgs();
                for (var e = element; e != null && !up.Handled; e = e.Parent as FrameworkElement)
                {
                    e.RaiseMouseLeftButtonUp(up);
                }
            });
        }

        private void Type(string rest)
        {
            string[] parts = rest.Split(new[] { ' ' }, 2);
            FrameworkElement element = Find(parts[0]);
            string text = parts.Length > 1 ? parts[1] : String.Empty;
            Run(() =>
            {
                ((Control)element).Focus();
                if (element is PasswordBox password)
                {
                    password.Password = text;
                }
                else
                {
                    ((TextBox)element).Text = text;
                }
            });
        }

        /// <summary>KeyDown bubbles up; a digit or Back that no handler took edits the text box.</summary>
        private void Key(string rest)
        {
            string[] parts = rest.Split(' ');
            FrameworkElement element = Find(parts[0]);
            var key = (Key)Enum.Parse(typeof(Key), parts[1], true);
            Run(() =>
            {
                (element as Control)?.Focus();
                var args = new KeyEventArgs { Key = key };
                for (var e = element; e != null && !args.Handled; e = e.Parent as FrameworkElement)
                {
                    e.RaiseKeyDown(args);
                }
                if (!args.Handled && element is TextBox box)
                {
                    // Only digit keys and Back change the text here, and any other key that no
                    // handler took leaves the box as it was, a letter included, where a phone's
                    // keyboard would enter that letter.
                    if (key >= System.Windows.Input.Key.D0 && key <= System.Windows.Input.Key.D9)
                    {
                        box.Text += (char)('0' + (key - System.Windows.Input.Key.D0));
                    }
                    else if (key == System.Windows.Input.Key.Back && box.Text.Length > 0)
                    {
                        box.Text = box.Text.Substring(0, box.Text.Length - 1);
                    }
                }
            });
        }

        private void Flick(string rest)
        {
            string[] parts = rest.Split(' ');
            var list = (ItemsControl)Find(parts[0]);
            int index = int.Parse(parts[1]);
            if (index < 0 || index >= list.Containers.Count)
            {
                throw new InvalidOperationException("no item " + index + " in " + parts[0]);
            }
            FrameworkElement item = Tree(list.Containers[index], false).FirstOrDefault(e => GestureService.Find(e) != null);
            if (item == null)
            {
                throw new InvalidOperationException("item " + index + " of " + parts[0] + " listens for no gesture");
            }
            Run(() => GestureService.Find(item).RaiseFlick(item, double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>The hardware Back key: the page may cancel it; with nothing to go back to, the app closes.</summary>
        private void Back()
        {
            Run(() =>
            {
                var args = new CancelEventArgs();
                var page = PhoneHost.Frame.Content as PhoneApplicationPage;
                page?.BackKeyPress(args);
                if (args.Cancel)
                {
                    return;
                }
                if (PhoneHost.Frame.CanGoBack)
                {
                    PhoneHost.Frame.GoBack();
                    return;
                }
                PhoneApplicationService.Current.RaiseClosing();
                Ended = true;
            });
        }

        private MessageBoxResult AnswerMessageBox(string caption, string text, MessageBoxButton button)
        {
            output.WriteLine("MESSAGE BOX " + caption + ": " + text.Replace("\r", String.Empty).Replace("\n", " / ") + (button == MessageBoxButton.OK ? "  [OK]" : "  [OK] [Cancel]"));
            // An OK-only box returns OK at once without reading any input, while MessageBox.Show
            // on a phone waits until the user dismisses the box.
            if (button == MessageBoxButton.OK)
            {
                return MessageBoxResult.OK;
            }
            string answer = readLine();
            output.WriteLine("> " + answer);
            return answer != null && answer.Trim().Equals("OK", StringComparison.OrdinalIgnoreCase) ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }

        /// <summary>Runs the action on the UI thread, lets the app run until idle and prints the screen.</summary>
        private void Run(Action action)
        {
            if (!System.Windows.Deployment.Current.Dispatcher.Run(action, IdleTimeout))
            {
                Ended = true;
                output.WriteLine("app ended: " + PhoneHost.EndedBy);
                return;
            }
            if (!Ended)
            {
                output.Write(Screen());
            }
            else
            {
                output.WriteLine("app closed");
            }
        }

        /// <summary>The visible element with that name or showing that text, in an open popup first.</summary>
        private FrameworkElement Find(string target)
        {
            FrameworkElement found = Visible().FirstOrDefault(e => e.Name == target) ?? Visible().FirstOrDefault(e => Text(e) == target);
            if (found == null)
            {
                throw new InvalidOperationException("nothing on screen is named or shows \"" + target + "\"");
            }
            return found;
        }

        private IEnumerable<FrameworkElement> Visible()
        {
            return Popups().Reverse<Popup>().SelectMany(p => Tree(p.Child as FrameworkElement, true))
                .Concat(Tree(PhoneHost.Frame?.Content as FrameworkElement, false));
        }

        /// <summary>Open popups: those of the page on screen, and those in no page.</summary>
        private static List<Popup> Popups()
        {
            return Popup.Open.Where(p =>
            {
                FrameworkElement root = p;
                while (root.Parent is FrameworkElement parent && !(parent is PhoneApplicationFrame))
                {
                    root = parent;
                }
                return root == p || root == PhoneHost.Frame?.Content;
            }).ToList();
        }

        /// <summary>The visible elements under the root, in tree order; popups are left to Popups().</summary>
        private static IEnumerable<FrameworkElement> Tree(FrameworkElement root, bool inPopup)
        {
            if (root == null || root.Visibility != Visibility.Visible || (root is Popup && !inPopup))
            {
                yield break;
            }
            yield return root;
            foreach (FrameworkElement child in root.LogicalChildren())
            {
                foreach (FrameworkElement e in Tree(child, false))
                {
                    yield return e;
                }
            }
        }

        private static string Text(FrameworkElement e)
        {
            switch (e)
            {
                case TextBlock block:
                    return block.Text;
                case TextBox box:
                    return box.Text;
                case PasswordBox password:
                    return new string('*', password.Password.Length);
                case ContentControl content when content.Content is string:
                    return (string)content.Content;
                case WebBrowser browser:
                    string html = Regex.Replace(browser.Html, "<(script|style|title)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    var links = Regex.Matches(html, "href=\"([^\"]*)\"").Select(m => m.Groups[1].Value);
                    return Regex.Replace(Regex.Replace(html, "<[^>]*>", " "), "\\s+", " ").Trim() + "  links: " + String.Join(" ", links);
                default:
                    return null;
            }
        }

        private string Screen()
        {
            var screen = new StringWriter();
            var page = PhoneHost.Frame?.Content as PhoneApplicationPage;
            var resources = Application.Current.Resources;
            screen.WriteLine("=== " + (page == null ? "(no page)" : page.GetType().FullName) + "   [theme background " + ((SolidColorBrush)resources["PhoneBackgroundBrush"]).Color + ", foreground " + ((SolidColorBrush)resources["PhoneForegroundBrush"]).Color + "]");
            Write(screen, Tree(page, false));
            foreach (Popup popup in Popups())
            {
                screen.WriteLine("  popup" + (popup.Name == null ? String.Empty : " " + popup.Name) + ":");
                Write(screen, Tree(popup.Child as FrameworkElement, true));
            }
            if (page?.ApplicationBar != null)
            {
                screen.WriteLine("  app bar: " + String.Join(" ", page.ApplicationBar.Buttons.OfType<ApplicationBarIconButton>().Select(b => "[" + b.Text + "]")));
            }
            lock (PhoneHost.Records)
            {
                foreach (string record in PhoneHost.Records.Skip(recordsShown))
                {
                    screen.WriteLine("  phone: " + record.Replace("\r", String.Empty).Replace("\n", " / "));
                }
                recordsShown = PhoneHost.Records.Count;
            }
            return screen.ToString();
        }

        private static void Write(TextWriter screen, IEnumerable<FrameworkElement> elements)
        {
            foreach (FrameworkElement e in elements)
            {
                string text = Text(e);
                if (e is ItemsControl list && (e.Name != null || list.Containers.Count > 0))
                {
                    screen.WriteLine("  " + e.GetType().Name + " " + e.Name + " (" + list.Containers.Count + " items)");
                    for (int i = 0; i < list.Containers.Count; i++)
                    {
                        var texts = Tree(list.Containers[i], false).Select(Text).Where(t => !String.IsNullOrEmpty(t));
                        screen.WriteLine("    [" + i + "] " + String.Join(" | ", texts));
                    }
                }
                else if (!(e.Parent is ItemsControl) && !IsInItem(e) && (e.Name != null || !String.IsNullOrEmpty(text)))
                {
                    screen.WriteLine("  " + e.GetType().Name + (e.Name == null ? String.Empty : " " + e.Name) + (text == null ? String.Empty : ": " + text.Replace("\n", " ")));
                }
            }
        }

        private static bool IsInItem(FrameworkElement e)
        {
            for (var p = e.Parent as FrameworkElement; p != null; p = p.Parent as FrameworkElement)
            {
                if (p is ItemsControl)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
