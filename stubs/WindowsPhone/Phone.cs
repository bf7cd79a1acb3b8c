// Stand-in for the Windows Phone 8 SDK (Microsoft.Phone.Shell, Tasks, UserData, Info): the
// application bar, the app's lifetime events, the phone's tasks (recorded by the stand-in phone
// as the things it did for the app), the contacts store read from a file, the device properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Phone.Shell
{
    public class ApplicationBar
    {
        public IList Buttons { get; } = new List<object>();
    }

    public class ApplicationBarIconButton
    {
        public Uri IconUri { get; set; }
        public string Text { get; set; }
        public event EventHandler Click;

        internal void RaiseClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }

    public class LaunchingEventArgs : EventArgs
    {
    }

    public class ActivatedEventArgs : EventArgs
    {
    }

    public class DeactivatedEventArgs : EventArgs
    {
    }

    public class ClosingEventArgs : EventArgs
    {
    }

    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        /// <summary>
        /// In this stub, Activated and Deactivated are never raised, and only Launching and Closing
        /// have raise methods. The phone raises these events when the app is resumed and when it is
        /// sent to the background.
        /// </summary>
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;

        internal void RaiseLaunching()
        {
            Launching?.Invoke(this, new LaunchingEventArgs());
        }

        internal void RaiseClosing()
        {
            Closing?.Invoke(this, new ClosingEventArgs());
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    public enum TaskResult { None, OK, Cancel }

    public class TaskEventArgs : EventArgs
    {
        public TaskResult TaskResult { get; internal set; }
    }

    public class PhoneNumberResult : TaskEventArgs
    {
        public string PhoneNumber { get; internal set; }
    }

    public class PhoneCallTask
    {
        public string PhoneNumber { get; set; }

        /// <summary>
        /// No call is placed and no confirmation is shown. The number is only appended to the phone
        /// host's records, while the SDK shows the phone's dial prompt.
        /// </summary>
        public void Show()
        {
            StandIn.PhoneHost.Record("call dialled: " + PhoneNumber);
        }
    }

    public class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        public void Show()
        {
            StandIn.PhoneHost.Record("e-mail composed: to " + To + ", subject " + Subject + ", body " + Body);
        }
    }

    public class WebBrowserTask
    {
        public Uri Uri { get; set; }

        public void Show()
        {
            StandIn.PhoneHost.Record("browser opened: " + Uri);
        }
    }

    public class ShareStatusTask
    {
        public string Status { get; set; }

        public void Show()
        {
            StandIn.PhoneHost.Record("share opened: " + Status);
        }
    }

    /// <summary>Only compiles: the stand-in phone has no number chooser.</summary>
    public class PhoneNumberChooserTask
    {
        public event EventHandler<PhoneNumberResult> Completed;

        public void Show()
        {
        }
    }
}

namespace Microsoft.Phone.UserData
{
    public enum FilterKind { None }

    public class ContactPhoneNumber
    {
        public string PhoneNumber { get; internal set; }
    }

    public class Contact
    {
        public string DisplayName { get; internal set; }
        public IEnumerable<ContactPhoneNumber> PhoneNumbers { get; internal set; }
    }

    public class ContactsSearchEventArgs : EventArgs
    {
        public IEnumerable<Contact> Results { get; internal set; }
    }

    /// <summary>
    /// The phone's contacts, read from the file that PHONE_CONTACTS names: one contact a line,
    /// "Display Name;number[;number...]". No file, no contacts.
    /// </summary>
    public class Contacts
    {
        public event EventHandler<ContactsSearchEventArgs> SearchCompleted;

        /// <summary>
        /// The state argument is dropped: the event args here carry only Results, while the SDK's
        /// ContactsSearchEventArgs hands the state back as State.
        /// </summary>
        public void SearchAsync(string filter, FilterKind filterKind, object state)
        {
            string file = Environment.GetEnvironmentVariable("PHONE_CONTACTS");
            var lines = file != null && File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            var results = lines.Where(l => l.Trim().Length > 0).Select(l => l.Split(';')).Select(f => new Contact
            {
                DisplayName = f[0].Trim(),
                PhoneNumbers = f.Skip(1).Select(n => new ContactPhoneNumber { PhoneNumber = n.Trim() }).ToList()
            }).ToList();
            System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() => SearchCompleted?.Invoke(this, new ContactsSearchEventArgs { Results = results }));
        }
    }
}

namespace Microsoft.Phone.Info
{
    /// <summary>DeviceName from PHONE_DEVICE_NAME, DeviceUniqueId from the hex digits of PHONE_DEVICE_ID.</summary>
    public static class DeviceExtendedProperties
    {
        public static bool TryGetValue(string propertyName, out object propertyValue)
        {
            switch (propertyName)
            {
                case "DeviceName":
                    propertyValue = Environment.GetEnvironmentVariable("PHONE_DEVICE_NAME") ?? "Stand-in Phone";
                    return true;
                case "DeviceUniqueId":
                    propertyValue = Convert.FromHexString(Environment.GetEnvironmentVariable("PHONE_DEVICE_ID") ?? "5a17e0b3c0de0800");
                    return true;
                // Other property names give false in this stub, DeviceManufacturer among them,
                // though the phone answers those names.
                default:
                    propertyValue = null;
                    return false;
            }
        }
    }
}
