using System.Xml;
using System;

namespace CymeVio
{
    // this class is an interface object to convert the 
    // service section of the configuration files
    // into program strings
    public class LandetroCommsServices : IGfiCommsServices
    {
        // xml doc object that is sent in from the main 
        // esec .NET interface object (LandetroComms).  this
        // has already loaded the configuration file into
        // a document -- it is available to set and get
        // config options from the file.
        private XmlDocument             m_xmlDoc;

        // pointer to the current service node for attribute
        // settings on a service.  this is the actual 
        // service node in the gficomms configuration file
        // for services.
        // note that this node is different from the properties
        // node which stores the properties under a service,
        // ex.:<service name"Exchange">   <-- this is serviceNode
        //      <properties>              <-- this is PropertyNode
        //          <property .../>       \
        //          <property .../>        |_ this is a group of property nodes
        //          <property .../>       /     pointed to by the serviceNode.
        //      </properties>             \__ this is the end of PropertyNodes
        //                                    and now serviceNode is
        //                                    pointing to a different
        //                                    node in the config file
        private XmlNode                 m_xmlCurrentServiceNode;

        // for a given service in ESEC you can set attributes 
        // however hundreds of properties are attached to a particular
        // service such as exchange (and are dependent on
        // exchange being loaded for hte function to be performed.
        // so you need two services.
        // pointer to the current property node for properties
        // on a service.  this is the one that is a child node 
        // to a service.  if serviceNode is pointing at exchange
        // then propetyNode is pointing at a group of nodes that 
        // has the same parent of serviceNode.
        // for example:
        // <services>
        //      <service           name "exchange">  <- serviceNode
        //      <properties>                         <- propertyNode
        //          <property name="enabled"/>       <- property node
        //          <property name="logging"/>       <- property node
        // (more property nodes can be defined - but they all will
        //  be children of the serviceNode
        // </services>              
        private XmlNode                 m_xmlCurrentPropertyNode;

		// <summary>
		// Constructor for the LandetroCommsServices class.  What it does
		// is accept the links to the configuration XML
		// location which is already loaded from the calling
		// class.  Note that if called directly it will probably
		// set everything to NULL since there is no linking
		// document at the time the constructor calls.
		// </summary>  

        public LandetroCommsServices(XmlDocument xmlDoc)
        {
            m_xmlDoc = xmlDoc;
        }

