/*
 * Stores version 3.0 settings, adding a list of XML file records to the base settings; the class
 * is marked serializable.
 */
using System.Collections.Generic;
using LandetroLogging;
using System;

namespace CymeVio
{
    [Serializable]
    public class ESECSettings_300 : ESECSettingsBase
    {
        private List<XMLFileInfo> m_xmlFiles;

        public ESECSettings_300()
        {
            // The list starts empty, so XmlFiles is not null on a new instance.
            m_xmlFiles = new List<XMLFileInfo>();
            Version = "3.0";
        }

        public List<XMLFileInfo> XmlFiles
        {
            get { return m_xmlFiles; }
            set { m_xmlFiles = value; }
        }

    }

}
