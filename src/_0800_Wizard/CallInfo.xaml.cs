/*
 * Shows the details of a number passed in through the page's query string and, when the number is
 * tapped, looks it up again and places the call. CallAgain checks the number, builds a request
 * dictionary for an ApiHelper and starts a BackgroundWorker. WorkerDo sends the request and polls
 * the shared GenericResponse until it finishes or is cancelled, and WorkerComplete reads the reply
 * on the UI thread. A reply without an advert URL records the call and opens the dialer; a reply
 * with one navigates to the advert page, passing the numbers and the URL in its query string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.ComponentModel;
using _0800_Wizard.ResponseParsers;

using Microsoft.Phone.Tasks;
using _0800_Wizard.Models;
using _0800_Wizard.Utilities;

namespace _0800_Wizard
{
    public partial class CallInfo : PhoneApplicationPage
    {
        /// <summary>
        /// Shared storage instance: it supplies the current user and receives each call record made
        /// on this page.
        /// </summary>
        private static StorageHelper callsHelper = StorageHelper.GetInstance();

        /// <summary>
        /// Created anew for each lookup in CallAgain; WorkerDo sends through it and WorkerComplete
        /// uses it to turn a raw error into the text shown.
        /// </summary>
        private ApiHelper apiHelper;
        /// <summary>
        /// Written on the worker thread by WorkerDo and read on the UI thread by WorkerComplete, so
        /// it only ever holds the most recent lookup's reply.
        /// </summary>
        private GenericResponse apiResponse;

        /// <summary>
        /// Null until the first lookup and replaced on each one, which is why every cancel path
        /// checks for null before IsBusy.
        /// </summary>
        private BackgroundWorker worker;

        public CallInfo()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            string temp_str = String.Empty;

            // Each text block is set only when its key is present, so a missing key leaves the
            // block showing whatever it held before.
            if (NavigationContext.QueryString.TryGetValue("number", out temp_str))
            {
                EnteredNumber.Text = temp_str;
            }

            if (NavigationContext.QueryString.TryGetValue("overlay", out temp_str))
            {
                OverlaidNumber.Text = temp_str;
            }

            if (NavigationContext.QueryString.TryGetValue("time", out temp_str))
            {
                LastCalled.Text = temp_str;
            }

            if (NavigationContext.QueryString.TryGetValue("display", out temp_str))
            {
                Display.Text = temp_str;
            }

            if (NavigationContext.QueryString.TryGetValue("callcount", out temp_str))
            {
                TimesCalled.Text = temp_str;
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            // Leaving the page only asks a running lookup to stop; the worker notices at its next
            // poll in WorkerDo.
            if (this.worker != null && worker.IsBusy)
            {
                this.worker.CancelAsync();
            }
        }

        /// <summary>
        /// While the progress popup is open, the back key cancels the lookup instead of leaving the
        /// page.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            base.OnBackKeyPress(e);

            //cancel worker
            if (InfoWorking.IsOpen)
            {
                if (this.worker != null && worker.IsBusy)
                {
                    this.worker.CancelAsync();
                }

                // Setting Cancel keeps the user on this page; the popup is closed by
                // WorkerComplete's cancelled branch once the worker ends.
                e.Cancel = true;
            }
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.GoBack();
        }

        /// <summary>
        /// Only requests cancellation; the popup stays open until WorkerComplete receives the
        /// cancelled result.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (this.worker != null && worker.IsBusy)
            {
                worker.CancelAsync();
            }
        }

        /// <summary>
        /// Handler for tapping the entered number; the number must pass the Validator length bounds
        /// before any request is built.
        /// </summary>
        private void CallAgain(object sender, MouseButtonEventArgs e)
        {
            // A lookup still running is not started twice
            if (this.worker != null && worker.IsBusy)
            {
                return;
            }
            String phoneNumber = this.EnteredNumber.Text;

            // Blank text, or a length below Validator.PhoneLengthMinimum or above
            // Validator.PhoneLengthMaximum, stops here with no request sent.
            if (String.IsNullOrWhiteSpace(phoneNumber) || phoneNumber.Length < Validator.PhoneLengthMinimum || phoneNumber.Length > Validator.PhoneLengthMaximum)
            {
                MessageBox.Show("The phone number should be between 8 and 11 digits.", "Attention!", MessageBoxButton.OK);
                return;
            }

            //get user from storage
            User user = callsHelper.LoadUser();

            //if no logged in, prompt to see if the user still wants to call the number
            if (!user.IsLoggedIn)
            {
                //ask a question first
                MessageBoxResult res = MessageBox.Show("Calling this number without being logged in will not earn anything for your Wizard Account.",
                                                        "Warning!",
                                                        MessageBoxButton.OKCancel);

                // Any result but OK, including dismissing the box, abandons the call.
                if (res != MessageBoxResult.OK)
                {
                    return;
                }
            }

            //create the api request
            Dictionary<String, String> requestDictionary = new Dictionary<String, String>();
            requestDictionary.Add("number", phoneNumber);
            // A logged-in user gets the adnosPrepay method plus doNotOverlayIfAdvert set to "1",
            // their CLI and their ID; a guest sends only the number and the adnos method.
            if (user.IsLoggedIn)
            {
                requestDictionary.Add("method", "adnosPrepay");
                requestDictionary.Add("doNotOverlayIfAdvert", "1");
                requestDictionary.Add("userCLI", user.UserCLI);
                requestDictionary.Add("userID", user.UserId);
            }
            else
            {
                requestDictionary.Add("method", "adnos");
            }

            // Kept in a field because WorkerDo sends through it and WorkerComplete formats errors
            // with it.
            this.apiHelper = new ApiHelper(requestDictionary);

            //start thread
            worker = new BackgroundWorker();
            // Cancellation support must be on, or CancelAsync throws InvalidOperationException.
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += new DoWorkEventHandler(this.WorkerDo);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.WorkerComplete);

            // The worker was just created, so this check always passes; the busy guard at the top
            // of the method is what prevents a second lookup.
            if (!worker.IsBusy)
            {
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so it touches UI elements only through the Dispatcher.
        /// </summary>
        private void WorkerDo(object sender, DoWorkEventArgs e)
        {
            // Get the BackgroundWorker that raised this event.
            BackgroundWorker worker = sender as BackgroundWorker;

            //execute api call
            this.apiResponse = new GenericResponse();
            // Fills apiResponse through the helper; the loop below waits on the response's
            // IsFinished flag rather than on this call.
            this.apiHelper.GetResponse(this.apiResponse);

            //show the progress window
            this.Dispatcher.BeginInvoke(() =>
            {
                // The popup opens only after GetResponse has returned, and by way of the
                // Dispatcher because it belongs to the UI thread.
                this.InfoWorking.IsOpen = true;
            });

            //check the cancel status
            //if cancelled, stop waiting for the response
            while (!this.apiResponse.IsFinished)
            {
                // Polls every 5 ms; a cancel request ends the wait without waiting for the reply.
                if (worker.CancellationPending == true)
                {
                    break;
                }
                System.Threading.Thread.Sleep(5);
            }

            // Marking the result cancelled sends WorkerComplete down its early return, where
            // apiResponse is not read.
            if (worker.CancellationPending == true)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Raised on the UI thread, because the worker was started from a UI event handler.
        /// </summary>
        private void WorkerComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                this.InfoWorking.IsOpen = false;
                return;
            }

            // A reply with no status is rewritten as an ERROR with a connection message, so it
            // falls into the error branch below instead of failing on a missing key.
            if (!this.apiResponse.Details.ContainsKey("status"))
            {
                this.apiResponse.Details.Add("status", "ERROR");
                this.apiResponse.Details["error"] = "A blank response was returned.  Please check your data connection or try again later.";
            }

            if ("OK" != this.apiResponse.Details["status"])
            {
                if (!this.apiResponse.Details.ContainsKey("error"))
                {
                    this.apiResponse.Details.Add("error", "A blank response was returned.  Please check your data connection or try again later.");
                }

                // FriendlyError maps the raw error to the text shown, and the status becomes the
                // box title; the raw error is appended only when a debugger is attached.
                string temp_error_str = this.apiHelper.FriendlyError(this.apiResponse.Details["error"]);

                if (System.Diagnostics.Debugger.IsAttached)
                {
                    temp_error_str += "\n\n[Full Error was: " + this.apiResponse.Details["error"] + "]";
                }

                MessageBox.Show(temp_error_str, this.apiResponse.Details["status"], MessageBoxButton.OK);

                this.InfoWorking.IsOpen = false;

                return;
            }

            //use the "overlayNumber" key if it exists, if not the "dni" key, if not nothing
            string temp_dni = this.apiResponse.Details.ContainsKey("overlayNumber") ? this.apiResponse.Details["overlayNumber"] 
                                                                                    : (this.apiResponse.Details.ContainsKey("dni") ? this.apiResponse.Details["dni"] 
                                                                                                                                   : String.Empty);
            // overlayNumber is preferred over dni. For example, a reply with status OK and only
            // dni set dials that dni, while a reply with neither key shows the unexpected-response
            // error.
            if (String.IsNullOrEmpty(temp_dni))
            {
                MessageBox.Show("An unexpected response was returned.  Please check your data connection or try again later.", "ERROR", MessageBoxButton.OK);

                this.InfoWorking.IsOpen = false;

                return;
            }

            // A missing adURL key counts the same as an empty value and leads to a direct call.
            String temp_adURL = this.apiResponse.Details.ContainsKey("adURL") ? this.apiResponse.Details["adURL"] : String.Empty;

            //if no ad for the user - just call the dni
            if (temp_adURL.Length == 0)
            {
                // The call is recorded before dialing: entered number, number to dial, current UTC
                // time in the "u" format with invariant culture, the Display text, and the user
                // ID, or "0" for a guest.
                User user = callsHelper.LoadUser();
                String temp_user_id_str = user.IsLoggedIn ? user.UserId : "0";
                callsHelper.AddOrUpdateCall(new Call(this.EnteredNumber.Text, temp_dni, DateTime.UtcNow.ToString("u", System.Globalization.CultureInfo.InvariantCulture), this.Display.Text, temp_user_id_str));

                PhoneCallTask phoneCallTask = new PhoneCallTask();
                phoneCallTask.PhoneNumber = temp_dni;
                // Show opens the phone's dialer with the chosen number; the popup is closed
                // afterwards.
                phoneCallTask.Show();

                this.InfoWorking.IsOpen = false;
            } 
            else 
            {
                //display advert first
                StringBuilder nav = new StringBuilder();
                // The advert page reads originalNumber, overlaidNumber and adURL from this string.
                // The dial number and URL are URL-encoded so an & or ? inside them cannot split
                // the query; the entered number is appended as it stands.
                nav.Append("/DisplayAdvert.xaml?originalNumber=");
                nav.Append(this.EnteredNumber.Text);
                nav.Append("&overlaidNumber=");
                nav.Append(HttpUtility.UrlEncode(temp_dni));
                nav.Append("&adURL=");
                nav.Append(HttpUtility.UrlEncode(temp_adURL));

                this.NavigationService.Navigate(new Uri(nav.ToString(), UriKind.Relative));

                // Nothing is recorded on this branch; the advert page records and places the call
                // after its own lookup.
                this.InfoWorking.IsOpen = false;
            }
        }
    }
}
