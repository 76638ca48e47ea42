/*
 * Edits a query-filter XML document that the constructor loads from Config.QueryFiltersXml and
 * that only Save writes back. It exposes a two-level cursor: Query elements under QueryFilters and
 * Line elements under the current query. Callers can navigate both levels, get and set attributes
 * on the current node, and add or remove queries by id and lines by position. The cached
 * queryNodes and lineNodes lists are refreshed only by the two count helpers, so a query must be
 * made current (MoveFirstQuery, MoveToQuery or AddQuery) before any line operation. Errors are
 * logged and mapped to false or "".
 */
using System;
using System.Linq;
using System.Xml;
using GfiLogging;

namespace CymeVio
{
    public class QueryFilter
    {
        #region Members

        private XmlDocument m_xmlDoc;
        /// <summary>
        /// Both indices change only through the Move and Add methods. Each cached list is null
        /// until its count helper runs.
        /// </summary>
        private Int32 queryNodeIndex;
        private XmlNodeList queryNodes;
        private Int32 lineNodeIndex;
        private XmlNodeList lineNodes;
        #endregion

        #region Properties

        /// <summary>
        /// Exposes the cursor position over the cached query list; it is meaningful only after a
        /// query navigation or AddQuery.
        /// </summary>
        public int QueryNodeIndex
        {
            get { return queryNodeIndex; }
        }

        /// <summary>
        /// Returns the cached list itself, which is null until QueryNodesCount first runs.
        /// </summary>
        public XmlNodeList QueryNodes
        {
            get { return queryNodes; }
        }

        #endregion

        #region Constructors

        public QueryFilter()
        {
            m_xmlDoc = new XmlDocument();
            Load();
        }

        #endregion

        #region Members
        private int QueryNodesCount()
        {
            // Reselected on each call, so queries added or removed since the last call are
            // counted.
            queryNodes = m_xmlDoc.SelectNodes("QueryFilters/Query");
            return queryNodes.Count;
        }
        private int LineNodesCount()
        {
            // Returns -1 when the query index is past the end; a null queryNodes throws, and the
            // calling method catches it.
            if (queryNodes[queryNodeIndex] == null)
            {
                return -1;
            }
            // Rebinds lineNodes to the current query; line getters and setters use this list until
            // it is refreshed again.
            lineNodes = queryNodes[queryNodeIndex].SelectNodes("Line");
            return lineNodes.Count;
        }
        /// <summary>
        /// Returns the first node whose attribute equals attributeValue, with null treated as "",
        /// so later duplicates are ignored. Nodes lacking the attribute are skipped, not matched.
        /// </summary>
        private static XmlNode FindNodeByAttribute(XmlNodeList nodes, string attributeName, string attributeValue)
        {
            foreach (XmlNode node in nodes)
            {
                XmlAttribute attribute = node.Attributes[attributeName];
                if (attribute != null && attribute.Value == (attributeValue ?? ""))
                {
                    return node;
                }
            }
            return null;
        }
        #endregion

        #region Collection Navigation

        #region Query Navigation Methods

