using System;
using System.Xml;
using LandetroLogging;

namespace CymeVio
{
    // this class is an interface object to convert the 
    // configuration section of the configuration files
    // into program strings
	public class LandetroCommsConfig : IGfiCommsConfig
	{
        // xml doc object that is sent in from the main 
        // esec .NET interface object (LandetroComms).  this
        // has already loaded the configuration file into
        // a document -- it is available to set and get
        // config options from the file.
        private XmlDocument             m_xmlDoc;

        // a pointer to the current option node -- 
        // cannot have more than one node selected at a time
        // so this will always point to either null or a 
        // specific option node
        private XmlNode                 m_xmlCurrentOptionNode;

        // the class constructor which sets the local
        // xml doc object to the one that is passed in
        public LandetroCommsConfig(XmlDocument xmlDoc)
        {
            m_xmlDoc = xmlDoc;
        }

        // when retrieving options, you need 
        // to position the pointer.  this function moves
        // the pointer to the first option
        // in the configuration file
        public bool MoveFirstOption()
        {
            try
            {
                m_xmlCurrentOptionNode = m_xmlDoc.SelectSingleNode("gficomms/sms/config/option");
                if (m_xmlCurrentOptionNode == null)
                    return false;
                return true;
            }
            catch (Exception e)
            {
                LandetroLogging.LANDETROLog.LogError("Exception caught: " + e.Message);
                return false;
            }        
        }

        // when retrieving options, this moves the pointer 
        // to the next option in the configuration file.
        // if an exception occurs, or we're at the end
        // of the nodes, then the function returns false
        public bool MoveNextOption()
        {
            try
            {
                if (m_xmlCurrentOptionNode == null)
                    return false;
                m_xmlCurrentOptionNode = m_xmlCurrentOptionNode.SelectSingleNode("following-sibling::option[1]");	// passes over comments
                if (m_xmlCurrentOptionNode == null)
                    return false;
              
                return true;
            }
            catch (Exception e)
            {
                LandetroLogging.LANDETROLog.LogError("Exception caught: " + e.Message);
                return false;
            }        
        }

        // moves the pointer to a particular node
        // the node is selected by the attribute NAME
        // in the option node
        public bool MoveToOptionByName(string optionName)
        {
            try
            {
                string s = "gficomms/sms/config/option[@name=\"" + optionName + "\"]";
                m_xmlCurrentOptionNode = m_xmlDoc.SelectSingleNode(s);
                if (m_xmlCurrentOptionNode == null)
                    return false;
                return true;
            }
            catch (Exception e)
            {
                LandetroLogging.LANDETROLog.LogError("Exception caught: " + e.Message);
                return false;
            }        
        }


        // Set an option attribute - attribute is any element
        // that will appear within an option  for this interface
        // the only attribute is name=attribute
        // ex.:  SetOptionAttribute("name", "SaveMessagesPath");
        //       or 
        //       SetOptionAttribute("id",   "10");
        public void SetOptionAttribute(string attribute, string val)
        {
            try
            {
                if (m_xmlCurrentOptionNode == null)
                    return;
                // see if the node's attribute exists yet
                XmlAttribute x = m_xmlCurrentOptionNode.
                                 Attributes[attribute];
                // create it if it doesn't
                if (x == null)
                {
                    x = m_xmlDoc.CreateAttribute(attribute);
                    m_xmlCurrentOptionNode.Attributes.Append(x);
                }
                // whether we created it or not, set the attribute
                x.InnerText = val;
            }
            catch (Exception e)
            {
                LandetroLogging.LANDETROLog.LogError(
                    "Attribute=" + attribute + "; " +
                    "Exception caught: " + e.Message);
            }        
        }

        // Returns the option attribute
        // ex.:  string x = GetOptionAttribute("id");
        //       - or - 
        //       string x = GetOptionAttribute("name");
        public string GetOptionAttribute(string attribute)
        {
            try
            {
                if (m_xmlCurrentOptionNode == null)
                    return "";
                // see if the node's attribute exists yet
                XmlAttribute x = m_xmlCurrentOptionNode.
                                 Attributes[attribute];
                if (x == null)
                {
                    return "";
                }
                return x.InnerText;
            }
            catch (Exception e)
            {
                LandetroLogging.LANDETROLog.LogError(
                    "Attribute=" + attribute + "; " +
                    "Exception caught: " + e.Message);
            }        
            return "";        
        }
	}
}
