using System;
using Xunit;

namespace Wizard.Tests
{
    /// <summary>The members' side against the API server stand-in (log in, register, balance, forgotten password, recent calls logged in).</summary>
    public class MemberTests
    {
        /// <summary>
        /// Fills the three login fields and taps Log in as one Do call, returning the transcript.
        /// The login page must already be showing.
        /// </summary>
        private static string LogIn(PhoneSession s, string email, string password, string phone)
        {
            return s.Do("type Email " + email + "\ntype Password " + password + "\ntype Phone " + phone + "\ntap Log in");
        }

        [Fact]
        public void LogInRefusesAWrongPasswordOffersResendToAnInactiveMemberAndOpensTheBalance()
        {
            using (var s = new PhoneSession())
            {
                s.Do("appbar settings");
                Assert.Contains("MESSAGE BOX Login Error: Login Failed. Please try again.", LogIn(s, "alice@example.com", "wrong12", "07700900123"));

                // Carol's account is not activated, so a correct password brings up a popup
                // offering Resend Email. Resending makes the server log a mail to her.
                string shown = LogIn(s, "carol@example.com", "carol123", "07700900789");
                Assert.Contains("  popup:\n  TextBlock: Account Not Active\n  TextBlock: You must activate your account before logging in.", shown);
                Assert.Contains("  Button: Resend Email\n  Button: Cancel\n", shown);
                Assert.Contains("MESSAGE BOX Activation Resent", s.Do("tap Resend Email"));
                Assert.Contains("MAIL to=carol@example.com", s.ServerLog);

                shown = PhoneSession.LastScreen(LogIn(s, "alice@example.com", "alice123", "07700900123"));
                Assert.StartsWith("=== _0800_Wizard.UserBalance", shown);
                Assert.Contains("BalanceAccruedTotal: £12.50\n  TextBlock: Available to withdraw\n  TextBlock BalanceAccruedCurrent: £4.50\n  TextBlock: Balance\n  TextBlock BalanceTotal: £3.00\n", shown);

                // Once logged in, dialling raises no warning box and uses the adnosPrepay method
                // instead of adnos.
                s.Do("appbar dialler");
                s.Dial("08001234567");
                shown = s.Do("tap Call");
                Assert.DoesNotContain("MESSAGE BOX", shown);
                Assert.Contains("phone: call dialled: 03069990", shown);
                Assert.Contains("API adnosPrepay", s.ServerLog);
            }
        }

        [Fact]
        public void TheLogInFormIsCheckedBeforeAnyRequest()
        {
            using (var s = new PhoneSession())
            {
                s.Do("appbar settings");
                // An empty form reports all three missing fields in one box.
                Assert.Contains("Validation Error: Please enter an email address.  Please enter your password.  Please enter a phone number.", s.Do("tap Log in"));
                // The next lines test phone rules one by one: seven digits is too short, twelve is
                // too long, eleven digits without a leading 0 is invalid, and a number must start
                // 07.
                Assert.Contains("Please enter a valid email address.  Your phone number is too short.", LogIn(s, "alice.example.com", "alice123", "0770090"));
                Assert.Contains("Validation Error: Your phone number is too long.", LogIn(s, "alice@example.com", "alice123", "077009001234"));
                Assert.Contains("Validation Error: Please enter a valid phone number.", LogIn(s, "alice@example.com", "alice123", "77009001234"));
                Assert.Contains("Validation Error: Phone number must begin '07'.", LogIn(s, "alice@example.com", "alice123", "01632960000"));
                Assert.DoesNotContain("prepayUserLogin", s.ServerLog);
            }
        }

        [Fact]
        public void RegisterChecksTheFormCreatesAnInactiveMemberAndShowsTheServersRefusal()
        {
            using (var s = new PhoneSession())
            {
                s.Do("appbar settings\ntap Register");
                // The confirm password field deliberately differs, so the first Join is refused
                // locally.
                string form = "type FirstName Dan\ntype LastName New\ntype Email dan@example.com\ntype EmailConfirm dan@example.com\ntype Password secret1\ntype PasswordConfirm secret2\ntype Phone 07700900999";
                Assert.Contains("MESSAGE BOX Validation Error: Your passwords do not match.", s.Do(form + "\ntap Join"));
                // Correcting the confirmation registers the member and returns to UserLogin. The
                // new account is inactive until activated, so logging in meets the "Account Not
                // Active" popup.
                string shown = s.Do("type PasswordConfirm secret1\ntap Join");
                Assert.Contains("MESSAGE BOX Register Successful", shown);
                Assert.StartsWith("=== _0800_Wizard.UserLogin", PhoneSession.LastScreen(shown));
                Assert.Contains("Account Not Active", LogIn(s, "dan@example.com", "secret1", "07700900999"));

                // Registering the same email a second time passes local checks but is refused by
                // the server.
                s.Do("tap Cancel\ntap Register");
                Assert.Contains("MESSAGE BOX ERROR: An account with this email address already exists.", s.Do(form.Replace("secret2", "secret1") + "\ntap Join"));
            }
        }

