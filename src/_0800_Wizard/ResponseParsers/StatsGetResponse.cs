/*
 * Parses a statistics reply whose userValidation, userStats and prefixes sections fill a
 * UserValidation, a UserStats and a Prefix list, while values outside those sections go to
 * Details. The current section is chosen when a struct opens right after one of those names and is
 * dropped at the next struct close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using _0800_Wizard.Models;
using _0800_Wizard.Utilities;

namespace _0800_Wizard.ResponseParsers
{
    public class StatsGetResponse : ApiResponse
    {
        public StatsGetResponse()
        {
            this.SetDefaults();
            this.UserValidation = new UserValidation();
            this.UserStats = new UserStats();
            this.Prefixes = new List<Prefix>();
            // Stamped when the object is built, not when ParseXML runs.
            this.RequestTime = DateTime.Now;
        }

        public DateTime RequestTime { get; set; }
        public UserValidation UserValidation { get; set; }
        public UserStats UserStats { get; set; }
        public List<Prefix> Prefixes { get; set; }

        /// <summary>
        /// Sorts Prefixes in place by absolute parsed rate and reports the highest. For example,
        /// rates 1.2, -3.46 and 2 sort as 1.2, 2, 3.46, which gives "3.5 ppm" after rounding to one
        /// place.
        /// </summary>
        public String BestRate()
        {
            if (Prefixes == null || Prefixes.Count == 0)
            {
                return "0 ppm";
            }
            Prefixes.Sort();
            return Prefixes.Last().RoundedRate()+ " ppm";
        }

        /* Internals */
        private String[] sections = { "userValidation", "userStats", "prefixes" };
        private String sectionName = String.Empty;
        
        #region implemented abstract members of ApiResponse

        public override void HandleStartElement(String name)
        {
            // Nesting only goes 2 layers deep here
            if (name.Equals("struct"))
            {
                if (sections.Any(ParamName.Equals))
                {
                    sectionName = this.ParamName;
                }
            }
        }

        public override void HandleEndElement(String name)
        {
            if (name.Equals("struct"))
            {
                // Any closing struct ends the section, so each section relies on holding only flat
                // name and value pairs.
                sectionName = String.Empty;
            }
        }

        public override void HandleCDATA(String value)
        {
            // Dunno why we need this, but we do
            if (value == null)
            {
                value = String.Empty;
            }

            if (!NextCDATAIsParamName)
            {
                switch (sectionName)
                {
                    case "prefixes":
                        // Each prefix's name is its code and its value is its rate, so name 0800
                        // with value 2.5 becomes Prefix("0800", "2.5"). Repeated names are all
                        // added.
                        this.Prefixes.Add(new Prefix(ParamName, value));
                        break;

                    case "userValidation":
                        ModifyUserValidation(ParamName, value);
                        break;

                    case "userStats":
                        ModifyUserStats(ParamName, value);
                        break;

                    default:
                        if (!this.Details.ContainsKey(ParamName))
                        {
                            this.Details.Add(ParamName, value);
                        }
                        break;
                }
            }
        }

        #endregion

        /// <summary>
        /// Only validated and callToValidate are read. Other names in this section are dropped, not
        /// put in Details.
        /// </summary>
        private void ModifyUserValidation(String name, String value)
        {
            switch (name)
            {
                case "validated":
                    this.UserValidation.Validated = value;
                    break;

                case "callToValidate":
                    this.UserValidation.CallToValidate = value;
                    break;
            }
        }

        /// <summary>
        /// Maps accrueTotal, calls and duration onto UserStats. Other names in this section are
        /// dropped.
        /// </summary>
        private void ModifyUserStats(String name, String value)
        {
            switch (name)
            {
                case "accrueTotal":
                    this.UserStats.AccrueTotal = value;
                    break;

                case "calls":
                    this.UserStats.CallsTotal = value;
                    break;

                case "duration":
                    this.UserStats.DurationTotal = value;
                    break;
            }
        }
    }
}
