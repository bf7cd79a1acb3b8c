/*
 * Drives the app through a phone session as a user would, covering the jobs that need no API
 * server. Each test issues text commands, checks the screens and phone events they print, and
 * answers any OK/Cancel box from the queue that Do fills.
 */
using System;
using System.IO;
using StandIn;
using Xunit;

namespace Wizard.Tests
{
    /// <summary>Starting the app and the jobs that need no API server (tutorial, contacts, application bar, error report, copy and paste).</summary>
    public class StartTests
    {
        [Fact]
        public void FirstLaunchShowsTheTutorialInTheDarkThemeAndLaterLaunchesTheDialler()
        {
            // Storage is cleared and the tutorial is not marked as shown, so the first screen is
            // the tutorial. A second Launch keeps storage and goes straight to the dialler.
            using (var s = new PhoneSession(server: false, tutorialShown: false))
            {
                Assert.StartsWith("=== _0800_Wizard.Tutorial   [theme background #FF000000, foreground #FFFFFFFF]", s.Start);
                Assert.StartsWith("=== _0800_Wizard.MainPage", s.Do("tap Get started"));
                Assert.StartsWith("=== _0800_Wizard.MainPage", s.Launch());
                Assert.Contains("app closed", s.Do("back"));
            }
        }

        [Fact]
        public void KeypadDelAndClearEditTheNumber()
        {
            using (var s = new PhoneSession(server: false))
            {
                // LastScreen keeps only the final screen, so a NumberDisplay line printed on an
                // earlier screen cannot match.
                Assert.Contains("NumberDisplay: 0800\n", PhoneSession.LastScreen(s.Dial("0800")));
                Assert.Contains("NumberDisplay: 080\n", s.Do("tap Del"));
                Assert.Contains("NumberDisplay: \n", s.Do("tap Clear"));
            }
        }

        [Fact]
        public void ContactsAskOnceAndListOnlyFreephoneNumbersWhichGoToTheDialler()
        {
            // Each line is a name and a number separated by ';'. The variable must be set before
            // the session starts, and Dispose clears it.
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "Helpline;0800 123 4567", "Gas Board;+44 808 765 4321", "Mum;07700 900123" });
            Environment.SetEnvironmentVariable("PHONE_CONTACTS", file);
            using (var s = new PhoneSession(server: false))
            {
                // The queued OK answers the contacts permission box.
                string shown = s.Do("appbar contacts", "OK");
                Assert.Contains("MESSAGE BOX Search contacts", shown);
                // Only the 0800 and 0808 entries are listed, the second written in +44 form. The
                // mobile number is left out.
                Assert.Contains("ListBox ListBox (2 items)\n    [0] Helpline | 0800 123 4567\n    [1] Gas Board | +44 808 765 4321\n", shown);
                // Selecting the entry puts its digits into the dialler with +44 replaced by 0.
                Assert.Contains("NumberDisplay: 08087654321\n", s.Do("select ListBox 1"));
                // Permission was already given, so a second visit asks nothing.
                Assert.DoesNotContain("MESSAGE BOX", s.Do("appbar contacts"));
            }
            File.Delete(file);
        }

        [Fact]
        public void RefusedContactsShowTheEmptyLabel()
        {
            using (var s = new PhoneSession(server: false))
            {
                // Cancel refuses permission, so no list is built and the empty label is shown.
                string shown = s.Do("appbar contacts", "Cancel");
                Assert.Contains("EmptyLabel", shown);
                Assert.DoesNotContain("ListBox ListBox", shown);
            }
        }

        [Fact]
        public void TheAppBarOpensRecentSettingsContactsAndTheDialler()
        {
            using (var s = new PhoneSession(server: false))
            {
                Assert.StartsWith("=== _0800_Wizard.CallHistory", PhoneSession.LastScreen(s.Do("appbar recent")));
                Assert.StartsWith("=== _0800_Wizard.UserLogin", PhoneSession.LastScreen(s.Do("appbar settings")));
                Assert.StartsWith("=== _0800_Wizard.ContactsPage", PhoneSession.LastScreen(s.Do("appbar contacts", "Cancel")));
                Assert.StartsWith("=== _0800_Wizard.MainPage", PhoneSession.LastScreen(s.Do("appbar dialler")));
            }
        }

        [Fact]
        public void AnUnhandledExceptionOrAFailedNavigationOffersAnErrorReport()
        {
            using (var s = new PhoneSession(server: false))
            {
                // The throwing action is queued and runs during the next command. The OK answer
                // accepts the error report, which composes an e-mail.
                PhoneHost.Frame.Dispatcher.BeginInvoke(() => throw new InvalidOperationException("A handler failed."));
                string shown = s.Do("clipboard 1", "OK");
                Assert.Contains("MESSAGE BOX ERROR!: An unexpected behaviour occured.  The message was: A handler failed.", shown);
                Assert.Contains("phone: e-mail composed: to errorreports@mail.example", shown);
                Assert.False(s.Ended);

                // Navigating to a page that does not exist raises a navigation error. Cancel
                // declines the report, so no e-mail is composed.
                PhoneHost.Frame.Navigate(new Uri("/Missing.xaml", UriKind.Relative));
                shown = s.Do("clipboard 1", "Cancel");
                Assert.Contains("An unexpected navigation error occured.  The message was: No XAML was found at the location '/Missing.xaml'.", shown);
                Assert.DoesNotContain("e-mail composed", shown);
            }
        }

        [Fact]
        public void TappingTheNumberCopiesItOrPastesTheClipboardsDigits()
        {
            using (var s = new PhoneSession(server: false))
            {
                s.Dial("0800");
                // Tapping the number display copies the current digits to the clipboard.
                Assert.Contains("phone: clipboard set: 0800\n", s.Do("tap NumberDisplay"));
                // Pasting keeps only the clipboard's digits and stops at 11: the 14 digits in
                // "Tel: 0800-123 4567 890" give 08001234567.
                Assert.Contains("NumberDisplay: 08001234567\n", s.Do("tap Clear\nclipboard Tel: 0800-123 4567 890\ntap Number"));
            }
        }
    }
}
