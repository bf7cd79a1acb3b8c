/*
 * Parses an XML reply whose values sit in CDATA sections, pairing each value with the parameter
 * name read from the CDATA inside the preceding name element. ParseXML walks the nodes with an
 * XmlReader and fills the shared status, code, error, responseType and adURL fields. It also hands
 * every element start, element end and CDATA value to the subclass hooks, where subclasses keep
 * their own section state. Subclasses call SetDefaults from their constructors before parsing.
 * IsFinished and WasCancelled let a caller see how a parse ended.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows;
using _0800_Wizard.Utilities;

namespace _0800_Wizard.ResponseParsers
{
    public abstract class ApiResponse
    {
        /// <summary>
        /// Called for every element start, including the name element, after NextCDATAIsParamName
        /// has already been set for it.
        /// </summary>
        public abstract void HandleStartElement(String name);
        /// <summary>
        /// Called for parameter names as well as values. For a name it runs while
        /// NextCDATAIsParamName is still true, which is how overrides tell the two apart.
        /// </summary>
        public abstract void HandleCDATA(String value);

        /* Properties */
        public Boolean IsError { get; set; }
        public String Status { get; set; }
        public String Error { get; set; }
        public String Code { get; set; }
        public String ResponseType { get; set; }
        public String AdvertURL { get; set; }
        public Boolean WasCancelled { get; set; }
        public Boolean IsFinished { get; set; }
        public SerializableDictionary<String, String> Details { get; set; }

        /* Internals */
        protected Boolean NextCDATAIsParamName { get; set; }
        /// <summary>
        /// Holds the latest name read and stays in force until the next name element, so every
        /// value CDATA until then is filed under it.
        /// </summary>
        protected String ParamName { get; set; }

        /* The Good Stuff */
        public void ParseXML(string xml)
        {
            try
            {
                using (XmlReader xmlReader = XmlReader.Create(new StringReader(xml)))
                {
                    while (xmlReader.Read())
                    {
                        // Checked before each node. Returning here skips the IsFinished
                        // assignment, so a cancelled parse ends with IsFinished still false.
                        if (WasCancelled)
                        {
                            return;
                        }

                        switch (xmlReader.NodeType)
                        {

                            case XmlNodeType.Element:

                                if (xmlReader.Name.Equals("name"))
                                {
                                    NextCDATAIsParamName = true;
                                }

                                HandleStartElement(xmlReader.Name);
                                break;

                            case XmlNodeType.CDATA:

                                if (NextCDATAIsParamName)
                                {
                                    ParamName = xmlReader.Value;
                                    HandleCDATA(xmlReader.Value);
                                    NextCDATAIsParamName = false;
                                }
                                else
                                {
                                    // Known names set the shared fields and are still passed to
                                    // HandleCDATA below, so subclasses may record them too, for
                                    // example in Details.
                                    switch (ParamName)
                                    {
                                        case "status":
                                            Status = xmlReader.Value;
                                            // Any status other than exactly OK, compared
                                            // case-sensitively, marks an error, and a later OK
                                            // does not clear it.
                                            if (!Status.Equals("OK"))
                                            {
                                                IsError = true;
                                            }
                                            break;

                                        case "code":
                                            Code = xmlReader.Value;
                                            break;

                                        case "error":
                                            Error = xmlReader.Value;
                                            break;

                                        case "responseType":
                                            ResponseType = xmlReader.Value;
                                            break;

                                        case "adURL":
                                            AdvertURL = xmlReader.Value;
                                            break;
                                    }

                                    HandleCDATA(xmlReader.Value);
                                }
                                break;

                            case XmlNodeType.EndElement:
                                HandleEndElement(xmlReader.Name);
                                break;
                        }
                    }
                }
            }
            catch (XmlException xe)
            {
                // A malformed reply is turned into an ERROR status with the ERRXML code.
                HandleXMLException(xe);
            }
            // Reached after a full read or a caught XmlException, but not after cancellation.
            // Other exception types propagate and leave this false.
            IsFinished = true;
        }

        /* Non-XML */

        public void CancelTask()
        {
            // Only sets a flag, and the parse stops at its next node.
            this.WasCancelled = true;
        }

        /* Virtuals */
        public virtual void HandleEndElement(String name)
        {
            // No default implementation
        }

        public virtual void HandleXMLException(XmlException xe)
        {
            // Overwrites whatever status and code were parsed before the malformed point.
            IsError = true;
            Status = "ERROR";
            Code = "ERRXML";
            Error = xe.Message;
        }

        /// <summary>
        /// Must run before parsing. It gives ParamName a non-null start for the subclasses' section
        /// checks and creates an empty Details.
        /// </summary>
        protected void SetDefaults()
        {
            IsError = false;
            Status = String.Empty;
            Error = String.Empty;
            Code = String.Empty;
            ResponseType = String.Empty;
            AdvertURL = String.Empty;
            NextCDATAIsParamName = false;
            ParamName = String.Empty;
            WasCancelled = false;
            IsFinished = false;
            Details = new SerializableDictionary<String, String>();
        }
    }
}
