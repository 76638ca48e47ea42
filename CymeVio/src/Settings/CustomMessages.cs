/*
 * Reads and edits the attributes and text of child elements under ESECConfiguration/CustomMessages
 * in the XML file at Config.CustomMessagesXml. The constructor loads the file once. Reload loads
 * it again only when the file has been written since the last successful load, and Save writes the
 * in-memory document back. Every method catches and logs its own exceptions, so getters return ""
 * and setters change nothing on failure, for example when the CustomMessages element is absent and
 * mainNode is null.
 */
using System;
using System.Xml;
using System.IO;
using GfiLogging;

namespace CymeVio.Settings
{
    public class CustomMessages
    {
        XmlDocument xmlDoc;
        XmlNode mainNode;

        /// <summary>
        /// Local time of the last successful Load as an OLE Automation date. It stays 0 until a
        /// load succeeds, so Reload keeps retrying while the file exists.
        /// </summary>
        double lastRead;

        public CustomMessages()
        {
            try
            {
                xmlDoc = new XmlDocument();
                Load();
            }
            catch (Exception ex)
            {
                GFILog.LogError("Internal error occurred: " + ex.Message);
            }
        }
        public String GetProperty(String nodeName, String propertyName)
        {
            try
            {
                XmlNode node;
                // nodeName is evaluated as an XPath expression relative to mainNode, so it may
                // select a nested or filtered element.
                node = mainNode.SelectSingleNode(nodeName);

                if (node == null) return "";
                // A missing element and a missing attribute both yield "", the same as an
                // attribute whose value is empty.
                if (node.Attributes[propertyName] == null) return "";

                return node.Attributes[propertyName].Value;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error getting property {0} for node {1}: " + ex.Message, propertyName, nodeName);
                return "";
            }
        }
        public String GetText(String nodeName)
        {
            try
            {
                XmlNode node;
                node = mainNode.SelectSingleNode(nodeName);

                if (node == null) return "";

                return node.InnerText;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error getting node text for node {0}: " + ex.Message, nodeName);
                return "";
            }
        }
        public void SetProperty(String nodeName, String propertyName, String propertyValue)
        {
            try
            {
                XmlNode node;
                node = mainNode.SelectSingleNode(nodeName);

                if (node == null)
                {
                    // The same nodeName becomes a new element's name, so it must be a plain
                    // element name here; a path such as "a/b" throws in CreateElement and is only
                    // logged.
                    node = xmlDoc.CreateElement(nodeName);
                    mainNode.AppendChild(node);
                }

                XmlAttribute xmlAttr = node.Attributes[propertyName];

                if (xmlAttr == null)
                {
                    xmlAttr = xmlDoc.CreateAttribute(propertyName);
                    node.Attributes.Append(xmlAttr);
                }
                // Overwrites any existing value; the change stays in memory until Save.
                xmlAttr.Value = propertyValue;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error setting property {0} for node {1}: " + ex.Message, propertyName, nodeName);
            }
        }
        public void SetText(String nodeName, String innerText)
        {
            try
            {
                XmlNode node;
                node = mainNode.SelectSingleNode(nodeName);

                if (node == null)
                {
                    node = xmlDoc.CreateElement(nodeName);
                    mainNode.AppendChild(node);
                }
                node.InnerText = innerText;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error setting inner text for node {0}: " + ex.Message, nodeName);
            }

        }
        public void Reload()
        {
            try
            {
                FileInfo info = new FileInfo(Config.CustomMessagesXml);

                // Both sides are local OA dates. For example, a load at 10:00 and a file write at
                // 10:05 give a file time greater than lastRead, so Load runs and discards any
                // unsaved edits.
                if (lastRead < info.LastWriteTime.ToOADate())
                    Load();
            }
            catch(Exception ex) 
            {
                GFILog.LogError("Error refreshing Xml: " + ex.Message);
            }
        }

        private void Load()
        {
            try
            {
                // If this throws, mainNode and lastRead keep their previous values.
                xmlDoc.Load(Config.CustomMessagesXml);
                mainNode = xmlDoc.SelectSingleNode("ESECConfiguration/CustomMessages");

                //record the time the the file was last read
                lastRead = DateTime.Now.ToOADate();
            }
            catch(Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Unable to load xml: " + ex.Message);
            }
        }
        public bool Save()
        {
            try
            {
                // Writes the whole document, including content outside CustomMessages.
                xmlDoc.Save(Config.CustomMessagesXml);

                return true;
            }
            catch(Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Error saving xml: " + ex.Message);

                return false;
            }
        }
    }
}
