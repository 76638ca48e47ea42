/*
 * The branding strings of the data folder (General\branding.xml, root brandingstrings): the product
 * version that ESECSettingsManager reads, and names such as the engine's ServiceName.
 */
using System;
using System.Xml;

namespace CymeVio
{
    public class Branding
    {
        private XmlDocument xmlDoc;

        public Branding()
        {
            try
            {
                xmlDoc = new XmlDocument();
                xmlDoc.Load(Config.BrandingXml);
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Unable to load branding: " + x.Message);
            }
        }

        /// <summary>
        /// The text of the named branding string, or "" when it is missing.
        /// </summary>
        public string GetProperty(string propertyName)
        {
            try
            {
                XmlNode xmlNode = xmlDoc.SelectSingleNode("brandingstrings/" + propertyName);
                if (xmlNode == null) return "";
                return xmlNode.InnerText;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error getting branding string {0}: " + x.Message, propertyName);
                return "";
            }
        }
    }
}
