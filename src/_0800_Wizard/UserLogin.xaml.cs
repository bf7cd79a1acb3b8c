/*
 * Logs a user in: it checks the form, sends the email, password and phone number to the API on a
 * background worker, and on success stores the user and moves on to the balance page. DoLogin and
 * the resend-activation path both run WorkerDo, which writes into the shared loginResponse field
 * that the completion handlers read afterwards. An account that is not yet active gets a
 * two-button message box whose Closed handler can resend the activation email. Before leaving for
 * another page, BtnCancel_Click cancels any running request and hides the working popup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using _0800_Wizard.ResponseParsers;
using _0800_Wizard.Utilities;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System.Windows.Navigation;
using PixelLab.Common; 
using _0800_Wizard.Models;

namespace _0800_Wizard
{
    public partial class UserLogin : PhoneApplicationPage
    {
        /// <summary>
        /// Helper for the current request; the resend path replaces it, and the completion handlers
        /// call its FriendlyError.
        /// </summary>
        private ApiHelper loginHelper;
        private BackgroundWorker worker;
        /// <summary>
        /// Kept as a field so ActivateCancelOrResend_Closed can read its Result after the box
        /// closes.
        /// </summary>
        private MessageBoxService service = new MessageBoxService();
        /// <summary>
        /// WorkerDo writes it on the worker thread, and the completion handlers read it once the
        /// worker has finished.
        /// </summary>
        private GenericResponse loginResponse;

        public UserLogin()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // After a log out the balance page behind this one is dropped
            String pageFrom;
            // Only a new navigation with pageFrom=balance trims the journal; coming back here by
            // Back, or from another page, leaves it alone.
            if (NavigationMode.New == e.NavigationMode && NavigationContext.QueryString.TryGetValue("pageFrom", out pageFrom) && "balance" == pageFrom)
            {
                NavigationService.RemoveBackEntry();
            }
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            // A login still running is not started twice
            if (worker != null && worker.IsBusy)
            {
                return;
            }
            // Every failing field adds a message, and all of them are shown together in one box.
            List<String> errors = ValidateInputs();
            if (errors.Count != 0)
            {
                ShowValidationError(errors);
                return;
            }

            DoLogin();
        }

        private List<String> ValidateInputs()
        {
            List<String> errors = new List<String>();

            // An email under 5 characters after trimming gets the "enter" message; otherwise the
            // format check runs, so at most one email message is reported.
            String email = this.Email.Text.Trim();
            if (!Validator.IsValidMinimumLength(email, 5))
            {
                errors.Add("Please enter an email address.");
            }
            else
            {
                if (!Validator.IsValidEmail(email))
                {
                    errors.Add("Please enter a valid email address.");
                }
            }

            // The trimmed password is checked for length, but DoLogin sends it untrimmed.
            String password = this.Password.Password.Trim();
            if (!Validator.IsValidMinimumLength(password, 5))
            {
                errors.Add("Please enter your password.");
            }

            // Phone checks run in order (empty, too short, too long, format, starts with 07), and
            // only the first failure is reported.
            String phone = this.Phone.Text.Trim();
            if (phone.Length == 0)
            {
                errors.Add("Please enter a phone number.");
            }
            else
            {
                if (!Validator.IsValidMinimumLength(phone, Validator.PhoneLengthMinimum))
                {
                    errors.Add("Your phone number is too short.");
                }
                else
                {
                    if (!Validator.IsValidMaximumLength(phone, Validator.PhoneLengthMaximum))
                    {
                        errors.Add("Your phone number is too long.");
                    }
                    else
                    {
                        if (!Validator.IsValidPhone(phone))
                        {
                            errors.Add("Please enter a valid phone number.");
                        }
                        else
                        {
                            if (!Validator.IsValidUKMobile(phone))
                            {
                                errors.Add("Phone number must begin '07'.");
                            }
                        }
                    }
                }
            }

            return errors;
        }

        private void ShowValidationError(List<String> errors)
        {
            // Messages are joined by two spaces, so two errors read "Please enter your password.
            // Please enter a phone number.  " in one box.
            StringBuilder buffer = new StringBuilder();
            foreach (String message in errors)
            {
                buffer.Append(message);
                buffer.Append("  ");
            }

            MessageBox.Show(buffer.ToString(), "Validation Error", MessageBoxButton.OK);
        }

        private void DoLogin()
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary.Add("method", "prepayUserLogin");
            dictionary.Add("username", Email.Text.Trim());
            // The password is sent as typed, while the email and phone are trimmed.
            dictionary.Add("password", Password.Password);
            dictionary.Add("cli", Phone.Text.Trim());

            loginHelper = new ApiHelper(dictionary);

            // Completion goes to WorkerComplete; no argument is passed because WorkerDo uses the
            // loginHelper field.
            worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += new DoWorkEventHandler(WorkerDo);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerComplete);
            if (!worker.IsBusy)
            {
                worker.RunWorkerAsync();
            }
        }

        private void WorkerDo(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            // A new response object on each run replaces the field, so the completion handler
            // reads this run's result.
            loginResponse = new GenericResponse();
            loginHelper.GetResponse(loginResponse);
            // The working popup is a UI element, so it is opened through the dispatcher from this
            // background thread.
            Dispatcher.BeginInvoke(() =>
            {
                this.Working.IsOpen = true;
            });
            // Polls every 5 ms until the helper finishes; on cancellation it stops both the helper
            // and the response.
            while (!loginResponse.IsFinished)
            {
                if (worker.CancellationPending)
                {
                    loginHelper.CancelTask();
                    loginResponse.CancelTask();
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
            // On cancel, only the working popup is closed.
            if (e.Cancelled)
            {
                Working.IsOpen = false;
                return;
            }

            // A failed login that still returns a non-zero userID with active "0" is treated as an
            // account awaiting activation; any other LOGINFAILED reply falls to the plain failure
            // branch.
            if ("LOGINFAILED".Equals(loginResponse.Status) &&
                loginResponse.Details.ContainsKey("userID") &&
                !"0".Equals(loginResponse.Details["userID"]) &&
                loginResponse.Details.ContainsKey("active") && "0".Equals(loginResponse.Details["active"]))
            {
                // Subscribed just before Show, and the handler unsubscribes itself, so each box
                // triggers it once.
                service.Closed += ActivateCancelOrResend_Closed;

                List<string> labels = new List<string>();
                labels.Add("Resend Email");
                labels.Add("Cancel");
                service.Show("You must activate your account before logging in.  Please check your junk folder for an activation email.", "Account Not Active", MessageBoxServiceButton.OKCancel, labels);
                Working.IsOpen = false;
            }
            else if ("LOGINFAILED".Equals(loginResponse.Status))
            {
                // Email and password are cleared, but the phone number is kept.
                MessageBox.Show("Login Failed. Please try again.", "Login Error", MessageBoxButton.OK);
                Email.Text = String.Empty;
                Password.Password = String.Empty;
                Email.Focus();
                Working.IsOpen = false;
            }
            else if (!"OK".Equals(loginResponse.Status))
            {
                // An empty Error is replaced by the blank-response message before it is made
                // friendly.
                if (String.Empty.Equals(loginResponse.Error))
                {
                    loginResponse.Error = "A blank response was returned.  Please check your data connection or try again later.";
                }

                // The API responded with a custom error.
                String message = loginHelper.FriendlyError(loginResponse.Error);
                MessageBox.Show(message, loginResponse.Status, MessageBoxButton.OK);
                Working.IsOpen = false;
            }
            else
            {
                // Built from the returned userID, the trimmed phone text, two empty strings and
                // the returned balance; both keys are read without a check, so an OK reply must
                // carry them.
                User user = new User(
                    loginResponse.Details["userID"],
                    this.Phone.Text.Trim(),
                    String.Empty,
                    String.Empty,
                    loginResponse.Details["balance"]
                );
                
                StorageHelper.GetInstance().SaveUser(user);

                // On to the balance screen
                NavigationService.RemoveBackEntry();
                // The back entry removed just before is the page that led here, so it is gone from
                // the back stack.
                NavigationService.Navigate(new Uri("/UserBalance.xaml", UriKind.Relative));
                Working.IsOpen = false;
            }
        }

        private void ActivateCancelOrResend_Closed(object sender, EventArgs e)
        {
            // Unsubscribed first so the handler does not stack up if the box is shown again.
            service.Closed -= ActivateCancelOrResend_Closed;
            // The result is compared by its string form, and anything other than "Cancel" sends
            // the resend request.
            if ("Cancel".Equals(service.Result.ToString()))
            {
                return;
            }

            // Hit the resend activation endpoint
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary.Add("method", "userActivationSend");
            // The trimmed email is read from the form when the box closes.
            dictionary.Add("email", this.Email.Text.Trim());

            loginHelper = new ApiHelper(dictionary);

            worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            // Reuses WorkerDo, which overwrites loginResponse and uses the new loginHelper;
            // completion goes to ResendActivationComplete.
            worker.DoWork += new DoWorkEventHandler(WorkerDo);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ResendActivationComplete);
            if (!worker.IsBusy)
            {
                worker.RunWorkerAsync();
            }
        }

        private void ResendActivationComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                Working.IsOpen = false;
                return;
            }

            // Same blank-error fallback as WorkerComplete, and both branches close the working
            // popup.
            if (!"OK".Equals(loginResponse.Status))
            {
                if (String.Empty.Equals(loginResponse.Error))
                {
                    loginResponse.Error = "A blank response was returned.  Please check your data connection or try again later.";
                }

                String message = loginHelper.FriendlyError(loginResponse.Error);
                MessageBox.Show(message, loginResponse.Status, MessageBoxButton.OK);
                Working.IsOpen = false;
            }
            else
            {
                MessageBox.Show("An activation email has been sent to your account.  Please follow the instructions in the email to activate your Wizard Account.", 
                    "Activation Resent", MessageBoxButton.OK);
                Working.IsOpen = false;
            }
        }

        private void BtnForgot_Click(object sender, RoutedEventArgs e)
        {
            BtnCancel_Click(null, null); // Stop login if in progress
            // The trimmed email is passed URL-encoded as the email query value.
            NavigationService.Navigate(new Uri("/ForgottenPassword.xaml?email=" + HttpUtility.UrlEncode(Email.Text.Trim()), UriKind.Relative));
        }

        private void FormInput_KeyDown(object sender, KeyEventArgs e)
        {
            // This handler is shared by the three inputs and tells them apart by control name.
            String name = ((Control)sender).Name;

            // Special handling for Phone Number text box because the keyboard does not have a .Go
            // key, but we want to execute the form with it being touched.
            if ("Phone".Equals(name) && e.Key != Key.Back && Phone.Text.Length + 1 >= Validator.PhoneLengthMaximum)
            {
                // Control limit to 11 characters
                if (Phone.Text.Length + 1 > Validator.PhoneLengthMaximum)
                {
                    e.Handled = true;
                }

                Login.Focus();

                return;
            }

            // Any other key ends here; only the Go key moves focus along.
            if (e.Key != Key.Go)
            {
                return;
            }

            // Shift the focus to the right control
            if ("Email".Equals(name))
            {
                Password.Focus();
            }
            else if ("Password".Equals(name))
            {
                Phone.Focus();
            }
            else
            {
                Login.Focus();
            }
        }

        private void BtnRegister_Click(object sender, System.Windows.Input.GestureEventArgs e)
        {
            BtnCancel_Click(null, null); // Stop login if in progress

            // Navigation errors are caught and ignored, leaving the user on this page.
            try
            {
                NavigationService.Navigate(new Uri("/UserRegister.xaml", UriKind.Relative));
            }
            catch (Exception)
            {
                return;
            }
        }

        private void BtnURL_Click(object sender, System.Windows.Input.GestureEventArgs e)
        {
            BtnCancel_Click(null, null); // Stop login if in progress

            WebBrowserTask webBrowserTask = new WebBrowserTask();
            // Opens the phone's browser on the fixed vendor page.
            webBrowserTask.Uri = new Uri("http://vendor.example/0800wizard", UriKind.Absolute);
            webBrowserTask.Show();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Works before any worker exists; only a busy worker is asked to cancel, and WorkerDo
            // then stops the helper.
            if (worker != null)
            {
                if (worker.IsBusy)
                {
                    worker.CancelAsync();
                }
            }
            // The working popup is hidden whether or not anything was running.
            Working.IsOpen = false;
        }
    }
}