        [Fact]
        public void TheRegisterFormIsCheckedBeforeAnyRequest()
        {
            using (var s = new PhoneSession())
            {
                s.Do("appbar settings\ntap Register");
                // The form is completed step by step, and each Join surfaces the next failing
                // check: first name, email confirmation, a three-letter password, then a phone
                // that does not start 07.
                Assert.Contains("Validation Error: Please enter a first name.", s.Do("tap Join"));
                Assert.Contains("Validation Error: Please confirm your email address.", s.Do("type FirstName Dan\ntype LastName New\ntype Email dan@example.com\ntap Join"));
                Assert.Contains("Validation Error: Your password is too short.", s.Do("type EmailConfirm dan@example.com\ntype Password abc\ntap Join"));
                Assert.Contains("Validation Error: Phone number must begin 07", s.Do("type Password secret1\ntype PasswordConfirm secret1\ntype Phone 01632960000\ntap Join"));
                Assert.DoesNotContain("createPrepayUser", s.ServerLog);
            }
        }

        [Fact]
        public void TheBalancePageEditsTheNumberWithdrawsByEmailAndLogsOut()
        {
            using (var s = new PhoneSession())
            {
                s.Do("appbar settings");
                LogIn(s, "alice@example.com", "alice123", "07700900123");
                // The key press adds the eleventh digit to the typed ten, which produces
                // 01632960000. It is rejected, and the field reverts to the stored 07700900123.
                string shown = s.Do("type EditUserCLI 0163296000\nkey EditUserCLI D0");
                Assert.Contains("MESSAGE BOX : Please enter a valid 07 phone number.", shown);
                Assert.Contains("EditUserCLI: 07700900123\n", PhoneSession.LastScreen(shown));
                // Ten digits plus D7 makes 07700900777, which is accepted. Relaunching shows that
                // it persisted.
                Assert.Contains("EditUserCLI: 07700900777\n", s.Do("type EditUserCLI 0770090077\nkey EditUserCLI D7"));
                s.Launch();
                Assert.Contains("EditUserCLI: 07700900777\n", s.Do("appbar settings"));

                // An address without @ is refused. A valid one is recorded for userID 1001 with
                // alice's available £4.50, and the withdraw button disappears.
                Assert.Contains("MESSAGE BOX : Please enter a valid email address.", s.Do("tap Withdraw\ntype PayPalEmailAddress alice\ntap Request withdrawal"));
                shown = s.Do("type PayPalEmailAddress alice@example.com\ntap Request withdrawal");
                Assert.Contains("MESSAGE BOX Withdrawal Requested: Thanks, we'll be in touch shortly.", shown);
                Assert.Contains("BalanceAccruedCurrent: Withdrawal Requested\n", PhoneSession.LastScreen(shown));
                Assert.DoesNotContain("BtnWithdraw", PhoneSession.LastScreen(shown));
                Assert.Contains("WITHDRAWAL userID=1001 amount=4.50 paypalEmailAddress=alice@example.com", s.ServerLog);

                // Logging out leads back to UserLogin, and reopening settings from the dialler
                // still shows UserLogin.
                Assert.StartsWith("=== _0800_Wizard.UserLogin", PhoneSession.LastScreen(s.Do("type EditUserCLI 07700900888\ntap Log out")));
                Assert.StartsWith("=== _0800_Wizard.UserLogin", PhoneSession.LastScreen(s.Do("appbar dialler\nappbar settings")));
            }
        }

        [Fact]
        public void WithoutPayPalAWithdrawalTakesACheckedPhoneNumber()
        {
            using (var s = new PhoneSession())
            {
                s.Do("appbar settings");
                LogIn(s, "bob@example.com", "bob12345", "07700900456");
                // Choosing no PayPal account opens PhonePopup. A ten-digit number without its
                // leading 0 is refused, while 01632960000 is accepted and logged with bob's £8.20.
                Assert.Contains("popup PhonePopup:", s.Do("tap Withdraw\ntap No PayPal account"));
                Assert.Contains("MESSAGE BOX : Please enter a valid UK phone number.", s.Do("type ContactPhoneNumber 1632960000\ntap BtnRequestPhone"));
                Assert.Contains("MESSAGE BOX Withdrawal Requested", s.Do("type ContactPhoneNumber 01632960000\ntap BtnRequestPhone"));
                Assert.Contains("WITHDRAWAL userID=1002 amount=8.20 contactPhoneNumber=01632960000", s.ServerLog);
            }
        }

