using System;
using _0800_Wizard.Utilities;

namespace _0800_Wizard.Models
{
    public class UserStats
    {
        public String CallsTotal { get; set; }
        public String AccrueTotal { get; set; }
        public String DurationTotal { get; set; }


        /// <summary>
        /// return the AccrueTotal in pounds and pence
        /// </summary>
        /// <returns></returns>
        public String AccrueTotalInPounds()
        {
            // trim minus sign off it
            return "£" + Validator.ConvertToPounds(AccrueTotal.TrimStart(new Char[] { '-' }));
        }

        public String DurationTotalInMinutesSeconds()
        {
            if (DurationTotal == null)
            {
                return "0m 00s";
            }
            int durationTotal;
            try
            {
                // A value that is not an integer is shown as zero rather than failing.
                durationTotal = Int32.Parse(DurationTotal);
            }
            catch
            {
                durationTotal = 0;
            }
            // The seconds are zero-padded, so 125 gives "2m 05s", as the null case's "0m 00s".
            int seconds = (durationTotal % 60);
            int minutes = (durationTotal - seconds) / 60;
            return minutes + "m " + seconds.ToString("00") + "s";
        }

        public String NumberOfCalls()
        {
            if (CallsTotal == null)
            {
                return "0 calls";
            }
            // Only the exact string "1" gets the singular, so "01" still reads "01 calls".
            if ("1" == CallsTotal)
            {
                return "1 call";
            }
            return CallsTotal + " calls";
        }
    }
}
