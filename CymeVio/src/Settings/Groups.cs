/*
 * Keeps the groups XML file in memory and walks it with two cursors. One cursor is an index into
 * the current list of Group elements. The other is an index into the User elements of the selected
 * group. GroupNodesCount and UserNodesCount re-run their XPath queries and replace the cached node
 * lists that every other member indexes, so a Move method must run before properties or users are
 * read or changed. Edits change only the in-memory document until Save writes it back, and Reload
 * replaces it when the file on disk is newer than the last load. Errors are logged and turned into
 * empty, false, zero or -1 results rather than thrown.
 */
using System;
using System.IO;
using System.Xml;

namespace CymeVio.Settings
{
    public class Groups
    {
        /// <summary>
        /// Local time of the last successful load, as an OLE Automation date, which Reload compares
        /// with the file's write time.
        /// </summary>
        private double m_lastRead;
        private XmlDocument m_xmlDoc;

        /// <summary>
        /// Cursor into m_groupNodeList; it is not bounds-checked when set, so readers compare it
        /// with a fresh count before indexing.
        /// </summary>
        protected int m_indexOfGroupNodes;
        protected XmlNodeList m_groupNodeList;

        /// <summary>
        /// Cursor into m_usersInGroupsNodeList; it is meaningful only for the group that was
        /// selected when that list was last filled.
        /// </summary>
        protected int m_indexOfUserNodesIngroups;
        protected XmlNodeList m_usersInGroupsNodeList;

        System.Globalization.CultureInfo cultinf;

        #region Constructor

        public Groups()
        {
            // Load logs its own failures, so a missing or unreadable file still yields an object
            // whose document is empty and whose queries find nothing.
            try
            {
                m_xmlDoc = new XmlDocument();
                Load();
                cultinf = new System.Globalization.CultureInfo("en-US");
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.LogError, "Internal error occurred: " + x.Message);
            }
        }

        #endregion

        #region Groups