		// <summary>
		// MoveFirstService is an important and necessary
		// call before accessing service records with the
		// next call.  Serviess are stored within a section
		// of the configuration file called Services, and
		// this function resets the internal pointer back to 
		// the first entry in the file.  Once at the "first service"
		// in the configuration file, you can use MoveNextService to 
		// go to the next service record.
		// </summary>   
        public bool MoveFirstService()
        {
            try
            {
                m_xmlCurrentServiceNode = m_xmlDoc.SelectSingleNode("gficomms/sms/services/service");
                if (m_xmlCurrentServiceNode == null)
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
		// MoveNextService is called after MoveFirstService has been
		// already called and returns FALSE if no more services are available.
		// </summary>        
        public bool MoveNextService()
        {
            try
            {
                if (m_xmlCurrentServiceNode == null)
                    return false;
                m_xmlCurrentServiceNode = 
                    m_xmlCurrentServiceNode.SelectSingleNode("following-sibling::service[1]");	// passes over comments
                if (m_xmlCurrentServiceNode == null)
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
		// MoveToServiceByName moves the poiter to a particular
		// service that is specified by the name of hte service.
		// Use this to change attributes on a service.  Returns
		// false if the service has not been found.
		// </summary>        
        public bool MoveToServiceByName(string serviceName)
        {
            try
            {
                string s = "gficomms/sms/services/service[@name=\"" + 
                    serviceName + "\"]";
                m_xmlCurrentServiceNode = m_xmlDoc.SelectSingleNode(s);
                if (m_xmlCurrentServiceNode == null)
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
		// Set an service attribute - attribute is any element
		// that will appear within an Service for this interface
		// the only attribute is name=attribute
		// ex.:  SetServiceAttribute("name", "Exchange");
		//       or 
		//       SetServiceAttribute("id",   "10");
		// </summary>
        public void SetServiceAttribute(string attribute, string val)
        {
            try
            {
                if (m_xmlCurrentServiceNode == null)
                {
                    LandetroLogging.LANDETROLog.LogError("No node selected");
                    return;
                }
                // see if the node's attribute exists yet
                XmlAttribute x = m_xmlCurrentServiceNode.
                                 Attributes[attribute];
                // create it if it doesn't
                if (x == null)
                {
                    x = m_xmlDoc.CreateAttribute(attribute);
                    m_xmlCurrentServiceNode.Attributes.Append(x);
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
		// specified from the service configuration notes.
		// Returns empty string ("") if no value was found or 
		// if an error occured.
		// Ex.:  string x = GetServiceAttribute("id");
		//       - or - 
		//       string x = GetServiceAttribute("name");
		// </summary>        
        public string GetServiceAttribute(string attribute)
        {
            try
            {
                if (m_xmlCurrentServiceNode == null)
                    return "";
                // see if the node's attribute exists yet
                XmlAttribute x = m_xmlCurrentServiceNode.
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
		// <summary> ################################################
		// ####################### PROPERTIES #####################
		// ################################################# </summary>

		// <summary> NOTE!  Any Prop* functions require a service to be selected
		// HOWEVER, moving to the service will NOT move the 
		// properties pointer.  This will use the current
		// service name selection and assume that the 
		// MoveFirstProperty will be called to navigate the
		// property names for a particular service.
		// - end summary </summary>

		// <summary>
		// Moves the property pointer to the first property
		// in the particular service.  Use MoveNextProperty 
		// afterwards to move through all property nodes.
		// Returns FALSE if an error occurs or NOT properties
		// are found in the selected service.
		// </summary>
        public bool MoveFirstProperty(string serviceName)
        {
            try
            {
                 m_xmlCurrentPropertyNode = 
                    m_xmlDoc.SelectSingleNode(String.Format("gficomms/sms/services/service[@name=\"{0}\"]/properties/property", serviceName));
                if (m_xmlCurrentPropertyNode == null)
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
		// Moves the propert pointer to the next property.  This
		// must be called after MoveFirstProperty is called,
		// FALSE is returned if no more properties found or 
		// an error has occured.
		// </summary>
        public bool MoveNextProperty()
        {
            try
            {
                if (m_xmlCurrentPropertyNode == null)
                    return false;
                m_xmlCurrentPropertyNode = m_xmlCurrentPropertyNode.SelectSingleNode("following-sibling::property[1]");	// passes over comments
                if (m_xmlCurrentPropertyNode == null)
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
		// MoveToPropertyByName moves the pointer to the
		// property being requested.  This uses the currently selected
		// service (aka serviceName) and then searches for 
		// the name that is specified.  Note that both service
		// name AND property name are necessary since this class
		// allows for multiple services to have the same
		// property name but have different values.  returns
		// FALSE if the property isn't found or an error occured
		// </summary>
        public bool MoveToPropertyByName(String serviceName, string propertyName)
        {
            try
            {
				string s = String.Format("gficomms/sms/services/service[@name=\"{0}\"]/properties/property[@name=\"{1}\"]", serviceName, propertyName);
								
                m_xmlCurrentPropertyNode = 
                    m_xmlDoc.SelectSingleNode(s);
                if (m_xmlCurrentPropertyNode == null)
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
		// MoveToPropertyById moves the pointer to the
		// property being requested.  This uses the currently selected
		// service (aka serviceName) and then searches for 
		// the id that is specified - NOT the name.  This allows
		// us to search for properties based on their ESEC
		// constant readable value.  Note that both service
		// name AND property name are necessary since this class
		// allows for multiple services to have the same
		// property name but have different values.
		// </summary>
        public bool MoveToPropertyById(String serviceName, string propertyId)
        {
            try
            {
				string s = String.Format("gficomms/sms/services/service[@name=\"{0}\"]/properties/property[@id=\"{1}\"]", serviceName, propertyId);
							
                m_xmlCurrentPropertyNode = 
                    m_xmlDoc.SelectSingleNode(s);
                if (m_xmlCurrentPropertyNode == null)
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
		// This function is called AFTER a Move* function has provided
		// a valid node pointer to the configuration file.
		// You can then use SetPropertyAttribute to change
		// an attribute value (such as the name of the remote
		// name of the property in question)
		// Ex.:SetPropertyAttribute("name", "RemoteName");
		//      'name' being the attribute to set and RemoteName
		//      being the new value of the attribute.
		// </summary>
        public void SetPropertyAttribute(string attribute, string val)
        {
            try
            {
                if (m_xmlCurrentPropertyNode == null)
                {
                    LandetroLogging.LANDETROLog.LogError("No node selected");
                    return;
                }
                // see if the node's attribute exists yet
                XmlAttribute x = m_xmlCurrentPropertyNode.
                                 Attributes[attribute];
                // create it if it doesn't
                if (x == null)
                {
                    x = m_xmlDoc.CreateAttribute(attribute);
                    m_xmlCurrentPropertyNode.Attributes.Append(x);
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
		// Returns a particular attribute for a selected property.
		// Needs to be called after the move* functions have been
		// performed.
		// </summary>
        public string GetPropertyAttribute(string attribute)
        {
            try
            {
                if (m_xmlCurrentPropertyNode == null)
                    return "";
                // see if the node's attribute exists yet
                XmlAttribute x = m_xmlCurrentPropertyNode.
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

        public void SetPropProperty(string property, string val)
        {
            try
            {
                if (m_xmlCurrentPropertyNode == null)
                    return;

                XmlNode namenode = m_xmlCurrentPropertyNode.SelectSingleNode(property);
                if (namenode == null)
                {
                    namenode = m_xmlDoc.CreateElement(property);
                    XmlCDataSection cdata = m_xmlDoc.CreateCDataSection("");
                    namenode.AppendChild(cdata);
                    m_xmlCurrentPropertyNode.AppendChild(namenode);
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
        public string GetPropProperty(string property)
        {
            try
            {
                if (m_xmlCurrentPropertyNode == null)
                    return "";
                
                XmlNode x = m_xmlCurrentPropertyNode.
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
