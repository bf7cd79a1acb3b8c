/*
 * Shows the stored recent calls for the current user and the call statistics for that user. On
 * load, cached statistics are drawn at once through FillStatsPanelData. StartUpdatingStats then
 * sends a request on a BackgroundWorker: WorkerDo waits for the response off the UI thread, and
 * WorkerComplete either shows an error or caches the response and redraws the panel from that
 * cache. The userId field must follow the login state, because every reload of the list passes it
 * to LoadCallsForUser. Logging out, clearing, flick-deleting and editing the number all write to
 * storage first and then rebind or refresh from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using _0800_Wizard.Models;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Threading;
using _0800_Wizard.ResponseParsers;
using _0800_Wizard.Utilities;

namespace _0800_Wizard
{
    public partial class CallHistory : PhoneApplicationPage
    {
        /// <summary>
        /// Each StartUpdatingStats call replaces these fields; a worker that is still running keeps
        /// the helper it was started with and its own response.
        /// </summary>
        ApiHelper apiHelper;
        BackgroundWorker apiWorker;

        /// <summary>
        /// "0" is the id used for calls when no one is logged in; Loaded, logout and flick-delete
        /// all reload the list with this value.
        /// </summary>
        string userId = "0";

        /// <summary>
        /// Static, so every CallHistory page shares the one instance returned by
        /// StorageHelper.GetInstance.
        /// </summary>
        static StorageHelper storageHelper = StorageHelper.GetInstance();
        
        public CallHistory()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Cached statistics are filled in before the refresh starts, so the panel shows old
        /// figures until WorkerComplete replaces them.
        /// </summary>
        private void PhoneApplicationPage_Loaded( object sender, RoutedEventArgs e )
        {
            // Fetch User
            User user = storageHelper.LoadUser();

            // Update GUI depending on whether user is logged in
            BtnLoginToggle.Content = user.IsLoggedIn ? "Log out" : "Log in";
            userId = user.IsLoggedIn ? user.UserId : "0";
            if ( user.IsLoggedIn )
            {
                StatsPanel.Visibility = Visibility.Visible;
                UserCLI.Text = user.UserCLI;
                FillStatsPanelData();
            }

            // Update the call statistics information
            StartUpdatingStats();

            // Fetch and Display Calls
            var calls = storageHelper.LoadCallsForUser(userId);
            listBox.ItemsSource = calls;
        }

        /// <summary>
        /// The user is reloaded from storage here, so a number saved just before the call (as
        /// BtnUpdate_Click does) goes into the request.
        /// </summary>
        private void StartUpdatingStats()
        {
            // Fetch User
            User user = storageHelper.LoadUser();

            // Attempt to fetch the statistics from either the cloud or cache
            Dictionary<string, string> postParameters = new Dictionary<string, string>();
            postParameters.Add("method", "prefixAndCallStatsGet");

            // The cli and userID parameters are sent only for a logged-in user; a logged-out
            // request carries only the method and returnTotalsInPounds.
            if (user.IsLoggedIn)
            {
                postParameters.Add("cli", user.UserCLI);
                postParameters.Add("userID", user.UserId);
            }

            postParameters.Add("returnTotalsInPounds", "1");

            apiHelper = new ApiHelper(postParameters);
            apiWorker = new BackgroundWorker();
            apiWorker.WorkerSupportsCancellation = true;
            apiWorker.DoWork += new DoWorkEventHandler(WorkerDo);
            apiWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerComplete);
            if (!apiWorker.IsBusy)
            {
                apiWorker.RunWorkerAsync(apiHelper);
            }
        }

        /// <summary>
        /// Runs on the worker thread and touches no UI. It starts the request, then checks
        /// IsFinished every 5 ms until the response finishes or cancellation is asked for.
        /// </summary>
        private void WorkerDo(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            ApiHelper helper = (ApiHelper)e.Argument;

            // The response is handed on as the result, so a second refresh cannot swap it
            StatsGetResponse apiResponse = new StatsGetResponse();
            e.Result = apiResponse;
            helper.GetResponse(apiResponse);
            while (!apiResponse.IsFinished)
            {
                if (worker.CancellationPending)
                {
                    // Both the helper and the response are cancelled, so the request stops and the
                    // response stops waiting on it.
                    helper.CancelTask();
                    apiResponse.CancelTask();
                    break;
                }
                Thread.Sleep(5);
            }

            // Setting Cancel makes WorkerComplete return before reading e.Result, which
            // BackgroundWorker does not allow on a cancelled run.
            if (worker.CancellationPending)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Runs on the UI thread once WorkerDo ends. Any reply without a "status" key is turned
        /// into an ERROR, so the Details["status"] lookups below never fail on a missing key.
        /// </summary>
        private void WorkerComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                return;
            }
            StatsGetResponse apiResponse = (StatsGetResponse)e.Result;
            if (!apiResponse.Details.ContainsKey("status"))
            {
                // Create a default details response
                apiResponse.Details.Add("status", "ERROR");
                // The indexer overwrites any "error" already present, so the connection message
                // always wins when the status is missing.
                apiResponse.Details["error"] = "A blank response was returned.  Please check your data connection or try again later.";
            }

            //filter out errors
            if (apiResponse.Details["status"] != "OK")
            {
                //Error Processing
                if (!apiResponse.Details.ContainsKey("error"))
                {
                    // This only fills in a message when the server sent a non-OK status without an
                    // "error" key; a server message is kept.
                    apiResponse.Details.Add("error", "A blank response was returned.  Please check your data connection or try again later.");
                }

                // The apiHelper field is read here, not the helper the worker used, so a later
                // StartUpdatingStats call changes which helper is used.
                string strError = apiHelper.FriendlyError(apiResponse.Details["error"]);
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    strError = string.Concat(strError, "\n\n[Full Error was: ", apiResponse.Details["error"], "]");
                }
                MessageBox.Show(strError, apiResponse.Details["status"], MessageBoxButton.OK);
                return;
            }
            else
            {
                //Cache our Results
                StorageHelper.GetInstance().SaveStatsResponse(apiResponse);
                // The panel reads from the cache that was just saved, so it shows exactly what was
                // stored.
                FillStatsPanelData();

                User user = storageHelper.LoadUser();
                // For example, a logged-in user whose reply is not validated is offered a call to
                // CallToValidate; choosing Cancel skips the call, and the prompt returns on the
                // next successful refresh.
                if (user.IsLoggedIn && !apiResponse.UserValidation.IsValidated()) 
                {
                    MessageBoxResult result = MessageBox.Show("A brief phone call is required to verify your mobile number.  The call costs nothing, lasts around 5 seconds and requires no interaction from you.", "Please validate your mobile number", MessageBoxButton.OKCancel);
                    if (result == MessageBoxResult.Cancel)
                    {
                        return;
                    }

                    PhoneCallTask phoneCallTask = new PhoneCallTask();
                    phoneCallTask.PhoneNumber = apiResponse.UserValidation.CallToValidate;
                    phoneCallTask.Show();
                }
            }
        }

        private void FillStatsPanelData()
        {
            StatsGetResponse response = storageHelper.LoadStatsResponse();

            // Returns with nothing changed when no statistics have been cached yet.
            if (response == null)
            {
                return;
            }

            // Message re max rate if rate greater than zero
            if (response.BestRate() != "0 ppm")
            {
                LoggedInMessage.Text = "* When logged in, all successful freephone calls will earn you up to " + response.BestRate() + " for your Wizard Account.";
            }

            // The panel is made visible whenever cached totals exist, even if Loaded did not show
            // it.
            if (response.UserStats.CallsTotal != null)
            {
                StatsPanel.Visibility = Visibility.Visible;
                AccruedTotal.Text = response.UserStats.AccrueTotalInPounds();
                CallsTotal.Text = response.UserStats.NumberOfCalls();
                MinutesTotal.Text = response.UserStats.DurationTotalInMinutesSeconds();
            }
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox box = sender as ListBox;
            int index = box.SelectedIndex;
            // SelectedIndex is -1 when the selection is cleared, so nothing is opened then.
            if (0 <= index)
            {
                var call = box.SelectedItem as Call;

                // Each value is URL-encoded, so a display name with spaces or '&' does not break
                // the query string read by CallInfo.
                StringBuilder url = new StringBuilder();
                url.Append("/CallInfo.xaml?number=");
                url.Append(HttpUtility.UrlEncode(call.DialledNumber));
                url.Append("&overlay=");
                url.Append(HttpUtility.UrlEncode(call.CensoredWizardNumber));
                url.Append("&time=");
                url.Append(HttpUtility.UrlEncode(call.LocalTime));
                url.Append("&display=");
                url.Append(HttpUtility.UrlEncode(call.NameForDisplay));
                url.Append("&callcount=");
                url.Append(HttpUtility.UrlEncode(call.CalledCount.ToString( CultureInfo.CurrentCulture ) ) );

                NavigationService.Navigate(new Uri(url.ToString(), UriKind.Relative));
            }
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.GoBack();
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("Your recent calls history will be deleted.  This operation can not be undone.", "Attention!", MessageBoxButton.OKCancel);
            if (MessageBoxResult.OK == result)
            {
                // An empty list is saved and then bound directly, so the screen clears without
                // reading storage again.
                List<Call> calls = new List<Call>();

                storageHelper.SaveCalls(calls);

                this.listBox.ItemsSource = calls;
            }
        }

        private void GestureListener_Flick(object sender, FlickGestureEventArgs e)
        {
            // Only near-horizontal flicks delete a call. For example, an angle of 90 returns here,
            // while 10, 180 or 350 goes on to the prompt; 20 and 160 themselves also go on,
            // because the bounds are strict.
            if ((20 < e.Angle && 160 > e.Angle) || (200 < e.Angle && 340 > e.Angle))
            {
                return;
            }

            Grid g = sender as Grid;
            var call = g.DataContext as Call;

            MessageBoxResult result = MessageBox.Show("Delete " + call.NameForDisplay + " from your recent calls lists?", "Attention!", MessageBoxButton.OKCancel);
            if (MessageBoxResult.OK == result)
            {
                // CallIndex refers to the stored list, so the list is reloaded from storage for
                // userId rather than edited in place.
                storageHelper.DeleteCall((int)call.CallIndex);

                // Fetch and Display Calls
                var calls = storageHelper.LoadCallsForUser(userId);
                listBox.ItemsSource = calls;
            }
        }

        private void BtnLoginToggle_Click(object sender, RoutedEventArgs e)
        {
            User user = storageHelper.LoadUser();

            if (!user.IsLoggedIn)
            {
                NavigationService.Navigate(new Uri("/UserLogin.xaml", UriKind.Relative));
            }
            else
            {
                // A new User is stored in place of the logged-in one. userId is reset to "0" so
                // that later reloads and deletes use the logged-out calls.
                storageHelper.SaveUser(new User());
                userId = "0";

                // Hide the MSISDN panel and update text on toggle button
                BtnLoginToggle.Content = "Log in";
                StatsPanel.Visibility = Visibility.Collapsed;

                // Fetch and refresh a list of recently made calls
                var calls = storageHelper.LoadCallsForUser("0");
                listBox.ItemsSource = calls;
            }
        }

        /// <summary>
        /// The checks run in order: minimum length, then maximum length, then format and UK mobile.
        /// The first failure shows its own message and stops.
        /// </summary>
        private void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            string newValue = UserCLI.Text.Trim();

            if (!Validator.IsValidMinimumLength(newValue, Validator.PhoneLengthMinimum))
            {
                MessageBox.Show("Phone number is too short", "Number Validation Error", MessageBoxButton.OK);
                return;
            }
            else if (!Validator.IsValidMaximumLength(newValue, Validator.PhoneLengthMaximum))
            {
                MessageBox.Show("Phone number is too long", "Number Validation Error", MessageBoxButton.OK);
                return;
            }
            else if (!Validator.IsValidPhone(newValue) || !Validator.IsValidUKMobile(newValue))
            {
                MessageBox.Show("Please enter a valid phone number beginning 07.", "Number Validation Error", MessageBoxButton.OK);
                return;
            }

            // Fetch User
            User user = storageHelper.LoadUser();

            // Update record when the two values differ
            if (user.UserCLI != newValue)
            {
                user.UserCLI = newValue;
                storageHelper.SaveUser(user);
            }

            StartUpdatingStats();
        }
    }
}
