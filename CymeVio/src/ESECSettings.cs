/*
 * Declares the settings classes that XmlSerializer reads and writes, one per version. Each
 * subclass of ESECSettingsBase sets Version in its constructor and carries a list of XMLFileInfo
 * entries, so the classes differ only in that default.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using GfiLogging;

namespace CymeVio
{
    #region Settings classes

    #region base classes
    /// <summary>
    /// XmlInclude names the derived types for XmlSerializer, so a member typed as ESECSettingsBase
    /// can hold any of them, with the concrete type recorded in an xsi:type attribute.
    /// </summary>
    [XmlInclude(typeof(ESECSettings_400))]
    [XmlInclude(typeof(ESECSettings_600))]
    [XmlInclude(typeof(ESECSettings_500))]
    [XmlInclude(typeof(ESECSettings_430))]
    [XmlInclude(typeof(ESECSettings_420))]
    [XmlInclude(typeof(ESECSettings_410))]
    [XmlInclude(typeof(ESECSettings_300))]
    [Serializable]
    public class ESECSettingsBase
    {
        private string m_version;
        /// <summary>
        /// The property is public read/write, so XmlSerializer writes it. On reading, it is set
        /// after the constructor has run, so a stored version replaces the subclass default.
        /// </summary>
        public string Version
        {
            get
            {
                return m_version;
            }
            set
            {
                m_version = value;
            }
        }
    }
    #endregion

    [Serializable]
    public class ESECSettings_600 : ESECSettingsBase
    {
        /// <summary>
        /// Starts as an empty list, so XmlFiles is not null unless a caller sets it to null.
        /// </summary>
        private List<XMLFileInfo> m_xmlFiles;

        public ESECSettings_600()
        {
            m_xmlFiles = new List<XMLFileInfo>();
            // This default is what distinguishes the class; each sibling below follows the same
            // pattern with its own version string.
            Version = "6.0";
        }
        public List<XMLFileInfo> XmlFiles
        {
            get
            {
                return m_xmlFiles;
            }
            set
            {
                m_xmlFiles = value;
            }
        }
    }

    /// <summary>
    /// Same shape as the 6.0 class, with "5.0" as the default Version.
    /// </summary>
    [Serializable]
    public class ESECSettings_500 : ESECSettingsBase
    {
        private List<XMLFileInfo> m_xmlFiles;

        public ESECSettings_500()
        {
            m_xmlFiles = new List<XMLFileInfo>();
            Version = "5.0";
        }
        public List<XMLFileInfo> XmlFiles
        {
            get
            {
                return m_xmlFiles;
            }
            set
            {
                m_xmlFiles = value;
            }
        }
    }

    [Serializable]
    public class ESECSettings_430 : ESECSettingsBase
    {
        private List<XMLFileInfo> m_xmlFiles;

        public ESECSettings_430()
        {
            m_xmlFiles = new List<XMLFileInfo>();
            Version = "4.3";
        }
        public List<XMLFileInfo> XmlFiles
        {
            get
            {
                return m_xmlFiles;
            }
            set
            {
                m_xmlFiles = value;
            }
        }
    }

    [Serializable]
    public class ESECSettings_420 : ESECSettingsBase
    {
        private List<XMLFileInfo> m_xmlFiles;

        public ESECSettings_420()
        {
            m_xmlFiles = new List<XMLFileInfo>();
            Version = "4.2";
        }
        public List<XMLFileInfo> XmlFiles
        {
            get
            {
                return m_xmlFiles;
            }
            set
            {
                m_xmlFiles = value;
            }
        }
    }


    /// <summary>
    /// Same shape again, with "4.1" as the default Version.
    /// </summary>
    [Serializable]
    public class ESECSettings_410 : ESECSettingsBase
    {
        private List<XMLFileInfo> m_xmlFiles;

        public ESECSettings_410()
        {
            m_xmlFiles = new List<XMLFileInfo>();
            Version = "4.1";
        }
        public List<XMLFileInfo> XmlFiles
        {
            get
            {
                return m_xmlFiles;
            }
            set
            {
                m_xmlFiles = value;
            }
        }
    }

    /// <summary>
    /// Same shape again, with "4.0" as the default Version.
    /// </summary>
    [Serializable]
    public class ESECSettings_400 : ESECSettingsBase
    {
        private List<XMLFileInfo> m_xmlFiles;

        public ESECSettings_400()
        {
            m_xmlFiles = new List<XMLFileInfo>();
            Version = "4.0";
        }
        public List<XMLFileInfo> XmlFiles
        {
            get
            {
                return m_xmlFiles;
            }
            set
            {
                m_xmlFiles = value;
            }
        }
    }

    #endregion

   
}
