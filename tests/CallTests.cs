using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using _0800_Wizard.ResponseParsers;
using Xunit;

namespace Wizard.Tests
{
    /// <summary>The call side against the API server stand-in (dial, advert, recent calls logged out, call info, info page).</summary>
    public class CallTests
    {
        /// <summary>
        /// Takes the digits of the first "call dialled" line. A failed match yields an empty group
        /// value, so a transcript with no call gives String.Empty, which the Cancel case below
        /// relies on.
        /// </summary>
        private static string Dialled(string shown)
        {
            return Regex.Match(shown, "phone: call dialled: (\\d+)").Groups[1].Value;
        }

        [Fact]
        public void DiallingLoggedOutWarnsThenDialsTheSameOverlayNumberAgainAndStoresTheCall()
        {
            using (var s = new PhoneSession())
            {
                // Logged out, the Call tap raises a warning, and answering OK dials an overlay
                // number of the form 03069990 plus three digits. It then clears the display.
                s.Dial("08001234567");
                string shown = s.Do("tap Call", "OK");
                Assert.Contains("MESSAGE BOX Warning!: Calling this number without being logged in", shown);
                string overlay = Dialled(shown);
                Assert.Matches("^03069990\\d{3}$", overlay);
                Assert.Contains("NumberDisplay: \n", PhoneSession.LastScreen(shown));

                // The same freephone number is mapped to the same overlay again, while a different
                // number (0808…) gets a different one.
                s.Dial("08001234567");
                Assert.Equal(overlay, Dialled(s.Do("tap Call", "OK")));
                s.Dial("08081234567");
                Assert.NotEqual(overlay, Dialled(s.Do("tap Call", "OK")));
                // Answering Cancel to the warning dials nothing.
                s.Dial("05001234567");
                Assert.Equal(String.Empty, Dialled(s.Do("tap Call", "Cancel")));

                // Only the two dialled numbers are stored, so the cancelled 0500 call is absent.
                // The repeat call shows as a count of (2) on a single row, not as a second row.
                shown = s.Do("tap Recent");
                Assert.Contains("listBox (2 items)", shown);
                Assert.Contains("] 08001234567 | (2) | ", shown);
            }
        }

        [Fact]
        public void ABadNumberGetsItsValidationMessageAndNoRequest()
        {
            using (var s = new PhoneSession())
            {
                // Each number fails a different check: seven digits is under the minimum of eight,
                // 01632 is not an accepted prefix, and a leading * is refused as a prefix too.
                // Clear empties the display between attempts.
                s.Dial("0800123");
                Assert.Contains("MESSAGE BOX Validation Error: The phone number should be between 8 and 11 digits.", s.Do("tap Call"));
                s.Do("tap Clear");
                s.Dial("01632960000");
                Assert.Contains("MESSAGE BOX Validation Error: The phone number has an invalid prefix.", s.Do("tap Call"));
                s.Do("tap Clear");
                s.Dial("*0800123");
                Assert.Contains("MESSAGE BOX Validation Error: The phone number has an invalid prefix.", s.Do("tap Call"));
                // Validation failures must stop before any "adnos" request reaches the server.
                Assert.DoesNotContain("adnos", s.ServerLog);
            }
        }

        [Fact]
        public void AnAdvertIsShownAndContinueOrItsLinkDials()
        {
            using (var s = new PhoneSession())
            {
                s.Dial("08001110000");
                string shown = PhoneSession.LastScreen(s.Do("tap Call", "OK"));
                Assert.StartsWith("=== _0800_Wizard.DisplayAdvert", shown);
                Assert.Contains("links: http://adurl/08081570001 http://adurl/continue", shown);
                string overlay = Dialled(s.Do("tap Continue with call"));
                Assert.Matches("^03069990\\d{3}$", overlay);

                // A second call brings the advert back. Following its freephone link dials that
                // number's own overlay and returns to MainPage, and the link's number is what gets
                // stored in Recent.
                s.Do("tap Call", "OK");
                shown = s.Do("link http://adurl/08081570001");
                Assert.NotEqual(overlay, Dialled(shown));
                Assert.StartsWith("=== _0800_Wizard.MainPage", PhoneSession.LastScreen(shown));
                Assert.Contains("] 08081570001 | (1) | ", s.Do("tap Recent"));
            }
        }

        [Fact]
        public void AnAdvertThatFailsToLoadOffersRetryOrContinueAndANonFreephoneLinkIsRefused()
        {
            using (var s = new PhoneSession())
            {
                s.Dial("08001110000");
                s.Do("tap Call", "OK");
                // A link to a closed local port makes the advert fail to load. The page then
                // offers retry and continue links.
                string shown = s.Do("link http://127.0.0.1:1/ads/gone");
                Assert.Contains("wbAdvert: Failed to load advertisment. Try again? Continue with call?  links: http://127.0.0.1:1/ads/gone http://adurl/continue", shown);
                // An advert link to a non-freephone number is refused with an error box; the
                // continue link still dials.
                Assert.Contains("MESSAGE BOX ERROR: The number is not a freephone number.", s.Do("link http://adurl/01632960000"));
                Assert.Matches("^03069990\\d{3}$", Dialled(s.Do("link http://adurl/continue")));
            }
        }

