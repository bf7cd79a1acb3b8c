/*
 * Collects the apps listed in a reply's add and update sections into AppsList, tracking struct
 * nesting to know which section the current values belong to. Values outside any section go to
 * Details, and the delete section is read but kept nowhere.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using _0800_Wizard.Models;
using System.Windows;
using _0800_Wizard.Utilities;

namespace _0800_Wizard.ResponseParsers
{
    public class AppsGetResponse : ApiResponse
    {
        public AppsGetResponse()
        {
            this.SetDefaults();
            this.AppsList = new List<WizardApp>();
        }

        public List<WizardApp> AppsList { get; set; }

        /// <summary>
        /// Tracks struct nesting depth. With the root struct at depth 1, a section struct at 2 and
        /// an app struct at 3, closing an app returns to 2 and keeps the section, while closing the
        /// section returns to 1 and clears it.
        /// </summary>
        private int structCount = 0;
        private String[] sections = { "add", "update", "delete" };
        private String sectionName = String.Empty;

        private String displayName = String.Empty;
        private String iconPath = String.Empty;

        public override void HandleStartElement(String name)
        {
            if (name.Equals("struct"))
            {
                structCount++;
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
                structCount--;
                if (1 == structCount)
                {
                    sectionName = String.Empty;
                }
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
                if ("add" == sectionName || "update" == sectionName)
                {
                    if ("name" == ParamName)
                    {
                        displayName = value;
                        return;
                    }
                    if ("iconPath" == ParamName)
                    {
                        iconPath = value;
                        return;
                    }
                    // An app is built when its appStoreURL arrives, so its name and iconPath must
                    // come earlier in the same struct.
                    if ("appStoreURL" == ParamName)
                    {
                        this.AppsList.Add(new WizardApp(displayName, iconPath, value));
                        return;
                    }
                }
                else if ("delete" != sectionName)
                {
                    // The first value wins for a repeated name.
                    if (!this.Details.ContainsKey(ParamName))
                    {
                        this.Details.Add(ParamName, value);
                    }
                }
            }
        }
    }
}
