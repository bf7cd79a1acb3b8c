/*
 * Holds app-wide settings that StorageHelper loads and saves, and decides when the cached apps
 * list is stale.
 */
using System;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;

namespace _0800_Wizard.Models
{
    public class ApplicationSettings
    {
        public ApplicationSettings()
        {
            HasShownTutorial = false;
            AccessContacts = false;  // note this is no longer used
        }

        public Boolean HasShownTutorial { get; set; }
        public Boolean AccessContacts { get; set; } // note this is no longer used
        public DateTime AppsListLastUpdated { get; set; }
        public String UserPrepayEmail { get; set; }

        public Boolean AppsListNeedsUpdating()
        {
            TimeSpan difference = DateTime.Now - this.AppsListLastUpdated;
            // More than seven whole days is needed, so seven days and 23 hours still gives false;
            // an AppsListLastUpdated never set is DateTime.MinValue and gives true.
            return 7 < difference.Days;
        }
    }
}