        /// <summary>
        /// Move to the first query node
        /// </summary>
        /// <returns>True if successful</returns>
        public bool MoveFirstQuery()
        {
            try
            {
                if (QueryNodesCount() > 0)
                {
                    // On an empty document the index is left as it was and false is returned.
                    queryNodeIndex = 0;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error moving to the first query node: {0}", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Move to the first line node
        /// </summary>
        /// <returns>True if successful</returns>
        public bool MoveFirstLine()
        {
            try
            {
                // Requires a current query; LineNodesCount returns -1 otherwise, which fails this
                // test.
                if (LineNodesCount() > 0)
                {
                    lineNodeIndex = 0;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error moving to the first line node: {0}", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Move to the next query node
        /// </summary>
        /// <returns>True if successful</returns>
        public bool MoveNextQuery()
        {
            try
            {
                // The index stays incremented after the last query. With 2 queries and index 1, it
                // becomes 2, 2 >= 2, and the method returns false. The line index is not reset.
                if (++queryNodeIndex >= QueryNodesCount())
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error moving to the next query node: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Move to the next line node
        /// </summary>
        /// <returns>True if successful</returns>
        public bool MoveNextLine()
        {
            try
            {
                // Same pattern over the lines of the query that was current at the last
                // LineNodesCount call.
                if (++lineNodeIndex >= LineNodesCount())
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error moving to the next line node: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Move to the query node specified by queryId
        /// </summary>
        /// <param name="queryId">Id of the query to move to</param>
        /// <returns>True if successful</returns>
        public bool MoveToQuery(string queryId)
        {
            try
            {
                // The count helper is re-evaluated on every pass. Every Query checked before the
                // match must carry an id attribute; otherwise the lookup throws, the exception is
                // logged, and false is returned. Only the first matching id is selected, and the
                // line index is left unchanged.
                for (int i = 0; i < QueryNodesCount(); i++)
                {
                    if (queryNodes[i].Attributes["id"].Value == queryId)
                    {
                        queryNodeIndex = i;
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error moving to query with id {0} : {1}", queryId, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Get query node property specified by property name
        /// </summary>
        /// <param name="propertyName">Name of the query property to retrieve</param>
        /// <returns>String value of the query property</returns>
        public string GetQueryProperty(string propertyName)
        {
            try
            {
                // A missing attribute and an empty one both give "".
                if (queryNodes[queryNodeIndex].Attributes[propertyName] == null)
                {
                    return "";
                }
                return queryNodes[queryNodeIndex].Attributes[propertyName].Value;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error getting query property {0}: {1}", propertyName, ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Get line node property specified by property name
        /// </summary>
        /// <param name="propertyName">Name of the line property to retrieve</param>
        /// <returns>String value of the line property</returns>
        public string GetLineProperty(string propertyName)
        {
            try
            {
                if (lineNodes[lineNodeIndex].Attributes[propertyName] == null)
                {
                    return "";
                }
                return lineNodes[lineNodeIndex].Attributes[propertyName].Value;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error getting line property {0}: {1}", propertyName, ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Set query node property specified by property name and value
        /// </summary>
        /// <param name="propertyName">Name of the property to set</param>
        /// <param name="propertyValue">Value of the property to set</param>
        /// <returns>True if successful</returns>
        public bool SetQueryProperty(string propertyName, string propertyValue)
        {
            try
            {
                // An index past the end gives null and returns false without logging; a null
                // queryNodes throws instead and is caught.
                if (queryNodes[queryNodeIndex] == null)
                {
                    return false;
                }
                XmlAttribute prop = queryNodes[queryNodeIndex].Attributes[propertyName];
                if (prop == null)
                {
                    // The attribute is created from the same document so it can be appended to
                    // this node. Changes stay in memory until Save.
                    prop = m_xmlDoc.CreateAttribute(propertyName);
                    queryNodes[queryNodeIndex].Attributes.Append(prop);
                }
                prop.Value = propertyValue;
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error setting property for the current query node: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Set line node property specified by property name and value
        /// </summary>
        /// <param name="propertyName">Name of the property to set</param>
        /// <param name="propertyValue">Value of the property to set</param>
        /// <returns>True if successful</returns>
        public bool SetLineProperty(string propertyName, string propertyValue)
        {
            try
            {
                // lineNodes comes from the last LineNodesCount call. After switching query,
                // MoveFirstLine must run first, or this writes to a line of the previous query.
                if (queryNodes[queryNodeIndex] == null || lineNodes[lineNodeIndex] == null)
                {
                    return false;
                }
                XmlAttribute prop = lineNodes[lineNodeIndex].Attributes[propertyName];
                if (prop == null)
                {
                    prop = m_xmlDoc.CreateAttribute(propertyName);
                    lineNodes[lineNodeIndex].Attributes.Append(prop);
                }
                prop.Value = propertyValue;
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error setting property for the current line node: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Add an query node specified by the queryId attribute
        /// </summary>
        /// <param name="queryId">Id of the query to add</param>
        /// <returns>True if successful</returns>
        public bool AddQuery(string queryId)
        {
            try
            {
                // Checks against a freshly selected list rather than the cache, so the duplicate
                // test sees the live document.
                XmlNode node = FindNodeByAttribute(m_xmlDoc.SelectNodes("QueryFilters/Query"), "id", queryId);
                if (node != null)
                {
                    GFILog.LogInfo("Query with id {0} already exists!", queryId);
                    return false;
                }
                XmlElement newQueryNode = m_xmlDoc.CreateElement("Query");
                XmlAttribute queryIdAttribute = m_xmlDoc.CreateAttribute("id");
                queryIdAttribute.Value = queryId;
                newQueryNode.Attributes.Append(queryIdAttribute);
                // If the document has no QueryFilters root, this throws and the method returns
                // false. Otherwise the new query is appended as the last Query.
                m_xmlDoc.SelectSingleNode("QueryFilters").AppendChild(newQueryNode);

                // Refreshes the cache and selects the new query. With 4 existing queries the count
                // becomes 5, so the index becomes 4.
                queryNodeIndex = QueryNodesCount() - 1;
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error adding query with id {0}: " + ex.Message, queryId);
                return false;
            }
        }

        /// <summary>
        /// Add an line node specified by the position attribute
        /// </summary>
        /// <param name="position">Position attribute of the line node under the parent query node</param>
        /// <returns>True if successful</returns>
        public bool AddLine(string position)
        {
            try
            {
                // Throws if queryNodes is null, and the catch returns false; a past-the-end index
                // is logged here instead.
                XmlNode currentNode = queryNodes[queryNodeIndex];
                if (currentNode == null)
                {
                    GFILog.LogError("No current query node!");
                    return false;
                }
                // Position uniqueness is checked only within the current query, so the same
                // position may exist under other queries.
                XmlNode lineNode = FindNodeByAttribute(currentNode.SelectNodes("Line"), "position", position);
                if (lineNode != null)
                {
                    GFILog.LogInfo("Line node on position {0} belonging to the current query node already exists.", position);
                    return false;
                }
                XmlElement newLineNode = m_xmlDoc.CreateElement("Line");
                XmlAttribute positionAttribute = m_xmlDoc.CreateAttribute("position");
                positionAttribute.Value = position;
                newLineNode.Attributes.Append(positionAttribute);
                currentNode.AppendChild(newLineNode);

                // Appended as the last Line, so count minus 1 selects it and lineNodes now
                // reflects the current query.
                lineNodeIndex = LineNodesCount() - 1;
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error adding line with position {0} to the current query: " + ex.Message, position);
                return false;
            }
        }

        /// <summary>
        /// Remove query with the specified id
        /// </summary>
        /// <param name="queryId">Id of the query</param>
        /// <returns>True if successful</returns>
        public bool RemoveQuery(string queryId)
        {
            try
            {
                // Removes only the first query with this id. The cursor index is not adjusted, so
                // re-navigate with MoveFirstQuery or MoveToQuery before using the cursor again.
                XmlNode node = FindNodeByAttribute(m_xmlDoc.SelectNodes("QueryFilters/Query"), "id", queryId);
                if (node == null)
                {
                    GFILog.LogInfo("Query with id {0} does not exists!", queryId);
                    return false;
                }
                node.ParentNode.RemoveChild(node);
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error removing query with id {0}: " + ex.Message, queryId);
                return false;
            }
        }

        /// <summary>
        /// Remove line in the current query with the specified position
        /// </summary>
        /// <param name="position">Position of the line</param>
        /// <returns>True if successful</returns>
        public bool RemoveLine(string position)
        {
            try
            {
                // With no current query this throws and the method returns false. Only the current
                // query's lines are searched, and lineNodeIndex is left unchanged.
                XmlNode lineNode = FindNodeByAttribute(queryNodes[queryNodeIndex].SelectNodes("Line"), "position", position);
                if (lineNode == null)
                {
                    GFILog.LogInfo("Line in position {0} in the current query does not exist!", position);
                    return false;
                }
                lineNode.ParentNode.RemoveChild(lineNode);
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error removing line with position {0} in current query: " + ex.Message, position);
                return false;
            }
        }
        #endregion

        #endregion
        #region Private Methods

        private bool Load()
        {
            try
            {
                // A load failure leaves the document empty, so later
                // SelectSingleNode("QueryFilters") in AddQuery finds nothing.
                m_xmlDoc.Load(Config.QueryFiltersXml);
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error loading xml: " + ex.Message);
            }
            return false;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Writes the whole in-memory document over the same path the constructor loaded from; no
        /// Set, Add or Remove change is persisted without this call.
        /// </summary>
        public bool Save()
        {
            try
            {
                m_xmlDoc.Save(Config.QueryFiltersXml);
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error saving xml: " + ex.Message);
                return false;
            }
        }

        #endregion
    }
}
