/*
 * Registration page that checks the form on the phone and then sends a createPrepayUser request
 * through ApiHelper on a BackgroundWorker. The worker thread starts the request, opens the Working
 * popup through the Dispatcher, and polls the GenericResponse every 5 ms until it finishes or
 * cancellation is requested. WorkerComplete then shows either the server's error or a success
 * message, and goes back. registerHelper, worker and registerResponse are replaced on each Join
 * press and are shared by the click handler, the worker thread and the completion handler. The
 * cancel buttons request cancellation and hide the popup; key handling moves focus through the
 * form and caps the phone field's length.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using _0800_Wizard.ResponseParsers;
using _0800_Wizard.Utilities;
using Microsoft.Phone.Controls;

namespace _0800_Wizard
{
    public partial class UserRegister : PhoneApplicationPage
    {
        // API Helpers
        private ApiHelper registerHelper;
        /// <summary>
        /// Only one worker runs at a time, because BtnJoin_Click refuses to start another while
        /// this one is busy.
        /// </summary>
        private BackgroundWorker worker;
        /// <summary>
        /// Created on the worker thread in WorkerDo and read in WorkerComplete once the worker has
        /// ended.
        /// </summary>
        private GenericResponse registerResponse;

        #region PAGE METHODS

        public UserRegister()
        {
            InitializeComponent();
        }

        #endregion

        #region API REQUEST METHODS

        private void BtnJoin_Click(object sender, RoutedEventArgs e)
        {
            // A registration still running is not sent twice
            if (null != this.worker && this.worker.IsBusy)
            {
                return;
            }
            // An empty string means every check passed; otherwise the message is shown and nothing
            // is sent.
            string error = ValidateTheForm();
            if (!String.IsNullOrEmpty(error))
            {
                this.ShowValidationError(error);
                return;
            }

            Dictionary<string, string> requestParams = new Dictionary<string, string>();
            requestParams.Add("method", "createPrepayUser");
            requestParams.Add("firstName", this.FirstName.Text.Trim());
            requestParams.Add("lastName", this.LastName.Text.Trim());
            requestParams.Add("email", this.Email.Text.Trim());
            requestParams.Add("password", this.Password.Password);
            requestParams.Add("phone", this.Phone.Text.Trim());
            // The address fields are fixed values and are not taken from the form.
            requestParams.Add("addressLine1", "1 Example Road");
            requestParams.Add("town", "Sampleton");
            requestParams.Add("postcode", "AB12CD");
            requestParams.Add("countryCode", "GB");

            // ApiHelper adds its default entries to requestParams itself, so this dictionary
            // belongs to this one request.
            this.registerHelper = new ApiHelper(requestParams);
            this.worker = new BackgroundWorker();
            this.worker.WorkerSupportsCancellation = true;
            this.worker.DoWork += new DoWorkEventHandler(this.WorkerDo);
            this.worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.WorkerComplete);
            // The worker was created on the line above and cannot be busy yet, so this test always
            // starts it.
            if (!this.worker.IsBusy)
            {
                this.worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Runs on a background thread, so UI changes have to go through Dispatcher.BeginInvoke.
        /// </summary>
        private void WorkerDo(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;

            this.registerResponse = new GenericResponse();
            this.registerHelper.GetResponse(this.registerResponse);

            // The popup is opened only after the request has been started.
            Dispatcher.BeginInvoke(() =>
            {
                this.Working.IsOpen = true;
            });
            // Blocks the worker thread until the response reports finished. A pending cancellation
            // stops both the helper's callback and the response, then leaves the loop.
            while (!this.registerResponse.IsFinished)
            {
                if (this.worker.CancellationPending)
                {
                    this.registerHelper.CancelTask();
                    this.registerResponse.CancelTask();
                    break;
                }
                System.Threading.Thread.Sleep(5);
            }

            // Cancellation is reported even if the response finished at the same moment, and
            // WorkerComplete then only closes the popup.
            if (worker.CancellationPending)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Runs once the worker ends. Any status other than "OK", including null, is treated as a
        /// failure.
        /// </summary>
        private void WorkerComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                this.Working.IsOpen = false;
                return;
            }

            if (!"OK".Equals(this.registerResponse.Status))
            {
                // An empty error is replaced by a connection hint. FriendlyError turns "ERR3 Email
                // already registered" into "Email already registered"; other texts, apart from
                // WEBERR and XMLERR, get its generic message.
                if (String.Empty.Equals(this.registerResponse.Error))
                {
                    this.registerResponse.Error = "A blank response was returned.  Please check your data connection or try again later.";
                }

                string error = this.registerHelper.FriendlyError(this.registerResponse.Error);
                MessageBox.Show(error, this.registerResponse.Status, MessageBoxButton.OK);
                this.Working.IsOpen = false;
                return;
            }

            MessageBox.Show("You will need to validate your email before you can use your Wizard Account.  Please check your email account for a verification email to complete your registration.", "Register Successful", MessageBoxButton.OK);

            this.Working.IsOpen = false;
            // Navigates back only when there is a page to return to; otherwise the page stays
            // open.
            if (this.NavigationService.CanGoBack)
            {
                this.NavigationService.GoBack();
            }
        }
        
        #endregion

        #region VALIDATION

        /// <summary>
        /// Runs the checks in form order and stops at the first failure, focusing that field and
        /// returning its message.
        /// </summary>
        private string ValidateTheForm()
        {
            // Check if any of the required fields are empty
            if (String.IsNullOrEmpty(this.FirstName.Text.Trim()))
            {
                this.FirstName.Focus();
                return "Please enter a first name.";
            }

            if (String.IsNullOrEmpty(this.LastName.Text.Trim()))
            {
                this.LastName.Focus();
                return "Please enter a last name.";
            }

            if (!Validator.IsValidEmail(this.Email.Text.Trim()))
            {
                this.Email.Focus();
                return "Please enter a valid email address.";
            }
            // The two addresses are compared after trimming, exactly and case-sensitively.
            if (this.Email.Text.Trim() != this.EmailConfirm.Text.Trim())
            {
                this.EmailConfirm.Focus();
                return "Please confirm your email address.";
            }

            if (String.IsNullOrEmpty(this.Password.Password))
            {
                this.Password.Focus();
                return "Please enter a password.";
            }
            if (!Validator.IsValidMinimumLength(this.Password.Password, Validator.PasswordLengthMinimum))
            {
                this.Password.Focus();
                return "Your password is too short.";
            }
            // The passwords are compared untrimmed, which matches how the password is sent.
            if (this.Password.Password != this.PasswordConfirm.Password)
            {
                this.PasswordConfirm.Focus();
                return "Your passwords do not match.";
            }

            // The trimmed phone text is the one checked here and the same text that is sent.
            string phone = this.Phone.Text.Trim();

            if (String.IsNullOrEmpty(phone))
            {
                this.Phone.Focus();
                return "Please enter a phone number.";
            }
            if (!Validator.IsValidMinimumLength(phone, Validator.PhoneLengthMinimum))
            {
                this.Phone.Focus();
                return "Your phone number is too short.";
            }
            if (!Validator.IsValidMaximumLength(phone, Validator.PhoneLengthMaximum))
            {
                this.Phone.Focus();
                return "Your phone number is too long.";
            }
            if (!Validator.IsValidPhone(phone))
            {
                this.Phone.Focus();
                return "Please provide a valid phone number.";
            }

            // The last check on the number's form; its message asks for a number that begins 07.
            if (!Validator.IsValidUKMobile(phone))
            {
                this.Phone.Focus();
                return "Phone number must begin 07";
            }
          
            return String.Empty;
        }
        
        #endregion

        #region FORM METHODS

        private void ShowValidationError(string error)
        {
            MessageBox.Show(error, "Validation Error", MessageBoxButton.OK);
        }

        /// <summary>
        /// One key handler shared by the form fields, which tells them apart by control name.
        /// </summary>
        private void FormInput_KeyDown(object sender, KeyEventArgs e)
        {
            string name = ((Control)sender).Name;

            // Limit the phone number length, still allowing backspace
            if ("Phone" == name && Key.Back != e.Key && (this.Phone.Text.Length + 1) >= Validator.PhoneLengthMaximum)
            {
                // Reached for any key other than Backspace once one more character would reach
                // PhoneLengthMaximum. If the maximum were 11, a key pressed at length 10 is not
                // marked handled but moves focus to Join; at length 11 the key is also marked
                // handled.
                if ((this.Phone.Text.Length + 1) > Validator.PhoneLengthMaximum)
                {
                    e.Handled = true;
                }
                this.BtnJoin.Focus();
                return;
            }

            // Apart from the phone limit above, only Enter is acted on.
            if (Key.Enter != e.Key)
            {
                return;
            }

            // Enter moves focus to the next field. Phone is the last field, so it has no case.
            switch (name)
            {
                case "FirstName":
                    this.LastName.Focus();
                    return;
                case "LastName":
                    this.Email.Focus();
                    return;
                case "Email":
                    this.EmailConfirm.Focus();
                    return;
                case "EmailConfirm":
                    this.Password.Focus();
                    return;
                case "Password":
                    this.PasswordConfirm.Focus();
                    return;
                case "PasswordConfirm":
                    this.Phone.Focus();
                    return;                   
                default:
                    return;
            }
        }

        /// <summary>
        /// Cancels any running request before leaving for the login page.
        /// </summary>
        private void BtnPageCancel_Click(object sender, RoutedEventArgs e)
        {
            this.BtnCancel_Click(null, null);
            this.NavigationService.Navigate(new Uri("/UserLogin.xaml", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Only requests cancellation; the worker notices it in its polling loop, while the popup
        /// is hidden at once.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (null != this.worker && this.worker.IsBusy)
            {
                this.worker.CancelAsync();
            }

            this.Working.IsOpen = false;
        }

        #endregion
    }
}
