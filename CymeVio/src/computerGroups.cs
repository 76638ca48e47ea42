using System;
using System.Xml;
using Microsoft.Win32;
using LandetroLogging;
using System.IO;
using System.Globalization;

namespace CymeVio
{
    public class ComputerGroups
    {
        private static MutexClass mutex = null;
        private CultureInfo cultinf;

        private int m_currGroupIndex = 0;
        private double m_lastRead = 0;
        private bool m_havingMutex = false;
        private XmlDocument xmlDoc;
        private XmlNodeList groupNodes;
        private static object mutexLockObject = null;

        public ComputerGroups()
        {
            bool mutexHeld = false;
            bool cleanup = false;

            try
            {
                if (mutex == null)
                {
                    mutex = new MutexClass("Global\\ESEC_CRMI_ComputerGroupsClass");
                }
                if (mutexLockObject == null)
                {
                    mutexLockObject = new object();
                }

                cultinf = new CultureInfo("en-US", false);

                xmlDoc = new XmlDocument();
                mutex.WaitOne();
                lock (mutexLockObject)
                {
                    m_havingMutex = true;
                }
                mutexHeld = true;
                Load();
                mutex.ReleaseMutex();

                lock (mutexLockObject)
                {
                    m_havingMutex = false;
                }
            }
            finally
            {
                if (cleanup)
                {
                    lock (mutexLockObject)
                    {
                        if (mutexHeld)
                        {
                            mutex.ReleaseMutex();
                            m_havingMutex = false;
                        }
                    } // lock
                }
            }
        } // ComputerGroups


        /// <summary>
        /// Builds an XPath string literal for the specified value, quoting it safely.
        /// </summary>
        /// <param name="value">Value to quote</param>
        /// <returns>The XPath literal</returns>
        internal static string XPathLiteral(string value)
        {
            if (value == null)
            {
                value = "";
            }
            if (!value.Contains("\""))
            {
                return "\"" + value + "\"";
            }
            if (!value.Contains("'"))
            {
                return "'" + value + "'";
            }
            return "concat(\"" + value.Replace("\"", "\", '\"', \"") + "\")";
        } // XPathLiteral

        /// <summary>
        /// Returns the number of group nodes in the XMl file. If something nasty happens it returns 0.
        /// 
        /// </summary>
        /// <returns>The number of group nodes in the XMl file</returns>
        private int GroupNodesCount()
        {
            try
            {
                groupNodes = xmlDoc.SelectNodes("ESECConfiguration/Groups/Group");
                return groupNodes.Count;
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogError("Internal error occurred: " + exc.Message);
                return 0;
            }
        } // GroupNodesCount

        /// <summary>
        /// Returns the guid of the specified group name e.g. Exchange
        /// </summary>
        /// <param name="groupName">Group name e.g. "Exchange"</param>
        /// <returns>Returns the group GUID</returns>
        public string GroupNameExists(string groupName)
        {
            try
            {
                XmlNode groupNode = xmlDoc.SelectSingleNode("ESECConfiguration/Groups/Group[@groupName=" + XPathLiteral(groupName) + "]");
                if (groupNode == null)
                {
                    return "";
                }
                return groupNode.Attributes["groupGUID"].Value;
            }
            catch (Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Unable to determine whether group with name {0} exists: " + exc.Message, groupName);
                return "";
            }
        } // GroupNameExists

        /// <summary>
        /// Returns the name of the specified group ID e.g. {CD1EFAF5-24B3-444C-9417-19AEA6D318F4}
        /// </summary>
        /// <param name="groupGuid">Group ID (GUID) e.g. {CD1EFAF5-24B3-444C-9417-19AEA6D318F4}</param>
        /// <returns>Returns the group name, or "" if there is no such group</returns>
        public string GroupIdExists(string groupGuid)
        {
            try
            {
                XmlNode groupNode = xmlDoc.SelectSingleNode("ESECConfiguration/Groups/Group[@groupGUID=" + XPathLiteral(groupGuid) + "]");
                if (groupNode == null)
                {
                    return "";
                }
                return groupNode.Attributes["groupName"].Value;
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Unable to determine whether group with id {0} exists: " + exc.Message, groupGuid);
                return "";
            }
        } // GroupIdExists


        /// <summary>
        /// Adds a new group with the specified name.
        /// </summary>
        /// <param name="groupName">Group name e.g. "Exchange"</param>
        /// <returns>Returns 1 if operation was successful, otherwise -1.</returns>
        public int AddGroup(string groupName)
        {
            try
            {
                XmlElement groupEl = xmlDoc.CreateElement("Group");
                XmlAttribute attr = xmlDoc.CreateAttribute("groupGUID");
                attr.Value = Guid.NewGuid().ToString();
                groupEl.Attributes.Append(attr);

                attr = xmlDoc.CreateAttribute("groupName");
                attr.Value = groupName;
                groupEl.Attributes.Append(attr);

                xmlDoc.SelectSingleNode("ESECConfiguration/Groups").AppendChild(groupEl);

                return 1;
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Unable to add group {0}: " + exc.Message, groupName);
                return -1;
            }
        } // AddGroup

        /// <summary>
        /// Removes the specified group
        /// </summary>
        /// <param name="groupName">Group name e.g. "Exchange"</param>
        /// <returns>Returns 1 if operation was successful, otherwise -1.</returns>
        public int RemoveGroup(string groupName)
        {
            try
            {
                XmlNode groupNode = xmlDoc.SelectSingleNode("ESECConfiguration/Groups/Group[@groupName=" + XPathLiteral(groupName) + "]");
                groupNode.ParentNode.RemoveChild(groupNode);
                return 1;
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Error removing group {0}: " + exc.Message, groupName);
                return -1;
            }
        } // RemoveGroup


