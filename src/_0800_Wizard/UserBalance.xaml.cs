/*
 * Shows a logged-in user's balances and lets them change their stored phone number or ask to
 * withdraw accrued money. OnNavigatedTo loads the stored User and fills the fields from it, and
 * the Loaded event then starts a background request for fresh figures, which WorkerComplete saves
 * to storage and redraws. A withdrawal goes through the email popup, or the phone popup for users
 * without PayPal, into StartWithdraw, and WithdrawComplete handles its reply. Both requests run
 * through the same WorkerDo and share the user, balanceHelper and worker fields, so each new
 * request replaces the previous helper and worker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using _0800_Wizard.Models;
using _0800_Wizard.ResponseParsers;
using _0800_Wizard.Utilities;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;

namespace _0800_Wizard
{
    public partial class UserBalance : PhoneApplicationPage
    {
        /// <summary>
        /// Working copy of the stored user; it is reloaded from storage before local edits and
        /// saved back after each successful reply.
        /// </summary>
        User user;
        /// <summary>
        /// Helper of the most recent request; the completion handlers call its FriendlyError, so it
        /// is replaced together with the worker on every request.
        /// </summary>
        ApiHelper balanceHelper;
        /// <summary>
        /// Only the latest worker is held here, and that is the one log out can cancel.
        /// </summary>
        private BackgroundWorker worker;

        public UserBalance()
        {
            InitializeComponent();
            // UpdateBalances reads the user ID from the user field, which OnNavigatedTo fills from
            // storage.
            Loaded += UpdateBalances;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            user = StorageHelper.GetInstance().LoadUser();

            // Not logged in, get them back to the login page
            if (user.IsLoggedIn == false)
            {
                NavigationService.Navigate(new Uri("/UserLogin.xaml", UriKind.Relative));
                return;
            }

            // Populate UI elements
            EditUserCLI.Text = user.UserCLI;
            // Stored values are shown at once; the request started on Loaded replaces them when
            // its reply arrives.
            BalanceAccruedTotal.Text = "£" + user.BalanceAccruedTotal;
            BalanceAccruedCurrent.Text = "£" + user.BalanceAccruedCurrent;
            BalanceTotal.Text = "£" + user.BalanceTotal;
            // The withdraw button appears only when the stored flag is exactly the string "1".
            this.BtnWithdraw.Visibility = (user.UserCanWithdraw == "1" ? Visibility.Visible : Visibility.Collapsed);
        }

        private void BtnLogout_Click(Object sender, RoutedEventArgs e)
        {
            // A balance request still running would save the member back over the log out
            if (worker != null && worker.IsBusy)
            {
                worker.CancelAsync();
            }
            // Logout and return to login screen
            User newUser = new User();
            // Saving a freshly constructed User overwrites whatever user was stored.
            StorageHelper.GetInstance().SaveUser(newUser);
            // The login page removes this page's back entry, so the Back key from the login page
            // cannot return to this page once logged out.
            NavigationService.Navigate(new Uri("/UserLogin.xaml?pageFrom=balance", UriKind.Relative));
        }

        private void UpdateBalances(Object sender, RoutedEventArgs e)
        {
            // Check for new balance info
            if (user.UserId == null || "0" == user.UserId)
            {
                return; // Not logged in.
            }

            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            // The request names the API method and asks for totals in pounds plus the balance and
            // accrued figures for this user ID.
            dictionary.Add("method", "prepayHistoryGet");
            dictionary.Add("returnTotalsInPounds", "1");
            dictionary.Add("returnBalance", "1");
            dictionary.Add("returnAccrue", "1");
            dictionary.Add("userID", user.UserId);

            // Kept in the field as well as passed to the worker, because WorkerComplete uses it
            // for FriendlyError.
            balanceHelper = new ApiHelper(dictionary);

            // A new worker on each call; its completion goes to WorkerComplete, which updates
            // storage and the screen.
            worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += new DoWorkEventHandler(WorkerDo);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerComplete);
            if (!worker.IsBusy)
            {
                worker.RunWorkerAsync(balanceHelper);
            }
        }

        /// <summary>
        /// Shared by the balance and withdraw requests: each run takes the helper it was started
        /// with and hands its own response on as the result.
        /// </summary>
        private void WorkerDo(object sender, DoWorkEventArgs e)
        {
            // This local shadows the field, so cancellation is checked on the worker that started
            // this run even if the field has been replaced since.
            BackgroundWorker worker = (BackgroundWorker)sender;
            ApiHelper helper = (ApiHelper)e.Argument;
            GenericResponse balanceResponse = new GenericResponse();
            // The result is set before the wait, so it is in place however the loop ends.
            e.Result = balanceResponse;
            helper.GetResponse(balanceResponse);
            // Polls every 5 ms until GetResponse marks the response finished; on cancellation it
            // stops both the helper and the response and leaves the loop.
            while (!balanceResponse.IsFinished)
            {
                if (worker.CancellationPending)
                {
                    helper.CancelTask();
                    balanceResponse.CancelTask();
                    break;
                }
                System.Threading.Thread.Sleep(5);
            }
            // Reporting Cancel makes the completion handler return at once without touching the
            // stored user.
            if (worker.CancellationPending)
            {
                e.Cancel = true;
            }
        }

        private void WorkerComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            // A cancelled run, such as one stopped by log out, changes neither storage nor the
            // screen.
            if (e.Cancelled)
            {
                return;
            }
            GenericResponse balanceResponse = (GenericResponse)e.Result;

            // Try to load the information
            if (!balanceResponse.Details.ContainsKey("status"))
            {
                balanceResponse.Details.Add("status", "ERROR");
                balanceResponse.Details["error"] = "A blank response was returned.  Please check your data connection or try again later.";
            }
            if (!("OK".Equals(balanceResponse.Details["status"])))
            {
                // Maybe we didn't get any error message?
                if (!balanceResponse.Details.ContainsKey("error"))
                {
                    balanceResponse.Details.Add("error", "A blank response was returned.  Please check your data connection or try again later.");
                }

                // The API responded with a custom error.
                String message = balanceHelper.FriendlyError(balanceResponse.Details["error"]);

                // Is a debugger attached?  Probably in development, so give more details.
                if (Debugger.IsAttached)
                {
                    message += "\n\n[Full Error was: " + balanceResponse.Details["error"] + "]";
                }
                // The status value becomes the message box caption, for example "ERROR" for a
                // blank reply.
                MessageBox.Show(message, balanceResponse.Details["status"], MessageBoxButton.OK);
            }
            else
            {
                // Leading minus signs are stripped from both accrued figures, so "-12.50" is
                // converted as "12.50", while currentBalance keeps its sign; these four keys are
                // read without a check, so an OK reply must carry all of them.
                user.BalanceAccruedTotal = Validator.ConvertToPounds(balanceResponse.Details["accrueTotal"].TrimStart(new Char[] { '-' }));
                user.BalanceAccruedCurrent = Validator.ConvertToPounds(balanceResponse.Details["accrueCurrent"].TrimStart(new Char[] { '-' }));
                user.BalanceTotal = Validator.ConvertToPounds(balanceResponse.Details["currentBalance"]);
                user.UserCanWithdraw = balanceResponse.Details["userCanWithdraw"];
                // Optional field. An empty string means no withdrawal is pending, and the accrued
                // display below relies on that.
                user.PendingWithdrawal = balanceResponse.Details.ContainsKey("pendingWithdrawal") ? balanceResponse.Details["pendingWithdrawal"] : String.Empty;
                // Saved before the screen is redrawn, so a later OnNavigatedTo shows the same
                // values.
                StorageHelper.GetInstance().SaveUser(user);

                // In case it has also changed
                this.EditUserCLI.Text = user.UserCLI;
                this.BalanceAccruedTotal.Text = "£" + user.BalanceAccruedTotal;
                // Any non-empty PendingWithdrawal, such as "1", replaces the accrued amount with
                // the two-line notice.
                this.BalanceAccruedCurrent.Text = String.Empty != user.PendingWithdrawal ? "Withdrawal\nRequested" : "£" + user.BalanceAccruedCurrent;
                this.BalanceTotal.Text = "£" + user.BalanceTotal;
                this.BtnWithdraw.Visibility = (user.UserCanWithdraw == "1" ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        private void BtnWithdraw_Click(Object sender, RoutedEventArgs e)
        {
            // A withdrawal starts at the PayPal email popup; its "no PayPal" button swaps it for
            // the phone popup.
            this.EmailPopup.IsOpen = true;
        }

        /// <summary>
        /// contactKey is either "paypalEmailAddress" or "contactPhoneNumber", sent with the user ID
        /// as the withdrawal's contact detail.
        /// </summary>
        private void StartWithdraw(String contactKey, String contactValue)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary.Add("method", "prepayUserWithdrawAccrued");
            dictionary.Add("userID", user.UserId);
            dictionary.Add(contactKey, contactValue);

            balanceHelper = new ApiHelper(dictionary);

            worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += new DoWorkEventHandler(WorkerDo);
            // Same WorkerDo as the balance refresh, but completion goes to WithdrawComplete.
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WithdrawComplete);
            if (!worker.IsBusy)
            {
                worker.RunWorkerAsync(balanceHelper);
            }
        }

        private void WithdrawComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                return;
            }
            GenericResponse balanceResponse = (GenericResponse)e.Result;

            // Try to load the information
            if (!balanceResponse.Details.ContainsKey("status"))
            {
                // Same blank-reply and error handling as WorkerComplete, using the withdrawal's
                // helper for FriendlyError.
                balanceResponse.Details.Add("status", "ERROR");
                balanceResponse.Details["error"] = "A blank response was returned.  Please check your data connection or try again later.";
            }
            if (!("OK".Equals(balanceResponse.Details["status"])))
            {
                // Maybe we didn't get any error message?
                if (!balanceResponse.Details.ContainsKey("error"))
                {
                    balanceResponse.Details.Add("error", "A blank response was returned.  Please check your data connection or try again later.");
                }

                // The API responded with a custom error.
                String message = balanceHelper.FriendlyError(balanceResponse.Details["error"]);

                // Is a debugger attached?  Probably in development, so give more details.
                if (Debugger.IsAttached)
                {
                    message += "\n\n[Full Error was: " + balanceResponse.Details["error"] + "]";
                }
                MessageBox.Show(message, balanceResponse.Details["status"], MessageBoxButton.OK);
            }
            else
            {
                // Reloaded from storage so the flags below are applied to the latest saved copy.
                user = StorageHelper.GetInstance().LoadUser();
                // Marks the withdrawal locally at once: accrued current "0.00", withdraw flag off
                // and a pending value of "1", which WorkerComplete's display treats as pending.
                user.BalanceAccruedCurrent = "0.00";
                user.UserCanWithdraw = "0";
                user.PendingWithdrawal = "1";
                StorageHelper.GetInstance().SaveUser(user);

                BalanceAccruedCurrent.Text = "Withdrawal\nRequested";
                BtnWithdraw.Visibility = Visibility.Collapsed;

                MessageBox.Show("Thanks, we'll be in touch shortly.", "Withdrawal Requested", MessageBoxButton.OK);  
                // A fresh balance request follows, replacing balanceHelper and worker, and its
                // reply overwrites these local values with the server's.
                UpdateBalances(null, null);
            }
        }

        private void EditUserCLI_OnKeyDown(Object sender, KeyEventArgs e)
        {
            // Back and Delete are never blocked, so a full number can always be shortened.
            if (e.Key != Key.Back && e.Key != Key.Delete)
            {
                String text = this.EditUserCLI.Text;
                // With a maximum of 11, a key typed at 10 characters is appended here by hand and
                // focus moves on; at 11 or more the key is only swallowed. Either way focus leaves
                // the box, which fires LostFocus and its validation.
                if ((text.Length + 1) >= Validator.PhoneLengthMaximum)
                {
                    e.Handled = true;
                    if ((text.Length + 1) == Validator.PhoneLengthMaximum)
                    {
                        this.EditUserCLI.Text = text + Validator.ConvertKeyToString(e.Key);
                    }
                    this.BtnLogout.Focus();
                }
            }
        }

        private void ContactPhoneNumber_OnKeyDown(Object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Back && e.Key != Key.Delete)
            {
                // Same length limit as EditUserCLI_OnKeyDown, but focus moves to the phone request
                // button.
                String text = this.ContactPhoneNumber.Text;
                if ((text.Length + 1) >= Validator.PhoneLengthMaximum)
                {
                    e.Handled = true;
                    if ((text.Length + 1) == Validator.PhoneLengthMaximum)
                    {
                        this.ContactPhoneNumber.Text = text + Validator.ConvertKeyToString(e.Key);
                    }
                    this.BtnRequestPhone.Focus();
                }
            }
        }

        private void EditUserCLI_LostFocus(Object sender, RoutedEventArgs e)
        {
            // White text while not editing; GotFocus switches it to black.
            this.EditUserCLI.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            String text = this.EditUserCLI.Text;
            // The number must pass the minimum length, general phone and UK mobile checks, and any
            // failure restores the stored number.
            if (!Validator.IsValidMinimumLength(text, Validator.PhoneLengthMinimum) || !Validator.IsValidPhone(text) || !Validator.IsValidUKMobile(text))
            {
                MessageBox.Show("Please enter a valid 07 phone number.");
                this.EditUserCLI.Text = user.UserCLI;
            }
            else
            {
                // The new number is saved only on the device; the refresh that follows sends the
                // user ID, not the number.
                user = StorageHelper.GetInstance().LoadUser();
                user.UserCLI = text;
                StorageHelper.GetInstance().SaveUser(user);

                UpdateBalances(null, null);
            }
        }

        private void EditUserCLI_GotFocus(Object sender, RoutedEventArgs e)
        {
            this.EditUserCLI.Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
        }

        private void BtnCancelEmail_Click(Object sender, RoutedEventArgs e)
        {
            this.EmailPopup.IsOpen = false;
        }

        private void BtnNoPayPal_Click(Object sender, RoutedEventArgs e)
        {
            this.EmailPopup.IsOpen = false;
            // The email popup is closed before the phone popup opens, so only one is showing.
            this.PhonePopup.IsOpen = true;
        }

        private void BtnRequestEmail_Click(Object sender, RoutedEventArgs e)
        {
            String paypalEmail = this.PayPalEmailAddress.Text;
            // An invalid address keeps the popup open and puts focus back in the field.
            if (!Validator.IsValidEmail(paypalEmail))
            {
                MessageBox.Show("Please enter a valid email address.");
                this.PayPalEmailAddress.Focus();
                return;
            }
            this.EmailPopup.IsOpen = false;

            StartWithdraw("paypalEmailAddress", paypalEmail);
        }

        private void BtnCancelPhone_Click(Object sender, RoutedEventArgs e)
        {
            this.PhonePopup.IsOpen = false;
        }

        private void BtnRequestPhone_Click(Object sender, RoutedEventArgs e)
        {
            String contactNo = this.ContactPhoneNumber.Text;
            // An invalid number keeps the phone popup open and refocuses its field.
            if (!Validator.IsValidContactPhone(contactNo))
            {
                MessageBox.Show("Please enter a valid UK phone number.");
                this.ContactPhoneNumber.Focus();
                return;
            }

            this.PhonePopup.IsOpen = false;

            StartWithdraw("contactPhoneNumber", contactNo);
        }
    }
}
