using System;
using System.Linq;
using System.Xml;
using System.IO;

namespace CymeVio.Settings
{
    //-------------------------------------------------------------------------
    // Class: Users
    //-------------------------------------------------------------------------
    public class Users
    {
        private double m_lastRead;
        private XmlDocument m_xmlDoc;
        protected int m_indexOfUserNodes;
        protected XmlNodeList m_userNodeList;
        private System.Globalization.CultureInfo cultinf;

        //***********************************************************************
        // ctor.
        //***********************************************************************
        public Users()
        {
            try
            {
                m_xmlDoc = new XmlDocument();
                m_xmlDoc.XmlResolver = null;
                Load();
                cultinf = new System.Globalization.CultureInfo("en-US");
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Information, "Internal error occurred: " + ex.Message);
            }
        }

        //***********************************************************************
        // Returns number of users in the xml file.
        // 0 is returned if no users found.
        //***********************************************************************
        public int UserNodesCount()
        {
            try
            {
                m_userNodeList = m_xmlDoc.SelectNodes("ESECConfiguration/Users/User");

                return m_userNodeList.Count;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error getting user nodes count: " + ex.Message);
                return 0;
            }
        }

        //***********************************************************************
        // Moves to the first user
        // If there are no users, false is returned.
        //***********************************************************************
        public bool MoveFirstUser()
        {
            try
            {
                if (UserNodesCount() < 1)
                {
                    return false;
                }

                m_indexOfUserNodes = 0;

                return true;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Unable to select the first user: " + ex.Message);
                return false;
            }
        }

        //***********************************************************************
        // Moves to the next user.
        // If Move not successful, false is returned.
        //***********************************************************************
        public bool MoveNextUser()
        {
            try
            {
                if ((++m_indexOfUserNodes) >= UserNodesCount())
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Unable to select the next user: " + ex.Message);
                return false;
            }
        }

