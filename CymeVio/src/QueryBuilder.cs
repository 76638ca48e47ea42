/*
 * Reads a query-builder XML document, loaded once from Config.QueryBuilderXml by the constructor,
 * and exposes it as a three-level cursor: Field elements under QueryBuilder, Operator elements
 * under the current field, and Value elements under the current operator. Callers walk each level
 * with its MoveFirst and MoveNext pair and read attributes of the current node with the matching
 * Get method. Each level's node list is reselected from the current index of the level above, so
 * MoveFirstField must come before operator calls and MoveFirstOperator before value calls. Errors
 * are logged and turned into false or an empty string instead of being thrown.
 */
using System;
using System.Xml;
using GfiLogging;

namespace CymeVio
{
    public class QueryBuilder
    {
        #region Members

        private XmlDocument m_xmlDoc;
        /// <summary>
        /// The three indices are changed only by the Move methods, and each node list is null until
        /// its count helper first runs.
        /// </summary>
        private Int32 fieldNodesIndex;
        private XmlNodeList fieldNodes;
        private Int32 operatorNodesIndex;
        private XmlNodeList operatorNodes;
        private Int32 valueNodesIndex;
        private XmlNodeList valueNodes;

        #endregion

        #region Constructors

        /// <summary>
        /// Load's result is ignored; if loading fails the document stays empty, SelectNodes finds
        /// no fields, and MoveFirstField returns false.
        /// </summary>
        public QueryBuilder()
        {
            m_xmlDoc = new XmlDocument();
            Load();
        }

        #endregion

        #region Members
        private int FieldNodesCount()
        {
            // The list is reselected on every call, so MoveNextField always counts against the
            // document's current contents.
            fieldNodes = m_xmlDoc.SelectNodes("QueryBuilder/Field");
            return fieldNodes.Count;
        }
        private int OperatorNodesCount()
        {
            // The XmlNodeList indexer yields null for an index past the end; returning -1 then
            // makes the caller's "> 0" test fail and its ">= count" test succeed. If
            // MoveFirstField never ran, fieldNodes is null, this throws, and the calling method
            // catches it.
            if (fieldNodes[fieldNodesIndex] == null)
            {
                return -1;
            }
            // Replaces the cached operator list, so operator navigation always follows the field
            // currently selected.
            operatorNodes = fieldNodes[fieldNodesIndex].SelectNodes("Operator");
            return operatorNodes.Count;
        }
        private int ValueNodesCount()
        {
            // A null operatorNodes, meaning MoveFirstOperator never ran, throws here and is caught
            // by the calling Move method.
            if (fieldNodes[fieldNodesIndex] == null || operatorNodes[operatorNodesIndex] == null)
            {
                return -1;
            }
            valueNodes = operatorNodes[operatorNodesIndex].SelectNodes("Value");
            return valueNodes.Count;
        }
        #endregion

        #region Collection Navigation

        #region Field Navigation Methods

        /// <summary>
        /// Move to the first field node
        /// </summary>
        /// <returns>True if successful</returns>
        public bool MoveFirstField()
        {
            try
            {
                if (FieldNodesCount() > 0)
                {
                    // On a false return the previous index is left unchanged.
                    fieldNodesIndex = 0;
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error moving to the first field node: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Move to the next field node
        /// </summary>
        /// <returns>True if successful</returns>
        public bool MoveNextField()
        {
            try
            {
                // The index is advanced before the check and stays advanced on failure. With 3
                // fields and index 2, it becomes 3, 3 >= 3, and the method returns false; each
                // further call pushes the index further past the end. The operator and value
                // indices are not reset here.
                if (++fieldNodesIndex >= FieldNodesCount())
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error moving to the next field node: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Get field node property specified by property name
        /// </summary>
        /// <param name="propertyName">Name of the field property to retrieve</param>
        /// <returns>String value of the field property</returns>
        public string GetFieldProperty(string propertyName)
        {
            try
            {
                // A missing attribute and an attribute with an empty value both return "". Past
                // the end, or before MoveFirstField, the access throws and the catch also returns
                // "".
                if (fieldNodes[fieldNodesIndex].Attributes[propertyName] == null)
                {
                    return "";
                }

                return fieldNodes[fieldNodesIndex].Attributes[propertyName].Value;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error getting field property {0}: {1}", propertyName, ex.Message);
                return "";
            }
        }

        #endregion

        #region Operator Navigation Methods

        /// <summary>
        /// Move to the first operator node
        /// </summary>
        /// <returns>True if successful</returns>
        public bool MoveFirstOperator()
        {
            try
            {
                // OperatorNodesCount returns -1 when no field is current, which is not > 0, so the
                // method returns false.
                if (OperatorNodesCount() > 0)
                {
                    operatorNodesIndex = 0;
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error moving to the first operator node: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Move to the next operator node
        /// </summary>
        /// <returns>True if successful</returns>
        public bool MoveNextOperator()
        {
            try
            {
                // Same pattern as MoveNextField: the index stays incremented on failure, and a
                // count of -1 always fails the check.
                if (++operatorNodesIndex >= OperatorNodesCount())
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error moving to the next operator node: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Get operator node property specified by property name
        /// </summary>
        /// <param name="propertyName">Name of the operator property to retrieve</param>
        /// <returns>String value of the operator property</returns>
        public string GetOperatorProperty(string propertyName)
        {
            try
            {
                if (operatorNodes[operatorNodesIndex].Attributes[propertyName] == null)
                {
                    return "";
                }

                return operatorNodes[operatorNodesIndex].Attributes[propertyName].Value;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error getting operator property {0}: {1}", propertyName, ex.Message);
                return "";
            }
        }

        #endregion

        #region Value Navigation Methods

        /// <summary>
        /// Move to the first value node
        /// </summary>
        /// <returns>True if successful</returns>
        public bool MoveFirstValue()
        {
            try
            {
                if (ValueNodesCount() > 0)
                {
                    // Values exist only under the current operator, so this needs
                    // MoveFirstOperator to have succeeded first.
                    valueNodesIndex = 0;
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error moving to the first value node: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Move to the next value node
        /// </summary>
        /// <returns>True if successful</returns>
        public bool MoveNextValue()
        {
            try
            {
                // Past the last value the index stays one beyond it, and GetValueProperty then
                // returns "" through its catch.
                if (++valueNodesIndex >= ValueNodesCount())
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error moving to the next value node: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Get value node property specified by property name
        /// </summary>
        /// <param name="propertyName">Name of the value property to retrieve</param>
        /// <returns>String value of the value property</returns>
        public string GetValueProperty(string propertyName)
        {
            try
            {
                // Reads from the list cached by the last ValueNodesCount call, which may belong to
                // an earlier operator if the value navigation was not restarted.
                if (valueNodes[valueNodesIndex].Attributes[propertyName] == null)
                {
                    return "";
                }

                return valueNodes[valueNodesIndex].Attributes[propertyName].Value;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error getting value property {0}: {1}", propertyName, ex.Message);
                return "";
            }
        }

        #endregion

        #endregion

        #region Private Methods

        private bool Load()
        {
            try
            {
                // The path comes from Config, and the document is never written back by this
                // class.
                m_xmlDoc.Load(Config.QueryBuilderXml);
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error loading xml: " + ex.Message);
            }
            return false;
        }
        #endregion
    }
}
