/*
 * Loads the help topics XML once at construction and returns the text of a named element under the
 * HelpTopics root.
 */
using System;
using System.Xml;

namespace CymeVio
{
    public class HelpTopics
    {
        private XmlDocument xmlDoc;

        public HelpTopics()
        {
            try
            {
                xmlDoc = new XmlDocument();
                Load();
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Internal error occurred: " + x.Message);
            }
        }

        public string GetText(string nodeName)
        {
            try
            {
                // nodeName is appended to the XPath, so a nested path such as "A/B" also works. A
                // missing node, or an expression that fails to parse, gives an empty string.
                XmlNode xmlNode = xmlDoc.SelectSingleNode("HelpTopics/" + nodeName);
                if (xmlNode == null) return "";
                return xmlNode.InnerText;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error getting node text for node {0}: " + x.Message, nodeName);
                return "";
            }
        }

        private void Load()
        {
            try
            {
                // There is no reload; a failed load leaves the document empty, so every later
                // GetText returns an empty string.
                xmlDoc.Load(Config.HelpTopicsXml);
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.LogError, "Unable to load xml: " + x.Message);
            }
        }
    }
}
