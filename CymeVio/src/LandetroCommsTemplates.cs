using System.Xml;
using System;

namespace CymeVio
{
    // this class is an interface object to convert the 
    // template section of the configuration files
    // into program strings
    public class LandetroCommsTemplates : IGfiCommsTemplates
    {
        // xml doc object that is sent in from the main 
        // esec .NET interface object (LandetroComms).  this
        // has already loaded the configuration file into
        // a document -- it is available to set and get
        // config options from the file.
        private XmlDocument             m_xmlDoc;
        private XmlNode                 m_xmlCurrentTemplateNode;

		// <summary>
		// Constructor for the LandetroCommsTemplates class.  What it does
		// is accept the links to the configuration XML
		// location which is already loaded from the calling
		// class.  Note that if called directly it will probably
		// set everything to NULL since there is no linking
		// document at the time the constructor calls.
		// </summary>  
        public LandetroCommsTemplates(XmlDocument xmlDoc)
        {
            m_xmlDoc = xmlDoc;
        }

		// <summary>
		// MoveFirstTemplate is an important and necessary
		// call before accessing template records with the
		// next call.  Templatess are stored within a section
		// of the configuration file called Templates, and
		// this function resets the internal pointer back to 
		// the first entry in the file.  Once at the "first Template"
		// in the configuration file, you can use MoveNextTemplate to 
		// go to the next template record.
		// </summary>   
        public bool MoveFirstTemplate()
        {
            try
            {
                m_xmlCurrentTemplateNode = m_xmlDoc.SelectSingleNode("gficomms/templates/template");
                if (m_xmlCurrentTemplateNode == null)
                    return false;
                return true;
            }

            catch (Exception e)
            {
                LandetroLogging.LANDETROLog.LogError("Exception caught: " + e.Message);
                return false;
            }        
        }

		// <summary>
		// MoveNextTemplate is called after MoveFirstTemplate has been
		// already called and returns FALSE if no more Templates are available.
		// </summary>        
        public bool MoveNextTemplate()
        {
            try
            {
                if (m_xmlCurrentTemplateNode == null)
                    return false;
                m_xmlCurrentTemplateNode = 
                    m_xmlCurrentTemplateNode.SelectSingleNode("following-sibling::template[1]");	// passes over comments
                if (m_xmlCurrentTemplateNode == null)
                    return false;
              
                return true;
            }

            catch (Exception e)
            {
                LandetroLogging.LANDETROLog.LogError("Exception caught: " + e.Message);
                return false;
            }        
        }

		// <summary>
		// MoveToTemplateByName moves the poiter to a particular
		// template that is specified by the name of the template.
		// Use this to change attributes on a template.  Returns
		// false if the template has not been found.
		// </summary>        
        public bool MoveToTemplateByName(string templateName)
        {
            try
            {
                string s = "gficomms/templates/template[@name=" + 
                    ComputerGroups.XPathLiteral(templateName) + "]";
                m_xmlCurrentTemplateNode = m_xmlDoc.SelectSingleNode(s);
                if (m_xmlCurrentTemplateNode == null)
                    return false;
                return true;
            }
            catch (Exception e)
            {
                LandetroLogging.LANDETROLog.LogError("Exception caught: " + e.Message);
                return false;
            }        
        }
        
		// <summary>
		// Set an template attribute - attribute is any element
		// that will appear within a Template for this interface
		// the only attribute is name=attribute
		// ex.:  SetTemplateAttribute("name", "default");
		//       or 
		//       SetTemplateAttribute("id",   "10");
		// </summary>
        public void SetTemplateAttribute(string attribute, string val)
        {
            try
            {
                if (m_xmlCurrentTemplateNode == null)
                    return;
                // see if the node's attribute exists yet
                XmlAttribute x = m_xmlCurrentTemplateNode.
                                 Attributes[attribute];
                // create it if it doesn't
                if (x == null)
                {
                    x = m_xmlDoc.CreateAttribute(attribute);
                    m_xmlCurrentTemplateNode.Attributes.Append(x);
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

            

		// <summary>
		// Returns a string that has the value of the attribute 
		// specified from the template configuration notes.
		// Returns empty string ("") if no value was found or 
		// if an error occured.
		// Ex.:  string x = GetTemplateAttribute("id");
		//       - or - 
		//       string x = GetTemplateAttribute("name");
		// </summary>        
        public string GetTemplateAttribute(string attribute)
        {
            try
            {
                if (m_xmlCurrentTemplateNode == null)
                    return "";
                // see if the node's attribute exists yet
                XmlAttribute x = m_xmlCurrentTemplateNode.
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


        // if you have a property (such as text) that is
        // actually inside the node (so it's not considered
        // an attribute.  this is done to allow for CDATA
        // to be used which maintains the carriage returns.
        // ex.:  SetTemplateProperty("text", "Message body");
        //      'text' being the element to set and the second
        //      argument being its new value.

        public void SetTemplateProperty(string property, string val)
        {
            try
            {
                if (m_xmlCurrentTemplateNode == null)
                    return;

                XmlNode namenode = m_xmlCurrentTemplateNode.SelectSingleNode(property);
                if (namenode == null)
                {
                    namenode = m_xmlDoc.CreateElement(property);
                    XmlCDataSection cdata = m_xmlDoc.CreateCDataSection("");
                    namenode.AppendChild(cdata);
                    m_xmlCurrentTemplateNode.AppendChild(namenode);
                }
                if (namenode.ChildNodes.Count == 0)	// an element left empty
                    namenode.AppendChild(m_xmlDoc.CreateCDataSection(""));
                namenode.ChildNodes[0].InnerText = val;
            }
            catch (Exception e)
            {
                LandetroLogging.LANDETROLog.LogError(
                    "Property=" + property + "; " +
                    "Exception caught: " + e.Message);
            }        
        }

        // if you have a property (such as text) that is
        // actually inside the node (so it's not considered
        // an attribute.  this is done to allow for CDATA
        // to be used which maintains the carriage returns.
        // ex.:  GetTemplateProperty("text");

        public string GetTemplateProperty(string property)
        {
            try
            {
                if (m_xmlCurrentTemplateNode == null)
                    return "";
                
                XmlNode x = m_xmlCurrentTemplateNode.
                                 SelectSingleNode(property);

                if (x == null)
                {
                    return "";
                }
                return x.InnerText;
            }
            catch (Exception e)
            {
                LandetroLogging.LANDETROLog.LogError(
                    "Property=" + property + "; " +
                    "Exception caught: " + e.Message);
            }        
            return "";        

        }
        
    }
}
