/*
 * Holds one device-control policy as an in-memory XML document and offers cursor-style reading and
 * editing of it. The document is loaded from a file in the policies folder, named after the policy
 * GUID with its dashes removed. Callers first position a cursor, then act on it. SelectNode sets
 * m_currNode for node properties, ChildSubNodesCount fills `nodes` for the sub-node methods, and
 * UserNodesCount fills m_userNodeList, which the user, category, port and device methods index.
 * The current user's devices are cached in m_devicesList and rebuilt when deviceListModified is
 * set or the user changes. Edits stay in memory until Save, and most methods log any exception and
 * return a neutral value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using CymeVio.DeviceData;

namespace CymeVio
{
    public class PolicySettings
    {
        /// <summary>
        /// The whole policy document; every query here starts at ESECConfiguration/Policy or at a
        /// node taken from it.
        /// </summary>
        XmlDocument m_xmlDoc;
        /// <summary>
        /// Full path built in the constructor; LoadXml, Reload and Save all use it.
        /// </summary>
        string m_policyFile;
        string m_policyGuid;
        /// <summary>
        /// OLE Automation date of the last successful load; Reload compares it with the file's last
        /// write time.
        /// </summary>
        double m_lastRead;
        /// <summary>
        /// Cache of the current user's devices, filled only by UpdateDevicesList; the device
        /// getters return entries from here rather than reading the XML.
        /// </summary>
        List<PolicySettingsDeviceEntry> m_devicesList = new List<PolicySettingsDeviceEntry>();
        /// <summary>
        /// Node chosen by the last successful SelectNode; it stays null until then, and
        /// GetNodeProperty, SetNodeProperty and ChildSubNodesCount all work relative to it.
        /// </summary>
        XmlNode m_currNode;
        /// <summary>
        /// Position within `nodes`; AddSubNode and the MoveFirst/MoveNext sub-node methods set it,
        /// and the Get/Set/Has/Remove sub-node methods read it.
        /// </summary>
        protected Int32 m_nIndexOfSubNode;
        /// <summary>
        /// Result of the most recent ChildSubNodesCount query; it is null until that method has run
        /// once.
        /// </summary>
        protected XmlNodeList nodes;
        /// <summary>
        /// Cursor into m_userNodeList shared by all per-user methods; m_userNodeList itself is only
        /// refreshed by UserNodesCount.
        /// </summary>
        protected Int32 m_indexOfUserNodes;
        protected XmlNodeList m_userNodeList;
        /// <summary>
        /// Cursor into m_UserDeviceCategoryNodeList for the current user's categories.
        /// </summary>
        protected Int32 m_indexOfUserDeviceCategoryNodes;
        protected XmlNodeList m_UserDeviceCategoryNodeList;
        /// <summary>
        /// Cursor into m_UserPortNodeList for the current user's ports.
        /// </summary>
        protected Int32 m_indexOfUserPortNodes;
        protected XmlNodeList m_UserPortNodeList;
        /// <summary>
        /// Cursor into m_devicesList, moved by the device getters.
        /// </summary>
        protected Int32 m_indexOfUserDeviceNodes;
        /// <summary>
        /// Dirty flag for m_devicesList. The constructor, device edits, CopyPolicySettings and
        /// Reload set it, and only a successful UpdateDevicesList clears it.
        /// </summary>
        bool deviceListModified;
        /// <summary>
        /// Name attribute of the user whose devices are cached; when it differs from the current
        /// user, the cache is rebuilt.
        /// </summary>
        string lastDeviceUser;
        protected Boolean m_refreshXml;
        private System.Globalization.CultureInfo cultinf;
        /// <summary>
        /// Passed as the key argument to Utils.EncryptStr and Utils.DecryptStr when the recovery
        /// key attribute is written and read.
        /// </summary>
        private readonly string _key = "YOUR_ENCRYPTION_KEY";

        public PolicySettings(string policyGuid)
        {
            try
            {
                // A null GUID returns before the document is created, so later calls that touch
                // m_xmlDoc throw inside their own try blocks and return their failure values.
                if (policyGuid == null) return;
                // For example, "ab-12" becomes "ab12", and the path is Config.PoliciesFolder
                // followed directly by "ab12.xml", with no separator added here.
                string fileName = policyGuid.Replace("-", "");

                m_policyFile = Config.PoliciesFolder + fileName + ".xml";
                m_policyGuid = policyGuid;
                m_xmlDoc = new XmlDocument();
                cultinf = new System.Globalization.CultureInfo("en-US");
                LoadXml();
                // Marks the device cache stale so that the first device call builds it from the
                // loaded document.
                deviceListModified = true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.PolicyEditorError, "Error in constructor: " + e.Message);
            }
        }
        #region General settings

        /// <summary>
        /// Evaluates NodePath relative to m_currNode and keeps the node list in `nodes`, which is
        /// the list the sub-node methods index. If m_currNode is null the call throws, and the
        /// method logs and returns 0.
        /// </summary>
        public Int32 ChildSubNodesCount(string NodePath)
        {
            try
            {
                nodes = m_currNode.SelectNodes(NodePath);
                return nodes.Count;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Unable to determine sub nodes count: " + e.Message);
                return 0;
            }
        }
        /// <summary>
        /// Re-queries all User elements and replaces m_userNodeList. One of its callers
        /// (MoveFirstUser, MoveToUser, GetUserIndex, AddNewUser, Reload, CopyPolicySettings or this
        /// method directly) must run before any per-user method, because those only index the
        /// cached list.
        /// </summary>
        public Int32 UserNodesCount()
        {
            try
            {
                m_userNodeList = m_xmlDoc.SelectNodes("ESECConfiguration/Policy/Users/User");
                return m_userNodeList.Count;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Unable to determine user nodes count: " + e.Message);
                return 0;
            }
        }
        /// <summary>
        /// Refreshes m_UserDeviceCategoryNodeList from the current user's DeviceCategories/Category
        /// children; the category methods call it before indexing, so the list is never older than
        /// that call.
        /// </summary>
        public Int32 UserDeviceCategoriesNodesCount()
        {
            try
            {
                m_UserDeviceCategoryNodeList = m_userNodeList[m_indexOfUserNodes].SelectNodes("DeviceCategories/Category");
                return m_UserDeviceCategoryNodeList.Count;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Unable to determine device category nodes count for the current user: " + e.Message);
                return 0;
            }
        }
        /// <summary>
        /// Refreshes m_UserPortNodeList from the current user's Ports/Port children, in the same
        /// way as the category count.
        /// </summary>
        public Int32 UserPortNodesCount()
        {
            try
            {
                m_UserPortNodeList = m_userNodeList[m_indexOfUserNodes].SelectNodes("Ports/Port");
                return m_UserPortNodeList.Count;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Unable to determine port nodes count for the current user: " + e.Message);
                return 0;
            }
        }
        /// <summary>
        /// Returns -1 when there is no current user or the lookup throws. Otherwise it rebuilds the
        /// device cache if it is stale or belongs to another user, then returns the cache size.
        /// </summary>
        public Int32 UserDeviceNodesCount()
        {
            try
            {
                // The XmlNodeList indexer returns null for an index past the end, so this catches
                // a user cursor left beyond the list.
                if (m_userNodeList[m_indexOfUserNodes] == null) return -1;
                if (deviceListModified || lastDeviceUser != m_userNodeList[m_indexOfUserNodes].Attributes["name"].Value)
                {
                    UpdateDevicesList();
                }
                return m_devicesList.Count;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Unable to determine device nodes count for the current user: " + e.Message);
                return -1;
            }
        }
        /// <summary>
        /// Paths are relative to the Policy element: "" selects Policy itself, and
        /// "VolumeEncryption/Users" becomes "ESECConfiguration/Policy/VolumeEncryption/Users". When
        /// nothing matches, m_currNode keeps its previous node.
        /// </summary>
        public bool SelectNode(string path)
        {
            try
            {
                string xpath;
                if (path == "") xpath = "ESECConfiguration/Policy";
                else
                {
                    xpath = "ESECConfiguration/Policy/" + path;
                }

                XmlNode newNode = m_xmlDoc.SelectSingleNode(xpath);
                if (newNode == null) return false;
                m_currNode = newNode;
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error while selecting node {0} in xml: " + e.Message, path);
                return false;
            }
        }
        /// <summary>
        /// Returns null, not "", when no node is selected or the attribute is absent, so callers
        /// can tell a missing attribute from an empty one.
        /// </summary>
        public String GetNodeProperty(string propertyName)
        {
            try
            {
                if (m_currNode == null) return null;
                if (m_currNode.Attributes[propertyName] != null)
                {
                    return m_currNode.Attributes[propertyName].Value;
                }
                return null;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error getting node property: " + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Updates the attribute if it exists, or else creates and appends it; it returns false
        /// only when no node is selected or an exception is caught.
        /// </summary>
        public bool SetNodeProperty(string propertyName, string propertyValue)
        {
            try
            {
                if (m_currNode == null) return false;
                if (m_currNode.Attributes[propertyName] != null)
                {
                    m_currNode.Attributes[propertyName].Value = propertyValue;
                }
                else
                {
                    XmlAttribute newAttrib = m_xmlDoc.CreateAttribute(propertyName);
                    newAttrib.Value = propertyValue;
                    m_currNode.Attributes.Append(newAttrib);
                }
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error setting node property: " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// The parent path is resolved from Policy, but the index afterwards comes from
        /// ChildSubNodesCount, which counts subNodeName children of m_currNode. So the index lands
        /// on the new element only when m_currNode is that parent. Duplicate names are not checked.
        /// </summary>
        public bool AddSubNode(string parentNode, string subNodeName)
        {
            try
            {
                if (subNodeName == null) return false;
                string xpath = "ESECConfiguration/Policy";
                if (parentNode != "")
                    xpath += "/" + parentNode;
                if (m_xmlDoc.SelectSingleNode(xpath) == null) return false;

                XmlElement subNode = m_xmlDoc.CreateElement(subNodeName);
                XmlNode myNode = m_xmlDoc.SelectSingleNode(xpath);
                myNode.AppendChild(subNode);
                // For example, if the selected Users node already has 2 User children and a third
                // is appended, the count is 3 and the index becomes 2, which is the new element;
                // this call also refreshes `nodes`.
                m_nIndexOfSubNode = ChildSubNodesCount(subNodeName) - 1;

                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error adding subnode to the current node: " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Detaches the element the sub-node cursor points at; neither m_nIndexOfSubNode nor
        /// `nodes` is changed here.
        /// </summary>
        public bool RemoveSubNode()
        {
            try
            {
                if (nodes[m_nIndexOfSubNode] == null) return false;
                nodes[m_nIndexOfSubNode].ParentNode.RemoveChild(nodes[m_nIndexOfSubNode]);
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Unable to remove subnode from the current node: " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// The argument is evaluated relative to m_currNode and names the children to walk, for
        /// example "User" under a selected Users node; the list is re-queried into `nodes` and the
        /// cursor reset to 0.
        /// </summary>
        public bool MoveFirstSubNode(string parentPath)
        {
            try
            {
                if (ChildSubNodesCount(parentPath) < 1) return false;
                m_nIndexOfSubNode = 0;
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error moving to first subnode of the current node: " + e.Message);
                return false;
            }
        }
        public bool MoveNextSubNode(string parentPath)
        {
            try
            {
                // Pre-increments and then re-queries the children, so the comparison uses the
                // current count. When the method returns false, the index is left one past the
                // end.
                if (++m_nIndexOfSubNode >= ChildSubNodesCount(parentPath)) return false;
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error moving to the next subnode of the current node: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// With a null name it returns the element's text; otherwise it returns the named
        /// attribute's value (an attribute's InnerText is its value). A missing element or
        /// attribute, or an exception, yields "".
        /// </summary>
        public string GetSubNodeProperty(string name)
        {
            try
            {
                XmlNode node;
                if (name == null)
                {
                    node = nodes[m_nIndexOfSubNode];
                }
                else
                {
                    if (nodes[m_nIndexOfSubNode] == null) return "";
                    node = nodes[m_nIndexOfSubNode].Attributes[name];
                }
                if (node == null) return "";

                return node.InnerText;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error getting the subnode's property: " + e.Message);
                return "";
            }
        }
        /// <summary>
        /// Any exception, such as `nodes` still being null before the first enumeration, is treated
        /// as "not present".
        /// </summary>
        public Boolean HasSubnodeProperty(string name)
        {
            try
            {
                if (nodes[m_nIndexOfSubNode].Attributes[name] == null) return false;
                else return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// A null name replaces the element's text; otherwise the attribute is created if missing
        /// and then assigned. Failures are only logged, because the method returns nothing.
        /// </summary>
        public void SetSubNodeProperty(string name, string strValue)
        {
            try
            {
                if (nodes[m_nIndexOfSubNode] == null) return;

                if (name == null)
                {
                    nodes[m_nIndexOfSubNode].InnerText = strValue;
                }
                else
                {

                    XmlAttribute node = nodes[m_nIndexOfSubNode].Attributes[name];
                    if (node == null)
                    {
                        node = m_xmlDoc.CreateAttribute(name);
                        nodes[m_nIndexOfSubNode].Attributes.Append(node);
                    }
                    node.Value = strValue;
                }

            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error setting the subnode's property: " + e.Message);
            }
        }
        #endregion

        #region User Methods
        /// <summary>
        /// Refreshes the user list and resets the user cursor to the first User in document order;
        /// it returns false when there are no users.
        /// </summary>
        public bool MoveFirstUser()
        {
            try
            {
                if (UserNodesCount() < 1) return false;
                m_indexOfUserNodes = 0;
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Unable to move to the first user: " + e.Message);
                return false;
            }
        }
        public bool MoveNextUser()
        {
            try
            {
                // Same pre-increment pattern as MoveNextSubNode, with the user list re-queried on
                // each call.
                if (++m_indexOfUserNodes >= UserNodesCount()) return false;
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Unable to move to the next user: " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Compares the requested index with a freshly queried user count before moving the cursor.
        /// </summary>
        public bool MoveToUser(Int32 userIndex)
        {
            try
            {
                if (userIndex >= UserNodesCount()) return false;
                m_indexOfUserNodes = userIndex;
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Unable to move to the user with index {0}: " + e.Message, userIndex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Returns the document-order position of the first User whose name equals userName, -1
        /// when there is none, and -2 on an exception, such as a User without a name attribute. It
        /// refreshes m_userNodeList but does not move the user cursor.
        /// </summary>
        public Int32 GetUserIndex(string userName)
        {
            try
            {
                if (UserNodesCount() < 1) return -1;
                Int32 i = 0;
                foreach (XmlNode userNode in this.m_userNodeList)
                {
                    if (userNode.Attributes["name"].Value == userName)
                    {
                        return i;
                    }
                    i++;
                }
                return -1;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Unable to determine index for user {0}: " + e.Message, userName);
                return -2;
            }
        }
        /// <summary>
        /// A missing attribute throws inside the try, so both a missing and an empty value come
        /// back as ""; use HasUserProperty to tell them apart.
        /// </summary>
        public string GetUserProperty(string propertyName)
        {
            try
            {
                return m_userNodeList[m_indexOfUserNodes].Attributes[propertyName].Value;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Unable to get user property {0} for the current user: " + e.Message, propertyName);
                return "";
            }
        }

        public Boolean HasUserProperty(string propertyName)
        {
            try
            {
                if (m_userNodeList[m_indexOfUserNodes].Attributes[propertyName] == null) return false;
                else return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds the attribute to the current user when it is absent, or else overwrites its value.
        /// </summary>
        public void SetUserProperty(string propertyName, string propertyValue)
        {
            try
            {
                if (m_userNodeList[m_indexOfUserNodes].Attributes[propertyName] == null)
                {
                    XmlAttribute prop = m_xmlDoc.CreateAttribute(propertyName);
                    prop.Value = propertyValue;
                    m_userNodeList[m_indexOfUserNodes].Attributes.Append(prop);
                }
                else
                {
                    m_userNodeList[m_indexOfUserNodes].Attributes[propertyName].Value = propertyValue;
                }
                return;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Unable to get user property {0} for the current user: " + e.Message, propertyName);
            }
        }
        /// <summary>
        /// Rejects a duplicate name. The name is quoted by XPathLiteral so that names containing
        /// quotes still form a valid expression. If the Users container is missing, the append
        /// throws and the method returns false.
        /// </summary>
        public bool AddNewUser(string userName)
        {
            try
            {
                XmlNode check = m_xmlDoc.SelectSingleNode("ESECConfiguration/Policy/Users/User[@name=" + XPathLiteral(userName) + "]");
                if (check != null) return false;
                XmlElement newNode = m_xmlDoc.CreateElement("User");
                XmlAttribute newAttrib = m_xmlDoc.CreateAttribute("name");
                newAttrib.Value = userName;
                newNode.Attributes.Append(newAttrib);
                XmlNode myNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/Policy/Users");
                myNode.AppendChild(newNode);
                // The new element was appended last, so the refreshed count minus one puts the
                // user cursor on it; for example, 4 users after the append gives index 3.
                m_indexOfUserNodes = UserNodesCount() - 1;
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error while adding new user {0}: " + e.Message, userName);
                return false;
            }

        }
        /// <summary>
        /// Removes the first User with the given name; the cached user list and the user cursor are
        /// not touched here.
        /// </summary>
        public bool RemoveUser(string userName)
        {
            try
            {
                XmlNode target = m_xmlDoc.SelectSingleNode("ESECConfiguration/Policy/Users/User[@name=" + XPathLiteral(userName) + "]");
                if (target == null) return false;
                target.ParentNode.RemoveChild(target);
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Unable to remove user {0}: " + e.Message, userName);
                return false;
            }
        }
        #endregion

        #region DeviceCategories methods
        /// <summary>
        /// Re-queries the current user's categories and resets the category cursor; it returns
        /// false when the user has none.
        /// </summary>
        public bool MoveFirstUserDeviceCategory()
        {
            try
            {
                if (UserDeviceCategoriesNodesCount() < 1) return false;
                m_indexOfUserDeviceCategoryNodes = 0;
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Unable to move to the first device category of the current user: " + e.Message);
                return false;
            }
        }
        public bool MoveNextUserDeviceCategory()
        {
            try
            {
                // Pre-increments, then compares against a freshly queried category count; on false
                // the cursor is left past the end.
                if (++m_indexOfUserDeviceCategoryNodes >= UserDeviceCategoriesNodesCount()) return false;
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error moving to the next device category of the current user: " + e.Message);
                return false;
            }
        }
        public bool MoveToUserDeviceCategory(Int32 deviceCategoryIndex)
        {
            try
            {
                // The fresh count also refreshes m_UserDeviceCategoryNodeList before the cursor is
                // moved.
                if (deviceCategoryIndex >= UserDeviceCategoriesNodesCount()) return false;
                m_indexOfUserDeviceCategoryNodes = deviceCategoryIndex;
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error moving to the  device category with index {0} of the current user: " + e.Message, deviceCategoryIndex.ToString());
                return false;
            }
        }
        /// <summary>
        /// The bound check re-queries the categories, so the list indexed below belongs to the
        /// current user. A null name sets the element text; otherwise the attribute is created or
        /// updated.
        /// </summary>
        public void SetUserDeviceCategoryProperty(string propertyName, string propertyValue)
        {
            try
            {
                if (m_indexOfUserDeviceCategoryNodes >= UserDeviceCategoriesNodesCount()) return;
                if (m_UserDeviceCategoryNodeList[m_indexOfUserDeviceCategoryNodes] == null) return;
                if (propertyName == null)
                {
                    m_UserDeviceCategoryNodeList[m_indexOfUserDeviceCategoryNodes].InnerText = propertyValue;
                }
                else
                {
                    XmlAttribute deviceCategoryNode = m_UserDeviceCategoryNodeList[m_indexOfUserDeviceCategoryNodes].Attributes[propertyName];
                    if (deviceCategoryNode == null)
                    {
                        deviceCategoryNode = m_xmlDoc.CreateAttribute(propertyName);
                        m_UserDeviceCategoryNodeList[m_indexOfUserDeviceCategoryNodes].Attributes.Append(deviceCategoryNode);
                    }
                    deviceCategoryNode.Value = propertyValue;
                }
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error while setting device category property of the current user: " + e.Message);
            }
        }
        /// <summary>
        /// Mirrors GetSubNodeProperty for the current category: a null name gives the element text,
        /// a name gives the attribute value, and anything missing gives "".
        /// </summary>
        public string GetUserDeviceCategoryProperty(string propertyName)
        {
            try
            {
                if (m_indexOfUserDeviceCategoryNodes >= UserDeviceCategoriesNodesCount()) return "";
                if (m_UserDeviceCategoryNodeList[m_indexOfUserDeviceCategoryNodes] == null) return "";

                XmlNode deviceCategoryNode;
                if (propertyName == null)
                {
                    deviceCategoryNode = m_UserDeviceCategoryNodeList[m_indexOfUserDeviceCategoryNodes];
                }
                else
                {
                    deviceCategoryNode = m_UserDeviceCategoryNodeList[m_indexOfUserDeviceCategoryNodes].Attributes[propertyName];
                }
                if (deviceCategoryNode == null) return "";
                return deviceCategoryNode.InnerText;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error getting device category property of the current user: " + e.Message);
                return "";
            }
        }
        /// <summary>
        /// Returns false on a duplicate id. It creates the DeviceCategories container on first use,
        /// appends a Category with the id, and moves the category cursor to it, since it is the
        /// last Category child.
        /// </summary>
        public bool AddNewUserDeviceCategory(string categoryId)
        {
            try
            {
                if (m_userNodeList[m_indexOfUserNodes] == null) return false;
                XmlNode check = m_userNodeList[m_indexOfUserNodes].SelectSingleNode("DeviceCategories/Category[@id=" + XPathLiteral(categoryId) + "]");
                if (check != null) return false;
                XmlNode deviceCategories = m_userNodeList[m_indexOfUserNodes].SelectSingleNode("DeviceCategories");
                if (deviceCategories == null)
                {
                    deviceCategories = m_xmlDoc.CreateElement("DeviceCategories");
                    m_userNodeList[m_indexOfUserNodes].AppendChild(deviceCategories);
                }
                XmlElement newNode = m_xmlDoc.CreateElement("Category");
                XmlAttribute newAttrib = m_xmlDoc.CreateAttribute("id");
                newAttrib.Value = categoryId;
                newNode.Attributes.Append(newAttrib);
                m_userNodeList[m_indexOfUserNodes].SelectSingleNode("DeviceCategories").AppendChild(newNode);
                m_indexOfUserDeviceCategoryNodes = UserDeviceCategoriesNodesCount() - 1;
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Unable to add new device category {0} for the current user : " + e.Message, categoryId);
                return false;
            }

        }
        /// <summary>
        /// Deletes the first Category with a matching id from the current user; the category cursor
        /// is left unchanged.
        /// </summary>
        public bool RemoveUserDeviceCategory(string categoryId)
        {
            try
            {
                if (m_userNodeList[m_indexOfUserNodes] == null) return false;
                XmlNode target = m_userNodeList[m_indexOfUserNodes].SelectSingleNode("DeviceCategories/Category[@id=" + XPathLiteral(categoryId) + "]");
                if (target == null) return false;
                target.ParentNode.RemoveChild(target);
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Unable to remove device category {0} of the current user: " + e.Message, categoryId);
                return false;
            }
        }
        #endregion

        #region Ports methods
        /// <summary>
        /// Re-queries the current user's ports and resets the port cursor; it returns false when
        /// there are none.
        /// </summary>
        public bool MoveFirstUserPort()
        {
            try
            {
                if (UserPortNodesCount() < 1) return false;
                m_indexOfUserPortNodes = 0;
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error moving to first port node of the current user: " + e.Message);
                return false;
            }
        }
        public bool MoveNextUserPort()
        {
            try
            {
                // Same pre-increment pattern as the category cursor, applied to ports.
                if (++m_indexOfUserPortNodes >= UserPortNodesCount()) return false;
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error moving to the next port node of the current user: " + e.Message);
                return false;
            }
        }
        public bool MoveToUserPort(Int32 portIndex)
        {
            try
            {
                if (portIndex >= UserPortNodesCount()) return false;
                m_indexOfUserPortNodes = portIndex;
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error moving to the port {0} of the current user: " + e.Message, portIndex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Checks the port cursor against a fresh query, then writes either the element text (null
        /// name) or a created-or-updated attribute.
        /// </summary>
        public void SetUserPortProperty(string propertyName, string propertyValue)
        {
            try
            {
                if (m_indexOfUserPortNodes >= UserPortNodesCount()) return;
                if (m_UserPortNodeList[m_indexOfUserPortNodes] == null) return;
                if (propertyName == null)
                {
                    m_UserPortNodeList[m_indexOfUserPortNodes].InnerText = propertyValue;
                }
                else
                {
                    XmlAttribute PortNode = m_UserPortNodeList[m_indexOfUserPortNodes].Attributes[propertyName];
                    if (PortNode == null)
                    {
                        PortNode = m_xmlDoc.CreateAttribute(propertyName);
                        m_UserPortNodeList[m_indexOfUserPortNodes].Attributes.Append(PortNode);
                    }
                    PortNode.Value = propertyValue;
                }
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error setting port property of the current user: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the current port's text or attribute value, or "" when the port or attribute is
        /// missing.
        /// </summary>
        public string GetUserPortProperty(string propertyName)
        {
            try
            {
                if (m_indexOfUserPortNodes >= UserPortNodesCount()) return "";
                if (m_UserPortNodeList[m_indexOfUserPortNodes] == null) return "";

                XmlNode PortNode;
                if (propertyName == null)
                {
                    PortNode = m_UserPortNodeList[m_indexOfUserPortNodes];
                }
                else
                {
                    PortNode = m_UserPortNodeList[m_indexOfUserPortNodes].Attributes[propertyName];
                }
                if (PortNode == null) return "";
                return PortNode.InnerText;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error getting port property of the current user: " + e.Message);
                return "";
            }
        }
        /// <summary>
        /// Port ids are unique per user. The Ports container is created on demand, and the port
        /// cursor ends on the new, last Port.
        /// </summary>
        public bool AddNewUserPort(string portId)
        {
            try
            {
                if (m_userNodeList[m_indexOfUserNodes] == null) return false;
                XmlNode check = m_userNodeList[m_indexOfUserNodes].SelectSingleNode("Ports/Port[@id=" + XPathLiteral(portId) + "]");
                if (check != null) return false;
                XmlNode Ports = m_userNodeList[m_indexOfUserNodes].SelectSingleNode("Ports");
                if (Ports == null)
                {
                    Ports = m_xmlDoc.CreateElement("Ports");
                    m_userNodeList[m_indexOfUserNodes].AppendChild(Ports);
                }
                XmlElement newNode = m_xmlDoc.CreateElement("Port");
                XmlAttribute newAttrib = m_xmlDoc.CreateAttribute("id");
                newAttrib.Value = portId;
                newNode.Attributes.Append(newAttrib);
                m_userNodeList[m_indexOfUserNodes].SelectSingleNode("Ports").AppendChild(newNode);
                m_indexOfUserPortNodes = UserPortNodesCount() - 1;
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error adding new port {0} to the current user: " + e.Message, portId);
                return false;
            }
        }
        /// <summary>
        /// Removes the matching Port element; the port cursor is not adjusted.
        /// </summary>
        public bool RemoveUserPort(string portId)
        {
            try
            {
                if (m_userNodeList[m_indexOfUserNodes] == null) return false;
                XmlNode targetPort = m_userNodeList[m_indexOfUserNodes].SelectSingleNode("Ports/Port[@id=" + XPathLiteral(portId) + "]");
                if (targetPort == null) return false;
                targetPort.ParentNode.RemoveChild(targetPort);
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error removing port {0} from the current user: " + e.Message, portId);
                return false;
            }
        }
        #endregion

        #region Device methods
        /// <summary>
        /// Rebuilds the cache when it is stale or belongs to another user, then returns the first
        /// cached entry. Changing the returned entry does not change the XML; use UpdateUserDevice
        /// for that.
        /// </summary>
        public PolicySettingsDeviceEntry GetFirstUserDevice()
        {
            try
            {
                if (deviceListModified || lastDeviceUser != m_userNodeList[m_indexOfUserNodes].Attributes["name"].Value)
                {
                    UpdateDevicesList();
                }
                if (m_devicesList.Count < 1) return null;
                m_indexOfUserDeviceNodes = 0;
                return m_devicesList[0];
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error retreiving the first device of the current user: " + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Advances the device cursor over the cache; it returns null past the end, and the cursor
        /// stays past the end.
        /// </summary>
        public PolicySettingsDeviceEntry GetNextUserDevice()
        {
            try
            {
                if (deviceListModified || lastDeviceUser != m_userNodeList[m_indexOfUserNodes].Attributes["name"].Value)
                {
                    UpdateDevicesList();
                }
                if (++m_indexOfUserDeviceNodes >= m_devicesList.Count) return null;
                return m_devicesList[m_indexOfUserDeviceNodes];
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error getting the next device of the current user: " + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Moves the device cursor to deviceIndex after the same staleness check; an index at or
        /// beyond the count returns null.
        /// </summary>
        public PolicySettingsDeviceEntry GetUserDevice(Int32 deviceIndex)
        {
            try
            {
                if (deviceListModified || lastDeviceUser != m_userNodeList[m_indexOfUserNodes].Attributes["name"].Value)
                {
                    UpdateDevicesList();
                }
                if (deviceIndex >= m_devicesList.Count) return null;
                m_indexOfUserDeviceNodes = deviceIndex;
                return m_devicesList[m_indexOfUserDeviceNodes];
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error moving to the device {0} of the current user: " + e.Message, deviceIndex.ToString());
                return null;
            }
        }
        /// <summary>
        /// Both predicates must match the same Device of the current user. The method returns that
        /// device's id attribute, or "" when there is no match or an error occurs.
        /// </summary>
        public String DeviceExists(string vendorId, string originalId)
        {
            try
            {
                if (m_userNodeList[m_indexOfUserNodes] == null) return "";
                XmlNode target = m_userNodeList[m_indexOfUserNodes].SelectSingleNode("Devices/Device[@vendorID="
                    + XPathLiteral(vendorId) + "][@originalDeviceID=" + XPathLiteral(originalId) + "]");
                if (target != null)
                {
                    return target.Attributes["id"].Value;
                }
                return "";
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.PolicyEditorError, "Error determining whether device exists: " + e.Message);
                return "";
            }
        }
        /// <summary>
        /// Looks for a Device with this id under the current user only; other users' devices are
        /// not searched.
        /// </summary>
        public bool DeviceExists(string deviceId)
        {
            try
            {
                if (m_userNodeList[m_indexOfUserNodes] == null) return false;
                XmlNode target = m_userNodeList[m_indexOfUserNodes].SelectSingleNode("Devices/Device[@id=" + XPathLiteral(deviceId) + "]");
                if (target != null)
                {
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.PolicyEditorError, "Error determining whether device {0} exists: " + e.Message, deviceId);
                return false;
            }
        }
        /// <summary>
        /// Rejects a device id already present for the current user and creates the Devices
        /// container on first use. The numeric properties are written with ToString, and
        /// UpdateDevicesList reads them back with int.Parse, so the two must stay in step.
        /// </summary>
        public bool AddNewUserDevice(PolicySettingsDeviceEntry device)
        {
            try
            {
                if (m_userNodeList[m_indexOfUserNodes] == null) return false;
                XmlNode check = m_userNodeList[m_indexOfUserNodes].SelectSingleNode("Devices/Device[@id="
                    + XPathLiteral(device.DeviceId) + "]");
                if (check != null) return false;
                XmlNode devices = m_userNodeList[m_indexOfUserNodes].SelectSingleNode("Devices");
                if (devices == null)
                {
                    devices = m_xmlDoc.CreateElement("Devices");
                    m_userNodeList[m_indexOfUserNodes].AppendChild(devices);
                }
                XmlElement newNode = m_xmlDoc.CreateElement("Device");
                XmlAttribute newAttrib = m_xmlDoc.CreateAttribute("id");
                newAttrib.Value = device.DeviceId;
                newNode.Attributes.Append(newAttrib);
                newAttrib = m_xmlDoc.CreateAttribute("priority");
                newAttrib.Value = device.Priority.ToString();
                newNode.Attributes.Append(newAttrib);
                newAttrib = m_xmlDoc.CreateAttribute("description");
                newAttrib.Value = device.DeviceDescr;
                newNode.Attributes.Append(newAttrib);
                newAttrib = m_xmlDoc.CreateAttribute("vendorID");
                newAttrib.Value = device.VendorId;
                newNode.Attributes.Append(newAttrib);
                newAttrib = m_xmlDoc.CreateAttribute("originalDeviceID");
                newAttrib.Value = device.OriginalDeviceId;
                newNode.Attributes.Append(newAttrib);
                newAttrib = m_xmlDoc.CreateAttribute("serial");
                newAttrib.Value = device.Serial;
                newNode.Attributes.Append(newAttrib);
                newAttrib = m_xmlDoc.CreateAttribute("hardwareID");
                newAttrib.Value = device.HardwareId;
                newNode.Attributes.Append(newAttrib);
                newAttrib = m_xmlDoc.CreateAttribute("deviceCategory");
                newAttrib.Value = device.DeviceCategory.ToString();
                newNode.Attributes.Append(newAttrib);
                newAttrib = m_xmlDoc.CreateAttribute("readAccess");
                newAttrib.Value = device.ReadAccess.ToString();
                newNode.Attributes.Append(newAttrib);
                newAttrib = m_xmlDoc.CreateAttribute("writeAccess");
                newAttrib.Value = device.WriteAccess.ToString();
                newNode.Attributes.Append(newAttrib);

                // Each ';'-separated piece becomes a Port child: "2;5" gives two Port elements,
                // and an empty string gives one empty Port element.
                string[] portArray = device.DevicePorts.Split(";".ToCharArray());
                foreach (string portId in portArray)
                {
                    XmlElement portNode = m_xmlDoc.CreateElement("Port");
                    portNode.InnerText = portId;
                    newNode.AppendChild(portNode);
                }

                m_userNodeList[m_indexOfUserNodes].SelectSingleNode("Devices").AppendChild(newNode);
                // The cache no longer matches the XML, so the next device call rebuilds it.
                deviceListModified = true;
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error adding new device {0} to the current user " + e.Message, device.DeviceId);
                return false;
            }

        }
        /// <summary>
        /// Finds the device by both id and serial and rewrites only priority, readAccess and
        /// writeAccess. If any of these attributes is absent, the assignment throws and the method
        /// returns false.
        /// </summary>
        public bool UpdateUserDevice(PolicySettingsDeviceEntry device)
        {
            try
            {
                if (m_userNodeList[m_indexOfUserNodes] == null) return false;
                XmlNode targetDevice = m_userNodeList[m_indexOfUserNodes].SelectSingleNode("Devices/Device[@id="
                    + XPathLiteral(device.DeviceId) + " and @serial=" + XPathLiteral(device.Serial) + "]");

                if (targetDevice == null)
                {
                    GfiLogging.GFILog.LogError("Device {0} does not exist!", device.DeviceId);
                    return false;
                }
                targetDevice.Attributes["priority"].Value = device.Priority.ToString();
                targetDevice.Attributes["readAccess"].Value = device.ReadAccess.ToString();
                targetDevice.Attributes["writeAccess"].Value = device.WriteAccess.ToString();
                deviceListModified = true;
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error adding new device {0} to the current user " + e.Message, device.DeviceId);
                return false;
            }

        }
        /// <summary>
        /// Deletes the current user's Device with this id and marks the device cache stale.
        /// </summary>
        public bool RemoveUserDevice(string deviceId)
        {
            try
            {
                if (m_userNodeList[m_indexOfUserNodes] == null) return false;
                XmlNode targetDevice = m_userNodeList[m_indexOfUserNodes].SelectSingleNode("Devices/Device[@id=" + XPathLiteral(deviceId) + "]");
                if (targetDevice == null) return false;
                targetDevice.ParentNode.RemoveChild(targetDevice);
                deviceListModified = true;
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error removing device {0} from the current user: " + e.Message, deviceId);
                return false;
            }
        }
        #endregion

        #region Utility methods
        /// <summary>
        /// Replaces this document's Policy element with a deep copy of the source policy's Policy
        /// element, read from its own file. The change stays in memory until Save. If the source
        /// file cannot be loaded, Load throws and the method returns false.
        /// </summary>
        public bool CopyPolicySettings(string sourcePolicyGuid)
        {
            try
            {
                if (sourcePolicyGuid == null || sourcePolicyGuid == "") return false;

                XmlDocument newSettings = new XmlDocument();
                string fileName = sourcePolicyGuid.Replace("-", "");

                newSettings.Load(Config.PoliciesFolder + fileName + ".xml");
                if (newSettings == null)
                {
                    GfiLogging.GFILog.LogError("Unable to open xml file {0}.", Config.PoliciesFolder + fileName + ".xml");
                    return false;
                }
                XmlNode srcNodeCopy = newSettings.SelectSingleNode("ESECConfiguration/Policy");
                XmlNode srcNodeOriginal = m_xmlDoc.SelectSingleNode("ESECConfiguration/Policy");
                // ImportNode is needed because the source node belongs to another XmlDocument and
                // cannot be inserted directly. Any node chosen earlier with SelectNode belonged to
                // the replaced subtree, so select it again before using node properties.
                m_xmlDoc.SelectSingleNode("ESECConfiguration").ReplaceChild(m_xmlDoc.ImportNode(srcNodeCopy, true), srcNodeOriginal);
                // Puts back this policy's own GUID so the copied content is not saved with the
                // source policy's identity.
                m_xmlDoc.SelectSingleNode("ESECConfiguration/Policy").Attributes["guid"].Value = m_policyGuid;
                UserNodesCount();
                deviceListModified = true;

                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error copying policy settings: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds an XPath string literal from any text, choosing the quote style the value lacks.
        /// For example, ab gives "ab", a"b gives 'a"b', and a"b'c gives concat("a", '"', "b'c"). A
        /// null value is treated as empty text.
        /// </summary>
        private static string XPathLiteral(string value)
        {
            if (value == null) value = "";
            if (!value.Contains("\"")) return "\"" + value + "\"";
            if (!value.Contains("'")) return "'" + value + "'";
            return "concat(\"" + value.Replace("\"", "\", '\"', \"") + "\")";
        }

        /// <summary>
        /// Rebuilds the cache from the current user's Device elements. A missing attribute or
        /// non-integer value throws. The list may then be partly filled, and deviceListModified
        /// stays true, so the next device call tries again.
        /// </summary>
        void UpdateDevicesList()
        {
            try
            {
                m_devicesList.Clear();
                XmlNodeList devices = m_userNodeList[m_indexOfUserNodes].SelectNodes("Devices/Device");
                foreach (XmlNode device in devices)
                {
                    PolicySettingsDeviceEntry deviceEntry = new PolicySettingsDeviceEntry();
                    deviceEntry.DeviceId = device.Attributes["id"].Value;
                    deviceEntry.DeviceDescr = device.Attributes["description"].Value;
                    deviceEntry.VendorId = device.Attributes["vendorID"].Value;
                    deviceEntry.OriginalDeviceId = device.Attributes["originalDeviceID"].Value;
                    deviceEntry.Serial = device.Attributes["serial"].Value;
                    deviceEntry.HardwareId = device.Attributes["hardwareID"].Value;
                    deviceEntry.DeviceCategory = int.Parse(device.Attributes["deviceCategory"].Value);
                    deviceEntry.Priority = int.Parse(device.Attributes["priority"].Value);
                    deviceEntry.ReadAccess = int.Parse(device.Attributes["readAccess"].Value);
                    deviceEntry.WriteAccess = int.Parse(device.Attributes["writeAccess"].Value);
                    XmlNodeList ports = device.SelectNodes("Port");
                    string portsVal = "";
                    Int32 placementOrder = 0;
                    // Joins the Port texts with ';' and no trailing separator, the inverse of the
                    // split in AddNewUserDevice. For ports "2" and "5", the first pass gives "2;"
                    // because 1 != 2, and the second gives "2;5".
                    foreach (XmlNode port in ports)
                    {
                        placementOrder++;
                        portsVal += port.InnerText;
                        if (ports.Count != placementOrder) portsVal += ";";
                    }
                    deviceEntry.DevicePorts = portsVal;
                    m_devicesList.Add(deviceEntry);
                }
                // Recording the user lets the device methods detect a change of user cursor and
                // rebuild the cache.
                lastDeviceUser = m_userNodeList[m_indexOfUserNodes].Attributes["name"].Value;
                deviceListModified = false;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.PolicyEditorError, "Error updating list from xml: " + e.Message);
            }
        }

        /// <summary>
        /// Starts from defaults, with Aes256 as the method, then overlays each VolumeEncryption
        /// attribute independently. A value that fails to parse is logged and leaves its default. A
        /// later exception still returns the partly filled result; null comes back only if creating
        /// the result object throws.
        /// </summary>
        public PolicySettingsVolumeEncryptionSettings GetVolumeEncryptionSettings(bool getAffectedObjects)

        {
            PolicySettingsVolumeEncryptionSettings result = null;
            try
            {
                result = new PolicySettingsVolumeEncryptionSettings();
                result.EncryptionMethod = PolicySettingsVolumeEncryptionSettingsAlgorithm.Aes256;

                // When there is no VolumeEncryption element, the defaults are returned. This call,
                // and the ones below, leave m_currNode on the last node selected.
                if (SelectNode("VolumeEncryption"))
                {
                    string isEnabled = GetNodeProperty("enabled");

                    if (!String.IsNullOrEmpty(isEnabled))
                    {
                        bool enabled = false;
                        // bool.TryParse ignores case, so it accepts the "True"/"False" text that
                        // SetVolumeEncryptionSettings writes.
                        if (bool.TryParse(isEnabled, out enabled)) result.IsVolumeEncryptionEnabled = enabled;
                        else GfiLogging.GFILog.LogError(string.Format("GetVolumeEncryptionSettings >> Could not convert \"VolumeEncryption[@enabled]\" attribute value {0} to bool", isEnabled));
                    }
                    string isSecurityEnabled = GetNodeProperty("securityEnabled");

                    if (!String.IsNullOrEmpty(isSecurityEnabled))
                    {
                        bool securityEnabled = false;
                        if (bool.TryParse(isSecurityEnabled, out securityEnabled)) result.IsPasswordSecurityEnabled = securityEnabled;
                        else GfiLogging.GFILog.LogError(string.Format("GetVolumeEncryptionSettings >> Could not convert \"VolumeEncryption[@securityEnabled]\" attribute value {0} to bool", isSecurityEnabled));
                    }

                    // Encryption method
                    string encryptionMethod = GetNodeProperty("encMethod");
                    if (!String.IsNullOrEmpty(encryptionMethod))
                    {
                        PolicySettingsVolumeEncryptionSettingsAlgorithm algorithm;
                        // Enum.TryParse accepts the enum names written by
                        // SetVolumeEncryptionSettings through ToString.
                        if (Enum.TryParse<PolicySettingsVolumeEncryptionSettingsAlgorithm>(encryptionMethod, out algorithm)) result.EncryptionMethod = algorithm;
                        else GfiLogging.GFILog.LogError(string.Format("GetVolumeEncryptionSettings >> Could not convert \"VolumeEncryption[@encMethod]\" attribute value {0} to enum type", encryptionMethod));
                    }
                    // Minimum password length
                    string minimumPasswordLength = GetNodeProperty("pwdMinLen");
                    if (!String.IsNullOrEmpty(minimumPasswordLength))
                    {
                        int length = 0;
                        if (Int32.TryParse(minimumPasswordLength, out length)) result.MinimumPasswordLength = length;
                        else GfiLogging.GFILog.LogError(string.Format("GetVolumeEncryptionSettings >> Could not convert \"VolumeEncryption[@pwdMinLen]\" attribute value {0} to int", minimumPasswordLength));
                    }
                    // Recovery key
                    string recoveryKey = GetNodeProperty("key");
                    if (!String.IsNullOrEmpty(recoveryKey))
                    {
                        Utils utils = new Utils();
                        // Decrypted with the same _key that SetVolumeEncryptionSettings uses to
                        // encrypt the value.
                        result.RecoveryKey = utils.DecryptStr(_key, recoveryKey);
                    }

                    if (getAffectedObjects)
                    {
                        // Operation
                        string operation = GetNodeProperty("operation");
                        if (!String.IsNullOrEmpty(operation))
                        {
                            try
                            {
                                // Enum.Parse throws on a name that is not defined, so the catch
                                // below is the path that handles bad values.
                                var op = Enum.Parse(typeof(PolicySettingsVolumeEncryptionSettingsOperation), operation);
                                if (op != null) result.Operation = (PolicySettingsVolumeEncryptionSettingsOperation)op;
                                else GfiLogging.GFILog.LogError(string.Format("GetVolumeEncryptionSettings >> Could not convert \"VolumeEncryption[@affectedObjectsPolicy]\" attribute value {0} to bool", operation));
                            }
                            catch
                            {
                                GfiLogging.GFILog.LogError(string.Format("GetVolumeEncryptionSettings >> Could not convert \"VolumeEncryption[@affectedObjectsPolicy]\" attribute value {0} to bool", operation));
                            }
                        }



                        // With m_currNode on the Users node, MoveFirstSubNode("User") loads its
                        // children into `nodes`. The first child is read before the loop and each
                        // MoveNextSubNode adds one more, so 3 User elements give 3 entries. An
                        // empty name or sid leaves that field at its default.
                        if (SelectNode("VolumeEncryption/Users"))
                        {
                            if (MoveFirstSubNode("User"))
                            {
                                string userName = GetSubNodeProperty("name");
                                string userSID = GetSubNodeProperty("sid");
                                PolicySettingsVolumeEncryptionSettingsUser user = new PolicySettingsVolumeEncryptionSettingsUser();
                                if(!String.IsNullOrEmpty(userName)) user.Name = userName;
                                if(!String.IsNullOrEmpty(userSID)) user.SID = userSID;
                                result.Users.Add(user);

                                while (MoveNextSubNode("User"))
                                {
                                    user = new PolicySettingsVolumeEncryptionSettingsUser();
                                    userName = GetSubNodeProperty("name");
                                    userSID = GetSubNodeProperty("sid");
                                    if (!String.IsNullOrEmpty(userName)) user.Name = userName;
                                    if (!String.IsNullOrEmpty(userSID)) user.SID = userSID;
                                    result.Users.Add(user);
                                }
                            }
                        }

                        // Traveler operation
                        if (SelectNode("VolumeEncryption"))
                        {
                            string travelerOperation = GetNodeProperty("travelerOperation");
                            if (!String.IsNullOrEmpty(travelerOperation))
                            {
                                try
                                {
                                    var travelerOp = Enum.Parse(typeof(PolicySettingsVolumeEncryptionSettingsOperation), travelerOperation);
                                    if (travelerOp != null) result.TravelerOperation = (PolicySettingsVolumeEncryptionSettingsOperation)travelerOp;
                                    else GfiLogging.GFILog.LogError(string.Format("GetVolumeEncryptionSettings >> error converting {0} to bool", travelerOperation));
                                }
                                catch
                                {
                                    GfiLogging.GFILog.LogError(string.Format("GetVolumeEncryptionSettings >> Could not convert {0} to bool", travelerOperation));
                                }
                            }
                        }

                        // Reads the TravelerUsers children with the same first-then-loop pattern
                        // as the Users list.
                        if (SelectNode("VolumeEncryption/TravelerUsers"))
                        {
                            if (MoveFirstSubNode("User"))
                            {
                                string userName = GetSubNodeProperty("name");
                                string userSID = GetSubNodeProperty("sid");
                                PolicySettingsVolumeEncryptionSettingsUser user = new PolicySettingsVolumeEncryptionSettingsUser();
                                if (!String.IsNullOrEmpty(userName)) user.Name = userName;
                                if (!String.IsNullOrEmpty(userSID)) user.SID = userSID;
                                result.TravelerUsers.Add(user);

                                while (MoveNextSubNode("User"))
                                {
                                    user = new PolicySettingsVolumeEncryptionSettingsUser();
                                    userName = GetSubNodeProperty("name");
                                    userSID = GetSubNodeProperty("sid");
                                    if (!String.IsNullOrEmpty(userName)) user.Name = userName;
                                    if (!String.IsNullOrEmpty(userSID)) user.SID = userSID;
                                    result.TravelerUsers.Add(user);
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError(string.Format("GetVolumeEncryptionSettings >> {0}", e.Message));
            }
            return result;
        }

        /// <summary>
        /// Reads the full settings, including the operations and both user lists.
        /// </summary>
        public PolicySettingsVolumeEncryptionSettings GetVolumeEncryptionSettings()
        {
            return GetVolumeEncryptionSettings(true);
        }

        /// <summary>
        /// Writes every setting as text, then rebuilds both user lists from scratch, replacing them
        /// rather than merging. Failures set the result to false while the remaining steps still
        /// run. Nothing reaches disk until Save is called.
        /// </summary>
        public Boolean SetVolumeEncryptionSettings(PolicySettingsVolumeEncryptionSettings settings)
        {
            Boolean success = true;
            try
            {
                Utils utils = new Utils();

                if (!SelectNode("VolumeEncryption"))
                {
                    // An empty parent path appends under Policy; the node is then selected so that
                    // the SetNodeProperty calls below write to it.
                    if (!AddSubNode("", "VolumeEncryption"))
                    {
                        success = false;
                        GfiLogging.GFILog.LogError("GetVolumeEncryptionSettings >> Could not create node \"VolumeEncryption\"");
                    }
                    else
                    {
                        SelectNode("VolumeEncryption");
                    }
                }
                // bool and enum values are written with ToString, which is the form
                // GetVolumeEncryptionSettings parses back.
                SetNodeProperty("enabled", settings.IsVolumeEncryptionEnabled.ToString());
                SetNodeProperty("operation", settings.Operation.ToString());
                SetNodeProperty("travelerOperation", settings.TravelerOperation.ToString());
                SetNodeProperty("securityEnabled", settings.IsPasswordSecurityEnabled.ToString());
                SetNodeProperty("encMethod", settings.EncryptionMethod.ToString());
                SetNodeProperty("pwdMinLen", settings.MinimumPasswordLength.ToString());
                // The recovery key is stored only in encrypted form, using the same _key that the
                // reader decrypts with.
                SetNodeProperty("key", utils.EncryptStr(_key, settings.RecoveryKey));


                if (!SelectNode("VolumeEncryption/Users"))
                {
                    if (!AddSubNode("VolumeEncryption", "Users"))
                    {
                        GfiLogging.GFILog.LogError("GetVolumeEncryptionSettings >> Could not create node \"VolumeEncryption/Users\"");
                        success = false;
                    }
                    else
                    {
                        SelectNode("VolumeEncryption/Users");
                    }
                }
                else
                {
                    // m_currNode is the existing Users node from the SelectNode just above;
                    // removing it discards every previous user before an empty container is added.
                    m_currNode.ParentNode.RemoveChild(m_currNode);
                    if (!AddSubNode("VolumeEncryption", "Users"))
                    {
                        GfiLogging.GFILog.LogError("GetVolumeEncryptionSettings >> Could not create node \"VolumeEncryption/Users\"");
                        success = false;
                    }
                    else
                    {
                        SelectNode("VolumeEncryption/Users");
                    }
                }
                // m_currNode is on the new Users node, so each AddSubNode counts that node's User
                // children and leaves the sub-node cursor on the element just added, which the
                // next two calls then fill.
                foreach (PolicySettingsVolumeEncryptionSettingsUser user in settings.Users)
                {
                    if (!AddSubNode("VolumeEncryption/Users", "User"))
                    {
                        success = false;
                        GfiLogging.GFILog.LogError(string.Format("GetVolumeEncryptionSettings >> Could not create node \"VolumeEncryption/Users/User[@name=\"{0}\"]\"", user.Name));
                        // After the first failure no further users are added, but the traveler
                        // list below is still written.
                        break;
                    }
                    SetSubNodeProperty("name", user.Name);
                    SetSubNodeProperty("sid", user.SID);
                }


                if (!SelectNode("VolumeEncryption/TravelerUsers"))
                {
                    if (!AddSubNode("VolumeEncryption", "TravelerUsers"))
                    {
                        GfiLogging.GFILog.LogError("GetVolumeEncryptionSettings >> Could not create node \"VolumeEncryption/TravelerUsers\"");
                        success = false;
                    }
                    else
                    {
                        SelectNode("VolumeEncryption/TravelerUsers");
                    }
                }
                else
                {
                    // Same replace-by-removal as for Users: the old TravelerUsers node, selected
                    // just above, is dropped with all its children.
                    m_currNode.ParentNode.RemoveChild(m_currNode);
                    if (!AddSubNode("VolumeEncryption", "TravelerUsers"))
                    {
                        GfiLogging.GFILog.LogError("GetVolumeEncryptionSettings >> Could not create node \"VolumeEncryption/TravelerUsers\"");
                        success = false;
                    }
                    else
                    {
                        SelectNode("VolumeEncryption/TravelerUsers");
                    }
                }
                // Each AddSubNode call leaves the sub-node cursor on the new traveler User, which
                // the two SetSubNodeProperty calls then fill.
                foreach (PolicySettingsVolumeEncryptionSettingsUser travelerUser in settings.TravelerUsers)
                {
                    if (!AddSubNode("VolumeEncryption/TravelerUsers", "User"))
                    {
                        success = false;
                        GfiLogging.GFILog.LogError(string.Format("GetVolumeEncryptionSettings >> Could not create node \"VolumeEncryption/TravelerUsers/User[@name=\"{0}\"]\"", travelerUser.Name));
                        break;
                    }
                    SetSubNodeProperty("name", travelerUser.Name);
                    SetSubNodeProperty("sid", travelerUser.SID);
                }
            }
            catch (Exception e)
            {
                success = false;
                GfiLogging.GFILog.LogError(string.Format("GetVolumeEncryptionSettings >> {0}", e.Message));
            }
            return success;
        }

        /// <summary>
        /// A check is performed on the datetime of the policy file 
        /// One can use this to refetch the configurations if the ctrl was started before the file was modified.
        /// or before it was deleted, however the instance is still there
        /// </summary>
        public void Reload()
        {
            try
            {
                FileInfo finfo = new FileInfo(m_policyFile);
                // Both times are local and converted to OLE Automation dates. When the file is
                // newer than the last load, it is re-read, and unsaved in-memory edits are lost. A
                // missing file reports a write time earlier than any load, so nothing is re-read.
                if (m_lastRead < finfo.LastWriteTime.ToOADate())
                {
                    LoadXml();
                }
                // The user list and device cache are refreshed even without a reload, so cached
                // node lists match the current document.
                UserNodesCount();
                deviceListModified = true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogError("Error refreshing Xml: " + e.Message);
            }
        }

        /// <summary>
        /// A missing file produces a skeleton Policy holding this GUID and empty section elements;
        /// that skeleton is only written to disk by a later Save. m_lastRead advances only when
        /// loading succeeds.
        /// </summary>
        private void LoadXml()
        {
            try
            {
                if (!File.Exists(m_policyFile))
                {
                    // The GUID is inserted directly into the attribute text of the skeleton
                    // markup.
                    m_xmlDoc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + "\n"
                        + "<ESECConfiguration Version=\"6.0\">\n"
                        + "<Policy guid=\"" + m_policyGuid + "\"><LogonCredentials /><ControlledPorts /><ControlledDeviceCategories /><PowerUsers /><Users />"
                        + "<DeviceExceptions /><FileFilter /><FileUsers /><Logger /><Alerting /></Policy>\n"
                        + "</ESECConfiguration>");
                }
                else
                {
                    m_xmlDoc.Load(m_policyFile);
                }
                m_lastRead = DateTime.Now.ToOADate();
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.PolicyEditorError, "Error loading xml file: " + e.Message);
            }
        }
        /// <summary>
        /// Overwrites the policy file with the whole document. m_lastRead is not updated here, so a
        /// later Reload will usually find the file newer and read it back.
        /// </summary>
        public bool Save()
        {
            try
            {
                m_xmlDoc.Save(m_policyFile);
                return true;
            }
            catch (Exception e)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.PolicyEditorError, "Error saving xml: " + e.Message);
                return false;
            }
        }

        #endregion
    }
}
