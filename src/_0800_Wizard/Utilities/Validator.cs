namespace _0800_Wizard.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows.Input;

    /// <summary>
    /// The validator.
    /// </summary>
    public static class Validator
    {
        /// <summary>
        /// The password length minimum.
        /// </summary>
        public const int PasswordLengthMinimum = 6;

        /// <summary>
        /// The phone length minimum.
        /// </summary>
        public const int PhoneLengthMinimum = 8;

        /// <summary>
        /// The phone length maximum.
        /// </summary>
        public const int PhoneLengthMaximum = 11;

        /// <summary>
        /// The key conversion.
        /// </summary>
        private static Dictionary<Key, string> keyConversion = new Dictionary<Key, string>
                                                                   {
                                                                       { Key.D0, "0" },
                                                                       { Key.D1, "1" },
                                                                       { Key.D2, "2" },
                                                                       { Key.D3, "3" },
                                                                       { Key.D4, "4" },
                                                                       { Key.D5, "5" },
                                                                       { Key.D6, "6" },
                                                                       { Key.D7, "7" },
                                                                       { Key.D8, "8" },
                                                                       { Key.D9, "9" }
                                                                   };
        /// <summary>
        /// Is valid email.
        /// </summary>
        /// <param name="email">The email to test.</param>
        /// <returns>True if has a valid format.</returns>
        public static bool IsValidEmail(string email)
        {
            // Only checks for an @ followed later by a dot; empty local or domain parts still
            // pass. A null email throws on Trim.
            var regex = new Regex("^.*\\@.*\\..*$");
            var match = regex.Match(email.Trim());

            return match.Success;
        }

        /// <summary>
        /// Is valid minimum length.
        /// </summary>
        /// <param name="test">The test.</param>
        /// <param name="length">The length.</param>
        /// <returns>True if of suitable length.</returns>
        public static bool IsValidMinimumLength(string test, int length)
        {
            // A null test string throws rather than returning false.
            return test.Length >= length;
        }

        /// <summary>
        /// Is valid maximum length.
        /// </summary>
        /// <param name="test">The test.</param>
        /// <param name="length">The length.</param>
        /// <returns>True if of suitable length.</returns>
        public static bool IsValidMaximumLength(string test, int length)
        {
            return test.Length <= length;
        }

        /// <summary>
        /// Is valid phone.
        /// </summary>
        /// <param name="phone">The phone.</param>
        /// <returns>True if has a valid format.</returns>
        public static bool IsValidPhone(string phone)
        {
            // Starts with a zero, then digits only
            var regex = new Regex("^0[0-9]+$");
            var match = regex.Match(phone);

            return match.Success;
        }

        /// <summary>
        /// The is valid uk mobile.
        /// </summary>
        /// <param name="phone">The phone.</param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool IsValidUKMobile(string phone)
        {
            // Only the prefix is checked; length is not.
            return phone.StartsWith("07");
        }

        /// <summary>
        /// Is valid contact phone.
        /// </summary>
        /// <param name="phone">The phone.</param>
        /// <returns>True if valid.</returns>
        public static bool IsValidContactPhone(string phone)
        {
            // Requires 8 to 11 digits with a leading zero.
            return IsValidMinimumLength(phone, PhoneLengthMinimum) && 
                IsValidMaximumLength(phone, PhoneLengthMaximum) &&
                IsValidPhone(phone);
        }

        /// <summary>
        /// Convert the cost of the call.
        /// </summary>
        /// <param name="money">The money.</param>
        /// <returns>
        /// The converted money into pounds.
        /// </returns>
        public static string ConvertToPounds(string money)
        {
            // Handle null or empty parameters safely
            if (string.IsNullOrEmpty(money))
            {
                return "0.00";
            }

            try
            {
                var cost = Convert.ToDouble(money);

                // If pence, convert to pounds
                if (money.Contains(".") == false)
                {
                    // A value without a dot is taken as pence: "150" becomes 1.50.
                    cost = cost / 100;
                }

                // Round down to 2 decimal places
                cost = Math.Floor(Math.Round(cost * 100.0, 6)) / 100.0;

                return string.Format("{0:0.00}", cost);
            }
            catch (Exception exception)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Log(0, "parse", exception.Message);
                    Debugger.Break();
                }
            }

            // Default value if the cost could not be parsed
            return "0.00";
        }

        /// <summary>
        /// The convert key to string.
        /// </summary>
        /// <param name="pressed">The pressed.</param>
        /// <returns>The converted key, else empty string.</returns>
        public static string ConvertKeyToString(Key pressed)
        {
            // Percentages etc
            if (!keyConversion.ContainsKey(pressed))
            {
                // Keys with no digit mapping give an empty string so callers can append the result
                // without checking.
                return string.Empty;
            }

            // Success if reach here
            return keyConversion[pressed];
        }
    }
}
