/*
 * Represents one call-history entry: the number the user dialled, the number actually called, a
 * UTC timestamp string and how many times the entry was called. The timestamp is expected in the
 * sortable "u" layout that MainPage and UpdateCall write, and DateOnly, LocalTime and CompareTo
 * read it by character position or by plain string order. The remaining properties format values
 * for display: they shorten the name, wrap the count in parentheses and mask the last four digits
 * of the called number.
 */
using System;
using System.Globalization;
using Microsoft.Phone.Info;
using System.Security.Cryptography;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Shell;

namespace _0800_Wizard.Models
{
    public class Call : IComparable<Call>
    {
        private uint calledCount;

        public Call() { }
        public Call(String dialledNumber, String wizardNumber, String callTime, String nameForDisplay, String forUserId = "0")
        {
            this.DialledNumber = dialledNumber;
            // A null or empty display name falls back to the dialled number; a new entry counts
            // one call and defaults to user ID 0.
            this.NameForDisplay = String.IsNullOrEmpty(nameForDisplay) ? dialledNumber : nameForDisplay;
            this.WizardNumber = wizardNumber;
            this.CallTime = callTime;
            this.CalledCount = 1;
            this.ForUserId = forUserId;
        }

        public UInt32 CallIndex { get; set; }
        public String DialledNumber { get; set; }
        public String WizardNumber { get; set; }
        public String CallTime { get; set; }
        public String NameForDisplay { get; set; }
        public String ForUserId { get; set; }
        public String ShortNameForDisplay
        {
            get { 
                int length = NameForDisplay.Length;
                // Names of 14 characters or fewer are returned whole; a 20-character name becomes
                // its first 14 characters plus "...", 17 characters in all.
                if (15 > length)
                    return NameForDisplay;
                return NameForDisplay.Substring(0, 14) + "...";
            }
        }
        public String CalledCountWithParentheses
        {
            get
            {
                String parenthese = calledCount.ToString(CultureInfo.InvariantCulture);
                // A count of 3 gives "(3)".
                parenthese = "(" + parenthese + ")";
                return parenthese;
            }
        }
        public UInt32 CalledCount
        {
            get { return this.calledCount; }
            set
            {
                try
                {
                    this.calledCount = Convert.ToUInt32(value, CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    if (ex is FormatException || ex is OverflowException)
                    {
                        this.calledCount = 1;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        public String DateOnly
        {
            get
            {
                // In the "u" layout, characters 8-9, 5-6 and 0-3 are the day, month and year; a
                // null value or one shorter than 10 characters is returned unchanged.
                if (null != CallTime && 10 <= CallTime.Length)
                {
                    return CallTime.Substring(8, 2) + "/" + CallTime.Substring(5, 2) + "/" + CallTime.Substring(0, 4);
                }
                return CallTime;
            }
        }
        public String LocalTime
        {
            // Needs at least 19 characters in the "u" layout; each field is read by position as a
            // UTC time and then shown in the device's time zone as HH:mm dd/MM/yyyy.
            get {
                // Convert to local time
                DateTime dateTime = new DateTime(
                    Convert.ToInt32(CallTime.Substring(0, 4), CultureInfo.InvariantCulture), // year
                    Convert.ToInt32(CallTime.Substring(5, 2), CultureInfo.InvariantCulture), // month
                    Convert.ToInt32(CallTime.Substring(8, 2), CultureInfo.InvariantCulture), // day
                    Convert.ToInt32(CallTime.Substring(11, 2), CultureInfo.InvariantCulture), // hour
                    Convert.ToInt32(CallTime.Substring(14, 2), CultureInfo.InvariantCulture), // minute
                    Convert.ToInt32(CallTime.Substring(17, 2), CultureInfo.InvariantCulture), // second
                    DateTimeKind.Utc
                );
                DateTime localTime = TimeZoneInfo.ConvertTime(dateTime, TimeZoneInfo.Local);
                return localTime.ToString("HH:mm dd/MM/yyyy", CultureInfo.CurrentCulture);
            }
        }
        public String CensoredWizardNumber
        {
            get 
            {
                if (null == this.WizardNumber)
                {
                    return String.Empty;
                }
                // A number of four characters or fewer gives an empty string rather than just
                // XXXX; an 11-character number keeps its first 7 characters.
                if (4 >= this.WizardNumber.Length)
                {
                    return String.Empty;
                }
                return this.WizardNumber.Substring(0, this.WizardNumber.Length - 4) + "XXXX";
            }
        }

        public int CompareTo(Call other)
        {

            // The arguments are swapped, comparing other with this, so sorting puts the newest
            // call first; string order matches time order because the "u" layout is fixed-width
            // with the year first.
            return String.Compare(other.CallTime, CallTime, StringComparison.OrdinalIgnoreCase);
        }
        public void UpdateCall()
        {
            // A repeat call increments the count and restamps the time in the same UTC layout that
            // MainPage uses when it creates the entry.
            this.CalledCount++;
            this.CallTime = DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture);
        }
    }
}
