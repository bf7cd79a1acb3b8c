/*
 * Runs the dialer screen: a keypad builds a number in NumberDisplay, Call_Click checks that its
 * first four characters read as 800, 808 or 500, and a BackgroundWorker asks the server for the
 * number to dial. Logged-in users send an adnosPrepay request carrying their ID and CLI;
 * logged-out users first confirm a warning and then send a plain adnos request. WorkerDo opens the
 * Working overlay and polls the shared apiResponse until it finishes or is cancelled.
 * WorkerComplete then either records the call in history and dials the returned number, or passes
 * the numbers and advert address to DisplayAdvert. A running lookup is cancelled by Back or Cancel
 * while the overlay is open, and when the page is left.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System.ComponentModel;
using _0800_Wizard.Models;
using _0800_Wizard.ResponseParsers;
using _0800_Wizard.Utilities;
using System.Windows.Media;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Collections.Generic;

namespace _0800_Wizard
{
    public partial class MainPage : PhoneApplicationPage
    {
        ApiHelper apiHelper;
        BackgroundWorker apiWorker;
        /// <summary>
        /// Starts out empty and is replaced by WorkerDo for each request; WorkerComplete reads its
        /// Details on the UI thread.
        /// </summary>
        GenericResponse apiResponse = new GenericResponse();

        public MainPage()
        {
            InitializeComponent();

            // hide/show items depending on whether this is Stag
            if (ApiHelper.IsStag())
            {
                // When ApiHelper.IsStag() is true, the title text is replaced and drawn in opaque
                // red.
                this.ApplicationTitle.Text = "STAG!";
                this.ApplicationTitle.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0));
            }
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            base.OnBackKeyPress(e);

            // Check if the overlay has appeared and cancel the worker thread if so
            if (Working.IsOpen)
            {
                // Back is swallowed whenever the overlay is open, even if the worker has already
                // finished; only the completion handler or Cancel closes the overlay.
                if (null != apiWorker && apiWorker.IsBusy)
                {
                    apiWorker.CancelAsync();
                }
                // Prevent 'back' button from navigating
                e.Cancel = true;
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            String pageFrom = String.Empty;
            if (this.NavigationContext.QueryString.TryGetValue("pageFrom", out pageFrom))
            {
                if (pageFrom == "tutorial")
                {
                    this.NavigationService.RemoveBackEntry();
                }
            }
            // The number query value reuses the pageFrom variable and is normalised here before it
            // reaches the display.
            if (this.NavigationContext.QueryString.TryGetValue("number", out pageFrom))
            {
                // Strip anything that isn't a digit
                pageFrom = Regex.Replace(pageFrom, "[^0-9]", String.Empty);
                // Check for international switch and translate
                if (2 <= pageFrom.Length && "44" == pageFrom.Substring(0, 2))
                {
                    // For +44 (800) 111 2222 the digits are 448001112222, which become
                    // 08001112222.
                    pageFrom = "0" + pageFrom.Substring(2);
                }
                // Check for too many digits (+44 is two fewer characters so 13-2=11)
                if (Validator.PhoneLengthMaximum < pageFrom.Length)
                {
                    pageFrom = pageFrom.Substring(0, Validator.PhoneLengthMaximum);
                }
                NumberDisplay.Text = pageFrom;
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Leaving the page cancels a lookup still running; a worker that sees the request ends
            // in the cancelled branch of WorkerComplete, which neither dials nor navigates.
            if (null != apiWorker && apiWorker.IsBusy)
            {
                apiWorker.CancelAsync();
            }
        }

        private void BtnInfo_Click(Object sender, RoutedEventArgs e)
        {
            if (null != apiWorker && apiWorker.IsBusy)
            {
                apiWorker.CancelAsync();
            }
            this.NavigationService.Navigate(new Uri("/InfoPage.xaml", UriKind.Relative));
        }

        private void BtnRecent_Click(Object sender, RoutedEventArgs e)
        {
            if (null != apiWorker && apiWorker.IsBusy)
            {
                apiWorker.CancelAsync();
            }
            this.NavigationService.Navigate(new Uri("/CallHistory.xaml", UriKind.Relative));
        }
        
        private void AppendNumber(Object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;

            // Validate length
            if (NumberDisplay.Text.Length < Validator.PhoneLengthMaximum)
            {
                NumberDisplay.Text = NumberDisplay.Text + (String)button.Content;
            }
        }

        private void DeleteNumber(object sender, RoutedEventArgs e)
        {
            String displayText = NumberDisplay.Text;
            if (0 < displayText.Length)
            {
                // Removes the last character; an empty display stays empty instead of throwing.
                displayText = displayText.Substring(0, displayText.Length - 1);
            }
            NumberDisplay.Text = displayText;
        }

        private void ClearNumberDisplay(object sender, RoutedEventArgs e)
        {
            NumberDisplay.Text = String.Empty;
        }

        private void Call_Click(Object sender, RoutedEventArgs e)
        {
            // A lookup still running is not started twice
            if (null != apiWorker && apiWorker.IsBusy)
            {
                return;
            }
            // An empty string means the number passed; any other text is the message to show.
            String validationError = ValidateNumber(NumberDisplay.Text.Trim());
            if (0 < validationError.Length)
            {
                ShowValidationError(validationError);
                return;
            }
            User user = StorageHelper.GetInstance().LoadUser();
            if (!user.IsLoggedIn)
            {
                // Logged-out users go through ShowLoggedOutWarning, which sends the request itself
                // once they press OK.
                ShowLoggedOutWarning(); // then ContinueCallingNumber will wake up when they confirm
                return;
            }
            Dictionary<string, string> details = new Dictionary<string, string>();
            details.Add("method", "adnosPrepay");
            details.Add("doNotOverlayIfAdvert", "1");
            details.Add("number", NumberDisplay.Text.Trim());
            details.Add("userID", user.UserId);
            details.Add("userCLI", user.UserCLI);
            // Logged-in requests carry the user's ID and CLI along with the trimmed number.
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

        private String ValidateNumber(String number)
        {
            // Both checks here read NumberDisplay.Text directly.
            if (Validator.PhoneLengthMinimum > NumberDisplay.Text.Length || Validator.PhoneLengthMaximum < NumberDisplay.Text.Length)
                return "The phone number should be between " + Validator.PhoneLengthMinimum + " and " + Validator.PhoneLengthMaximum + " digits.";

            // The length check above ensures at least four characters; a * or # in them leaves
            // prefix 0, an invalid prefix.
            short prefix;
            // The first four characters are parsed as a short, so a leading zero drops out:
            // 08001112222 gives 800 and passes, while 08451112222 gives 845 and fails.
            Int16.TryParse(NumberDisplay.Text.Substring(0, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out prefix);
            Boolean valid800 = 800 == prefix || 808 == prefix;
            Boolean valid500 = 500 == prefix;
            if (!valid800 && !valid500)
                return "The phone number has an invalid prefix.";

            return String.Empty;
        }

        private void ShowValidationError(String message)
        {
            MessageBox.Show(message, "Validation Error", MessageBoxButton.OK);
        }

        private void ShowLoggedOutWarning()
        {
            MessageBoxResult messageResult = MessageBox.Show("Calling this number without being logged in will not earn anything for your Wizard Account.", "Warning!", MessageBoxButton.OKCancel); 
            // Any result other than OK stops here without a request; OK sends an adnos request
            // that carries only the number.
            if (messageResult != MessageBoxResult.OK)
            {
                return;
            }
            Dictionary<string, string> details = new Dictionary<string, string>();
            details.Add("method", "adnos");
            details.Add("number", NumberDisplay.Text.Trim());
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

            apiResponse = new GenericResponse();
            apiHelper.GetResponse(apiResponse);

            // DoWork runs off the UI thread, so the overlay is opened through the Dispatcher, and
            // it is queued after the request has started.
            this.Dispatcher.BeginInvoke(delegate
            {
                this.Working.IsOpen = true;
            });

            // GetResponse returns before the response is complete; this loop checks IsFinished
            // every 5 ms and stops the helper and the response if cancellation is requested.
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

            if (worker.CancellationPending)
            {
                // Setting Cancel sends WorkerComplete down its cancelled branch, which only closes
                // the overlay.
                e.Cancel = true;
            }
        }

        void WorkerComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            // If the operation was canceled by the user, return.
            if (e.Cancelled)
            {
                // Every return path in this handler closes the Working overlay that WorkerDo
                // opened.
                this.Working.IsOpen = false;
                return;
            }

            // A response with no status key is treated as an error with a default message, so the
            // indexing below cannot hit a missing key.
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
                // FriendlyError turns the raw error into the text shown, and the raw text is
                // appended only while a debugger is attached.
                String errorMessage = apiHelper.FriendlyError(apiResponse.Details["error"]);
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    errorMessage += "\n\n[Full Error was: " + apiResponse.Details["error"] + "]";
                }
                MessageBox.Show(errorMessage, apiResponse.Details["status"], MessageBoxButton.OK);
                this.Working.IsOpen = false;
                return;
            }

            // Which ever is present, we need to store overlayNumber so it can be passed to the advert page
            String overlayNumber = apiResponse.Details.ContainsKey("overlayNumber") ? apiResponse.Details["overlayNumber"] : apiResponse.Details.ContainsKey("dni") ? apiResponse.Details["dni"] : String.Empty;
            // overlayNumber is used whenever its key exists, even if its value is empty, and then
            // dni is not looked at; an empty result stops here with a generic error.
            if (String.IsNullOrEmpty(overlayNumber))
            {
                // Can't continue
                MessageBox.Show("An unexpected response was returned.  Please check your data connection or try again later.", "ERROR", MessageBoxButton.OK);
                this.Working.IsOpen = false;
                return;
            }

            // Check for an advert first
            String url = apiResponse.Details.ContainsKey("adURL") ? apiResponse.Details["adURL"] : String.Empty;
            if (0 == url.Length)
            {
                // No advert found - store the call and call the number as we would have done originally
                User user = StorageHelper.GetInstance().LoadUser();
                // Logged-out calls are stored under user ID 0, the same as Call's default
                // ForUserId.
                String userId = user.IsLoggedIn ? user.UserId : "0";
                // The time is written as UTC in the "u" layout, which Call's DateOnly, LocalTime
                // and CompareTo read by character position or string order.
                StorageHelper.GetInstance().AddOrUpdateCall(new Call(this.NumberDisplay.Text, overlayNumber, DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture), null, userId));
                // CallPhone clears the display after starting the dialer, which is why the call is
                // stored first, while NumberDisplay still holds the dialled number.
                CallPhone(overlayNumber);

                this.Working.IsOpen = false;
                return;
            }

            // Build the URL to pass to the page
            StringBuilder navUrl = new StringBuilder();
            // Only the overlay number and the advert address are URL-encoded, so an & or = in them
            // cannot split the query string; the original number is appended as it is.
            navUrl.Append("/DisplayAdvert.xaml?originalNumber=");
            navUrl.Append(this.NumberDisplay.Text);
            navUrl.Append("&overlaidNumber=");
            navUrl.Append(HttpUtility.UrlEncode(overlayNumber));
            navUrl.Append("&adURL=");
            navUrl.Append(HttpUtility.UrlEncode(url));

            // Display advert
            this.NavigationService.Navigate(new Uri(navUrl.ToString(), UriKind.Relative));
            this.Working.IsOpen = false;
        }

        private void CallPhone(String phoneNumber)
        {
            PhoneCallTask phoneCallTask = new PhoneCallTask();
            phoneCallTask.PhoneNumber = phoneNumber;
            phoneCallTask.Show();

            // Purge the dialled number
            this.NumberDisplay.Text = String.Empty;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (null != apiWorker && apiWorker.IsBusy)
            {
                apiWorker.CancelAsync();
            }
            // The overlay is closed at once rather than waiting for WorkerComplete, which closes
            // it again on the cancelled path.
            this.Working.IsOpen = false;
        }

        private void CopyOrPaste(object sender, MouseButtonEventArgs e)
        {
            // A dialled number is copied; on an empty display the clipboard's digits are pasted
            if (0 < NumberDisplay.Text.Length)
            {
                Clipboard.SetText(NumberDisplay.Text);
            }
            else if (Clipboard.ContainsText())
            {
                String digits = Regex.Replace(Clipboard.GetText(), "[^0-9]", String.Empty);
                // Pasted text keeps only its digits and is cut to PhoneLengthMaximum; unlike a
                // number passed in the query string, a leading 44 is not changed to 0.
                NumberDisplay.Text = Validator.PhoneLengthMaximum < digits.Length ? digits.Substring(0, Validator.PhoneLengthMaximum) : digits;
            }
        }
    }
}