        [Fact]
        public void AForgottenPasswordSendsTheResetMailOrOffersThisPhonesUsernames()
        {
            using (var s = new PhoneSession())
            {
                // No one has logged in on this phone yet, so the app finds no previous users, and
                // answering OK composes a mail to support.
                s.Do("appbar settings\ntap Forgotten password\ntype Email nobody@example.com");
                string shown = s.Do("tap Reset password", "OK");
                Assert.Contains("MESSAGE BOX Forgotten Password: No previous users were found for this app.", shown);
                Assert.Contains("phone: e-mail composed: to support@helpdesk.example", shown);

                // After alice has logged in once, a reset for her address sends the mail and
                // returns to UserLogin.
                LogIn(s, "alice@example.com", "alice123", "07700900123");
                s.Do("tap Log out\ntap Forgotten password\ntype Email alice@example.com");
                shown = s.Do("tap Reset password");
                Assert.Contains("MESSAGE BOX Forgotten Password: A password reset email has been sent", shown);
                Assert.StartsWith("=== _0800_Wizard.UserLogin", PhoneSession.LastScreen(shown));

                // An unknown address now lists alice as a previous user of this phone. Picking her
                // sends a second reset mail, so the log holds exactly two mails to her.
                s.Do("tap Forgotten password\ntype Email nobody@example.com");
                Assert.Contains("listBox (1 items)\n    [0] alice@example.com\n", s.Do("tap Reset password", "OK"));
                Assert.Contains("A password reset email has been sent", s.Do("select listBox 0"));
                Assert.Equal(2, s.ServerLog.Split("MAIL to=alice@example.com").Length - 1);
            }
            // Without the server, the failed request shows the error box rather than the no-users
            // message.
            using (var s = new PhoneSession(server: false))
            {
                string shown = s.Do("appbar settings\ntap Forgotten password\ntype Email alice@example.com\ntap Reset password");
                Assert.Contains("MESSAGE BOX ERROR: There was an unexpected error.", shown);
                Assert.DoesNotContain("no users found", shown);
            }
        }

        [Fact]
        public void LoggedInRecentCallsShowStatsAskForValidationAndUpdateTheNumber()
        {
            using (var s = new PhoneSession())
            {
                // The call is made logged out and its warning is answered OK. After logging in,
                // opening recent calls asks for number validation, and OK dials 01632960001.
                s.Dial("08001234567");
                s.Do("tap Call\nappbar settings", "OK");
                LogIn(s, "alice@example.com", "alice123", "07700900123");
                string shown = s.Do("appbar recent", "OK");
                Assert.Contains("MESSAGE BOX Please validate your mobile number", shown);
                Assert.Contains("phone: call dialled: 01632960001", shown);
                // Logged-in recent calls show the member's stats panel and a toggle reading Log
                // out.
                Assert.Contains("AccruedTotal: £12.50\n  TextBlock: Calls\n  TextBlock CallsTotal: 12 calls\n  TextBlock: Minutes\n  TextBlock MinutesTotal: 25m 30s\n", shown);
                Assert.Contains("Button BtnLoginToggle: Log out", shown);

                // A number not starting 07 is refused. A valid one is sent to the server as
                // cli=07700900777.
                Assert.Contains("MESSAGE BOX Number Validation Error: Please enter a valid phone number beginning 07.", s.Do("type UserCLI 01632960000\ntap Update"));
                s.Do("type UserCLI 07700900777\ntap Update");
                Assert.Contains("cli=07700900777", s.ServerLog);
                s.Do("appbar dialler");
                s.Dial("08081234567");
                s.Do("tap Call\nappbar recent", "Cancel");

                // Logging out from this page hides the stats and flips the toggle to Log in. One
                // flick answered OK then leaves the list empty.
                shown = s.Do("tap Log out");
                Assert.Contains("Button BtnLoginToggle: Log in", shown);
                Assert.DoesNotContain("StatsPanel", PhoneSession.LastScreen(shown));
                Assert.Contains("listBox (0 items)", s.Do("flick listBox 0 0", "OK"));
            }
        }
    }
}
