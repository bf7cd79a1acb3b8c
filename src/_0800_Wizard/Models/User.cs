/*
 * Holds a user's account state, created either as a logged-out placeholder or from an account
 * reply's id, CLI and balances.
 */
using System;
using _0800_Wizard.Utilities;

namespace _0800_Wizard.Models
{
    public class User
    {
        /// <summary>
        /// The placeholder puts a message in UserCLI and zero balances, converted the same way as
        /// real ones, so the display never shows an empty value.
        /// </summary>
        public User()
        {
            UserId = "0";
            UserCLI = "You are logged out.";
            BalanceAccruedTotal = Validator.ConvertToPounds("0");
            BalanceAccruedCurrent = Validator.ConvertToPounds("0");
            BalanceTotal = Validator.ConvertToPounds("0");

            IsLoggedIn = false;
            UserCanWithdraw = "0";
            PendingWithdrawal = "0";
        }

        public User(String userId, String userCLI, String balanceAccruedTotal, String balanceAccruedCurrent, String balanceTotal)
        {
            UserId = userId;
            UserCLI = userCLI;
            // Balances are stored as Validator.ConvertToPounds output, and setting the properties
            // directly skips that conversion.
            BalanceAccruedTotal = Validator.ConvertToPounds(balanceAccruedTotal);
            BalanceAccruedCurrent = Validator.ConvertToPounds(balanceAccruedCurrent);
            BalanceTotal = Validator.ConvertToPounds(balanceTotal);

            // Only this constructor sets IsLoggedIn to true. The withdrawal fields start at "0"
            // either way and change only through their setters.
            IsLoggedIn = true;
            UserCanWithdraw = "0";
            PendingWithdrawal = "0";
        }

        public String UserId { get; set; }
        public String UserCLI { get; set; }
        public String BalanceAccruedTotal { get; set; }
        public String BalanceAccruedCurrent { get; set; }
        public String BalanceTotal { get; set; }

        public Boolean IsLoggedIn { get; set; }
        public String UserCanWithdraw { get; set; }
        public String PendingWithdrawal { get; set; }
    }
}
