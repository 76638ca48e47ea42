using System;
using System.Xml;
using LandetroLogging;

namespace CymeVio
{
    // works this way:
    // 1.  object is initialized
    // 2.  SetModule function is called with the module name string (such as capsvc)
    // 3.  String is requested with a call to GetString, or with GetFormatedString
    //     which also resolves the token arguments

	public class ModuleStrings
	{

		// <summary> ############## PRIVATE MEMBERS ######### </summary>
		private XmlDocument					doc;
		private XmlNode						moduleNode;

		// <summary>Constructor</summary>
		public ModuleStrings()
		{
			try
			{
				doc = new XmlDocument();
				doc.Load(Config.ModuleStringsXml);
			}

			catch(Exception e)
			{
				LANDETROLog.LogError("Internal error occurred: " + e.Message);
			}

		}

		// <summary>
		// SetModule selects the "scope" in the XML document
		// that we're going to query the string from -- for example 
		// "E_capsvc" since that is the id in the xml file
		// </summary>
		public void SetModule(string module)
		{
			try
			{
				moduleNode = doc.SelectSingleNode("modulestrings/module[@id=\"" 
					+ module + "\"]");
			}
            catch (Exception e)
            {
                LANDETROLog.LogError("Error selecting module {0}: " + e.Message, module);
            }
		}

        // <summary>
        // Returns a formatted string from the XML file
        // comparable to the printf C function using an ID
        // and a series of variables (used similar to printf)
        // </summary>
        // return blank if there is an error
        public string GetFormatedString(string id, params object[] args)
        {
            string result;
            try
            {
                result = GetString(id);
                result = string.Format(result, args);
                return result;
            }
            catch(Exception e)
            {
                LANDETROLog.LogError("Error getting formatted string {0}: " + e.Message, id);
            }
            return "";
        }

		// <summary>
		// Get String loads a string from 
		// module xml strings file matching a particular id and
		// returns it in Unicode string format.
		// </summary>
        public string GetString(string id)
        {
            XmlNode x;
            try
            {
                x = moduleNode.SelectSingleNode("string[@id=\"" + id + "\"]");
                return x.InnerText;
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("Error getting string {0}: "+e.Message, id);
            }
            return "";
        }
	}
}
