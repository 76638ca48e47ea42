/*
 * Loads the access-code XML file once, when the object is built, and answers description lookups
 * by matching each AccessCode element's id attribute against the given string. If loading fails,
 * the error is logged and the document stays empty, so every later lookup returns an empty string.
 */
using System;
using System.Xml;

namespace CymeVio
{
    public class AccessCodes
    {
        private XmlDocument xmlDoc;

        public AccessCodes()
        {
            try
            {
                xmlDoc = new XmlDocument();
                xmlDoc.Load(Config.AccessCodesXml);
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error in access codes constructor: {0}", ex.Message);
            }
        }

        public string GetAccessCodeDescription(string bitPosition)
        {
            try
            {
                XmlNode node = null;
                // Scans in document order and stops at the first match. The comparison is exact
                // and case-sensitive, so "3" does not match "03".
                foreach (XmlNode candidate in xmlDoc.SelectNodes("ESECConfiguration/AccessCodes/AccessCode"))
                {
                    if (candidate.Attributes["id"] != null && candidate.Attributes["id"].Value == bitPosition)
                    {
                        node = candidate;
                        break;
                    }
                }
                if (node != null && node.Attributes["description"] != null)
                    return node.Attributes["description"].Value;
                // An empty string covers both cases: no matching id, or a match that has no
                // description attribute.
                return "";
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error getting access code description for bit position {0}: {1}", bitPosition.ToString(), ex.Message);
                return "";
            }
        }
    }
}
