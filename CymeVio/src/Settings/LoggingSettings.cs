/*
 * Keeps the logging settings XML in memory and reads or writes the text and attributes of its
 * single ESECConfiguration/Logging element. Load caches that element in mainNode, which both
 * accessors use. Edits stay in memory until Save writes the file. Reload loads the file again when
 * it is newer than the last load, discarding unsaved edits.
 */
using System;
using System.Xml;
using System.IO;

namespace CymeVio.Settings
{
    public class LoggingSettings
    {
        private XmlDocument xmlDoc;
        /// <summary>
        /// The Logging element of the current load. It is null if the element is missing or the
        /// first load failed; the accessors then log an error and return an empty string or change
        /// nothing.
        /// </summary>
        private XmlNode mainNode;

        /// <summary>
        /// Local time of the last successful load as an OA date, which Reload compares with the
        /// file's write time.
        /// </summary>
        private double lastRead;

        #region Constructor

        public LoggingSettings()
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

        #endregion


        public string GetLoggingProperty(string propertyName)
        {
            try
            {
                // A null or empty name selects the element's own text instead of an attribute.
                if (propertyName == null || propertyName == "")
                {
                    return mainNode.InnerText;
                }

                if (mainNode.Attributes[propertyName] == null) return "";

                return mainNode.Attributes[propertyName].Value;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error getting property {0}: " + x.Message, propertyName);
                return "";
            }
        }

        public void SetLoggingProperty(string propertyName, string propertyValue)
        {
            try
            {
                if (propertyName == null || propertyName == "")
                {
                    mainNode.InnerText = propertyValue;
                }
                else
                {
                    // Missing attributes are created, so any name can be written; existing ones
                    // are overwritten.
                    if (mainNode.Attributes[propertyName] == null)
                    {
                        XmlAttribute xAttr = xmlDoc.CreateAttribute(propertyName);
                        xAttr.Value = propertyValue;
                        mainNode.Attributes.Append(xAttr);
                    }
                    else
                        mainNode.Attributes[propertyName].Value = propertyValue;
                }
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error setting property {0}: " + x.Message, propertyName);
            }
        }

        /// <summary>
        /// Reload xml document if it's being changed.
        /// </summary>
        public void Reload()
        {
            try
            {
                FileInfo fi = new FileInfo(Config.LoggingSettingsXml);
                // Both values are local OA dates. A Save also updates the file time, so the next
                // Reload loads again what was just saved.
                if (lastRead < fi.LastWriteTime.ToOADate())
                    Load();
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error refreshing Xml: " + x.Message);
            }
        }

        /// <summary>
        /// Used to refresh Xml document
        /// </summary>
        private void Load()
        {
            try
            {
                xmlDoc.Load(Config.LoggingSettingsXml);
                lastRead = DateTime.Now.ToOADate();
                // mainNode is reselected after each load because a new load removes the previous
                // nodes from the document.
                mainNode = xmlDoc.SelectSingleNode("ESECConfiguration/Logging");
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.LogError, "Unable to load xml: " + x.Message);
            }
        }

        /// <summary>
        /// Used to save all the changes made in the logging settings xml file.
        /// </summary>
        /// <returns></returns>
        public bool Save()
        {
            try
            {
                xmlDoc.Save(Config.LoggingSettingsXml);
                return true;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.LogError, "Error saving xml: " + x.Message);
                return false;
            }
        }
    }
}
