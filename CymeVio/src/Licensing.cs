using System;
using System.IO;
using System.Xml;
using LandetroLogging;

namespace CymeVio
{
    // interface class to retrieve and set configuration information
    // related to licensing of the product
    public class Licensing
    {
        XmlDocument         m_xmlDoc;
        private double m_lastRead;

        // initializes the class and loads the Xml document from
        // which the configuration information is loaded.
        public Licensing()
        {
            try
            {
                m_xmlDoc = new XmlDocument();
                LoadXml();
            }
            catch(Exception exc)
            {
                LandetroLogging.LANDETROLog.LogEntry(
                    LandetroLogging.LANDETROLogType.LANDETROLogError,
                    "Internal error occurred: " + exc.Message);
            }
        }

        // retrieves the license key from the XML configuration file
        // returns "" if the license key was never stored before
        public string GetLicenseKey()
        {
            try
            {
                XmlNode licenseNode = m_xmlDoc.SelectSingleNode(
                    "ESECConfiguration/Settings/Configuration" +
                    "[@section=\"Licensing\"]/" +
                    "LicenseKey");
                if (licenseNode != null)
                    return licenseNode.InnerText;
                else
                    return "";
            }
            catch(Exception e)
            {
                LandetroLogging.LANDETROLog.LogError("Error getting license key: " +
                    e.Message);
                return "";
            }
        }

        public int SetLicenseKey(string licenseKey)
        {
            try
            {

                XmlNode licenseNode = m_xmlDoc.SelectSingleNode(
                    "ESECConfiguration/Settings/Configuration" +
                    "[@section=\"Licensing\"]/" +
                    "LicenseKey");
                if (licenseNode != null)
                {
                    licenseNode.InnerText = licenseKey;
                    m_xmlDoc.Save(Config.LicensingXml);
                    LANDETROKey.ResetLANDETROKeyCall();
                    return 1;
                }
                else
                    return 0;
            }
            catch (Exception e)
            {
                LandetroLogging.LANDETROLog.LogEntry(LANDETROLogType.LANDETROLogError,
                    "Error setting license key: " + e.Message);
                return -1;
            }
        }

        // Retrieves the value associated with freeware licensing mode.
        // Function will return True if the value is set correctly
        // The function will return False if the value is missing or
        // incorrect.  In this case the function will suppose that
        // the freeware mode is not enabled and will try to run ESEC 
        // in the conditions of the Pay-Per-Use licensing model
        public bool GetFreewareMode()
        {
            try
            {
                XmlNode x = m_xmlDoc.SelectSingleNode(
                    "ESECConfiguration/Settings/Configuration" +
                    "[@section=\"Licensing\"]/" +
                    "FreewareMode");
                if (x != null)
                    return (x.InnerText == "1");
                else
                    return false;
            }
            catch(Exception e)
            {
                LandetroLogging.LANDETROLog.LogError("Error getting freeware mode info: " +
                    e.Message);
                return false;
            }
        }

        public int SetFreewareMode(bool isFreewareMode)
        {
            try
            {
                XmlNode x = m_xmlDoc.SelectSingleNode(
                    "ESECConfiguration/Settings/Configuration" +
                    "[@section=\"Licensing\"]/" +
                    "FreewareMode");
                if (x == null)
                {
                    XmlElement freewareNode = m_xmlDoc.CreateElement("FreewareMode");
                    x = m_xmlDoc.SelectSingleNode(
                        "ESECConfiguration/Settings/Configuration" +
                        "[@section=\"Licensing\"]");
                    x = x.AppendChild(freewareNode);
                }
                if (x == null)
                    return 0;
                else
                {
                    if (isFreewareMode)
                        x.InnerText = "1";
                    else
                        x.InnerText = "0";
                    m_xmlDoc.Save(Config.LicensingXml);
                    return 1;
                }
           }
            catch(Exception e)
            {
                LandetroLogging.LANDETROLog.LogEntry(LANDETROLogType.LANDETROLogError,
                    "Error setting freeware mode info: " + e.Message);
                return -1;
            }
            
        }
        public void Reload()
        {
            try
            {
                FileInfo f = new FileInfo(Config.LicensingXml);
                if (m_lastRead < f.LastWriteTime.ToOADate())
                {
                    this.LoadXml();
                }
            }
            catch (Exception e)
            {
                LandetroLogging.LANDETROLog.LogError("Error refreshing Xml: " + e.Message);
            }
        }

        // internal sub function so load the Xml licensing file
        private void LoadXml()
        {
            try
            {
                m_xmlDoc.Load(Config.LicensingXml);
                m_lastRead = DateTime.Now.ToOADate();
            }
            catch(Exception e)
            {
                LandetroLogging.LANDETROLog.LogError("Unable to load Xml file: " +
                    e.Message);
            }
        }
    }
}
