using System;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.UserData;
using _0800_Wizard.Models;

namespace _0800_Wizard
{
    public partial class App : Application
    {
        /// <summary>
        /// Provides easy access to the root frame of the Phone Application.
        /// </summary>
        /// <returns>The root frame of the Phone Application.</returns>
        public PhoneApplicationFrame RootFrame { get; private set; }

        /// <summary>
        /// Constructor for the Application object.
        /// </summary>
        public App()
        {
            // Set to Dark Theme
            ThemeManager.ToDarkTheme();

            // Global handler for uncaught exceptions.
            UnhandledException += Application_UnhandledException;

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();
        }

        // Code to execute when the application is launching (eg, from Start),
        // which includes initial opening
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            // Get the saved application settings via use of the StorageHelper class
            ApplicationSettings appSettings = StorageHelper.GetInstance().LoadApplicationSettings();

            if (!appSettings.HasShownTutorial)
            {
                // Only a false HasShownTutorial sends the user to the tutorial; once it is set,
                // every launch opens the dialler instead.
                RootFrame.Navigate(new Uri("/Tutorial.xaml", UriKind.Relative));
            }
            else
            {
                RootFrame.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
            }
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {

        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            
        }

        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            // Marking the failure handled stops the runtime from closing the app, so the prompt
            // queued below can still be shown.
            e.Handled = true;

            // The prompt is queued on the dispatcher so the failed navigation can unwind before a
            // modal box blocks the UI thread.
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                string errorMessage = String.Format(CultureInfo.InvariantCulture,
                    "An unexpected navigation error occured.  The message was: {0}\r\n\r\nSend error report?",
                    e.Exception.Message);

                MessageBoxResult userChoice = MessageBox.Show(errorMessage, "ERROR!", MessageBoxButton.OKCancel);

