/*
 * Sends a password reset request for an entered email and, if the server finds no matching
 * account, offers to list the users who have logged on from this device. BtnReset_Click validates
 * the email and starts a BackgroundWorker whose WorkerDo picks the response type from the request
 * method and polls it until it finishes or is cancelled. WorkerComplete handles the reset reply
 * and may start a second request on a new worker that shares WorkerDo but uses
 * PhoneListWorkerComplete. That handler saves the returned usernames and opens the list page, or
 * opens a prefilled email when there are none.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Threading;
using Microsoft.Phone.Tasks;

using _0800_Wizard.ResponseParsers;
using _0800_Wizard.Models;
using _0800_Wizard.Utilities;

namespace _0800_Wizard
{
	public partial class ForgottenPassword : PhoneApplicationPage
	{
        /// <summary>
        /// Replaced for each request; WorkerDo reads its Method to decide which response type to
        /// build.
        /// </summary>
        private ApiHelper apiHelper;

        /// <summary>
        /// Null until the first request, so every cancel path checks it before IsBusy.
        /// </summary>
        private BackgroundWorker apiWorker;
        /// <summary>
        /// Typed as ApiResponse so it can hold either a GenericResponse or a PhoneListResponse.
        /// </summary>
        private ApiResponse apiResponse;

        public ForgottenPassword()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            //prefill email if present
            string querystring_email = String.Empty;
            // The email is prefilled only when it is present and valid; otherwise the box keeps
            // its current text.
            if (NavigationContext.QueryString.TryGetValue("email", out querystring_email)
                    && Validator.IsValidEmail(querystring_email))
            {
                Email.Text = querystring_email;
            }
        }

        private void BtnDone_Click(object sender, RoutedEventArgs e)
        {
            // BtnCancel_Click ignores its arguments, so calling it with nulls stops a running
            // request and closes the popup before moving on to the login page.
            BtnCancel_Click(null, null);
            this.NavigationService.Navigate(new Uri("/UserLogin.xaml", UriKind.Relative));
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            // A request still running is not sent twice
            if (this.apiWorker != null && apiWorker.IsBusy)
            {
                return;
            }
            //validate email
            if (!Validator.IsValidEmail(Email.Text.Trim()))
            {
                MessageBox.Show("Please enter a valid email address.", "Validation Error", MessageBoxButton.OK);
                return;
            }

            //build api request
            Dictionary<String, String> requestDictionary = new Dictionary<String, String>();
            requestDictionary.Add("method", "prepayUserPasswordResetRequest");
            // The trimmed email is both validated and sent, so surrounding spaces never reach the
            // server.
            requestDictionary.Add("email", Email.Text.Trim());

            this.apiHelper = new ApiHelper(requestDictionary);

            //get response
            this.apiWorker = new BackgroundWorker();
            // Cancellation support must be on for CancelAsync; the fresh worker is never busy, so
            // the check below always passes.
            this.apiWorker.WorkerSupportsCancellation = true;
            this.apiWorker.DoWork += new DoWorkEventHandler(this.WorkerDo);
            this.apiWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.WorkerComplete);

            if (!apiWorker.IsBusy)
            {
                apiWorker.RunWorkerAsync();
            }
        }

        private void WorkerDo(object sender, DoWorkEventArgs e)
        {
            // Get the BackgroundWorker that raised this event.
            BackgroundWorker worker = sender as BackgroundWorker;

            //execute api call
            if (this.apiHelper.Method == "prepayPhoneUserList")
            {
                // PhoneListWorkerComplete casts to PhoneListResponse to read Usernames, so the
                // phone-list request needs this type; every other method gets a GenericResponse.
                this.apiResponse = new PhoneListResponse();
            }
            else
            {
                this.apiResponse = new GenericResponse();
            }
            // Fills apiResponse; the loop below polls its IsFinished flag every 5 ms.
            apiHelper.GetResponse(this.apiResponse);

            //show the progress window
            this.Dispatcher.BeginInvoke(() => {
                // Opened through the Dispatcher because WorkerDo runs off the UI thread.
                Working.IsOpen = true;
            });
            
            //check the cancel status
            //if cancelled, tell the api class that it's done
            while (!apiResponse.IsFinished)
            {
                // On cancel, the helper and the response are both told to stop before the wait
                // ends.
                if (apiWorker.CancellationPending == true)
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

        /// <summary>
        /// Runs on the UI thread when the reset request ends.
        /// </summary>
        private void WorkerComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                this.Working.IsOpen = false;
                return;
            }

            // A blank reply or a failed connection is not the server finding no such account
            bool failed = !this.apiResponse.Details.ContainsKey("status") || this.apiResponse.Details.ContainsKey("code") && "WEBERR" == this.apiResponse.Details["code"];
            // failed is computed before a missing status is filled in, since afterwards a status
            // always exists. Because && binds tighter than ||, failed means no status or a code of
            // WEBERR; a reply with a status and no WEBERR code counts as a real answer.
            if (!this.apiResponse.Details.ContainsKey("status"))
            {
                this.apiResponse.Details.Add("status", "ERROR");
                this.apiResponse.Details["error"] = "A blank response was returned.  Please check your data connection or try again later.";
            }

            // Closed for every non-cancelled outcome; if the list request starts below, its
            // WorkerDo reopens the popup.
            this.Working.IsOpen = false;

            if ("OK" == this.apiResponse.Details["status"])
            {
                MessageBox.Show("A password reset email has been sent to the address supplied.  Please follow the instructions in your email to reset your password.", "Forgotten Password", MessageBoxButton.OK);
                // Reuses the done button's path to the login page.
                BtnDone_Click(null, null);
            }
            else if (failed)
            {
                MessageBox.Show(this.apiHelper.FriendlyError(this.apiResponse.Details["error"]), this.apiResponse.Details["status"], MessageBoxButton.OK);
            }
            else
            {
                // Any non-OK status that is not a failure is read as "no matching user"; Cancel
                // ends here, and OK starts the list request.
                MessageBoxResult res = MessageBox
                    .Show("There were no users found matching the supplied email address.  Would you like to list all users who have previously logged onto this device?", "Forgotten Password", MessageBoxButton.OKCancel);

                if (res == MessageBoxResult.Cancel)
                {
                    return;
                }

                //build api request
                Dictionary<String, String> requestDictionary = new Dictionary<String, String>();
                // The list request carries only its method; WorkerDo sees this method and builds a
                // PhoneListResponse.
                requestDictionary.Add("method", "prepayPhoneUserList");

                this.apiHelper = new ApiHelper(requestDictionary);
                
                this.apiWorker = new BackgroundWorker();
                this.apiWorker.WorkerSupportsCancellation = true;
                this.apiWorker.DoWork += new DoWorkEventHandler(this.WorkerDo);
                // Same WorkerDo as before, but completion goes to PhoneListWorkerComplete.
                this.apiWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.PhoneListWorkerComplete);

                if (!apiWorker.IsBusy)
                {
                    apiWorker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread after the phone-list request; apiResponse is a PhoneListResponse
        /// here because WorkerDo chose that type from the method.
        /// </summary>
        private void PhoneListWorkerComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                this.Working.IsOpen = false;
                return;
            }

            if (!this.apiResponse.Details.ContainsKey("status"))
            {
                this.apiResponse.Details.Add("status", "ERROR");
                this.apiResponse.Details["error"] = "A blank response was returned.  Please check your data connection or try again later.";
            }

            if ("OK" == this.apiResponse.Details["status"])
            {
                this.Working.IsOpen = false;

                // The usernames are saved to storage before navigating to the list page.
                StorageHelper.GetInstance().SaveUsernamesList((this.apiResponse as PhoneListResponse).Usernames);

                this.NavigationService.Navigate(new Uri("/UsernamesList.xaml", UriKind.Relative));
            }
            else if ("WARNING" == this.apiResponse.Details["status"])
            {
                this.Working.IsOpen = false;

                // WARNING means no earlier users exist: the user is told to add their mobile
                // number to an email that opens with a fixed recipient, subject and body, and this
                // page is then left if possible.
                MessageBox.Show("No previous users were found for this app.  We will try and send an email from your device.  Please enter your mobile number into the email.",
                    "Forgotten Password", MessageBoxButton.OK);

                EmailComposeTask emailComposeTask = new EmailComposeTask();
                emailComposeTask.To = "support@helpdesk.example";
                emailComposeTask.Subject = "Forgotten Details - 0800 Wizard";
                emailComposeTask.Body = "I have forgotten my password and do not know my username.\n\nMy mobile number is:\n\n";
                emailComposeTask.Show();

                //go back to the previous page
                if (this.NavigationService.CanGoBack)
                {
                    this.NavigationService.GoBack();
                }
            }
            else
            {
                this.Working.IsOpen = false;

                if (!this.apiResponse.Details.ContainsKey("error"))
                {
                    this.apiResponse.Details.Add("error", "A blank response was returned.  Please check your data connection or try again later.");
                }

                // Any other status shows the friendly error, with the raw text appended under a
                // debugger.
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
        /// Besides requesting cancellation, this handler closes the popup at once instead of
        /// waiting for a completion handler.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (this.apiWorker != null && apiWorker.IsBusy)
            {
                this.apiWorker.CancelAsync();
            }

            this.Working.IsOpen = false;
        }
	}
}
