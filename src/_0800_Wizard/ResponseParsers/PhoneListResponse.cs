/*
 * Parses a reply in which username may repeat, gathering every username value in order into
 * Usernames and keeping the first value of any other name in Details.
 */
using System;
using System.Collections.Generic;

namespace _0800_Wizard.ResponseParsers
{
    public class PhoneListResponse : ApiResponse
    {

        public PhoneListResponse()
        {
            this.SetDefaults();
            this.Details = new Utilities.SerializableDictionary<string, string>();
            this.Usernames = new List<string>();
        }

        public List<String> Usernames { get; set; }

        public override void HandleStartElement(String name)
        {
            // No elements with params to worry about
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
                // Usernames keeps duplicates and reply order, unlike Details, which keeps only the
                // first value per name.
                if (ParamName == "username")
                {
                    Usernames.Add(value);
                }
                else if (!this.Details.ContainsKey(ParamName))
                {
                    this.Details.Add(ParamName, value);
                }
            }
        }
    }
}
