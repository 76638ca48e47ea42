/*
 * The database settings of the data folder (toolcfg_dbconfig.xml). The whole file is kept encrypted,
 * with the key that ESECSettingsManager uses for it, so an imported file is what this class reads.
 * Each value is a child element of Settings/Configuration[@section="Database"] (Server, Database,
 * User, Pass and the maintenance values). Changes stay in memory until Save, which reads the file
 * again and writes only this instance's changes into it, so values that another instance stored in
 * the meantime are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace CymeVio
{
    public class DatabaseSettings
    {
        private const string sectionPath = "Settings/Configuration[@section=\"Database\"]";
        private XmlDocument xmlDoc;
        private Dictionary<string, string> changes = new Dictionary<string, string>();

        public DatabaseSettings()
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

        /// <summary>
        /// The text of the named value, or "" when it is missing.
        /// </summary>
        public string GetProperty(string propertyName)
        {
            try
            {
                XmlNode xmlNode = xmlDoc.SelectSingleNode(sectionPath + "/" + propertyName);
                if (xmlNode == null) return "";
                return xmlNode.InnerText;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error getting database property {0}: " + x.Message, propertyName);
                return "";
            }
        }

        /// <summary>
        /// Sets the named value, adding its element when it is missing. False when the file holds no
        /// database section.
        /// </summary>
        public bool SetProperty(string propertyName, string propertyValue)
        {
            try
            {
                XmlNode sectionNode = xmlDoc.SelectSingleNode(sectionPath);
                XmlNode xmlNode = sectionNode.SelectSingleNode(propertyName);
                if (xmlNode == null)
                {
                    xmlNode = sectionNode.AppendChild(xmlDoc.CreateElement(propertyName));
                }
                xmlNode.InnerText = propertyValue;
                changes[propertyName] = propertyValue;
                return true;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error setting database property {0}: " + x.Message, propertyName);
                return false;
            }
        }

        /// <summary>
        /// Writes this instance's changes into the stored settings, encrypted.
        /// </summary>
        public bool Save()
        {
            try
            {
                Load();
                foreach (KeyValuePair<string, string> change in new List<KeyValuePair<string, string>>(changes))
                {
                    SetProperty(change.Key, change.Value);
                }
                changes.Clear();
                Utils utils = new Utils();
                File.WriteAllText(Config.DatabaseSettingsXml, utils.EncryptStr("ENCRYPTION_KEY_PLACEHOLDER", xmlDoc.OuterXml));
                return true;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Unable to save database settings: " + x.Message);
                return false;
            }
        }

        private void Load()
        {
            try
            {
                Utils utils = new Utils();
                xmlDoc.LoadXml(utils.DecryptStr("ENCRYPTION_KEY_PLACEHOLDER", File.ReadAllText(Config.DatabaseSettingsXml)));
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Unable to load database settings: " + x.Message);
            }
        }
    }
}
