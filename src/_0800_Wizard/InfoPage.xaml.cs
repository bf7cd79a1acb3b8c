/*
 * Shows an information page with the app's version, a sentence quoting the best earning rate, and
 * a list of other apps that open in the browser when tapped. On load it reuses stats cached by
 * StorageHelper, unless they are missing, more than a day old or list no prefixes; in that case
 * UpdateStats fetches them on a BackgroundWorker. The stats request and the apps-list request both
 * run through WorkerDo, which picks the response type from the helper's method name. Both requests
 * share the apiHelper, apiResponse and apiWorker fields, so the apps list is refreshed only once
 * the stats are in hand, either from the cache or in WorkerComplete. AppsGetComplete stores a
 * fetched list before redrawing it from storage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using _0800_Wizard.Models;
using _0800_Wizard.ResponseParsers;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;

namespace _0800_Wizard
{
    public partial class InfoPage : PhoneApplicationPage
    {
        /// <summary>
        /// Request built by UpdateStats or UpdateOtherAppsList; WorkerDo reads its Method to choose
        /// the response type, and the completion handlers use it to turn raw error text into the
        /// message shown.
        /// </summary>
        ApiHelper apiHelper;
        /// <summary>
        /// Filled on the worker thread by WorkerDo and read on the UI thread by the completion
        /// handlers, which cast it to StatsGetResponse or AppsGetResponse depending on which
        /// request ran.
        /// </summary>
        ApiResponse apiResponse;
        /// <summary>
        /// A new worker is created for each request; WorkerDo polls this field's
        /// CancellationPending while waiting.
        /// </summary>
        BackgroundWorker apiWorker;

        public InfoPage()
        {
            InitializeComponent();
            // In an assembly full name the text between the first '=' and the next comma is the
            // version number, so the two splits leave just that number.
            Version.Text = "Version: " + Assembly.GetExecutingAssembly().FullName.Split('=')[1].Split(',')[0];
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            String pageFrom = String.Empty;
            if (this.NavigationContext.QueryString.TryGetValue("pageFrom", out pageFrom))
            {
                if (pageFrom == "tutorial")
                {
                    // Arriving from the tutorial removes the tutorial page from the back stack, so
                    // Back goes past it instead of returning to it.
                    this.NavigationService.RemoveBackEntry();
                }
            }
        }

        private void BtnBack_Click(Object sender, RoutedEventArgs e)
        {
            this.NavigationService.GoBack();
        }

        /// <summary>
        /// The cached stats are used only when all three checks below pass; a failing check starts
        /// a fresh request and returns, and the apps list is then refreshed from WorkerComplete
        /// once the stats arrive.
        /// </summary>
        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Check for a stored copy of the stats
            StatsGetResponse latestResponse = StorageHelper.GetInstance().LoadStatsResponse();

            // No stored copy - update latest prices:
            if (null == latestResponse)
            {
                UpdateStats();
                return;
            }

            // Stored copy is more than a day old - update latest prices:
            if ((DateTime.Now - latestResponse.RequestTime).TotalDays > 1)
            {
                // A copy saved 25 hours ago gives TotalDays of about 1.04 and is refreshed; one
                // saved 23 hours ago is kept.
                UpdateStats();
                return;
            }

            // If no stats are returned - update latest prices:
            if (0 >= latestResponse.Prefixes.Count())
            {
                UpdateStats();
                return;
            }

            // Else use stored copy:
            UpdateInfoText(latestResponse.BestRate());
            UpdateOtherAppsList();
        }

        private void UpdateOtherAppsList()
        {
            ApplicationSettings appSettings = StorageHelper.GetInstance().LoadApplicationSettings();
            // A fetch starts when more than seven whole days have passed since the last stored
            // fetch, or none was recorded; otherwise the stored list is shown.
            if (appSettings.AppsListNeedsUpdating())
            {
                Dictionary<string, string> details = new Dictionary<string, string>();
                details.Add("method", "wizardAppsGet");
                details.Add("companyID", "1");    // 0800 Wizard
                details.Add("platform", "windows");
                details.Add("lastChecked", "0");  // zero forces app to return current list regardless
                apiHelper = new ApiHelper(details);

                // Create a BackgroundWorker.
                apiWorker = new BackgroundWorker();
                // Set to true to allow asynchronous cancellation.
                apiWorker.WorkerSupportsCancellation = true;

                // Identify the event handlers.
                apiWorker.DoWork += new DoWorkEventHandler(WorkerDo);
                // AppsGetComplete handles this request instead of WorkerComplete, because it
                // stores an apps list rather than stats.
                apiWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(AppsGetComplete);

                // Start processing if the worker isn't already busy.
                if (!apiWorker.IsBusy)
                {
                    // Start the asynchronous operation.
                    apiWorker.RunWorkerAsync();
                }
            }
            else
            {
                List<WizardApp> otherApps = StorageHelper.GetInstance().LoadOtherApps();
                // With no stored list, or an empty one, both the label and the list are collapsed
                // so no empty section is shown.
                if (null == otherApps || 0 == otherApps.Count)
                {
                    AppsListLabel.Visibility = Visibility.Collapsed;
                    AppsList.Visibility = Visibility.Collapsed;
                    return;
                }
                AppsListLabel.Visibility = Visibility.Visible;
                AppsList.Visibility = Visibility.Visible;
                AppsList.ItemsSource = otherApps;
            }
        }

        private void AppsGetComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            // If the operation was canceled by the user, return.
            if (e.Cancelled)
            {
                return;
            }

            // A response with no status key is turned into an error with a default message, so the
            // lines below can index status and error without a missing-key exception.
            if (!apiResponse.Details.ContainsKey("status"))
            {
                apiResponse.Details.Add("status", "ERROR");
                apiResponse.Details["error"] = "A blank response was returned.  Please check your data connection or try again later.";
            }

            if ("OK" != apiResponse.Details["status"])
            {
                if (!apiResponse.Details.ContainsKey("error"))
                {
                    apiResponse.Details.Add("error", "A blank response was returned.  Please check your data connection or try again later.");
                }
                // FriendlyError maps the raw error text to the message shown; with a debugger
                // attached the raw text is appended as well.
                String errorMessage = apiHelper.FriendlyError(apiResponse.Details["error"]);
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    errorMessage += "\n\n[Full Error was: " + apiResponse.Details["error"] + "]";
                }
                // The status value is used as the message box title, and the apps list on screen
                // is left as it was.
                MessageBox.Show(errorMessage, apiResponse.Details["status"], MessageBoxButton.OK);
                return;
            }

            StorageHelper storage = StorageHelper.GetInstance();

            ApplicationSettings appSettings = storage.LoadApplicationSettings();
            // The timestamp must be saved before UpdateOtherAppsList is called below; otherwise
            // AppsListNeedsUpdating would still be true and that call would start another fetch
            // instead of showing the stored list.
            appSettings.AppsListLastUpdated = DateTime.Now;
            storage.SaveApplicationSettings(appSettings);

            AppsGetResponse appsResponse = (AppsGetResponse)apiResponse;
            List<WizardApp> otherApps = appsResponse.AppsList;
            storage.SaveOtherApps(otherApps);

            // Redraws from storage through the else branch, which also collapses the section if
            // the server returned an empty list.
            UpdateOtherAppsList();
        }

        private void UpdateStats()
        {
            User user = StorageHelper.GetInstance().LoadUser();

            Dictionary<string, string> details = new Dictionary<string, string>();
            details.Add("method", "prefixAndCallStatsGet");
            // Logged-in users send their CLI and ID and ask for totals in pounds; logged-out users
            // send only the method name.
            if (user.IsLoggedIn)
            {
                details.Add("cli", user.UserCLI);
                details.Add("userID", user.UserId);
                details.Add("returnTotalsInPounds", "1");
            }

            apiHelper = new ApiHelper(details);

            // Create a BackgroundWorker.
            apiWorker = new BackgroundWorker();
            // Set to true to allow asynchronous cancellation.
            apiWorker.WorkerSupportsCancellation = true;

            // Identify the event handlers.
            apiWorker.DoWork += new DoWorkEventHandler(WorkerDo);
            apiWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerComplete);

            // Start processing if the worker isn't already busy.
            if (!apiWorker.IsBusy)
            {
                // Start the asynchronous operation.
                apiWorker.RunWorkerAsync();
            }
        }

        void WorkerDo(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;

            // The method name picks the parser: prefixAndCallStatsGet gets StatsGetResponse, and
            // any other method, which on this page is wizardAppsGet, gets AppsGetResponse.
            if (apiHelper.Method == "prefixAndCallStatsGet")
            {
                apiResponse = new StatsGetResponse();
            }
            else
            {
                apiResponse = new AppsGetResponse();
            }
            // GetResponse returns before the response is complete; the loop below waits on
            // IsFinished, checking every 5 ms for a cancellation request and stopping both the
            // helper and the response if one arrives.
            apiHelper.GetResponse(apiResponse);

            while (!apiResponse.IsFinished)
            {
                if (apiWorker.CancellationPending)
                {
                    apiHelper.CancelTask();
                    apiResponse.CancelTask();
                    break;
                }
                // Sleep for 5 milliseconds.
                System.Threading.Thread.Sleep(5);
            }

            // Setting Cancel makes the completion handler see e.Cancelled and return without
            // reading the unfinished response.
            if (worker.CancellationPending)
            {
                e.Cancel = true;
            }
        }

        void WorkerComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            // If the operation was canceled by the user, return.
            if (e.Cancelled)
            {
                return;
            }

            // These are the same status and error fallbacks as in AppsGetComplete; on a failure
            // here the apps-list refresh at the end is also skipped.
            if (!apiResponse.Details.ContainsKey("status"))
            {
                apiResponse.Details.Add("status", "ERROR");
                apiResponse.Details["error"] = "A blank response was returned.  Please check your data connection or try again later.";
            }

            if ("OK" != apiResponse.Details["status"])
            {
                if (!apiResponse.Details.ContainsKey("error"))
                {
                    apiResponse.Details.Add("error", "A blank response was returned.  Please check your data connection or try again later.");
                }
                String errorMessage = apiHelper.FriendlyError(apiResponse.Details["error"]);
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    errorMessage += "\n\n[Full Error was: " + apiResponse.Details["error"] + "]";
                }
                MessageBox.Show(errorMessage, apiResponse.Details["status"], MessageBoxButton.OK);
                return;
            }

            StorageHelper storage = StorageHelper.GetInstance();
            // The stats are cached before display, so a load within the next day can skip the
            // request; the apps list is refreshed only after this, which keeps the two requests
            // from overlapping on the shared fields.
            storage.SaveStatsResponse((StatsGetResponse)apiResponse);
            UpdateInfoText(((StatsGetResponse)apiResponse).BestRate());
            UpdateOtherAppsList();
        }

        private void UpdateInfoText(String rate)
        {
            try
            {
                // Any exception while setting the text is swallowed, and the description is left
                // as it was.
                AppDescription.Text = "Signed in users will earn up to " + rate + " when calling freephone numbers.  This will be added to your Wizard Account.";
            }
            catch { }
        }

        private void BtnTutorial_Click(Object sender, RoutedEventArgs e)
        {
            // pageFrom=info tells the tutorial page which page opened it.
            this.NavigationService.Navigate(new Uri("/Tutorial.xaml?pageFrom=info", UriKind.Relative));
        }

        private void BtnShare_Click(Object sender, RoutedEventArgs e)
        {
            ShareStatusTask shareStatusTask = new ShareStatusTask();
            shareStatusTask.Status = "I've earned call credit using the 0800 Wizard app.  Check it out: http://apps.example/0800wizard";
            shareStatusTask.Show();
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox listBox = (ListBox)sender;
            // SelectedIndex is -1 when the selection is cleared, which also raises this event;
            // that case opens nothing.
            if (0 > listBox.SelectedIndex)
            {
                return;
            }

            try
            {
                WizardApp wizardApp = (WizardApp)listBox.SelectedItem;
                WebBrowserTask webBrowserTask = new WebBrowserTask();
                // Destination has to be an absolute URI; a relative or malformed value throws, and
                // the catch below ignores the tap.
                webBrowserTask.Uri = new Uri(wizardApp.Destination, UriKind.Absolute);
                webBrowserTask.Show();
            }
            catch { }
        }

        private void AppsListImage_ImageFailed(System.Object sender, System.Windows.ExceptionRoutedEventArgs e)
        {
            System.Windows.Controls.Image image = sender as System.Windows.Controls.Image;
            // A list icon that fails to load is replaced with the bundled default image.
            image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Images/icon-wizardappsicon.png", UriKind.Relative));
        }
    }
}
