/*
 * Describes one app entry from an apps reply, with its display name, icon location and store
 * destination, and orders entries by SortOrder.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace _0800_Wizard.Models
{
    public class WizardApp : IComparable<WizardApp>
    {
        public WizardApp() { }

        public WizardApp(String name, String iconPath, String destination)
        {
            DisplayName = name;
            ImageLocation = iconPath;
            Destination = destination;
        }

        public String DisplayName { get; set; }
        public String ImageLocation { get; set; }
        public String Destination { get; set; }
        /// <summary>
        /// Neither constructor sets this, so it stays 0 and every app compares equal until it is
        /// assigned.
        /// </summary>
        public int SortOrder { get; set; }

        public ImageSource ImageSource()
        {
            // Only a null location falls back to the bundled icon. Any other value must be an
            // absolute URI or the Uri constructor throws.
            if (this.ImageLocation == null)
            {
                return new BitmapImage(new Uri("/Images/icon-wizardappsicon.png", UriKind.Relative));
            }
            return new BitmapImage(new Uri(this.ImageLocation, UriKind.Absolute));
        }

        public int CompareTo(WizardApp other)
        {
            if (this.SortOrder < other.SortOrder)
            {
                return -1;
            }
            else
            {
                return this.SortOrder == other.SortOrder ? 0 : 1;
            }
        }
    }
}
