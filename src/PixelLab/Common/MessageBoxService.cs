using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PixelLab.Common
{
    /// <summary>
    /// A message box whose buttons carry the caller's own labels, shown in a popup over the page.
    /// </summary>
    public class MessageBoxService
    {
        /// <summary>
        /// The popup that is showing, if any.
        /// </summary>
        private Popup popup;

        /// <summary>
        /// Raised when a button closes the message box; Result tells which.
        /// </summary>
        public event EventHandler Closed;

        /// <summary>
        /// The result of the button that closed the message box.
        /// </summary>
        public MessageBoxResult Result { get; private set; }

        /// <summary>
        /// Shows the message with one button for each result of the button set, labelled from
        /// labels in order, or with the default labels where labels has none.
        /// </summary>
        public void Show(string message, string caption, MessageBoxServiceButton button, IList<string> labels)
        {
            MessageBoxResult[] results;
            string[] defaults;
            switch (button)
            {
                case MessageBoxServiceButton.OKCancel:
                    results = new[] { MessageBoxResult.OK, MessageBoxResult.Cancel };
                    defaults = new[] { MessageBoxServiceStrings.OK, MessageBoxServiceStrings.Cancel };
                    break;
                case MessageBoxServiceButton.YesNoCancel:
                    results = new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel };
                    defaults = new[] { MessageBoxServiceStrings.Yes, MessageBoxServiceStrings.No, MessageBoxServiceStrings.Cancel };
                    break;
                case MessageBoxServiceButton.YesNo:
                    results = new[] { MessageBoxResult.Yes, MessageBoxResult.No };
                    defaults = new[] { MessageBoxServiceStrings.Yes, MessageBoxServiceStrings.No };
                    break;
                default:
                    results = new[] { MessageBoxResult.OK };
                    defaults = new[] { MessageBoxServiceStrings.OK };
                    break;
            }

            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = caption });
            panel.Children.Add(new TextBlock { Text = message });
            for (int i = 0; i < results.Length; i++)
            {
                MessageBoxResult result = results[i];
                Button choice = new Button { Content = (labels != null && i < labels.Count) ? labels[i] : defaults[i] };
                choice.Click += (sender, e) => this.Close(result);
                panel.Children.Add(choice);
            }

            this.popup = new Popup { Child = new Border { Child = panel } };
            this.popup.IsOpen = true;
        }

        /// <summary>
        /// Closes the popup and tells the caller which button was chosen.
        /// </summary>
        private void Close(MessageBoxResult result)
        {
            this.popup.IsOpen = false;
            this.Result = result;
            if (this.Closed != null)
            {
                this.Closed(this, EventArgs.Empty);
            }
        }
    }
}