        //***********************************************************************
        // Moves to the specified user.
        // Setting the 2. parameter to true means that the user param is a user name
        // Setting the 2. parameter to false, uses GUID number searching
        //***********************************************************************
        public bool MoveToUser(string user, bool userNameUsed)
        {
            try
            {
                for (int index = 0; index < UserNodesCount(); index++)
                {
                    string compareItem;
                    if (userNameUsed)
                    {
                        compareItem = m_userNodeList[index].SelectSingleNode("General").Attributes["name"].Value;
                    }
                    else
                    {
                        compareItem = m_userNodeList[index].SelectSingleNode("General").Attributes["id"].Value;
                    }

                    if (compareItem == user)
                    {
                        m_indexOfUserNodes = index;
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Unable to move to the user with {0} {1}: " + ex.Message, userNameUsed ? "name" : "id", user);
                return false;
            }
        }

        //***********************************************************************
        // Sets the setting of the specified sectionName.
        // If PropertyName is null, this denotes an element (no attribute)
        //***********************************************************************
        public void SetUserProperty(string sectionName, string propertyName, string propertyValue)
        {
            try
            {
                //check if the index is still in range
                if (m_indexOfUserNodes >= UserNodesCount())
                {
                    return;
                }

                if (m_userNodeList[m_indexOfUserNodes].SelectSingleNode(sectionName) == null)
                {
                    //add node
                    XmlElement sectionNode = m_xmlDoc.CreateElement(sectionName);
                    m_userNodeList[m_indexOfUserNodes].AppendChild(sectionNode);
                }

                if (propertyName == null)
                {
                    m_userNodeList[m_indexOfUserNodes].SelectSingleNode(sectionName).InnerText = propertyValue;
                }
                else
                {
                    XmlAttribute currentAttribute = m_userNodeList[m_indexOfUserNodes].SelectSingleNode(sectionName).Attributes[propertyName];
                    if (currentAttribute == null)
                    {
                        currentAttribute = m_xmlDoc.CreateAttribute(propertyName);
                        m_userNodeList[m_indexOfUserNodes].SelectSingleNode(sectionName).Attributes.Append(currentAttribute);
                    }

                    currentAttribute.Value = propertyValue;

                    if (sectionName == "General" && propertyName == "name")
                    {
                        currentAttribute = m_userNodeList[m_indexOfUserNodes].SelectSingleNode(sectionName).Attributes["nameString"];

                        if (currentAttribute == null)
                        {
                            currentAttribute = m_xmlDoc.CreateAttribute("nameString");
                            m_userNodeList[m_indexOfUserNodes].SelectSingleNode(sectionName).Attributes.Append(currentAttribute);
                        }

                        currentAttribute.Value = propertyValue.ToLower();
                    }
                }
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error setting user property: " + ex.Message);
            }
        }

        //***********************************************************************
        // Gets the setting from the specified sectionName.
        // If PropertyName is null, this denotes an element(no attribute) and not an attribute
        // If no section or settings specified, a empty string is returned
        //***********************************************************************
        public string GetUserProperty(string sectionName, string propertyName)
        {
            try
            {
                //check if the index is still in range
                if (m_indexOfUserNodes >= UserNodesCount())
                {
                    return "";
                }

                if (m_userNodeList[m_indexOfUserNodes] == null)
                {
                    return "";
                }

                if (m_userNodeList[m_indexOfUserNodes].SelectSingleNode(sectionName) == null)
                {
                    return "";
                }

                XmlNode currentNode;
                if (propertyName == null)
                {
                    currentNode = m_userNodeList[m_indexOfUserNodes].SelectSingleNode(sectionName);
                }
                else
                {
                    currentNode = m_userNodeList[m_indexOfUserNodes].SelectSingleNode(sectionName).Attributes[propertyName];
                }

                if (currentNode == null)
                {
                    return "";
                }

                return currentNode.InnerText;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error getting property from user: " + ex.Message);
                return "";
            }
        }

        //***********************************************************************
        // Determines whether the specified user exists.
        // Setting the 2. parameter to true means that the user param is a user name
        // Setting the 2. parameter to false, uses GUID number searching
        // If user found, the GUID number of the user is returned
        // If user not found, then "" is returned
        //***********************************************************************
        public string UserExists(string user, bool userNameUsed)
        {
            try
            {
                XmlNode generalNode;
                if (userNameUsed)
                {
                    generalNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/Users/User/General[@nameString=" + ToXPathLiteral(user.ToLower()) + "]");
                }
                else
                {
                    generalNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/Users/User/General[@id=" + ToXPathLiteral(user) + "]");
                }

                if (generalNode != null)
                {
                    return generalNode.Attributes["id"].Value;
                }

                return "";
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error determining whether user exists: " + ex.Message);
                return "";
            }
        }

        //***********************************************************************
        // Adds a new user to the list of users with default settings.
        // The number of users are incremented and the user index is set at this
        // user.
        //***********************************************************************
        public bool AddNewUser(string userName)
        {
            try
            {
                Utils oUtils = new Utils();

                XmlElement user = m_xmlDoc.CreateElement("User");

                XmlElement sec = m_xmlDoc.CreateElement("General");

                XmlAttribute attr = m_xmlDoc.CreateAttribute("name");
                attr.Value = userName;
                sec.Attributes.Append(attr);

                attr = m_xmlDoc.CreateAttribute("id");
                attr.Value = oUtils.GenerateGUID();
                sec.Attributes.Append(attr);

                //this is used to do case insensitive comparisons when adding group
                attr = m_xmlDoc.CreateAttribute("nameString");
                attr.Value = userName.ToLower();
                sec.Attributes.Append(attr);

                user.AppendChild(sec);

                XmlNode usersNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/Users");
                usersNode.AppendChild(user);

                m_indexOfUserNodes = UserNodesCount() - 1;

                return true;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error adding new user {0}: " + ex.Message, userName);
                return false;
            }
        }

        //***********************************************************************
        // Removes the specified user.
        // Setting the 2. parameter to true means that the user param is a user name
        // Setting the 2. parameter to false, uses GUID number searching
        // Return true if successful
        //***********************************************************************
        public bool RemoveUser(string user, bool userNameUsed)
        {
            try
            {
                XmlNode generalNode;
                if (userNameUsed)
                {
                    generalNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/Users/User/General[@name=" + ToXPathLiteral(user) + "]");
                }
                else
                {
                    generalNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/Users/User/General[@id=" + ToXPathLiteral(user) + "]");
                }

                //obtain this user
                if (generalNode == null)
                {
                    return false;
                }

                generalNode.ParentNode.ParentNode.RemoveChild(generalNode.ParentNode);

                return true;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error removing user {0}: " + ex.Message, user);
                return false;
            }
        }

        //***********************************************************************
        // Builds an XPath string literal that is safe for any value
        //***********************************************************************
        private static string ToXPathLiteral(string value)
        {
            if (value == null) value = "";
            if (!value.Contains("\"")) return "\"" + value + "\"";
            if (!value.Contains("'")) return "'" + value + "'";
            return "concat(\"" + value.Replace("\"", "\", '\"', \"") + "\")";
        }

        //***********************************************************************
        // Reloads the xml configuration file if it was edited since the last read.
        //***********************************************************************
        public void Reload()
        {
            try
            {
                FileInfo fileInfo = new FileInfo(Config.UsersXml);

                //compare the write date of the file with the last time it was read
                if (m_lastRead < fileInfo.LastWriteTime.ToOADate())
                    Load();
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogError("Error refreshing Xml: " + ex.Message);
            }
        }

        //***********************************************************************
        // Loads new XML file contents
        //***********************************************************************
        private void Load()
        {
            try
            {
                m_xmlDoc.Load(Config.UsersXml);
                m_lastRead = DateTime.Now.ToOADate();
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Information, "Error loading xml file: " + ex.Message);
            }
        }

        //***********************************************************************
        // Saves an XML file
        //***********************************************************************
        public bool Save()
        {
            try
            {
                m_xmlDoc.Save(Config.UsersXml);

                return true;
            }
            catch (Exception ex)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.Information, "Error saving xml: " + ex.Message);
                return false;
            }
        }
    }
}
