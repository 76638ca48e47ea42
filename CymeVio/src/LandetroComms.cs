using System.Xml;
using System;
using System.IO;

namespace CymeVio
{
    // this is the main ESEC .NET interface object
    public class LandetroComms
    {        
        // an internal xml document that is used to 
        // read configuration information from gficomms.xml
        private XmlDocument                     m_xmlDoc;

        // the ESEC .NET interface objects for each
        // main ESEC configuration section -- one for Services
        // one for Configurations (options) and one for
        // SMS Templates.
        private IGfiCommsConfig                 _Configuration;
        private IGfiCommsServices               _Services;
        private IGfiCommsTemplates              _Templates;
        private double m_lastRead;

        // constructor function that cerates the internal xml 
        // document to parse configuration, as well as
        // initializes the various sections
        public LandetroComms()
        {
            m_xmlDoc = new XmlDocument();
            try
            {
                LoadXml();
                _Configuration = new LandetroCommsConfig(m_xmlDoc);
                _Services = new LandetroCommsServices(m_xmlDoc);
                _Templates = new LandetroCommsTemplates(m_xmlDoc);             

            }
            catch (Exception ex)
            {
                LandetroLogging.LANDETROLog.LogError("Exception caught: " + ex.Message);
            }
        }

        private void LoadXml()
        {
            try
            {
                m_xmlDoc.Load(Config.LandetroCommsXml);
                m_lastRead = DateTime.Now.ToOADate();
            }
            catch (Exception ex)
            {
                LandetroLogging.LANDETROLog.LogError("Unable to load xml: " + ex.Message);
            }
        }
        // Configuration is an instance of the general
        // configuration interface (IGfiCommsConfig) which
        // is used to parse the xml into configuration wrappers
        public IGfiCommsConfig Configuration
        {
            get { return _Configuration; }
        }

        // Services is an instance of the configuration interface 
        // (IGfiCommsServices) that parses the services section of 
        // the configuration file and returns the services
        public IGfiCommsServices Services
        {
            get { return _Services; }
        }

        // Templates is an instance of the configuration interface 
        // (IGfiCommsTemplates) that parses the Templates section of 
        // the configuration file and returns the templates
        public IGfiCommsTemplates Templates
        {
            get { return _Templates; }
        }

        public void Reload()
        {
            try
            {
                FileInfo f = new FileInfo(Config.LandetroCommsXml);
                if (m_lastRead < f.LastWriteTime.ToOADate())
                {
                    this.LoadXml();
                }
            }
            catch (System.Exception ex)
            {
                LandetroLogging.LANDETROLog.LogError("Error refreshing Xml: " + ex.Message);
            }
        }

        // saves any updates to the xml file; returns 0, or -1 when the file could not be written.
        public long SaveUpdates()
        {
            try
            {
                m_xmlDoc.Save(Config.LandetroCommsXml);
                return 0;
            }
            catch (System.Exception e)
            {
                LandetroLogging.LANDETROLog.LogError("Exception caught: " + e.Message);
                return -1;
            }        
        }

        // Allows to save the modified config file to an alternative location.
        // This allows the adjustment of settings in a read-only directory.
        public bool SaveToAlternativeLocation(string path)
        {
            try
            {
                m_xmlDoc.Save(path);
                return true;
            }
            catch (System.Exception e)
            {
                LandetroLogging.LANDETROLog.LogError("Exception caught: " + e.Message);
                return false;
            }        
        }

        public string GetXMLPath()
        {
            return Config.LandetroCommsXml;
        }

    }
}