                if (userChoice == MessageBoxResult.OK)
                {
                    string exceptionMsg = String.Format(CultureInfo.InvariantCulture,
                        "Navigation exception caught. Message: {0} \r\nTrace: {1}",
                        e.Exception.Message, e.Exception.StackTrace);
                    // The report is only composed after the user picks OK; Cancel drops the error
                    // silently.
                    SendEmailOfException(exceptionMsg);
                }
            });

            if (Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps the app alive so the queued prompt can run; the
            // app then carries on in whatever state the exception left behind.
            e.Handled = true;

            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                // The stack trace passed here has no placeholder in the format string, so it never
                // appears in the prompt; only the e-mail body below carries it.
                string errorMessage = String.Format(CultureInfo.InvariantCulture,
                    "An unexpected behaviour occured.  The message was: {0}\r\n\r\nSend error report?",
                    e.ExceptionObject.Message, e.ExceptionObject.StackTrace);

                MessageBoxResult userChoice = MessageBox.Show(errorMessage, "ERROR!", MessageBoxButton.OKCancel);

                if (userChoice == MessageBoxResult.OK)
                {
                    string exceptionMsg = String.Format(CultureInfo.InvariantCulture, 
                        "Exception caught. Message: {0} \r\nTrace: {1}", 
                        e.ExceptionObject.Message, e.ExceptionObject.StackTrace);
                    SendEmailOfException(exceptionMsg);
                }
            });

            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }

        /// <summary>
        /// Builds the report e-mail with the caller's text after a blank area, so the user can add
        /// details above the generated message.
        /// </summary>
        private static void SendEmailOfException(string msg)
        {
            EmailComposeTask emailComposeTask = new EmailComposeTask();
            emailComposeTask.To = "errorreports@mail.example";
            emailComposeTask.Subject = "0800 Wizard - Unhandled Exception Error";
            emailComposeTask.Body = "\n\n\nYou may add any extra details you like above this line.\n\n" + msg;

            try
            {
                emailComposeTask.Show();
            }
            catch (System.InvalidOperationException exc)
            {
                // An InvalidOperationException whose message mentions navigation is swallowed,
                // because the compose task cannot open while a navigation is in progress; any
                // other InvalidOperationException is rethrown.
                if ( !exc.Message.Contains("Navigation") ) throw;
            }
        }

        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            // Guard so a second call cannot create a new frame and attach the handlers twice.
            if (phoneApplicationInitialized)
                return;
            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new PhoneApplicationFrame();
            // The first completed navigation sets the frame as RootVisual, so the splash screen
            // stays up until a page is ready.
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion

        private void AppBarRecent_Click(object sender, System.EventArgs e)
        {
            PhoneApplicationFrame rootFrame = (PhoneApplicationFrame)System.Windows.Application.Current.RootVisual;

            // Pages are compared by full type name, so renaming the class or namespace makes this
            // check always pass and causes a repeat navigation to the same page.
            if ( "_0800_Wizard.CallHistory" != rootFrame.Content.GetType().ToString() )
            {
                rootFrame.Navigate(new Uri("/CallHistory.xaml", UriKind.Relative));
            }
        }

        private void AppBarDialler_Click(object sender, System.EventArgs e)
        {
            PhoneApplicationFrame rootFrame = (PhoneApplicationFrame)System.Windows.Application.Current.RootVisual;
            
            if ( "_0800_Wizard.MainPage" != rootFrame.Content.GetType().ToString() )
            {
                rootFrame.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
            }
        }

        /// <summary>
        /// Unlike AppBarContacts_Click, this handler opens the system number chooser and hands the
        /// picked number to the dialler.
        /// </summary>
        private void AppBarContacts_ClickOld(object sender, System.EventArgs e)
        {
            PhoneNumberChooserTask phoneNumberChooserTask = new PhoneNumberChooserTask();
            phoneNumberChooserTask.Completed += new EventHandler<PhoneNumberResult>(chooserTask_Completed);

            try
            {
                // Any exception from Show is discarded, including ones unrelated to the app being
                // terminated.
                phoneNumberChooserTask.Show();
            }
            catch
            {
                // Ignore exceptions if the app was terminated
            }
        }

        private void AppBarContacts_Click(object sender, System.EventArgs e)
        {
            PhoneApplicationFrame rootFrame = (PhoneApplicationFrame)System.Windows.Application.Current.RootVisual;

            if ( "_0800_Wizard.ContactsPage" != rootFrame.Content.GetType().ToString() )
            {
                rootFrame.Navigate(new Uri("/ContactsPage.xaml", UriKind.Relative));
            }
        }

        // [OLD BEHAVIOUR] Handles when an item is chosen in the PhoneNumberChooserTask
        void chooserTask_Completed(object sender, PhoneNumberResult e)
        {
            string strNumber = String.Empty;

            if (TaskResult.Cancel == e.TaskResult)
            {
                return;
            }

            if (e.TaskResult == TaskResult.OK)
            {
                strNumber = e.PhoneNumber;

                PhoneApplicationFrame root = (PhoneApplicationFrame)System.Windows.Application.Current.RootVisual;
                Deployment.Current.Dispatcher.BeginInvoke(delegate()
                {
                    // The number is appended to the query string unencoded, so characters such as
                    // '+' or '&' reach the dialler altered.
                    root.Navigate(new Uri("/MainPage.xaml?number=" + strNumber, UriKind.Relative));
                });
            }
        }

        private void AppBarSettings_Click(object sender, System.EventArgs e)
        {
            PhoneApplicationFrame rootFrame = (PhoneApplicationFrame)System.Windows.Application.Current.RootVisual;

            StorageHelper storageHelper = StorageHelper.GetInstance();
            User user = storageHelper.LoadUser();

            // The check reads the Content of RootFrame while the navigation goes through
            // RootVisual; these are the same object once CompleteInitializePhoneApplication has
            // run.
            if (user.IsLoggedIn && "_0800_Wizard.UserBalance" != RootFrame.Content.GetType().ToString() )
            {
                rootFrame.Navigate(new Uri("/UserBalance.xaml", UriKind.Relative));
            }
            else if (!user.IsLoggedIn && "_0800_Wizard.UserLogin" != RootFrame.Content.GetType().ToString() )
            {
                rootFrame.Navigate(new Uri("/UserLogin.xaml", UriKind.Relative));
            }
        }
    }
}