        /// <summary>
        /// Returns the number of group nodes
        /// </summary>
        /// <returns></returns>
        public int GroupNodesCount()
        {
            try
            {
                // Re-queried on every call so the cached list reflects groups added or removed
                // since the last call, and the nodes of the latest load.
                m_groupNodeList = m_xmlDoc.SelectNodes("ESECConfiguration/Groups/Group");
                return m_groupNodeList.Count;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error getting group nodes count: " + x.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns the number of user nodes in the current group
        /// </summary>
        /// <returns></returns>
        public int UserNodesCount()
        {
            try
            {
                // -1 means no group list has been built yet, which is the case until
                // Load or GroupNodesCount has succeeded.
                if (m_groupNodeList == null) return -1;

                // Only direct User children of the selected group are counted; the list is cached
                // for GetUserId and the user cursor. An out-of-range group index gives a null
                // node, whose SelectNodes call throws and is turned into -1.
                m_usersInGroupsNodeList = m_groupNodeList[m_indexOfGroupNodes].SelectNodes("User");
                return m_usersInGroupsNodeList.Count;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Unable to get user nodes count: " + x.Message);
                return -1;
            }
        }

        /// <summary>
        /// Makes the first group relative to the rest ot the methods in the class
        /// </summary>
        /// <returns></returns>
        public bool MoveFirstGroup()
        {
            try
            {
                // With no groups the cursor is left where it was.
                if (GroupNodesCount() < 1) return false;
                m_indexOfGroupNodes = 0;
                return true;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error selecting the first group: " + x.Message);
                return false;
            }
        }

        /// <summary>
        /// Makes the next group relative to the rest of the methods in the class
        /// </summary>
        /// <returns></returns>
        public bool MoveNextGroup()
        {
            try
            {
                // The index is advanced before the check, so after the last group it equals the
                // count; e.g. with 3 groups, index 2 becomes 3 and false is returned, and later
                // property calls see 3 >= 3 and do nothing.
                if (++m_indexOfGroupNodes >= GroupNodesCount()) return false;
                return true;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error selecting the next group: " + x.Message);
                return false;
            }
        }

        /// <summary>
        /// Selects the specified group
        /// </summary>
        /// <param name="group"></param>
        /// <param name="groupNameUsed"></param>
        /// <returns></returns>
        public bool MoveToGroup(string group, bool groupNameUsed)
        {
            try
            {
                // Each pass re-runs GroupNodesCount, which refreshes m_groupNodeList before it is
                // indexed. Matching is exact and case-sensitive on the name or the id attribute,
                // and the first match wins. A group lacking that attribute throws, which ends the
                // search and returns false.
                for (int i = 0; i < GroupNodesCount(); i++)
                {
                    if (groupNameUsed)
                    {
                        if (m_groupNodeList[i].Attributes["name"].Value == group)
                        {
                            m_indexOfGroupNodes = i;
                            return true;
                        }
                    }
                    else
                    {
                        if (m_groupNodeList[i].Attributes["id"].Value == group)
                        {
                            m_indexOfGroupNodes = i;
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error selecting the group {0}: " + x.Message, group);
                return false;
            }
        }

        /// <summary>
        /// Used to set group properties
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="propertyValue"></param>
        public void SetGroupProperty(string propertyName, string propertyValue)
        {
            try
            {
                if (m_indexOfGroupNodes >= GroupNodesCount()) return;
                if (m_groupNodeList[m_indexOfGroupNodes] == null) return;

                // A null name writes the element's text; setting InnerText replaces all child
                // nodes, User elements included, with one text node.
                if (propertyName == null)
                {
                    m_groupNodeList[m_indexOfGroupNodes].InnerText = propertyValue;
                }
                else
                {
                    XmlAttribute xmlAttr = m_groupNodeList[m_indexOfGroupNodes].Attributes[propertyName];
                    if (xmlAttr == null)
                    {
                        xmlAttr = m_xmlDoc.CreateAttribute(propertyName);
                        m_groupNodeList[m_indexOfGroupNodes].Attributes.Append(xmlAttr);
                    }
                    xmlAttr.Value = propertyValue;

                    // The name is copied into a lower-cased nameString, which GroupExists searches
                    // so that lookups by name ignore case; e.g. "Sales" stores nameString "sales".
                    if (propertyName == "name")
                    {
                        xmlAttr = m_groupNodeList[m_indexOfGroupNodes].Attributes["nameString"];
                        if (xmlAttr == null)
                        {
                            xmlAttr = m_xmlDoc.CreateAttribute("nameString");
                            m_groupNodeList[m_indexOfGroupNodes].Attributes.Append(xmlAttr);
                        }
                        xmlAttr.Value = propertyValue.ToLower();
                    }
                }
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error setting group property {0}: " + x.Message, propertyName);
            }
        }

        /// <summary>
        /// Used to retrieve group properties. If property name is not speified, innerText is returned.
        /// </summary>
        /// <param name="propertyName"></param>
        public string GetGroupProperty(string propertyName)
        {
            try
            {
                // Guards against a cursor left past the end by MoveNextGroup.
                if (m_indexOfGroupNodes >= GroupNodesCount()) return "";

                XmlNode xmlNode;

                // A null name returns the combined text of the whole Group element instead of an
                // attribute value.
                if (propertyName == null)
                {
                    xmlNode = m_groupNodeList[m_indexOfGroupNodes];
                }
                else
                {
                    if (m_groupNodeList[m_indexOfGroupNodes] == null) return "";
                    xmlNode = m_groupNodeList[m_indexOfGroupNodes].Attributes[propertyName];
                }

                if (xmlNode == null) return "";
                return xmlNode.InnerText;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error gettung group property {0} : " + x.Message, propertyName);
                return "";
            }
        }

        /// <summary>
        /// Used to determine whether specified group exists.
        /// </summary>
        /// <param name="group"></param>
        /// <param name="groupNameUsed"></param>
        /// <returns>Empty string if group doesn't exist, the group id if it exists.</returns>
        public string GroupExists(string group, bool groupNameUsed)
        {
            try
            {
                XmlNode xmlNode;
                // Name lookups lower-case the input and compare it with nameString, so "SALES"
                // finds a group named "Sales"; id lookups are exact. The value is quoted as an
                // XPath literal, so quotes in it are matched as they are.
                if (groupNameUsed)
                    xmlNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/Groups/Group[@nameString=" + ComputerGroups.XPathLiteral(group.ToLower()) + "]");
                else
                    xmlNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/Groups/Group[@id=" + ComputerGroups.XPathLiteral(group) + "]");

                if (xmlNode != null)
                {
                    // The id is returned, not the name, so callers can pass it to MoveToGroup or
                    // RemoveGroup with groupNameUsed set to false.
                    return xmlNode.Attributes["id"].Value;
                }
                return "";

            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error determining whether group {0} exists: " + x.Message, group);
                return "";
            }
        }

        /// <summary>
        /// Used to add new group. The newly created group is selected so its user accounts can be managed.
        /// </summary>
        /// <param name="groupName"></param>
        /// <returns>True if new group was created, false if it wasn't created.</returns>
        public bool AddGroup(string groupName)
        {
            try
            {
                // The id comes from Utils.GenerateGUID. No check is made here for an existing
                // group of the same name; GroupExists can test for that first.
                Utils utils = new Utils();
                XmlElement xmlElement = m_xmlDoc.CreateElement("Group");

                xmlElement.Attributes.Append(m_xmlDoc.CreateAttribute("name"));
                xmlElement.Attributes["name"].Value = groupName;

                xmlElement.Attributes.Append(m_xmlDoc.CreateAttribute("id"));
                xmlElement.Attributes["id"].Value = utils.GenerateGUID();

                xmlElement.Attributes.Append(m_xmlDoc.CreateAttribute("nameString"));
                xmlElement.Attributes["nameString"].Value = groupName.ToLower();

                // If the Groups element is missing, SelectSingleNode gives null and AppendChild
                // throws, so the method returns false without adding anything.
                XmlNode xmlNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/Groups");
                xmlNode.AppendChild(xmlElement);

                // New groups are appended last and SelectNodes returns document order, so count -
                // 1 selects the group just added; e.g. 4 existing groups give index 4.
                m_indexOfGroupNodes = GroupNodesCount() - 1;
                return true;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error adding new group: " + x.Message);
                return false;
            }

        }

        /// <summary>
        /// Used to remove specified group.
        /// </summary>
        /// <param name="group"></param>
        /// <returns>True if specified group is removed, false if it is not.</returns>
        public bool RemoveGroup(string group, bool groupNameUsed)
        {
            try
            {
                XmlNode xmlNode;
                // Unlike GroupExists, removal by name matches the name attribute exactly and is
                // case-sensitive. Only the first matching group is removed, and the group cursor
                // is not adjusted, so it may then point at the next group or past the end, or, until
                // the next count, at the removed group, to which AddUser adds nothing.
                if (groupNameUsed)
                    xmlNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/Groups/Group[@name=" + ComputerGroups.XPathLiteral(group) + "]");
                else
                    xmlNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/Groups/Group[@id=" + ComputerGroups.XPathLiteral(group) + "]");

                if (xmlNode == null) return false;
                xmlNode.ParentNode.RemoveChild(xmlNode);
                return true;

            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Unable to remove group {0}: " + x.Message, group);
                return false;
            }
        } 
        #endregion

        #region Users in group

        /// <summary>
        /// Used to select the first user relative to other methods in the class.
        /// </summary>
        /// <returns></returns>
        public bool MoveFirstUser()
        {
            try
            {
                // UserNodesCount also refreshes the cached user list that GetUserId reads; with no
                // users the cursor is unchanged.
                if (UserNodesCount() < 1) return false;
                m_indexOfUserNodesIngroups = 0;
                return true;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error moving to the first user: " + x.Message);
                return false;
            }
        }

        /// <summary>
        /// Used to select the next user relative to other methods in the class.
        /// </summary>
        /// <returns></returns>
        public bool MoveNextUser()
        {
            try
            {
                // As with groups, the cursor ends one past the last user when false is returned.
                // GetUserId then returns an empty string because the list indexer yields null for
                // that index.
                if (++m_indexOfUserNodesIngroups >= UserNodesCount()) return false;
                return true;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error moving to the next user: " + x.Message);
                return false;
            }
        }

        /// <summary>
        /// Used to determine whether specified user exists in current group.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public bool UserExists(string userId)
        {
            try
            {
                // Searches only the selected group; if no group list has been built, the indexer
                // call throws and the result is false.
                XmlNode xmlNode = m_groupNodeList[m_indexOfGroupNodes].SelectSingleNode("User[@id=\"" + userId + "\"]");
                if (xmlNode != null) return true;
                return false;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error determining whether user {0} exists in current group: " + x.Message, userId);
                return false;
            }
        }

        /// <summary>
        /// Returns the id of the user for which index is currently set.
        /// </summary>
        /// <returns>User id or empty string if no nodes are found.</returns>
        public string GetUserId()
        {
            try
            {
                // Reads the list cached by the last UserNodesCount call, which MoveFirstUser,
                // MoveNextUser and AddUser make; users added or removed since then are not seen
                // until one of those runs.
                if (m_usersInGroupsNodeList[m_indexOfUserNodesIngroups] == null) return "";
                if (m_usersInGroupsNodeList[m_indexOfUserNodesIngroups].Attributes["id"] != null) return m_usersInGroupsNodeList[m_indexOfUserNodesIngroups].Attributes["id"].Value;
                return "";
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error getting the user id: " + x.Message);
                return "";
            }
        }

        /// <summary>
        /// Used to add a user to the current group.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public bool AddUser(string userId)
        {
            try
            {
                // A user id already present in this group is refused with false.
                if (UserExists(userId)) return false;
                // A group removed since it was selected is no longer in the document, and a user
                // added to it would not be saved.
                if (m_groupNodeList[m_indexOfGroupNodes].ParentNode == null) return false;
                XmlElement xmlElement = m_xmlDoc.CreateElement("User");

                xmlElement.Attributes.Append(m_xmlDoc.CreateAttribute("id"));
                xmlElement.Attributes["id"].Value = userId;

                m_groupNodeList[m_indexOfGroupNodes].AppendChild(xmlElement);

                // Appending places the user last, so count - 1 points the user cursor at it; the
                // count call also rebuilds the cached user list.
                m_indexOfUserNodesIngroups = UserNodesCount() - 1;
                return true;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error adding user {0} to current group: " + x.Message, userId);
                return false;
            }
        }

        /// <summary>
        /// Used to remove a user from the current group
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public bool RemoveUser(string userId)
        {
            try
            {
                // Removes only the first User with that id in the current group; the user cursor
                // and cached user list are not adjusted.
                XmlNode xmlNode = m_groupNodeList[m_indexOfGroupNodes].SelectSingleNode("User[@id=\"" + userId + "\"]");
                if (xmlNode == null) return false;
                xmlNode.ParentNode.RemoveChild(xmlNode);
                return true;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error removing user {0} from the current group: " + x.Message, userId);
                return false;
            }
        }

        /// <summary>
        /// Used to remove all users from the current group.
        /// </summary>
        /// <returns></returns>
        public bool RemoveAllUsers()
        {
            try
            {
                // The number of User elements is taken once, then the group's first User element
                // is removed that many times; other child nodes, such as the group's text, stay.
                int nodesToDelete = UserNodesCount();

                for (int i = 0; i < nodesToDelete; i++)
                {
                    XmlNode xmlNode = m_groupNodeList[m_indexOfGroupNodes].SelectSingleNode("User");
                    if (xmlNode != null)
                        xmlNode.ParentNode.RemoveChild(xmlNode);
                }
                return true;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Error removing all users from the current group: " + x.Message);
                return false;
            }
        }

        /// <summary>
        /// Used to remove the user from all the groups
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public bool RemoveUserFromAllGroups(string userId)
        {
            try
            {
                // Matches User elements with that exact id in every group.
                XmlNodeList xmlNodes = m_xmlDoc.SelectNodes("ESECConfiguration/Groups/Group/User[@id=\"" + userId + "\"]");
                if (xmlNodes == null) return false;

                foreach (XmlNode userNode in xmlNodes)
                {
                    userNode.ParentNode.RemoveChild(userNode);
                }
                // True is returned even when no group contained the user.
                return true;
            }
            catch(Exception x)
            {
                GfiLogging.GFILog.LogError("Error removing user {0} from all the groups: " + x.Message, userId);
                return false;
            }
        }

        /// <summary>
        /// Returns a collection of groups in which the specified user is.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public string[] GetGroupsForUser(string userId)
        {
            try
            {
                XmlNodeList xmlNodes = m_xmlDoc.SelectNodes("ESECConfiguration/Groups/Group/User[@id=\"" + userId + "\"]");
                if (xmlNodes == null) return null;

                // There is one slot per matching User element, so a user listed twice in one group
                // yields that group's id twice. A user in no group gives an empty array.
                string[] groups = new string[xmlNodes.Count];

                int i = 0;
                foreach (XmlNode userNode in xmlNodes)
                {
                    // A parent group without an id is logged and its slot is left null, which
                    // keeps later ids at their positions.
                    if (userNode.ParentNode.Attributes["id"] == null)
                    {
                        GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.LogError, "Found group with no group id!");
                        i++;
                        continue;
                    }
                    groups[i] = userNode.ParentNode.Attributes["id"].Value;
                    i++;
                }

                return groups;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError("Unable to determine groups to which the user belongs to: " + x.Message);
                return null;
            }
        } 
        #endregion

        #region General

        /// <summary>
        /// Reload xml document if it's being changed.
        /// </summary>
        public void Reload()
        {
            try
            {
                // Both times are local OA dates; e.g. a load at 10:00 followed by a write to the
                // file at 10:05 makes the file newer and triggers Load, which discards unsaved
                // in-memory edits.
                FileInfo fi = new FileInfo(Config.GroupsXml);
                if (m_lastRead < fi.LastWriteTime.ToOADate())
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
                // On failure m_lastRead keeps its old value, so the next Reload tries again. The
                // group list is reselected from the new document, so the current group is one of
                // its nodes; the cursor indices keep their old values.
                m_xmlDoc.Load(Config.GroupsXml);
                m_lastRead = DateTime.Now.ToOADate();
                m_groupNodeList = m_xmlDoc.SelectNodes("ESECConfiguration/Groups/Group");
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.LogError, "Internal error occurred: " + x.Message);
            }
        }

        /// <summary>
        /// Used to save all the changes made in the groups xml file.
        /// </summary>
        /// <returns></returns>
        public bool Save()
        {
            try
            {
                // Writes the whole in-memory document over the file. This also makes the file's
                // write time newer than m_lastRead, so the next Reload loads it again.
                m_xmlDoc.Save(Config.GroupsXml);
                return true;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogEntry(GfiLogging.GFILogType.LogError, "Internal error occurred: " + x.Message);
                return false;
            }
        } 
        #endregion
    }
}