        [Fact]
        public void RecentCallsListNewestFirstOpenInfoAndAreDeletedByFlickOrClear()
        {
            using (var s = new PhoneSession())
            {
                foreach (string number in new[] { "08001234567", "08081234567", "08001234567" })
                {
                    s.Dial(number);
                    s.Do("tap Call", "OK");
                    // Waits over a second between calls so that each call's time differs from the
                    // last one's.
                    System.Threading.Thread.Sleep(1100);
                }
                string shown = s.Do("tap Recent");
                // 08001234567 was called first and third, so it is listed first, as the newest,
                // with a count of 2 on one row.
                Assert.Contains("listBox (2 items)\n    [0] 08001234567 | (2) | ", shown);
                Assert.Contains("\n    [1] 08081234567 | (1) | ", shown);

                shown = s.Do("select listBox 0");
                Assert.StartsWith("=== _0800_Wizard.CallInfo", PhoneSession.LastScreen(shown));
                Assert.Contains("TextBlock EnteredNumber: 08001234567\n", shown);
                Assert.Contains("TextBlock TimesCalled: 2\n", shown);

                s.Do("tap Back");
                // A flick at 90 raises no prompt. A flick at 0 answered Cancel keeps both rows,
                // while a flick at 180 answered OK asks before deleting the first row.
                Assert.DoesNotContain("MESSAGE BOX", s.Do("flick listBox 0 90"));
                Assert.Contains("listBox (2 items)", s.Do("flick listBox 0 0", "Cancel"));
                shown = s.Do("flick listBox 0 180", "OK");
                Assert.Contains("MESSAGE BOX Attention!: Delete 08001234567 from your recent calls lists?", shown);
                Assert.Contains("listBox (1 items)\n    [0] 08081234567 | (1) | ", shown);
                // Clear, confirmed with OK, removes every remaining row.
                Assert.Contains("listBox (0 items)", s.Do("tap Clear", "OK"));
            }
        }

        [Fact]
        public void CallInfoCallsAgain()
        {
            using (var s = new PhoneSession())
            {
                s.Dial("08001234567");
                string overlay = Dialled(s.Do("tap Call", "OK"));
                s.Do("tap Recent\nselect listBox 0");
                // Call again from CallInfo dials the same overlay, and the stored count rises from
                // 1 to 2.
                Assert.Equal(overlay, Dialled(s.Do("tap Call again", "OK")));
                Assert.Contains("[0] 08001234567 | (2) | ", s.Do("tap Back"));
            }
        }

        [Fact]
        public void TheInfoPageShowsTheBestRateAndTheOtherAppsAndOpensTheirLinks()
        {
            using (var s = new PhoneSession())
            {
                string shown = s.Do("tap Info");
                Assert.Contains("AppDescription: Signed in users will earn up to 2.5 ppm when calling freephone numbers.", shown);
                Assert.Contains("AppsList (2 items)\n    [0] Example Planner\n    [1] Sample Notes\n", shown);
                Assert.Contains("phone: browser opened: http://apps.example/store/planner", s.Do("select AppsList 0"));
                Assert.Contains("phone: share opened: ", s.Do("tap Share"));

                // Going through the tutorial lands back on InfoPage, yet the stats and app list
                // are each requested only once for the whole session.
                Assert.StartsWith("=== _0800_Wizard.InfoPage", PhoneSession.LastScreen(s.Do("tap Tutorial\ntap Get started")));
                Assert.Single(Regex.Matches(s.ServerLog, "prefixAndCallStatsGet"));
                Assert.Single(Regex.Matches(s.ServerLog, "wizardAppsGet"));
            }
        }

        [Fact]
        public void AFailedRequestShowsTheErrorBoxAndEndsTheWait()
        {
            // Without the server the request fails. The error box appears, the waiting popup is
            // gone, and, unlike a successful dial, the number stays on the display.
            using (var s = new PhoneSession(server: false))
            {
                s.Dial("08001234567");
                string shown = s.Do("tap Call", "OK");
                Assert.Contains("MESSAGE BOX ERROR: There was an unexpected error.  Please try again later.", shown);
                Assert.DoesNotContain("popup", PhoneSession.LastScreen(shown));
                Assert.Contains("NumberDisplay: 08001234567\n", PhoneSession.LastScreen(shown));
            }
        }

        [Fact]
        public void TheServerRefusesABadSignature()
        {
            using (var s = new PhoneSession())
            using (var http = new HttpClient())
            {
                var response = new GenericResponse();
                // The request is built by hand with signature=0, bypassing the app. The server's
                // reply is parsed with the app's own GenericResponse parser, which must report
                // ERROR and an error code starting "ERR".
                response.ParseXML(http.GetStringAsync(s.Server.ApiUrl + "?signature=0&appID=YOUR_APP_ID&method=adnos&number=08001234567").Result);
                Assert.Equal("ERROR", response.Status);
                Assert.StartsWith("ERR", response.Error);
            }
        }
    }
}
