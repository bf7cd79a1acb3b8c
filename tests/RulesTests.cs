/*
 * Checks the app's rules that need no phone. It covers input validation, pence-to-pounds
 * conversion, parsing of the API's XML replies, error text shown to users, call and stats storage,
 * display strings on the models, and an MD5 implementation. Replies are built from small XML
 * helpers and parsed with the same ParseXML entry point the app uses. Storage tests write to the
 * real isolated store, so each one first empties or deletes what an earlier test may have left.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using _0800_Wizard;
using _0800_Wizard.Models;
using _0800_Wizard.ResponseParsers;
using _0800_Wizard.Utilities;
using Xunit;

namespace Wizard.Tests
{
    /// <summary>
    /// The rules under the jobs that need no phone: Validator, the response parsers,
    /// ApiHelper.FriendlyError, StorageHelper, the models' derived strings and MD5Core.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test sets the invariant culture on
        /// its thread before it runs.
        /// </summary>
        public RulesTests()
        {
            // The app was written for UK phones: '.' as the decimal separator.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        // ---- replies in the API's XML form ----

        private static string M(string name, string value)
        {
            // Builds one scalar member: the name and the value are each wrapped in CDATA, so the
            // text reaches the parser exactly as given.
            return "<member><name><![CDATA[" + name + "]]></name><value><![CDATA[" + value + "]]></value></member>";
        }

        private static string Section(string name, params string[] members)
        {
            // Builds a member whose value is a nested struct of the given members, which is how
            // the API groups a section such as prefixes or userStats.
            return "<member><name><![CDATA[" + name + "]]></name><value><struct>" + string.Concat(members) + "</struct></value></member>";
        }

        /// <summary>
        /// Wraps the members in a root struct with an XML declaration and parses them into a fresh
        /// response of type T. The caller then sees only the parsed state.
        /// </summary>
        private static T Parse<T>(params string[] members) where T : ApiResponse, new()
        {
            var response = new T();
            response.ParseXML("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<struct>" + string.Concat(members) + "</struct>");
            return response;
        }

        /// <summary>
        /// One stats reply shared by several tests. It has three sections, plus a serverTime member
        /// placed after them to show that parsing returns to the top level once a section closes.
        /// </summary>
        private static StatsGetResponse StatsReply()
        {
            return Parse<StatsGetResponse>(
                M("status", "OK"),
                Section("prefixes", M("0800", "0"), M("0808", "2.46"), M("0500", "-1.5")),
                Section("userValidation", M("validated", "1"), M("callToValidate", "08001111111"), M("userCLI", "07700900000")),
                Section("userStats", M("calls", "3"), M("accrueTotal", "1250"), M("duration", "125")),
                M("serverTime", "2024-03-05 10:00:00Z"));
        }

        // ---- Validator ----

        [Fact]
        public void Validator_ChecksEmailContactPhoneAndMobile()
        {
            // The surrounding spaces are expected to be tolerated. The two failures are a missing
            // '@' and a domain with no dot.
            Assert.True(Validator.IsValidEmail(" someone@example.co.uk "));
            Assert.False(Validator.IsValidEmail("someone.example.com"));
            Assert.False(Validator.IsValidEmail("someone@examplecom"));

            // Taken together, the contact phone rule is a leading zero and 8 to 11 digits in all.
            Assert.True(Validator.IsValidContactPhone("01234567"));      // 8 digits
            Assert.True(Validator.IsValidContactPhone("07700900123"));   // 11 digits
            Assert.False(Validator.IsValidContactPhone("0123456"));      // too short
            Assert.False(Validator.IsValidContactPhone("077009001234")); // too long
            Assert.False(Validator.IsValidContactPhone("77009001234"));  // no leading zero

            // The two numbers have the same length and differ only in the prefix: 07 passes as a
            // mobile and 01 does not.
            Assert.True(Validator.IsValidUKMobile("07700900123"));
            Assert.False(Validator.IsValidUKMobile("01234567890"));
        }

        [Fact]
        public void ConvertToPounds_TakesPenceWithoutADotAndRoundsDown()
        {
            // Input without a '.' is read as pence and divided by 100, so 150 gives 1.50. Input
            // with a '.' is read as pounds.
            Assert.Equal("1.50", Validator.ConvertToPounds("150"));
            Assert.Equal("123.45", Validator.ConvertToPounds("12345"));
            Assert.Equal("12.50", Validator.ConvertToPounds("12.50"));
            // Extra places are cut, not rounded: 1.999 gives 1.99 rather than 2.00.
            Assert.Equal("1.99", Validator.ConvertToPounds("1.999"));
            Assert.Equal("0.29", Validator.ConvertToPounds("0.29")); // 0.29 * 100 is 28.999... in binary
            // Null, empty and non-numeric input all fall back to 0.00 instead of throwing.
            Assert.Equal("0.00", Validator.ConvertToPounds(null));
            Assert.Equal("0.00", Validator.ConvertToPounds(string.Empty));
            Assert.Equal("0.00", Validator.ConvertToPounds("abc"));
        }

        // ---- response parsers and FriendlyError ----

        [Fact]
        public void GenericResponse_KeepsFirstValuesAndReadsErrorsAndBadXml()
        {
            // The reply repeats userID. The first value, 12, is expected to win over 99, and
            // status is stored in Details as well as in Status.
            var ok = Parse<GenericResponse>(M("status", "OK"), M("userID", "12"), M("userID", "99"), M("balance", "250"));
            Assert.Equal("OK", ok.Status);
            Assert.False(ok.IsError);
            Assert.Equal("12", ok.Details["userID"]);
            Assert.Equal("250", ok.Details["balance"]);
            Assert.Equal("OK", ok.Details["status"]);
            Assert.True(ok.IsFinished);

            // The whole error text, code included, is kept in both Error and Details. Splitting
            // off the code happens later, in FriendlyError.
            var error = Parse<GenericResponse>(M("status", "ERROR"), M("error", "ERR123 No such number"));
            Assert.Equal("ERROR", error.Status);
            Assert.True(error.IsError);
            Assert.Equal("ERR123 No such number", error.Error);
            Assert.Equal("ERR123 No such number", error.Details["error"]);

            var bad = new GenericResponse();
            // The member is left unclosed. Parsing must not throw: it marks the reply as an ERROR
            // with code ERRXML and still counts as finished.
            bad.ParseXML("<struct><member><name>status</name></struct>");
            Assert.Equal("ERROR", bad.Status);
            Assert.Equal("ERRXML", bad.Code);
            Assert.True(bad.IsError);
            Assert.True(bad.IsFinished);
        }

        [Fact]
        public void StatsGetResponse_SplitsSectionsFromDetails()
        {
            var stats = StatsReply();

            // Prefixes keep document order, and each rate keeps the text it was sent with,
            // including a negative one.
            Assert.Equal(new[] { "0800:0", "0808:2.46", "0500:-1.5" }, stats.Prefixes.Select(p => p.Code + ":" + p.Rate));
            Assert.True(stats.UserValidation.IsValidated());
            Assert.Equal("08001111111", stats.UserValidation.CallToValidate);
            Assert.Equal("3", stats.UserStats.CallsTotal);
            Assert.Equal("1250", stats.UserStats.AccrueTotal);
            Assert.Equal("125", stats.UserStats.DurationTotal);

            // A value after the sections is back at the top level; section values stay out.
            Assert.Equal("2024-03-05 10:00:00Z", stats.Details["serverTime"]);
            Assert.Equal("OK", stats.Details["status"]);
            Assert.False(stats.Details.ContainsKey("0800"));
            Assert.False(stats.Details.ContainsKey("calls"));
            Assert.False(stats.Details.ContainsKey("validated"));
        }

        [Fact]
        public void AppsGetResponse_ReadsAppsInAddAndIgnoresDelete()
        {
            // Builds one app entry as a section keyed by its id, holding name, iconPath and
            // appStoreURL.
            Func<string, string, string, string, string> app = (key, name, icon, url) =>
                Section(key, M("name", name), M("iconPath", icon), M("appStoreURL", url));
            var apps = Parse<AppsGetResponse>(
                M("status", "OK"),
                Section("add",
                    app("1", "Wizard Taxi", "http://img.example/taxi.png", "http://store.example/taxi"),
                    app("2", "Wizard Pizza", "http://img.example/pizza.png", "http://store.example/pizza")),
                Section("delete", M("appID", "7")),
                M("lastUpdated", "2024-03-01"));

            // Only the entries under add become apps, in order: name maps to DisplayName, iconPath
            // to ImageLocation and appStoreURL to Destination.
            Assert.Equal(2, apps.AppsList.Count);
            Assert.Equal("Wizard Taxi", apps.AppsList[0].DisplayName);
            Assert.Equal("http://img.example/taxi.png", apps.AppsList[0].ImageLocation);
            Assert.Equal("http://store.example/taxi", apps.AppsList[0].Destination);
            Assert.Equal("Wizard Pizza", apps.AppsList[1].DisplayName);
            Assert.Equal("http://store.example/pizza", apps.AppsList[1].Destination);

            Assert.Equal("2024-03-01", apps.Details["lastUpdated"]);
            // The appID under delete shows up neither as an app nor in Details, and the app fields
            // stay out of Details too.
            Assert.False(apps.Details.ContainsKey("appID"));
            Assert.False(apps.Details.ContainsKey("name"));
        }

        [Fact]
        public void PhoneListResponse_CollectsEveryUsername()
        {
            // Repeated usernames are all kept in order, including the second ann. This differs
            // from the first-value rule used for Details.
            var list = Parse<PhoneListResponse>(M("status", "OK"), M("username", "ann"), M("username", "bob"), M("username", "ann"));

            Assert.Equal(new[] { "ann", "bob", "ann" }, list.Usernames);
            Assert.False(list.Details.ContainsKey("username"));
            Assert.Equal("OK", list.Details["status"]);
        }

        [Fact]
        public void FriendlyError_ShowsTheServersTextOrAFixedOne()
        {
            // The method parameter is only needed to construct the helper; FriendlyError reads
            // nothing from it here.
            var helper = new ApiHelper(new Dictionary<string, string> { { "method", "adnos" } });

            // For a code-prefixed message, the text after the first space is shown: "ERR123 Some
            // text" gives "Some text".
            Assert.Equal("Some text", helper.FriendlyError("ERR123 Some text"));
            // WEBERR maps to the fixed connection message. Any other text that has no error code
            // maps to the generic message.
            Assert.Equal("The was an error connecting to the internet.  Please try again later.", helper.FriendlyError("WEBERR"));
            Assert.Equal("There was an unexpected error.  Please try again later.", helper.FriendlyError("Something broke"));
        }

        // ---- StorageHelper ----

        private static Call NewCall(string number, string time, string userId = "0")
        {
            // Builds an overlay number from 0203 plus the dialled number from its fifth character
            // onwards: 08000000001 gives 02030000001.
            return new Call(number, "0203" + number.Substring(4), time, null, userId);
        }

        [Fact]
        public void Storage_SavesCallsNewestFirstAndDeletesByIndex()
        {
            var storage = StorageHelper.GetInstance();
            // Isolated storage outlives each test, so the stored list is emptied first to keep
            // calls from other tests out.
            storage.SaveCalls(new List<Call>());

            storage.SaveCalls(new List<Call>
            {
                NewCall("08000000001", "2024-01-01 09:00:00Z"),
                NewCall("08000000003", "2024-03-01 09:00:00Z"),
                NewCall("08000000002", "2024-02-01 09:00:00Z"),
            });
            // Calls come back newest first whatever order they were saved in, and CallIndex is
            // renumbered from 0 in that order.
            var calls = storage.LoadCalls();
            Assert.Equal(new[] { "08000000003", "08000000002", "08000000001" }, calls.Select(c => c.DialledNumber));
            Assert.Equal(new uint[] { 0, 1, 2 }, calls.Select(c => c.CallIndex));

            // Deleting index 1 removes the middle entry, and the two survivors are renumbered 0
            // and 1.
            storage.DeleteCall(1);
            calls = storage.LoadCalls();
            Assert.Equal(new[] { "08000000003", "08000000001" }, calls.Select(c => c.DialledNumber));
            Assert.Equal(new uint[] { 0, 1 }, calls.Select(c => c.CallIndex));
        }

        [Fact]
        public void Storage_AddOrUpdateCountsRepeatsAndLoadsCallsForUser()
        {
            var storage = StorageHelper.GetInstance();
            storage.SaveCalls(new List<Call>());
            // Three calls for users 7, 0 and 8, each added with a later time than the one before.
            storage.AddOrUpdateCall(NewCall("08000000001", "2024-01-01 09:00:00Z", "7"));
            storage.AddOrUpdateCall(NewCall("08000000002", "2024-02-01 09:00:00Z", "0"));
            storage.AddOrUpdateCall(NewCall("08000000003", "2024-03-01 09:00:00Z", "8"));

            // A repeat of the same number for the same user: counted, not added, and now newest.
            storage.AddOrUpdateCall(NewCall("08000000001", "2024-01-01 09:00:00Z", "7"));
            // The count stays at 3. The repeated call moves to index 0 and its CalledCount goes
            // from 1 to 2.
            var calls = storage.LoadCalls();
            Assert.Equal(3, calls.Count);
            Assert.Equal("08000000001", calls[0].DialledNumber);
            Assert.Equal(2u, calls[0].CalledCount);

            // The same number for another user is a new entry.
            storage.AddOrUpdateCall(NewCall("08000000001", "2024-01-01 09:00:00Z", "8"));
            Assert.Equal(4, storage.LoadCalls().Count);

            // User 7's list is expected to include user 0's call as well, but not user 8's calls.
            var forUser = storage.LoadCallsForUser("7");
            Assert.Equal(new[] { "7:08000000001", "0:08000000002" }, forUser.Select(c => c.ForUserId + ":" + c.DialledNumber));
        }

        [Fact]
        public void Storage_StatsResponseSurvivesSaveAndLoad()
        {
            // Removes the stats file from the app's store directly, so the next load starts with
            // no saved reply and must return null.
            var store = IsolatedStorageFile.GetUserStoreForApplication();
            if (store.FileExists("statsresponse.xml"))
            {
                store.DeleteFile("statsresponse.xml");
            }

            var storage = StorageHelper.GetInstance();
            Assert.Null(storage.LoadStatsResponse());

            // An empty Details is written as an empty element and read back.
            storage.SaveStatsResponse(new StatsGetResponse());
            Assert.Empty(storage.LoadStatsResponse().Details);

            // The full reply is saved and reloaded. Top-level details, prefixes, user stats and
            // validation must all survive the round trip.
            storage.SaveStatsResponse(StatsReply());
            var loaded = storage.LoadStatsResponse();

            Assert.NotNull(loaded);
            Assert.Equal("OK", loaded.Details["status"]);
            Assert.Equal("2024-03-05 10:00:00Z", loaded.Details["serverTime"]);
            Assert.Equal(new[] { "0800:0", "0808:2.46", "0500:-1.5" }, loaded.Prefixes.Select(p => p.Code + ":" + p.Rate));
            Assert.Equal("1250", loaded.UserStats.AccrueTotal);
            Assert.True(loaded.UserValidation.IsValidated());
        }

        // ---- models ----

        [Fact]
        public void BestRate_IsTheHighestRateToOnePlace()
        {
            // With no prefixes at all, the best rate falls back to 0.
            Assert.Equal("0 ppm", new StatsGetResponse().BestRate());

            // Rates count by size (a negative rate is a payment too); 2.46 is shown as 2.5.
            Assert.Equal("2.5 ppm", StatsReply().BestRate());
        }

        [Fact]
        public void Call_DerivesItsDisplayStrings()
        {
            // The 22-character name is cut to its first 14 characters plus "...". A new call shows
            // a count of (1). The date part is reordered to day/month/year. Of the 11-digit
            // overlay number, the first seven digits are kept and the last four become XXXX.
            var call = new Call("08001234567", "02071234567", "2024-03-05 10:20:30Z", "Sunshine Travel Agency");
            Assert.Equal("Sunshine Trave...", call.ShortNameForDisplay);
            Assert.Equal("(1)", call.CalledCountWithParentheses);
            Assert.Equal("05/03/2024", call.DateOnly);
            Assert.Equal("0207123XXXX", call.CensoredWizardNumber);

            // Short values are shown as they are, or not at all for a short overlay number.
            var shortCall = new Call("08001234567", "1234", "2024", "Fourteen chars");
            // A 14-character name is not cut, a time string too short to hold a date is returned
            // as it is, and a 4-digit overlay number gives an empty string.
            Assert.Equal("Fourteen chars", shortCall.ShortNameForDisplay);
            Assert.Equal("2024", shortCall.DateOnly);
            Assert.Equal(string.Empty, shortCall.CensoredWizardNumber);

            // Without a name the dialled number is shown.
            Assert.Equal("08001234567", new Call("08001234567", null, null, null).ShortNameForDisplay);
        }

        // ---- MD5Core ----

        [Fact]
        public void MD5Core_GivesTheKnownDigests()
        {
            // Formats each byte as two lowercase hex digits, matching the form of the expected
            // strings.
            Func<byte[], string> hex = bytes => string.Concat(bytes.Select(b => b.ToString("x2")));

            // Each expected hex string is a fixed digest for its input: empty, three bytes, and
            // one sentence.
            Assert.Equal("d41d8cd98f00b204e9800998ecf8427e", hex(MD5Core.GetHash(new byte[0])));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", hex(MD5Core.GetHash(Encoding.ASCII.GetBytes("abc"))));
            Assert.Equal(
                "9e107d9d372bb6826bd81d3542a419d6",
                hex(MD5Core.GetHash(Encoding.ASCII.GetBytes("The quick brown fox jumps over the lazy dog"))));

            // 1000 bytes fill 15 full 64-byte blocks with 40 bytes left over. The seeded Random
            // makes the data repeatable, and the framework's MD5 gives the expected result.
            var data = new byte[1000];
            new Random(1321).NextBytes(data);
            Assert.Equal(hex(System.Security.Cryptography.MD5.HashData(data)), hex(MD5Core.GetHash(data)));
        }
    }
}
