using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using _0800_Wizard.Utilities;
using _0800_Wizard.ResponseParsers;

namespace _0800_Wizard.Models
{
    public class PhoneContact
    {

        public string DisplayName { get; set; }
        public Microsoft.Phone.UserData.ContactPhoneNumber PhoneNumber { get; set; }

        /// <summary>
        /// Check this contact's phone number against the cached prefixes to determine whether this number can be billed for a 0800 call.
        /// </summary>
        /// <returns></returns>
        public Boolean IsAllowedNumber()
        {
            // An empty result starts with every string, so a contact with no number or a number
            // without digits counts as allowed.
            string digitsOnlyNumber = DigitsOnlyPhoneNumber();

            // Load the reponse from the file
            StatsGetResponse cachedStats = StorageHelper.GetInstance().LoadStatsResponse();
            // A missing, unparsed or prefix-less cached stats reply falls back to the built-in
            // list below, so checks still work before the first stats fetch.
            List<Prefix> prefixes;

            // If this cached prefix list isn't empty then assign it, otherwise assign the three prefixes that always work
            if (cachedStats != null && cachedStats.Prefixes != null && cachedStats.Prefixes.Count > 0)
            {
                prefixes = cachedStats.Prefixes;
            }
            else
            {
                prefixes = new List<Prefix>()
                { 
                    new Prefix("0800", "0"),
                    new Prefix("0808", "0"),
                    new Prefix("0500", "0")
                };
            }

            // Check this contact's digits-only number against the prefixes
            foreach (Prefix prefix in prefixes)
            {
                // A plain prefix match on the trimmed digits, whose international 44 is already 0.
                if (digitsOnlyNumber.StartsWith(prefix.Code))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// return the PhoneNumber with its '+', space and bracket characters removed for comparison with prefixes
        /// </summary>
        /// <returns></returns>
        public string DigitsOnlyPhoneNumber()
        {
            if (PhoneNumber == null)
            {
                return string.Empty;
            }
            if (PhoneNumber.PhoneNumber == null)
            {
                return string.Empty;
            }
            // Dropping non-digits turns "+44 (0)800 123" into "440800123".
            string number = new string(PhoneNumber.PhoneNumber.Where(g => char.IsDigit(g)).ToArray());
            // The international form "44800..." becomes "0800..." so it matches the prefixes.
            if (number.StartsWith("44"))
            {
                number = "0" + number.Substring(2);
            }
            // Numbers longer than 11 digits are cut to their first 11, and shorter ones are kept
            // as they are.
            if (number.Length <= Validator.PhoneLengthMaximum)
            {
                return number;
            }
            else
            {
                return number.Substring(0, Validator.PhoneLengthMaximum);
            }
        }
    }
}
