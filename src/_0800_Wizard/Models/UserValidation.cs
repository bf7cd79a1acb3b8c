/*
 * Holds the validation fields read from a stats reply.
 */
using System;

namespace _0800_Wizard.Models
{
    public class UserValidation
    {
        public String UserCLI { get; set; }
        public String Validated { get; set; }
        public String CallToValidate { get; set; }

        /// <summary>
        /// Only the exact string "1" counts, so null or any other text gives false.
        /// </summary>
        public Boolean IsValidated()
        {
            return "1" == this.Validated;
        }
    }
}
