/*
 * Page listing the usernames kept in local storage; tapping one sends a
 * prepayUserPasswordResetRequest for it through ApiHelper on a BackgroundWorker. The worker starts
 * the request, opens the Working popup and polls the GenericResponse until it finishes or
 * cancellation is requested. WorkerComplete reads the response's Details: "OK" shows a
 * confirmation and returns to the login page, and anything else shows FriendlyError's text, with
 * the raw error appended while a debugger is attached. Tapping the email link opens a pre-filled
 * support email.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using _0800_Wizard.ResponseParsers;
using _0800_Wizard.Utilities;
using Microsoft.Phone.Tasks;

namespace _0800_Wizard
{
    public partial class UsernamesList : PhoneApplicationPage
    {
        private ApiHelper apiHelper;
        private BackgroundWorker apiWorker;
        private GenericResponse apiResponse;

        public UsernamesList()
        {
            InitializeComponent();
        }

        #region PAGE METHODS
        private void UsernamesList_Loaded(object sender, RoutedEventArgs e)
        {
            // The list is read from StorageHelper each time the page loads.
            List<string> names = StorageHelper.GetInstance().LoadUsernamesList();
            this.listBox.ItemsSource = names;
        }

        private void BtnDone_Click(object sender, RoutedEventArgs e)
        {
            // Stops any running request first, so leaving the page does not leave a worker
            // polling.
            this.BtnCancel_Click(null, null);
            this.NavigationService.Navigate(new Uri("/UserLogin.xaml", UriKind.RelativeOrAbsolute));
        }

        private void Email_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            Microsoft.Phone.Tasks.EmailComposeTask task = new EmailComposeTask();
            task.To = "support@helpdesk.example";
            task.Subject = "Forgotten Details - 0800 Wizard";
            task.Body = "I have forgotten my password and do not know my username.\n\nMy mobile number is:\n\n";
            task.Show();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (null != this.apiWorker && this.apiWorker.IsBusy)
            {
                this.apiWorker.CancelAsync();
            }

            this.Working.IsOpen = false;
        }
        #endregion

        #region LIST HANDLER

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox list = (ListBox)sender;
            int index = list.SelectedIndex;
            // An index below zero comes from the reset below, which raises this handler a second
            // time.
            if (index < 0) { return; }

            string selectedItem = (string)list.SelectedItem;
            // Cleared at once, so the same username can be picked again after a failed request
            list.SelectedIndex = -1;
            // A reset request still running is not replaced by a second one
            if (null != this.apiWorker && this.apiWorker.IsBusy)
            {
                return;
            }

            Dictionary<string, string> requestParams = new Dictionary<string, string>();
            requestParams.Add("method", "prepayUserPasswordResetRequest");
            // The selected username is sent as the email parameter.
            requestParams.Add("email", selectedItem);

            this.apiHelper = new ApiHelper(requestParams);
            this.apiWorker = new BackgroundWorker();
            this.apiWorker.WorkerSupportsCancellation = true;
            this.apiWorker.DoWork += new DoWorkEventHandler(this.WorkerDo);
            this.apiWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.WorkerComplete);
            if (!this.apiWorker.IsBusy)
            {
                this.apiWorker.RunWorkerAsync();
            }
        }
        #endregion

        #region API REQUEST HANDLERS

        /// <summary>
        /// Starts the request, opens the popup through the Dispatcher, and waits on IsFinished in 5
        /// ms steps on the background thread.
        /// </summary>
        private void WorkerDo(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;

            this.apiResponse = new GenericResponse();
            this.apiHelper.GetResponse(this.apiResponse);

            Dispatcher.BeginInvoke(() =>
            {
                this.Working.IsOpen = true;
            });
            // A pending cancellation stops both the helper and the response and ends the wait.
            while (!this.apiResponse.IsFinished)
            {
                if (this.apiWorker.CancellationPending)
                {
                    this.apiHelper.CancelTask();
                    this.apiResponse.CancelTask();
                    break;
                }
                System.Threading.Thread.Sleep(5);
            }

            if (worker.CancellationPending)
            {
                e.Cancel = true;
            }
        }

        private void WorkerComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                this.Working.IsOpen = false;
                return;
            }

            // A response with no status is turned into an ERROR with a connection hint, so the
            // lookups below find their keys.
            if (!this.apiResponse.Details.ContainsKey("status"))
            {
                this.apiResponse.Details.Add("status", "ERROR");
                // The indexer is used here, so an existing error entry is overwritten instead of
                // throwing.
                this.apiResponse.Details["error"] = "A blank response was returned.  Please check your data connection or try again later.";
            }

            this.Working.IsOpen = false;

            // On success the page closes through BtnDone_Click, which also navigates to the login
            // page.
            if ("OK" == this.apiResponse.Details["status"])
            {
                MessageBox.Show("A password reset email has been sent to the address supplied.  Please follow the instructions in your email to reset your password.", "Forgotten Password", MessageBoxButton.OK);
                this.BtnDone_Click(null, null);
                return;
            }

            // Makes sure there is an error entry for FriendlyError and for the debug text below.
            if (!this.apiResponse.Details.ContainsKey("error"))
            {
                this.apiResponse.Details.Add("error", "A blank response was returned.  Please check your data connection or try again later.");
            }

            string error = this.apiHelper.FriendlyError(this.apiResponse.Details["error"]);
            // The raw server text is appended only while a debugger is attached.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                error = error + "\n\n[Full Error was: " + this.apiResponse.Details["error"] + "]";
            }
            MessageBox.Show(error, this.apiResponse.Details["status"], MessageBoxButton.OK);
        }
        #endregion

    }
}