        /// <summary>
        /// Positions the internal index at the start of the group nodes 
        /// </summary>
        public bool MoveFirstGroup()
        {
            try
            {
                if (GroupNodesCount() < 1)
                {
                    return false;
                }
                m_currGroupIndex = 0;
                return true;
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Unable to get the first group: " + exc.Message);
                return false;
            }
        } // MoveFirstGroup

        /// <summary>
        /// Positions the internal index at the next group node
        /// </summary>
        /// <returns>True if next group moved successfully; false otherwise or if it was at the end</returns>
        public bool MoveNextGroup()
        {
            try
            {
                m_currGroupIndex++;
                if (m_currGroupIndex >= GroupNodesCount())
                {
                    return false;
                }
                return true;
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Unable to select the next group: " + exc.Message);
                return false;
            }
        } // MoveNextGroup

        /// <summary>
        /// Positions the internal index at the specified group node
        /// </summary>
        /// <param name="groupName">Group name e.g. "Exchange"</param>
        /// <returns>True if group moved successfully; false otherwise</returns>
        public bool MoveToGroup(string groupName)
        {
            try
            {
                for (int i = 0; i < GroupNodesCount(); i++)
                {
                    if (groupNodes[i].Attributes["groupName"].Value == groupName)
                    {
                        m_currGroupIndex = i;
                        return true;
                    }
                }
                return false;
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Unable to select the group {0}: " + exc.Message, groupName);
                return false;
            }
        } // MoveToGroup

        /// <summary>
        /// Returns a property of the group at the current internal index
        /// </summary>
        /// <param name="propertyName">Property to retrieve, e.g. "Checked" or "DefaultPolicy"</param>
        /// <returns>The property value</returns>
        public string GetProperty(string propertyName)
        {
            try
            {
                return groupNodes[m_currGroupIndex].Attributes[propertyName].Value;
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Unable to get property {0}: " + exc.Message, propertyName);
                return "";
            }
        } // GetProperty

        /// <summary>
        /// Sets a property of the group at the current internal index
        /// </summary>
        /// <param name="propertyName">Property name e.g. "DefaultPolicy"</param>
        /// <param name="propertyValue">Property value</param>
        public void SetProperty(string propertyName, string propertyValue)
        {
            try
            {
                XmlAttribute attrNode = groupNodes[m_currGroupIndex].Attributes[propertyName];
                if (attrNode == null)
                {
                    attrNode = xmlDoc.CreateAttribute(propertyName);
                    groupNodes[m_currGroupIndex].Attributes.Append(attrNode);
                }
                attrNode.Value = propertyValue;
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Unable to set property {0}: " + exc.Message, propertyName);
            }
        } // SetProperty

        /// <summary>
        /// Locks mutex and reloads from file if the file has been modified.
        /// Begin(), Commit(), Cancel() are mostly for multi-client support, ensuring that operations are atomic.
        /// Must always be used before write operations.
        /// </summary>
        public void Begin()
        {
            try
            {
                mutex.WaitOne();
                lock (mutexLockObject)
                {
                    m_havingMutex = true;
                }
                ReloadWithoutMutex();
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Internal error: " + exc.Message);
            }
        } // Begin

        /// <summary>
        /// Saves into file and releases mutex
        /// </summary>
        public bool Commit()
        {
            bool saved = false;
            try
            {
                lock (mutexLockObject)
                {
                    if (m_havingMutex)
                    {
                        saved = Save();
                        mutex.ReleaseMutex();
                        m_havingMutex = false;
                    }
                }
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Internal error: " + exc.Message);
                lock (mutexLockObject)
                {
                    if (m_havingMutex)
                    {
                        mutex.ReleaseMutex();
                        m_havingMutex = false;
                    }
                }
            }
            return saved;
        } // Commit

        /// <summary>
        /// Releases mutex
        /// </summary>
        public void Cancel()
        {
            try
            {
                lock (mutexLockObject)
                {
                    if (m_havingMutex)
                    {
                        // drop the changes made since Begin
                        Load();
                        mutex.ReleaseMutex();
                        m_havingMutex = false;
                    }
                }
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Internal error: " + exc.Message);
                lock (mutexLockObject)
                {
                    if (m_havingMutex)
                    {
                        mutex.ReleaseMutex();
                        m_havingMutex = false;
                    }
                }
            }
        } // Cancel

        /// <summary>
        /// Reloads the xml file WITHOUT taking the mutex. Use internally only.
        /// </summary>
        private void ReloadWithoutMutex()
        {
            try
            {
                FileInfo computerGroupXmlFileInfo = new FileInfo(Config.ComputerGroupsXml);
                if (m_lastRead < computerGroupXmlFileInfo.LastWriteTime.ToOADate())
                {
                    Load();
                }
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("Error refreshing Xml: " + e.Message);
            }
        } // ReloadWithoutMutex

        /// <summary>
        /// Loads the xml file from disk
        /// </summary>
        private void Load()
        {
            try
            {
                xmlDoc.Load(Config.ComputerGroupsXml);
                m_lastRead = DateTime.Now.ToOADate();
                groupNodes = xmlDoc.SelectNodes("ESECConfiguration/Groups/Group");	// all groups of the new load
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Unable to load xml file: " + exc.Message);
            }
        } // Load

        /// <summary>
        /// Saves the xml file to disk
        /// </summary>
        private bool Save()
        {
            try
            {
                xmlDoc.Save(Config.ComputerGroupsXml);
                return true;
            }
            catch (System.Exception exc)
            {
                LANDETROLog.LogEntry(LANDETROLogType.Error, "Error while saving xml: " + exc.Message);
                return false;
            }
        } // Save
    
    } // ComputerGroups class
}
