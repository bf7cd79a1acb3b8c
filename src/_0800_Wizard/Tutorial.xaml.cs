using System;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using _0800_Wizard.Models;

namespace _0800_Wizard
{
    public partial class Tutorial : PhoneApplicationPage
    {
        /// <summary>
        /// The page that opened the tutorial: "info" when reached from InfoPage, else empty
        /// (first launch).
        /// </summary>
        private String pageFrom = String.Empty;

        public Tutorial()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            String value = String.Empty;
            if (this.NavigationContext.QueryString.TryGetValue("pageFrom", out value))
            {
                pageFrom = value;
            }
        }

        private void BtnDone_Click(object sender, RoutedEventArgs e)
        {
            // Once the tutorial has been seen, later launches open the dialler directly.
            StorageHelper storageHelper = StorageHelper.GetInstance();
            ApplicationSettings appSettings = storageHelper.LoadApplicationSettings();
            appSettings.HasShownTutorial = true;
            storageHelper.SaveApplicationSettings(appSettings);

            // The target page drops this page's back entry when it sees pageFrom=tutorial.
            if ("info" == pageFrom)
            {
                NavigationService.Navigate(new Uri("/InfoPage.xaml?pageFrom=tutorial", UriKind.Relative));
            }
            else
            {
                NavigationService.Navigate(new Uri("/MainPage.xaml?pageFrom=tutorial", UriKind.Relative));
            }
        }
    }
}
