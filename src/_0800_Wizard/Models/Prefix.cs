using System;
using System.Globalization;

namespace _0800_Wizard.Models
{
    public class Prefix : IComparable<Prefix>
    {
        public Prefix() { }

        public Prefix(String code, String rate)
        {
            Code = code;
            Rate = rate;
        }

        public String Code { get; set; }
        public String Rate { get; set; }

        /// <summary>
        /// Rate as a Decimal, absolute value, culture invariant
        /// </summary>
        public Decimal DecimalRate()
        {
            if (Rate != null)
            {
                // A Rate that is not a number throws a FormatException here. Negative rates from
                // the service become positive, so "-2.5" gives 2.5.
                return Math.Abs(Decimal.Parse(Rate, CultureInfo.InvariantCulture));
            }
            return 0;
        }

        /// <summary>
        /// Display rates to 1 decimal place to a String
        /// </summary>
        /// <returns></returns>
        public String RoundedRate()
        {
            Decimal rate = DecimalRate();
            // Decimal.Round rounds halves to even by default, so 2.25 gives 2.2 and 2.35 gives
            // 2.4.
            rate = Math.Round(rate, 1);
            // ToString with no culture argument uses the current culture, so the decimal separator
            // can differ from the invariant input.
            return rate.ToString();
        }

        public int CompareTo(Prefix other)
        {
            // Ordering and equality both compare parsed rates, so "2.0" and "2" are equal.
            if (this.DecimalRate() < other.DecimalRate())
            {
                return -1;
            }
            else
            {
                return this.DecimalRate() == other.DecimalRate() ? 0 : 1;
            }
        }
    }
}
