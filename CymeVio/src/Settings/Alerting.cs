using System;
using System.Collections.Generic;
using System.Xml;

namespace CymeVio.Settings
{
    public class Alerting
    {
        private double m_lastRead;
        private XmlDocument m_xmlDoc;
        private XmlNode rootNode;
        
        #region codefor index and node manage
        /// <summary>
        /// Indices for nodes and sub nodes
        /// </summary>
        protected int m_nIndexOfMailServer;

        /// <summary>
        /// The EmailServers/Server nodes
        /// </summary>
        protected XmlNodeList mailSeverNodes;

        /// <summary>
        /// ID to be assigned to newly created node
        /// </summary>
        protected long nextId;

        /// <summary>
        /// Indexes for nodes
        /// </summary>
        protected int indexOfDigestAlertType;

        /// <summary>
        /// The ActivityDigestReport/Alert nodes
        /// </summary>
        protected XmlNodeList digestAlertTypes;
        #endregion

        /// <summary>
        /// Loads the xml document and sets our member for the root node
        /// </summary>
        public Alerting()
        {
            try
            {
                m_xmlDoc = new XmlDocument();
                Load();
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Internal, "Internal error occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets the current mail server count
        /// </summary>
        /// <returns>mail server count on success, 0 on failure</returns>
        public int MailServersCount()
        {
            try
            {
                mailSeverNodes = rootNode.SelectNodes("EmailServers/Server");
                return mailSeverNodes.Count;
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Internal error occurred: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Gets the value of the passed in property
        /// </summary>
        /// <param name="propertyName">name of the property to get</param>
        /// <returns>property value on sucess and empty string on failure</returns>
        public string GetProperty(string propertyName)
        {
            string _returnString = "";

            try
            {
                if (rootNode == null)
                    return _returnString;

                XmlNode xmlNode = rootNode.SelectSingleNode(propertyName);

                if (xmlNode == null)
                    return _returnString;
                else
                    _returnString = xmlNode.InnerText;
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Internal error occurred: " + ex.Message);
            }

            return _returnString;
        }

        /// <summary>
        /// Sets the value for the passed in property
        /// </summary>
        /// <param name="propertyName">name of the property to set</param>
        /// <param name="propertyValue">value for the property to set</param>
        /// <returns>true on success, false on failure</returns>
        public bool SetProperty(string propertyName, string propertyValue)
        {
            bool _returnValue = true;

            try
            {
                if (rootNode == null) return false;

                XmlNode xmlNode = rootNode.SelectSingleNode(propertyName);

                if (xmlNode == null)
                {
                    xmlNode = m_xmlDoc.CreateElement(propertyName);
                    XmlCDataSection cdata = m_xmlDoc.CreateCDataSection("");
                    xmlNode.AppendChild(cdata);
                    rootNode.AppendChild(xmlNode);
                }

                if (xmlNode.ChildNodes.Count == 0)	// an element left empty
                    xmlNode.AppendChild(m_xmlDoc.CreateCDataSection(""));
                xmlNode.ChildNodes[0].InnerText = propertyValue;
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error setting node property: " + ex.Message);
                _returnValue = false;
                return _returnValue;
            }

            return _returnValue;
        }

        /// <summary>
        /// Adds a new mail server node to the XML file
        /// </summary>
        /// <returns>id of node added on success, -1 of failure</returns>
        public long AddMailServer()
        {
            long _returnValue = 0;

            try
            {
                XmlNode newNode = null;
                XmlAttribute newIDAttribute = null;

                XmlNode xmlNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/Configuration[@Section=\"AlertingOptions\"]/EmailServers");

                newNode = m_xmlDoc.CreateElement("Server");

                newIDAttribute = m_xmlDoc.CreateAttribute("id");
                newIDAttribute.InnerText = Convert.ToString(nextId++);
                newNode.Attributes.Append(newIDAttribute);
                xmlNode.AppendChild(newNode);
                
                xmlNode.Attributes["nextid"].InnerText = Convert.ToString(nextId);

                m_nIndexOfMailServer = MailServersCount() - 1;

                _returnValue = nextId - 1;
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error adding sub node: " + ex.Message);
                _returnValue = -1;
            }

            return _returnValue;
        }

        /// <summary>
        /// Removes the current mail server node from the bunch
        /// </summary>
        /// <returns>true on success, false on failure</returns>
        public bool RemoveMailServer()
        {
            try
            {
                if (mailSeverNodes[m_nIndexOfMailServer] == null)
                    return false;

                mailSeverNodes[m_nIndexOfMailServer].ParentNode.RemoveChild(mailSeverNodes[m_nIndexOfMailServer]);
                return true;
            }


            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error removing sub node: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Moves to, and returns the id of the first mail server node
        /// </summary>
        /// <returns>id on success, -1 on failure</returns>
        public long MoveFirstMailServer()
        {
            try
            {
                // No mail server defined
                if (MailServersCount() < 1)
                    return -1;

                m_nIndexOfMailServer = 0;

                return Convert.ToInt64(mailSeverNodes[m_nIndexOfMailServer].Attributes["id"].Value);
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error moving to first mail server node: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Moves to, and returns the id of the next mail server node
        /// </summary>
        /// <returns>id on success, -1 on failure</returns>
        public long MoveNextMailServer()
        {
            try
            {
                if (++m_nIndexOfMailServer >= MailServersCount())
                    return -1;

                return Convert.ToInt64(mailSeverNodes[m_nIndexOfMailServer].Attributes["id"].Value);
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error moving to next mail server node: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Moves to mail server node with the specified ID
        /// </summary>
        /// <param name="id">id of mail server node to move to</param>
        /// <returns>true on success, false on failure</returns>
        public bool MoveToMailServer(long id)
        {
            try
            {
                for (int i = 0; i < MailServersCount(); i++)
                {
                    if (Convert.ToInt64(mailSeverNodes[i].Attributes["id"].Value) == id)
                    {
                        m_nIndexOfMailServer = i;
                        return true;
                    }
                }

                return false;
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error moving to mail server {0}: " + ex.Message, id.ToString());
                return false;
            }
        }

        /// <summary>
        /// Gets a child element value for the current mail server node
        /// </summary>
        /// <param name="name">Name of the element whose value we are retrieving</param>
        /// <returns>Value of the element, empty string on failure</returns>
        public string GetMailServerProperty(string name)
        {
            try
            {
                XmlNode xmlNode = mailSeverNodes[m_nIndexOfMailServer].SelectSingleNode(name);

                if (xmlNode == null)
                    return "";
                return xmlNode.InnerText;
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error getting mail server property: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Sets a child element value for the current mail server node
        /// If the element doesn't exist, it is created, then set
        /// </summary>
        /// <param name="name">Name of the element whose value we are setting</param>
        /// <param name="strValue">Value that we will set</param>
        public void SetMailServerProperty(string name, string strValue)
        {
            try
            {
                if (mailSeverNodes[m_nIndexOfMailServer] == null)
                    return;

                XmlNode xmlNode = mailSeverNodes[m_nIndexOfMailServer].SelectSingleNode(name);

                if (xmlNode == null)
                {
                    xmlNode = m_xmlDoc.CreateElement(name);
                    XmlCDataSection cdata = m_xmlDoc.CreateCDataSection("");
                    xmlNode.AppendChild(cdata);
                    mailSeverNodes[m_nIndexOfMailServer].AppendChild(xmlNode);
                }

                if (xmlNode.ChildNodes.Count == 0)	// an element left empty
                    xmlNode.AppendChild(m_xmlDoc.CreateCDataSection(""));
                xmlNode.ChildNodes[0].InnerText = strValue;
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error setting mail server property: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets an attribute value for the digest nodes
        /// </summary>
        /// <param name="name">Name of the attribute whose value we are retrieving</param>
        /// <returns>Value of the attribute, empty string on failure</returns>
        public string GetActivityDigestProperty(string name)
        {
            try
            {
                XmlNode xmlNode = rootNode.SelectSingleNode("ActivityDigestReport");

                if (xmlNode == null)
                    return "";

                return xmlNode.Attributes[name].Value;
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error getting activity digest property: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Sets an attribute value for the digest node
        /// </summary>
        /// <param name="name">Name of the attribute whose value we are setting</param>
        /// <param name="value">Value that we will set</param>
        public void SetActivityDigestProperty(string name, string value)
        {
            try
            {
                XmlNode node = rootNode.SelectSingleNode("ActivityDigestReport");
                if (node == null)
                {
                    node = m_xmlDoc.CreateElement("ActivityDigestReport");
                    rootNode.AppendChild(node);
                }

                XmlAttribute attribute = node.Attributes[name];
                if (attribute == null)
                {
                    attribute = m_xmlDoc.CreateAttribute(name);
                    node.Attributes.Append(attribute);
                }

                attribute.Value = value;
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error getting activity digest property: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets the current alert type count
        /// </summary>
        /// <returns>alert type count on success, 0 on failure</returns>
        public int DigestAlertTypesCount()
        {
            try
            {
                digestAlertTypes = rootNode.SelectNodes("ActivityDigestReport/Alert");
                return digestAlertTypes.Count;
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Internal error occurred: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Moves to the first digest alert type node
        /// </summary>
        /// <returns>true on success, false on failure</returns>
        public bool MoveFirstDigestAlertType()
        {
            try
            {
                // We have no nodes
                if (DigestAlertTypesCount() < 1)
                    return false;

                indexOfDigestAlertType = 0;

                return digestAlertTypes[indexOfDigestAlertType].Attributes["type"].Value != "";
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error moving to digest alert type: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Moves to the next digest alert type node
        /// </summary>
        /// <returns>true on success, false on failure</returns>
        public bool MoveNextDigestAlertType()
        {
            try
            {
                if (++indexOfDigestAlertType >= DigestAlertTypesCount())
                    return false;

                return digestAlertTypes[indexOfDigestAlertType].Attributes["type"].Value != "";
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error moving to next digest alert type: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gets an attribute value for the current digest alert type node
        /// </summary>
        /// <param name="name">Name of the attribute whose value we are retrieving</param>
        /// <returns>Value of the attribute, empty string on failure</returns>
        public string GetDigestAlertTypeAttribute(string name)
        {
            try
            {
                XmlNode xmlNode = digestAlertTypes[indexOfDigestAlertType].Attributes[name];

                if (xmlNode == null)
                    return "";

                return xmlNode.InnerText;
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error getting mail server property: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Sets an attribute value for the current digest alert type node
        /// </summary>
        /// <param name="name">Name of the attribute whose value we are setting</param>
        /// <param name="value">Value that we will set</param>
        public void SetDigestAlertTypeAttribute(string name, string value)
        {
            try
            {
                XmlNode node = digestAlertTypes[indexOfDigestAlertType];
                if (node == null)
                {
                    return;
                }

                XmlAttribute attribute = node.Attributes[name];
                if (attribute == null)
                {
                    attribute = m_xmlDoc.CreateAttribute(name);
                    node.Attributes.Append(attribute);
                }

                attribute.Value = value;
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error setting mail server property: " + ex.Message);
            }
        }

        /// <summary>
        /// Reloads the data from the xml file if the file is newer than our last file-reading
        /// </summary>
        public void Reload()
        {
            try
            {
                //grab a file info for our XML file
                System.IO.FileInfo fi = new System.IO.FileInfo(Config.AlertingXml);

                //if the xml file is newer than when we last read it
                if (m_lastRead < fi.LastWriteTime.ToOADate())
                    Load();
            }

            catch(Exception ex)
            {
                GfiLogging.GFILog.LogError("Error refreshing Xml: " + ex.Message);
            }

        }


        /// <summary>
        /// Loads the XML configuration file into member attribute m_xmlDoc
        /// </summary>
        private void Load()
        {
            try
            {
                m_xmlDoc.Load(Config.AlertingXml);
                m_lastRead = System.DateTime.Now.ToOADate();

                rootNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/Configuration[@Section=\"AlertingOptions\"]");

                XmlNode emailServers = m_xmlDoc.SelectSingleNode("ESECConfiguration/Configuration[@Section=\"AlertingOptions\"]/EmailServers");
                nextId = Convert.ToInt64(emailServers.Attributes["nextid"].InnerText);
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Internal, "Internal error occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the current state of the XML file
        /// </summary>
        /// <returns>true on success, false on failure</returns>
        public bool Save()
        {
            try
            {
                m_xmlDoc.Save(Config.AlertingXml);
                return true;
            }

            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Internal, "Error saving xml: " + ex.Message);
                return false;
            }
        }

    }

}
