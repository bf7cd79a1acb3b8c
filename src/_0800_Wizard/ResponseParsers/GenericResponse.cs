/*
 * Parses a reply with no nested sections, putting every named value into Details.
 */
using System;

namespace _0800_Wizard.ResponseParsers
{
    public class GenericResponse : ApiResponse
    {
        public GenericResponse()
        {
            this.SetDefaults();
            this.Details = new Utilities.SerializableDictionary<string, string>();
        }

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

            // Skips the call ApiResponse makes for the parameter name itself.
            if (!NextCDATAIsParamName)
            {
                // Only the first value for a name is kept, and later values under the same name
                // are dropped.
                if (!this.Details.ContainsKey(ParamName))
                {
                    this.Details.Add(ParamName, value);
                }
            }
        }
    }
}
