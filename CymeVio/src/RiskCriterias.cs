/*
 * Loads risk criteria once, at construction, from Config.RiskCriteriasXml and exposes them as
 * settable properties. There are ten integer values taken from the text of Risk elements under
 * ESECConfiguration/RiskCriterias, matched by their name attribute. There are also three integer
 * lists taken from the categories attribute of the HighRiskDevices, MediumRiskDevices and
 * LowRiskDevices elements. Missing or unparsable values become 0. Failures are logged and never
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using System.Linq;

using GfiLogging;

namespace CymeVio
{
    public class RiskCriterias
    {
        #region Private Fields

        private CultureInfo cultinf;
        private XmlDocument xmlDoc;

        #endregion

        #region Public Properties

        public int AgentInstalled { get; set; }
        public int LatestVersionAgent { get; set; }
        public int HighRiskDevices { get; set; }
        public int MediumRiskDevices { get; set; }
        public int LowRiskDevices { get; set; }
        public int NotEncrypted { get; set; }
        public int NoTypeChecking { get; set; }
        public int NoContentChecking { get; set; }
        public int NoPrintingControl { get; set; }
        public int NoNetworkControl { get; set; }
        public List<int> HighRiskDeviceCategories { get; set; }
        public List<int> MediumRiskDeviceCategories { get; set; }
        public List<int> LowRiskDeviceCategories { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// If loading or parsing fails, the error is logged inside Load, and the properties keep
        /// their defaults: the integers are 0 and the category lists are null, since ParseData
        /// never assigned them.
        /// </summary>
        public RiskCriterias()
        {
            try
            {
                this.xmlDoc = new XmlDocument();
                this.Load();
                cultinf = new CultureInfo("en-US");
            }
            catch (Exception ex)
            {
                GFILog.LogError("Internal error occurred: " + ex.Message);
            }
        }

        #endregion

        #region Private Methods

        private void Load()
        {
            try
            {
                this.xmlDoc.Load(Config.RiskCriteriasXml);
                // Runs only after the document loaded; an exception in it is caught by this same
                // handler.
                this.ParseData();
            }
            catch (Exception ex)
            {
                GFILog.LogError("Internal error occurred: " + ex.Message);
            }
        }

        private void ParseData()
        {
            // If this path is absent, rootNode is null and the first lookup throws. Load catches
            // it, so every property keeps its default.
            var rootNode = this.xmlDoc.SelectSingleNode("ESECConfiguration/RiskCriterias");
            this.AgentInstalled = this.GetRiskCriteriaValue(rootNode, "AgentInstalled");
            this.LatestVersionAgent = this.GetRiskCriteriaValue(rootNode, "LatestVersionAgent");
            this.HighRiskDevices = this.GetRiskCriteriaValue(rootNode, "HighRiskDevices");
            this.MediumRiskDevices = this.GetRiskCriteriaValue(rootNode, "MediumRiskDevices");
            this.LowRiskDevices = this.GetRiskCriteriaValue(rootNode, "LowRiskDevices");
            this.NotEncrypted = this.GetRiskCriteriaValue(rootNode, "NotEncrypted");
            this.NoTypeChecking = this.GetRiskCriteriaValue(rootNode, "NoTypeChecking");
            this.NoContentChecking = this.GetRiskCriteriaValue(rootNode, "NoContentChecking");
            this.NoPrintingControl = this.GetRiskCriteriaValue(rootNode, "NoPrintingControl");
            this.NoNetworkControl = this.GetRiskCriteriaValue(rootNode, "NoNetworkControl");
            // Reads the same Risk elements as the device counts above, but their categories
            // attribute rather than their text.
            this.HighRiskDeviceCategories = this.GetDeviceCategoriesValue(rootNode, "HighRiskDevices");
            this.MediumRiskDeviceCategories = this.GetDeviceCategoriesValue(rootNode, "MediumRiskDevices");
            this.LowRiskDeviceCategories = this.GetDeviceCategoriesValue(rootNode, "LowRiskDevices");
        }

        private int GetRiskCriteriaValue(XmlNode rootNode, string criteriaName)
        {
            int result = 0;
            int parsed = 0;

            // Only the first Risk element with this name is used. For example, text 5 gives 5,
            // while text 5a, or no such element, gives 0.
            XmlNode riskCriteriaNode = rootNode.SelectSingleNode(string.Format("Risk[@name='{0}']", criteriaName));
            if (riskCriteriaNode != null)
            {
                // int.TryParse with default integer styles accepts surrounding whitespace and a
                // leading sign, so " 5 " yields 5.
                if (int.TryParse(riskCriteriaNode.InnerText, out parsed))
                {
                    result = parsed;
                }
            }

            return result;
        }

        private List<int> GetDeviceCategoriesValue(XmlNode rootNode, string criteriaName)
        {
            // Returns an empty list, never null, when the element or its categories attribute is
            // missing.
            var result = new List<int>();

            XmlNode riskCriteriaNode = rootNode.SelectSingleNode(string.Format("Risk[@name='{0}']", criteriaName));
            if (riskCriteriaNode != null)
            {
                XmlAttribute categoriesAttribute = riskCriteriaNode.Attributes["categories"];
                if (categoriesAttribute != null)
                {
                    // Empty entries are dropped, but unparsable ones become 0 rather than being
                    // removed. For example, "1,,3,x" splits to "1", "3", "x" and yields [1, 3, 0].
                    // Entries with surrounding spaces still parse.
                    result = categoriesAttribute.Value.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(s =>
                    {
                        int value = 0;
                        int.TryParse(s, out value);
                        return value;
                    }).ToList<int>();
                }
            }

            return result;
        }

        #endregion
    }
}
