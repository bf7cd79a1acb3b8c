/*
 * Shows an advert in a web browser control before a call and turns taps on special links inside it
 * into a new number lookup and a call. OnNavigatedTo reads the numbers and the advert URL from the
 * query string and loads the advert. The Navigating handler intercepts links containing "/adurl/"
 * and passes their last path segment, or the original number for "continue", to OverlayNewNumber.
 * That method starts a BackgroundWorker whose WorkerDo polls the shared GenericResponse;
 * WorkerComplete then records the call, dials the returned number and leaves the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics;

using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;

using _0800_Wizard.ResponseParsers;
using _0800_Wizard.Models;
using _0800_Wizard.Utilities;

namespace _0800_Wizard
{
	public partial class DisplayAdvert : PhoneApplicationPage
	{
        /// <summary>
        /// Shared storage instance, used to load the current user and to save call records.
        /// </summary>
        private static StorageHelper callsHelper = StorageHelper.GetInstance();
        
        /// <summary>
        /// Holds the number last passed to OverlayNewNumber; WorkerComplete stores it as both the
        /// original number and the display text of the call record.
        /// </summary>
        private string newNumberToOverlay = String.Empty;
        /// <summary>
        /// Taken from the query string; it is the number dialed when the user chooses to continue.
        /// </summary>
        private string originalNumber = String.Empty;
        private string overlaidNumber = String.Empty;
        /// <summary>
        /// Must hold an absolute URI by the time OnNavigatedTo builds the browser source, since the
        /// Uri constructor with UriKind.Absolute throws otherwise.
        /// </summary>
        private string advertURL = String.Empty;
        private string companyName = String.Empty;

        /// <summary>
        /// Created per lookup by OverlayNewNumber and read by both worker handlers.
        /// </summary>
        private ApiHelper apiHelper;
        /// <summary>
        /// Filled on the worker thread by WorkerDo and read on the UI thread by WorkerComplete.
        /// </summary>
        private GenericResponse apiResponse;

        /// <summary>
        /// Null until the first lookup, so each cancel path checks it before IsBusy.
        /// </summary>
        private BackgroundWorker bw;

        public DisplayAdvert()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            //get information
            if (NavigationContext.QueryString.ContainsKey("originalNumber"))
            {
                // Each field is set only when its key is present; a key left out keeps the field's
                // previous value.
                this.originalNumber = NavigationContext.QueryString["originalNumber"];
            }

            if (NavigationContext.QueryString.ContainsKey("overlaidNumber"))
            {
                this.overlaidNumber = NavigationContext.QueryString["overlaidNumber"];
            }

            if (NavigationContext.QueryString.ContainsKey("name"))
            {
                this.companyName = NavigationContext.QueryString["name"];
            }

            if (NavigationContext.QueryString.ContainsKey("adURL"))
            {
                this.advertURL = NavigationContext.QueryString["adURL"];
            }

            wbAdvert.IsEnabled = true;
            wbAdvert.IsScriptEnabled = true;
            // Loading starts here; the handlers below are attached after the source is set.
            wbAdvert.Source = new Uri(this.advertURL, UriKind.Absolute);
            // Removed first, so a page navigated to again keeps one handler of each
            wbAdvert.NavigationFailed -= AdvertBrowser_NavigationFailed;
            wbAdvert.Navigating -= AdvertBrowser_Navigating;
            wbAdvert.NavigationFailed += new NavigationFailedEventHandler(AdvertBrowser_NavigationFailed);
            wbAdvert.Navigating += new EventHandler<NavigatingEventArgs>(AdvertBrowser_Navigating);

        }

        /// <summary>
        /// Replaces the browser content with a small page holding a retry link to the failed URI
        /// and a continue link. Marking the failure Handled marks it as dealt with; the continue
        /// link is later caught by AdvertBrowser_Navigating because its path contains "/adurl/".
        /// </summary>
        protected void AdvertBrowser_NavigationFailed(Object sender, NavigationFailedEventArgs e)
        {
            string uri = e.Uri.ToString();
            e.Handled = true;
            wbAdvert.NavigateToString("<html><head><title>Oops!</title></head>"
                                        + "<body>"
                                        + "<h3>Failed to load advertisment.</h3>"
                                        + "<p><a href=\"" + uri + "\">Try again?</p>"
                                        + "<p><a href=\"http://adurl/continue\">Continue with call?</a></p>"
                                        + "</body></html>");
        }

        protected void AdvertBrowser_Navigating(Object sender, NavigatingEventArgs e)
        {
            string uri = e.Uri.ToString();

            // The advert's own URL passes through untouched, so both the first load and the retry
            // link proceed normally.
            if (uri == this.advertURL)
            {
                return;
            }

            // Any URI containing "/adurl/", matched without regard to case, is treated as a
            // command and is never loaded.
            if (uri.IndexOf("/adurl/", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                e.Cancel = true;

                //check if the user has touched the continue link or is here for a call instead
                string[] split = uri.Split('/');
                string end = split.Last();
                this.OverlayNewNumber(end.Equals("continue", StringComparison.OrdinalIgnoreCase) ? this.originalNumber : end);
            }
        }

        /// <summary>
        /// Opens the dialer, then returns to the previous page if there is one; any exception from
        /// GoBack is swallowed and leaves the user on this page.
        /// </summary>
        protected void StartPhoneCall(string numberToCall)
        {
            PhoneCallTask phoneCallTask = new PhoneCallTask();
            phoneCallTask.PhoneNumber = numberToCall;
            phoneCallTask.Show();

            try
            {
                if (NavigationService.CanGoBack)
                {
                    NavigationService.GoBack();
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts a lookup for the given number and does nothing while an earlier one is still
        /// running.
        /// </summary>
        protected void OverlayNewNumber(string numberToOverlay)
        {
            // A request still running is not sent twice
            if (this.bw != null && this.bw.IsBusy)
            {
                return;
            }
            User user = callsHelper.LoadUser();

            // Kept for WorkerComplete, which records the call under this number.
            this.newNumberToOverlay = numberToOverlay;

            //create the api request
            Dictionary<String, String> requestDictionary = new Dictionary<String, String>();
            // Logged-in users get the adnosPrepay method plus their ID and CLI; guests send only
            // the adnos method and the number.
            requestDictionary.Add("method", user.IsLoggedIn ? "adnosPrepay" : "adnos");
            if (user.IsLoggedIn)
            {
                requestDictionary.Add("userID", user.UserId);
                requestDictionary.Add("userCLI", user.UserCLI);
            }
            requestDictionary.Add("number", numberToOverlay);

            this.apiHelper = new ApiHelper(requestDictionary);

            //create background worker
            this.bw = new BackgroundWorker();
            // Required for CancelAsync, which throws InvalidOperationException otherwise. The
            // fresh worker is never busy, so the IsBusy check below always passes.
            this.bw.WorkerSupportsCancellation = true;
            this.bw.DoWork += new DoWorkEventHandler(this.WorkerDo);
            this.bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.WorkerComplete);

            if (!bw.IsBusy)
            {
                bw.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; the popup is opened through the Dispatcher because it
        /// belongs to the UI thread.
        /// </summary>
        protected void WorkerDo(object sender, DoWorkEventArgs e)
        {
            // Get the BackgroundWorker that raised this event.
            BackgroundWorker worker = sender as BackgroundWorker;

            //execute api call
            this.apiResponse = new GenericResponse();
            // Fills apiResponse; the loop below polls its IsFinished flag every 5 ms to learn when
            // it is complete.
            apiHelper.GetResponse(this.apiResponse);

            //show the progress window
            this.Dispatcher.BeginInvoke(() => {
                Working.IsOpen = true;
            });

            //check the cancel status
            //if cancelled, tell the api class that it's done
            while (!apiResponse.IsFinished)
            {
                // On cancel, both the helper and the response are told to stop before the wait
                // ends, and the result is then marked cancelled.
                if (bw.CancellationPending == true)
                {
                    this.apiHelper.CancelTask();
                    this.apiResponse.CancelTask();
                    break;
                }
                System.Threading.Thread.Sleep(5);
            }

            if (worker.CancellationPending == true)
            {
                e.Cancel = true;
            }
        }

        protected void WorkerComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            // Closed first, so every branch below, the cancelled one included, leaves the popup
            // shut.
            this.Working.IsOpen = false;

            if (e.Cancelled)
            {
                return;
            }

            // A missing status becomes an ERROR with a connection message, so the else branch
            // reports it instead of failing on a missing key.
            if (!this.apiResponse.Details.ContainsKey("status"))
            {
                this.apiResponse.Details.Add("status", "ERROR");
                this.apiResponse.Details["error"] = "A blank response was returned.  Please check your data connection or try again later.";
            }

            if (this.apiResponse.Details.ContainsKey("status") && "OK" == this.apiResponse.Details["status"])
            {
                //use the "overlayNumber" key if it exists, if not the "dni" key, if not nothing
                string temp_dni = this.apiResponse.Details.ContainsKey("overlayNumber") ? this.apiResponse.Details["overlayNumber"] 
                                                                                        : (this.apiResponse.Details.ContainsKey("dni") ? this.apiResponse.Details["dni"] 
                                                                                                                                       : String.Empty);
                // overlayNumber is preferred over dni; when neither is present, no call is
                // recorded or placed.
                if (String.IsNullOrEmpty(temp_dni))
                {
                    MessageBox.Show("An unexpected response was returned.  Please check your data connection or try again later.", "ERROR", MessageBoxButton.OK);
                    return;
                }

                User user = callsHelper.LoadUser();
                String temp_user_id_str = user.IsLoggedIn ? user.UserId : "0";
                // Call record: the requested number in both the original and display slots, the
                // number to dial, the UTC time in "u" format, and the user ID, or "0" for a guest.
                callsHelper.AddOrUpdateCall(new Call(this.newNumberToOverlay, temp_dni, DateTime.UtcNow.ToString("u"), this.newNumberToOverlay, temp_user_id_str));

                StartPhoneCall(temp_dni);
            }
            else
            {
                if (!this.apiResponse.Details.ContainsKey("error"))
                {
                    this.apiResponse.Details.Add("error", "A blank response was returned.  Please check your data connection or try again later.");
                }

                // FriendlyError produces the text shown, with the status as the box title; the raw
                // error is appended only under a debugger.
                String tempErrorStr = this.apiHelper.FriendlyError(this.apiResponse.Details["error"]);

                if (Debugger.IsAttached)
                {
                    tempErrorStr += "\n\n[Full Error was: " + this.apiResponse.Details["error"] + "]";
                }

                MessageBox.Show(tempErrorStr,
                    this.apiResponse.Details["status"],
                    MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// While the popup is open, the back key cancels the lookup and is swallowed;
        /// WorkerComplete closes the popup when the worker ends.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            base.OnBackKeyPress(e);

            //cancel worker
            if (Working.IsOpen)
            {
                if (bw != null && bw.IsBusy)
                {
                    bw.CancelAsync();
                }

                e.Cancel = true;
            }
        }

        /// <summary>
        /// Only asks the worker to stop; WorkerComplete closes the popup once the cancelled result
        /// arrives.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            //cancel worker
            if (bw != null && bw.IsBusy)
            {
                bw.CancelAsync();
            }
        }

        /// <summary>
        /// Continues with the number entered at first, the same as the continue link on the failure
        /// page.
        /// </summary>
        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            this.OverlayNewNumber(this.originalNumber);
        }
	}
}
