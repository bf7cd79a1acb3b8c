/*
 * Lets the user pick a phone contact whose number is allowed and opens MainPage with that number.
 * The constructor chooses the Loaded handler: when AccessContacts is stored as true, the search
 * starts straight away; otherwise the user is asked first, and agreeing stores the setting so the
 * question is not asked again. The search runs asynchronously and Contacts_SearchCompleted fills
 * the list, or shows the empty label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using _0800_Wizard.Models;
using Microsoft.Phone.Controls;
using Microsoft.Phone.UserData;

namespace _0800_Wizard
{
    public partial class ContactsPage : PhoneApplicationPage
    {
        public ContactsPage()
        {
            InitializeComponent();

            ApplicationSettings appSettings = StorageHelper.GetInstance().LoadApplicationSettings();
            if (!appSettings.AccessContacts)
            {
                // Show a prompt asking permission to access their contacts
                this.Loaded += new RoutedEventHandler(ContactsPage_Loaded);
            }
            else
            {
                // Start loading the contacts
                this.Loaded += new RoutedEventHandler(StartFetchingContacts);
            }
        }

        /// <summary>
        /// The empty filter with FilterKind.None searches every contact. The Filtering popup stays
        /// open until Contacts_SearchCompleted closes it.
        /// </summary>
        void StartFetchingContacts(object sender, RoutedEventArgs e)
        {
            Contacts contacts = new Contacts();
            contacts.SearchCompleted += new EventHandler<ContactsSearchEventArgs>(Contacts_SearchCompleted);
            contacts.SearchAsync(String.Empty, FilterKind.None, null);

            this.Filtering.IsOpen = true;
        }

        void ContactsPage_Loaded(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("Search your contacts for freephone numbers?", "Search contacts", MessageBoxButton.OKCancel);

            if (MessageBoxResult.Cancel == result)
            {
                this.EmptyLabel.Visibility = Visibility.Visible;
                this.Filtering.IsOpen = false;
                this.ListBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                ApplicationSettings appSettings = StorageHelper.GetInstance().LoadApplicationSettings();
                appSettings.AccessContacts = true;
                StorageHelper.GetInstance().SaveApplicationSettings(appSettings);

                // Start loading the contacts
                StartFetchingContacts(null, null);
            }
        }

        /// <summary>
        /// For example, a contact with three numbers gives three entries, and only those passing
        /// IsAllowedNumber are kept.
        /// </summary>
        void Contacts_SearchCompleted(object sender, ContactsSearchEventArgs e)
        {
            this.Filtering.IsOpen = false;
            // Every phone number of each contact is checked, each as its own entry.
            IEnumerable<PhoneContact> unfilteredList = e.Results.SelectMany(m => m.PhoneNumbers.Select(n => new PhoneContact() { DisplayName = m.DisplayName, PhoneNumber = n }));
            IEnumerable<PhoneContact> collection = unfilteredList.Where(c => c.IsAllowedNumber());

            // The collection is a deferred query: Count() runs it once, and the list box runs it
            // again when it binds.
            if ( collection.Count() == 0 )
            {
                this.EmptyLabel.Visibility = Visibility.Visible;
                this.ListBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.ListBox.ItemsSource = collection;
            }
        }

        /// <summary>
        /// This navigates forward to MainPage instead of going back.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared, so there is nothing to open.
            var contact = this.ListBox.SelectedItem as PhoneContact;
            if (contact == null)
            {
                return;
            }

            NavigationService.Navigate(new Uri("/MainPage.xaml?number=" + contact.DigitsOnlyPhoneNumber(), UriKind.Relative));
        }
    }
}
