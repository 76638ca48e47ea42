/*
 * Moves whole sets of settings files between a data folder, an exported file and a settings object
 * whose XmlFiles list holds each file as a relative name plus its XML text. The two loaders build
 * a version-specific object, and ConvertSettings lifts it step by step to the 6.0 type that every
 * save casts to. SaveSettingsToDataFolder merges the files into a live data folder under a
 * SettingFilters mask; SaveSettingsToFile strips unselected files and serializes the rest. Policy
 * choices, guid tables and license state are instance fields kept across calls, so
 * SetPolicyActions must run before SaveSettingsToDataFolder.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using General;
using GfiLogging;

namespace CymeVio
{
	/// <summary>
	/// Loads, converts, filters and saves ESEC settings.
	/// </summary>
	public class ESECSettingsManager
	{
        /// <summary>
        /// Maps a source computer-group guid to the guid of the destination group whose name
        /// matches it, ignoring case. The computer-groups merge fills it, and the plain computer
        /// add reads it to point an imported computer at the existing group. It is never cleared,
        /// so entries from one import stay for the next call on this instance, and Add throws for a
        /// guid already recorded.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> changedGroupGuids;
        /// <summary>
        /// Keys are computer guids and values are lower-cased computer names, covering the
        /// destination computers file plus every computer appended during the merge. FillHashTables
        /// seeds it, VerifyCompNameAndGuid reads keys for guid clashes and values for name clashes,
        /// and the merge adds each appended computer. Computers removed from the destination
        /// document keep their entries, so their guids still count as taken.
        /// </summary>
        private Hashtable computerGuids;

        /// <summary>
        /// The three ids are matched as plain substrings of the filters file text and handed to
        /// QueryFilter.MoveToQuery; the filters merge adds the matching queries only when none of
        /// the three already occurs in the imported file.
        /// </summary>
        String encryptionNodeId  = "627a46391cc347209e7ce4680a901f66";
        String invalidPasswordId = "1380a5bca0c8d1168add9f5e9a2ae9cd";
        String deviceConnectedId = "8e36d2fe046b41ca82f3f479360dd947";

        /// <summary>
        /// Actions per policy name. SetPolicyActions replaces the whole list, and the policies
        /// merge reads it, finding an entry by case-insensitive name. While it is empty, every
        /// source policy goes down the new-policy path.
        /// </summary>
        System.Collections.Generic.List<PolicyChoices> policyChoices = new System.Collections.Generic.List<PolicyChoices>();

        /// <summary>
        /// VerifyLicensing sets this true once it has read a license file without an exception,
        /// whether or not the key proved valid; from then on neither the licensing branch nor the
        /// computers branch verifies again on this instance.
        /// </summary>
        bool licenseVerified = false;
        /// <summary>
        /// Holds the computer limit of the last verified license that is neither invalid nor
        /// unlimited. -1 means no limit is known, and every limit check is skipped while it stays
        /// -1.
        /// </summary>
        int maximumComputersFromLicensing = -1;

		public ESECSettingsManager()
		{
            computerGuids = new Hashtable();
            changedGroupGuids = new System.Collections.Generic.Dictionary<string, string>();
		}

		/// <summary>
		/// Detects the folder's version and hands off to the loader for it. Each loader calls the
		/// one below and adds its own files, so a 6.0 folder yields the 4.0 file set plus the 4.3,
		/// 5.0 and 6.0 additions. An unknown or empty version is logged and gives null, and so does
		/// any loader failure.
		/// </summary>
		public ESECSettingsBase LoadSettingsFromDataFolder(string dataFolder)
		{
			ESECSettingsBase returnValue;
			try
			{
                returnValue = null;
				string version;
				// The version is the major and minor parts joined with a dot, e.g. MajorVer 4 and
				// MinorVer 3 give "4.3". A folder holding only the older profile file gives "3.0";
				// an unreadable one gives "", which no case matches.
				version = GetVersionFromDataFolder(dataFolder);
				switch (version)
				{
                    case "3.0":
                        returnValue = LoadSettings_300_FromFolder(dataFolder);
                        break;
                    case "4.0":
                        returnValue = LoadSettings_400_FromFolder(dataFolder);
                        break;
                    case "4.1":
                        returnValue = LoadSettings_410_FromFolder(dataFolder);
                        break;
                    case "4.2":
                        returnValue = LoadSettings_420_FromFolder(dataFolder);
                        break;
                    case "4.3":
                        returnValue = LoadSettings_430_FromFolder(dataFolder);
                        break;
                    case "5.0":
                        returnValue = LoadSettings_500_FromFolder(dataFolder);
                        break;
                    case "6.0":
                        returnValue = LoadSettings_600_FromFolder(dataFolder);
                        break;
                    default:
                        GFILog.LogError("Unable to determine ESEC version for the settings to be imported.");
                        break;
				}
				return returnValue;
			}
			catch(Exception ex)
			{
				GFILog.LogError("Error loading settings from data folder: {0}", ex.Message);
				return null;
			}
		}

        /// <summary>
        /// Reads the older folder layout: the encrypted groups file, then one encrypted profile
        /// under Profiles for the main group and for each listed group, then the plain general file
        /// and the encrypted database file. Each group's File element names its profile.
        /// LoadXmlFile lower-cases every relative name, and the 3.0 converter relies on that when
        /// it looks profiles up. A missing file or element throws, and the method returns null.
        /// </summary>
        private ESECSettingsBase LoadSettings_300_FromFolder(string dataFolder)
        {
            try
            {
                GFILog.LogInfo("Loading ESEC 3 settings from folder: {0}", dataFolder);
                Utils utils = new Utils();
                ESECSettings_300 settings = new ESECSettings_300();

                XMLFileInfo xmlInfo = LoadXmlFile(dataFolder, "toolcfg_groups.xml");
                // An empty decrypted string makes the Substring below ask for length -1. That
                // throws and ends the load with null; the same holds for each later trim.
                string decryptedXml = utils.DecryptStr("ENCRYPTION_KEY_PLACEHOLDER", xmlInfo.XmlData);
                // workaround: decryption adds a trailing character
                decryptedXml = decryptedXml.Substring(0, decryptedXml.Length - 1);
                xmlInfo.XmlData = decryptedXml;
                settings.XmlFiles.Add(xmlInfo);

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(decryptedXml);
                // MainGroup and every Group carry a File child that names their profile. When the
                // Groups section has no MainGroup, mainGroupNode is null and the profile lookup
                // below throws.
                XmlNode mainGroupNode = xmlDoc.SelectSingleNode("Settings/Configuration[@section=\"Groups\"]/MainGroup");
                XmlNodeList groupNodes = xmlDoc.SelectNodes("Settings/Configuration[@section=\"Groups\"]/Groups/Group");

                // get main group profile
                xmlInfo = LoadXmlFile(dataFolder + "\\Profiles", mainGroupNode.SelectSingleNode("File").InnerText);
                decryptedXml = utils.DecryptStr("ENCRYPTION_KEY_PLACEHOLDER", xmlInfo.XmlData);
                // workaround: decryption adds a trailing character
                xmlInfo.XmlData = decryptedXml.Substring(0, decryptedXml.Length - 1);
                settings.XmlFiles.Add(xmlInfo);
                foreach(XmlNode groupNode in groupNodes)
                {
                    // get group profile
                    xmlInfo = LoadXmlFile(dataFolder + "\\Profiles", groupNode.SelectSingleNode("File").InnerText);
                    decryptedXml = utils.DecryptStr("ENCRYPTION_KEY_PLACEHOLDER", xmlInfo.XmlData);
                    // workaround: decryption adds a trailing character
                    xmlInfo.XmlData = decryptedXml.Substring(0, decryptedXml.Length - 1);
                    settings.XmlFiles.Add(xmlInfo);
                }
                // retrieve general settings
                settings.XmlFiles.Add(LoadXmlFile(dataFolder, "toolcfg_general.xml"));

                // retrieve db settings
                xmlInfo = LoadXmlFile(dataFolder, "toolcfg_dbconfig.xml");
                decryptedXml = utils.DecryptStr("ENCRYPTION_KEY_PLACEHOLDER", xmlInfo.XmlData);
                // workaround: decryption adds a trailing character
                decryptedXml = decryptedXml.Substring(0, decryptedXml.Length - 1);
                xmlInfo.XmlData = decryptedXml;
                settings.XmlFiles.Add(xmlInfo);

                GFILog.LogInfo("Load finished for ESEC 3 settings.");
                return settings;
            }
            catch(Exception ex)
            {
                GFILog.LogError("Unexpected exception: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads the policies list, then one file per listed policy from the Policies subfolder,
        /// then the fixed set of configuration files. Only the database file is decrypted; every
        /// other file is kept as read, so later stages can parse each entry directly. Later merges
        /// see the files in the order they are added here, except that the save moves the
        /// computer-groups file to the front.
        /// </summary>
        private ESECSettingsBase LoadSettings_400_FromFolder(string dataFolder)
        {
            try
            {
                GFILog.LogInfo("Loading ESEC 4 settings...");
                Utils utils = new Utils();
                ESECSettings_400 settings = new ESECSettings_400();

                XMLFileInfo xmlInfo = LoadXmlFile(dataFolder, "toolcfg_policies.xml");
                settings.XmlFiles.Add(xmlInfo);

                // create policies path
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xmlInfo.XmlData);

                XmlNodeList nodes = xmlDoc.SelectNodes("ESECConfiguration/Policies/Policy");
                foreach(XmlNode node in nodes)
                {
                    // A policy's file name is its policyGUID with the dashes removed plus .xml,
                    // e.g. policyGUID 1a2b-3c4d gives 1a2b3c4d.xml. A Policy without policyGUID
                    // throws, and the load returns null.
                    string policyGuid = node.Attributes["policyGUID"].Value;
                    string fileName = policyGuid.Replace("-","");
                    fileName += ".xml";

                    xmlInfo = LoadXmlFile(dataFolder + "\\Policies", fileName);
                    settings.XmlFiles.Add(xmlInfo);
                }

                // General settings
                settings.XmlFiles.Add(LoadXmlFile(dataFolder, "toolcfg_advancedsettings.xml"));

                // Alerting
                settings.XmlFiles.Add(LoadXmlFile(dataFolder, "toolcfg_alertingoptions.xml"));

                // Computer list
                settings.XmlFiles.Add(LoadXmlFile(dataFolder, "toolcfg_computers.xml"));

                // Database
                xmlInfo = LoadXmlFile(dataFolder, "toolcfg_dbconfig.xml");
                // Unlike the 3.0 reader, this one cuts no trailing character after decryption.
                string decryptedXml = utils.DecryptStr("ENCRYPTION_KEY_PLACEHOLDER", xmlInfo.XmlData);
                xmlInfo.XmlData = decryptedXml;
                settings.XmlFiles.Add(xmlInfo);

                // Devices
                settings.XmlFiles.Add(LoadXmlFile(dataFolder, "toolcfg_devices.xml"));

                // Queries
                settings.XmlFiles.Add(LoadXmlFile(dataFolder, "toolcfg_filters.xml"));

                // Gfi Comms
                settings.XmlFiles.Add(LoadXmlFile(dataFolder, "toolcfg_gficomms.xml"));

                // Messages
                settings.XmlFiles.Add(LoadXmlFile(dataFolder, "toolcfg_custommessages.xml"));

                // Groups
                settings.XmlFiles.Add(LoadXmlFile(dataFolder, "toolcfg_groups.xml"));

                // Logging
                settings.XmlFiles.Add(LoadXmlFile(dataFolder, "toolcfg_loggingsettings.xml"));

                // Users
                settings.XmlFiles.Add(LoadXmlFile(dataFolder, "toolcfg_users.xml"));

                // Licensing
                XMLFileInfo latestInfo = LoadXmlFile(dataFolder, "toolcfg_licensing.xml");
                settings.XmlFiles.Add(latestInfo);

                GFILog.LogInfo("Loaing of ESEC 4 settings finished.");
                return settings;
            }
            catch(Exception ex)
            {
                GFILog.LogError("Error loading ESEC 4.0 settings from folder {0}: {1}", dataFolder, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reuses the 4.0 file list unchanged and only moves it into the 4.1 type. If the 4.0 load
        /// returned null, reading its XmlFiles throws and this returns null as well, so a failure
        /// anywhere in the chain surfaces as null.
        /// </summary>
        private ESECSettingsBase LoadSettings_410_FromFolder(string dataFolder)
        {
            try
            {
                ESECSettings_400 settings = (ESECSettings_400)LoadSettings_400_FromFolder(dataFolder);
                ESECSettings_410 newSettings = new ESECSettings_410();
                newSettings.XmlFiles = settings.XmlFiles;
                return newSettings;
            }
            catch(Exception ex)
            {
                GFILog.LogError("Error loading ESEC 4.1 settings from folder {0}: {1}", dataFolder, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same step for 4.2: the 4.1 list goes to a new 4.2 object without any file added.
        /// </summary>
        private ESECSettingsBase LoadSettings_420_FromFolder(string dataFolder)
        {
            try
            {
                ESECSettings_410 settings = (ESECSettings_410)LoadSettings_410_FromFolder(dataFolder);
                ESECSettings_420 newSettings = new ESECSettings_420();
                newSettings.XmlFiles = settings.XmlFiles;
                return newSettings;
            }
            catch(Exception ex)
            {
                GFILog.LogError("Error loading version 420 settings from folder {0}: {1}", dataFolder, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The 4.3 set adds the auto-protect settings and the computer groups to the 4.2 list; if
        /// either file is missing, the load throws and gives null.
        /// </summary>
        private ESECSettingsBase LoadSettings_430_FromFolder(string dataFolder)
        {
            try
            {
                ESECSettings_420 settings = (ESECSettings_420)LoadSettings_420_FromFolder(dataFolder);
                ESECSettings_430 newSettings = new ESECSettings_430();
                newSettings.XmlFiles = settings.XmlFiles;

                newSettings.XmlFiles.Add(LoadXmlFile(dataFolder, "toolcfg_autoprotectsettings.xml"));
                newSettings.XmlFiles.Add(LoadXmlFile(dataFolder, "toolcfg_computergroups.xml"));
                return newSettings;
            }
            catch(Exception ex)
            {
                GFILog.LogError("Error loading version 430 settings from folder {0}: {1}", dataFolder, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The 5.0 set adds the updates file to the 4.3 list.
        /// </summary>
        private ESECSettingsBase LoadSettings_500_FromFolder(string dataFolder)
        {
            try
            {
                ESECSettings_430 settings = (ESECSettings_430)LoadSettings_430_FromFolder(dataFolder);
                ESECSettings_500 newSettings = new ESECSettings_500();
                newSettings.XmlFiles = settings.XmlFiles;

                newSettings.XmlFiles.Add(LoadXmlFile(dataFolder, "toolcfg_updates.xml"));
                return newSettings;
            }
            catch(Exception ex)
            {
                GFILog.LogError("Error loading version 500 settings from folder {0}: {1}", dataFolder, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The 6.0 set adds the updates and content-templates files to the 5.0 list. LoadXmlFile
        /// lower-cases the mixed-case name to toolcfg_contenttemplates.xml, the form that
        /// GetAvailableSettings and the save compare against.
        /// </summary>
        private ESECSettingsBase LoadSettings_600_FromFolder(string dataFolder)
        {
            try
            {
                ESECSettings_500 settings = (ESECSettings_500)LoadSettings_500_FromFolder(dataFolder);
                ESECSettings_600 newSettings = new ESECSettings_600();
                newSettings.XmlFiles = settings.XmlFiles;

                newSettings.XmlFiles.Add(LoadXmlFile(dataFolder, "toolcfg_updates.xml"));
                newSettings.XmlFiles.Add(LoadXmlFile(dataFolder, "toolcfg_contentTemplates.xml"));
                return newSettings;
            }
            catch(Exception ex)
            {
                GFILog.LogError("Error loading version 500 settings from folder {0}: {1}", dataFolder, ex.Message);
                return null;
            }
        }

        // Additional code for version 4.1 where the devices settings have changed structure
        private string ConvertDevicesXml(XmlDocument oldDevicesXml)
        {
            // Rebuilds the older devices document as a DeviceAndVendorEntries document: each
            // Device element's attributes become child elements of a DeviceEntry, and each Vendor
            // becomes a VendorEntry. Any missing attribute throws; the empty string returned then
            // makes ConvertSettings give up with null.
            try
            {
                XmlDocument newDevicesXml = new XmlDocument();

                // create neew devices xml
                newDevicesXml.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><DeviceAndVendorEntries xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><DeviceEntries /><VendorEntries /></DeviceAndVendorEntries>");

                // All seven attributes read below must be present on each Device; their values are
                // copied as text without change.
                XmlNodeList deviceNodes = oldDevicesXml.SelectNodes("ESECConfiguration/Devices/Device");
                foreach (XmlNode deviceNode in deviceNodes)
                {
                    XmlElement deviceEntryNode = newDevicesXml.CreateElement("DeviceEntry");
                    XmlElement deviceEntryChildNode = null;
                    deviceEntryChildNode = newDevicesXml.CreateElement("DeviceId");
                    deviceEntryChildNode.InnerText = deviceNode.Attributes["id"].Value;
                    deviceEntryNode.AppendChild(deviceEntryChildNode);
                    deviceEntryChildNode = newDevicesXml.CreateElement("DeviceDescr");
                    deviceEntryChildNode.InnerText = deviceNode.Attributes["description"].Value;
                    deviceEntryNode.AppendChild(deviceEntryChildNode);
                    deviceEntryChildNode = newDevicesXml.CreateElement("VendorId");
                    deviceEntryChildNode.InnerText = deviceNode.Attributes["vendorID"].Value;
                    deviceEntryNode.AppendChild(deviceEntryChildNode);
                    deviceEntryChildNode = newDevicesXml.CreateElement("OriginalDeviceId");
                    deviceEntryChildNode.InnerText = deviceNode.Attributes["originalDeviceID"].Value;
                    deviceEntryNode.AppendChild(deviceEntryChildNode);
                    deviceEntryChildNode = newDevicesXml.CreateElement("Serial");
                    deviceEntryChildNode.InnerText = deviceNode.Attributes["serial"].Value;
                    deviceEntryNode.AppendChild(deviceEntryChildNode);
                    deviceEntryChildNode = newDevicesXml.CreateElement("HardwareId");
                    deviceEntryChildNode.InnerText = deviceNode.Attributes["hardwareID"].Value;
                    deviceEntryNode.AppendChild(deviceEntryChildNode);
                    deviceEntryChildNode = newDevicesXml.CreateElement("DeviceCategory");
                    deviceEntryChildNode.InnerText = deviceNode.Attributes["deviceCategory"].Value;
                    deviceEntryNode.AppendChild(deviceEntryChildNode);

                    deviceEntryChildNode = newDevicesXml.CreateElement("DevicePorts");
                    XmlNodeList deviceEntryPortsNodes = deviceNode.SelectNodes("Port");
                    // Port children are joined with semicolons, e.g. ports USB and LPT1 give
                    // "USB;LPT1"; a device without ports gets an empty DevicePorts.
                    string devicePorts = "";
                    foreach (XmlNode deviceEntryPortNode in deviceEntryPortsNodes)
                    {
                        if (devicePorts != "")
                        {
                            devicePorts += ";";
                        }
                        devicePorts += deviceEntryPortNode.InnerText;
                    }
                    deviceEntryChildNode.InnerText = devicePorts;
                    deviceEntryNode.AppendChild(deviceEntryChildNode);

                    // add device
                    newDevicesXml.SelectSingleNode("DeviceAndVendorEntries/DeviceEntries").AppendChild(deviceEntryNode);
                }

                // Each Vendor needs both id and name; its VendorEntry goes under VendorEntries,
                // after all devices.
                XmlNodeList vendorNodes = oldDevicesXml.SelectNodes("ESECConfiguration/Vendors/Vendor");
                foreach (XmlNode vendorNode in vendorNodes)
                {
                    XmlElement vendorEntryNode = newDevicesXml.CreateElement("VendorEntry");
                    XmlElement vendorChildNode = newDevicesXml.CreateElement("VendorId");
                    vendorChildNode.InnerText = vendorNode.Attributes["id"].Value;
                    vendorEntryNode.AppendChild(vendorChildNode);
                    vendorChildNode = newDevicesXml.CreateElement("VendorName");
                    vendorChildNode.InnerText = vendorNode.Attributes["name"].Value;
                    vendorEntryNode.AppendChild(vendorChildNode);

                    // add vendor
                    newDevicesXml.SelectSingleNode("DeviceAndVendorEntries/VendorEntries").AppendChild(vendorEntryNode);
                }
                return newDevicesXml.OuterXml;
            }
            catch(Exception ex)
            {
                GFILog.LogError("Error converting devices xml: {0}", ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Runs the upgrade steps as a chain of plain ifs, so the next test checks the object
        /// returned by the step before. A 3.0 object passes through all six steps, and a 6.0 object
        /// comes back as given. An object whose version matches none of the tests also comes back
        /// unchanged. If a step returns null, the next Version read throws, and the catch turns
        /// that into null.
        /// </summary>
        public ESECSettingsBase ConvertSettings(ESECSettingsBase settings)
		{
            try
			{
				// Only the 3.0 step builds new files. The later steps convert the devices layout
				// once, at 4.0, and otherwise restamp root versions.
				if(settings.Version=="3.0")
				{
					GFILog.LogInfo("Converting settings from 3.0 to 4.0");
					settings = ConvertSettings_300_to_400(settings);
				}
				if(settings.Version=="4.0")
				{
                    // Only a devices file that still has the older ESECConfiguration root is
                    // rebuilt. The new DeviceAndVendorEntries root fails this test, so a second
                    // conversion leaves the file alone. The break stops after the first such file.
                    ESECSettings_400 settings400 = (ESECSettings_400)settings;
                    // convert devices structure
                    foreach (XMLFileInfo xmlFileInfo in settings400.XmlFiles)
                    {
                        if (xmlFileInfo.RelativeName == "toolcfg_devices.xml")
                        {
                            XmlDocument xmlDoc = new XmlDocument();
                            xmlDoc.LoadXml(xmlFileInfo.XmlData);
                            if (xmlDoc.SelectSingleNode("ESECConfiguration") != null)
                            {
                                string newXml = ConvertDevicesXml(xmlDoc);
                                if (newXml == "")
                                {
                                    GFILog.LogWarning("Unable to get converted devices data.");
                                    // A failed devices rebuild abandons the whole conversion
                                    // rather than carrying the older layout into 4.1.
                                    return null;
                                }
                                xmlFileInfo.XmlData = newXml;
                                break;
                            }
                        }
                    }
					GFILog.LogInfo("Converting settings from 4.0 to 4.1");
					settings = ConvertSettings_400_to_410(settings);
				}
				if(settings.Version=="4.1")
				{
					GFILog.LogInfo("Converting settings from 4.1 to 4.2");
					settings = ConvertSettings_410_to_420(settings);
				}
				if(settings.Version=="4.2")
				{
                    GFILog.LogInfo("Converting settings from 4.2 to 4.3");
                    settings = ConvertSettings_420_to_430(settings);
				}
                if(settings.Version=="4.3")
                {
                    GFILog.LogInfo("Converting settings from 4.3 to 5.0");
                    settings = ConvertSettings_430_to_500(settings);
                }
                if(settings.Version=="5.0")
                {
                    GFILog.LogInfo("Converting settings from 5.0 to 6.0");
                    settings = ConvertSettings_500_to_600(settings);     
                }

				return settings;
			}
			catch(Exception ex)
			{
				GFILog.LogError("Error in converting settings: {0}", ex.Message);
				return null;
			}
		}

		/// <summary>
		/// loads an exported settings file into a settings object
		/// </summary>
		public ESECSettingsBase LoadSettingsFromFile(string fileName)
		{
            // The document is read once to find a Version element anywhere in it. No element, 3.0
            // or any unrecognised value selects the 3.0 export reader on the already parsed
            // document. Versions 4.0 to 6.0 make the Serializer read the file again into the
            // matching type.
            ESECSettingsBase returnValue;
			try
			{
                returnValue = new ESECSettingsBase();
				XmlDocument xmlDoc = new XmlDocument();
				// With no resolver, external entities and DTDs referenced by the imported file are
				// not fetched during parsing.
				xmlDoc.XmlResolver = null;
				xmlDoc.Load(fileName);
				if(xmlDoc.SelectSingleNode("//Version")==null)
				{
					returnValue = LoadSettingsFromFile_300(xmlDoc);
				}
				else
				{
					string version = xmlDoc.SelectSingleNode("//Version").InnerText;
					switch(version)
					{
                        case "6.0":
                            returnValue = LoadSettingsFromFile_600(fileName);
                            break;
                        case "5.0":
                            returnValue = LoadSettingsFromFile_500(fileName);
                            break;
                        case "4.3":
                            returnValue = LoadSettingsFromFile_430(fileName);
                            break;
                        case "4.2":
                            returnValue = LoadSettingsFromFile_420(fileName);
                            break;
                        case "4.1":
                            returnValue = LoadSettingsFromFile_410(fileName);
                            break;
                        case "4.0":
                            returnValue = LoadSettingsFromFile_400(fileName);
                            break;
                        case "3.0":
                            returnValue = LoadSettingsFromFile_300(xmlDoc);
                            break;
                        default:
                            returnValue = LoadSettingsFromFile_300(xmlDoc);
                            break;
					}
				}
				return returnValue;
			}
			catch(Exception ex)
			{
				GFILog.LogError("Unexpected exception: {0}", ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Splits a 3.0 export back into the separate files the 3.0 folder reader produces, so the
		/// converter can treat both sources alike. The export's ExpSettings root holds
		/// Configuration elements tagged by section or by id. The groups, general and database
		/// sections each become one file wrapped in a Settings root, and every Configuration whose
		/// id equals a profile file name is gathered into that profile. A missing groups, general
		/// or database section, or a missing MainGroup, returns null.
		/// </summary>
		private ESECSettingsBase LoadSettingsFromFile_300(XmlDocument xmlDoc)
		{
			try
			{
				GFILog.LogInfo("Loading ESEC 3 settings from exported file...");
				ESECSettings_300 settings = new ESECSettings_300();
				XMLFileInfo xmlInfo = new XMLFileInfo();

				// write group settings
				XmlNode cnode = xmlDoc.SelectSingleNode("ExpSettings/Configuration[@section=\"Groups\"]");
				if(cnode==null)
				{
					return null;
				}
				// String concatenation wraps the section in the Settings root the 3.0 files use,
				// so the converter's Settings/Configuration paths find it.
				string xml = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r<Settings>\r" + cnode.OuterXml + "\r</Settings>";
				xmlInfo.RelativeName = "toolcfg_groups.xml";
				xmlInfo.XmlData = xml;
				settings.XmlFiles.Add(xmlInfo);

				// Without MainGroup there is no profile to gather, so the export is rejected with
				// null even though the groups file was already added to the list.
				XmlNode mainGroupNode = cnode.SelectSingleNode("MainGroup");
				if(mainGroupNode==null)
				{
					return null;
				}
				
				XmlNodeList groupNodes = cnode.SelectNodes("Groups/Group");	

				string xmlProfileFileName = mainGroupNode.SelectSingleNode("File").InnerText;
				// The main group's profile name is used exactly as written, while the group names
				// below are lower-cased; either one becomes the RelativeName the converter
				// searches for.
				XmlNodeList profileNodes = xmlDoc.SelectNodes("ExpSettings/Configuration[@id=\"" + xmlProfileFileName + "\"]");
				XmlDocument tempDoc = new XmlDocument();
				tempDoc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r<Settings>\r</Settings>");
				foreach(XmlNode currentNode in profileNodes)
				{
					// The id attribute only tagged the section in the export. It is dropped before
					// the node is copied, which also changes the parsed export document itself.
					currentNode.Attributes.Remove(currentNode.Attributes["id"]);
					tempDoc.SelectSingleNode("Settings").AppendChild(tempDoc.ImportNode(currentNode, true));
				}
				xmlInfo = new XMLFileInfo();
				xmlInfo.RelativeName = xmlProfileFileName;
				xmlInfo.XmlData = tempDoc.OuterXml;
				settings.XmlFiles.Add(xmlInfo);

				foreach(XmlNode currentNode in groupNodes)
				{
					// Lower-casing here matches the converter, which lower-cases each group's File
					// value before looking it up.
					xmlProfileFileName = currentNode.SelectSingleNode("File").InnerText.ToLower();
					profileNodes = xmlDoc.SelectNodes("ExpSettings/Configuration[@id=\"" + xmlProfileFileName + "\"]");
					tempDoc = new XmlDocument();
					tempDoc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r<Settings>\r</Settings>");
					foreach(XmlNode profileNode in profileNodes)
					{
						profileNode.Attributes.Remove(profileNode.Attributes["id"]);
						tempDoc.SelectSingleNode("Settings").AppendChild(tempDoc.ImportNode(profileNode, true));
					}
					xmlInfo = new XMLFileInfo();
					xmlInfo.RelativeName = xmlProfileFileName;
					xmlInfo.XmlData = tempDoc.OuterXml;
					settings.XmlFiles.Add(xmlInfo);
				}
                
				// write general settings
				cnode = xmlDoc.SelectSingleNode("ExpSettings/Configuration[@section=\"General\"]");
				if(cnode==null)
				{
					return null;
				}
				xml = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r<Settings>\r" + cnode.OuterXml + "\r</Settings>";
				xmlInfo = new XMLFileInfo();
				xmlInfo.RelativeName = "toolcfg_general.xml";
				xmlInfo.XmlData = xml;
				settings.XmlFiles.Add(xmlInfo);

				// write db settings
				cnode = xmlDoc.SelectSingleNode("ExpSettings/Configuration[@section=\"Database\"]");
				if(cnode==null)
				{
					return null;
				}
				xml = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r<Settings>\r" + cnode.OuterXml + "\r</Settings>";
				xmlInfo = new XMLFileInfo();
				// The mixed-case name still matches later, because the converter and the file
				// loaders compare relative names after ToLower.
				xmlInfo.RelativeName = "toolcfg_dbConfig.xml";
				xmlInfo.XmlData = xml;
				settings.XmlFiles.Add(xmlInfo);
                
				return settings;
			}
			catch(Exception ex)
			{
				GFILog.LogError("Unexpected exception: {0}", ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Reads a file written by SaveSettingsToFile back into the 4.0 type. That writer encrypted
		/// the database entry, so the first entry named toolcfg_dbconfig.xml, in any case, is
		/// decrypted; the rest stay as stored.
		/// </summary>
		private ESECSettingsBase LoadSettingsFromFile_400(string fileName)
		{
			try
			{
				GFILog.LogInfo("Loading ESEC 4 settings from exported file.");
				Serializer ser = new Serializer();
				ESECSettings_400 settings = (ESECSettings_400)ser.DeSerialize(typeof(ESECSettings_400), fileName);

                // decrypt db password
				foreach(XMLFileInfo xmlInfo in settings.XmlFiles)
				{
					if(xmlInfo.RelativeName.ToLower() == "toolcfg_dbconfig.xml")
					{
						Utils utils = new Utils();
						string decryptedXml = utils.DecryptStr("ENCRYPTION_KEY_PLACEHOLDER", xmlInfo.XmlData);
						xmlInfo.XmlData = decryptedXml;
						break;
					}
				}
				return settings;
			}
			catch(Exception ex)
			{
				GFILog.LogError("Unexpected error when loading ESEC 4 settings from file: {0}", ex.Message);
				return null;
			}
		}

        /// <summary>
        /// Same as the 4.0 reader, for the 4.1 type; LoadSettingsFromFile has already matched the
        /// file's Version to this type.
        /// </summary>
        private ESECSettingsBase LoadSettingsFromFile_410(string fileName)
        {
            try
            {
                GFILog.LogInfo("Loading ESEC 4.1 settings from exported file.");
                Serializer ser = new Serializer();
                ESECSettings_410 settings = (ESECSettings_410)ser.DeSerialize(typeof(ESECSettings_410), fileName);

                // decrypt db password
                foreach (XMLFileInfo xmlInfo in settings.XmlFiles)
                {
                    if (xmlInfo.RelativeName.ToLower() == "toolcfg_dbconfig.xml")
                    {
                        Utils utils = new Utils();
                        string decryptedXml = utils.DecryptStr("ENCRYPTION_KEY_PLACEHOLDER", xmlInfo.XmlData);
                        xmlInfo.XmlData = decryptedXml;
                        break;
                    }
                }
                return settings;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Unexpected error when loading ESEC 4.1 settings from file: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same as the 4.0 reader, for the 4.2 type.
        /// </summary>
        private ESECSettingsBase LoadSettingsFromFile_420(string fileName)
        {
            try
            {
                GFILog.LogInfo("Loading version 420 settings from exported file.");
                Serializer ser = new Serializer();
                ESECSettings_420 settings = (ESECSettings_420)ser.DeSerialize(typeof(ESECSettings_420), fileName);

                // decrypt db password
                foreach (XMLFileInfo xmlInfo in settings.XmlFiles)
                {
                    if (xmlInfo.RelativeName.ToLower() == "toolcfg_dbconfig.xml")
                    {
                        Utils utils = new Utils();
                        string decryptedXml = utils.DecryptStr("ENCRYPTION_KEY_PLACEHOLDER", xmlInfo.XmlData);
                        xmlInfo.XmlData = decryptedXml;
                        break;
                    }
                }
                return settings;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Unexpected error when loading version 420 settings from file: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same as the 4.0 reader, for the 4.3 type.
        /// </summary>
        private ESECSettingsBase LoadSettingsFromFile_430(string fileName)
        {
            try
            {
                GFILog.LogInfo("Loading version 430 settings from exported file.");
                Serializer ser = new Serializer();
                ESECSettings_430 settings = (ESECSettings_430)ser.DeSerialize(typeof(ESECSettings_430), fileName);

                // decrypt db password
                foreach (XMLFileInfo xmlInfo in settings.XmlFiles)
                {
                    if (xmlInfo.RelativeName.ToLower() == "toolcfg_dbconfig.xml")
                    {
                        Utils utils = new Utils();
                        string decryptedXml = utils.DecryptStr("ENCRYPTION_KEY_PLACEHOLDER", xmlInfo.XmlData);
                        xmlInfo.XmlData = decryptedXml;
                        break;
                    }
                }
                return settings;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Unexpected error when loading version 430 settings from file: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same as the 4.0 reader, for the 5.0 type.
        /// </summary>
        private ESECSettingsBase LoadSettingsFromFile_500(string fileName)
        {
            try
            {
                GFILog.LogInfo("Loading version 500 settings from exported file.");
                Serializer ser = new Serializer();
                ESECSettings_500 settings = (ESECSettings_500)ser.DeSerialize(typeof(ESECSettings_500), fileName);

                // decrypt db password
                foreach (XMLFileInfo xmlInfo in settings.XmlFiles)
                {
                    if (xmlInfo.RelativeName.ToLower() == "toolcfg_dbconfig.xml")
                    {
                        Utils utils = new Utils();
                        string decryptedXml = utils.DecryptStr("ENCRYPTION_KEY_PLACEHOLDER", xmlInfo.XmlData);
                        xmlInfo.XmlData = decryptedXml;
                        break;
                    }
                }
                return settings;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Unexpected error when loading version 500 settings from file: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same as the 4.0 reader, for the 6.0 type, which needs no conversion afterwards.
        /// </summary>
        private ESECSettingsBase LoadSettingsFromFile_600(string fileName)
        {
            try
            {
                GFILog.LogInfo("Loading version 600 settings from exported file.");
                Serializer ser = new Serializer();
                ESECSettings_600 settings = (ESECSettings_600)ser.DeSerialize(typeof(ESECSettings_600), fileName);

                // decrypt db password
                foreach (XMLFileInfo xmlInfo in settings.XmlFiles)
                {
                    if (xmlInfo.RelativeName.ToLower() == "toolcfg_dbconfig.xml")
                    {
                        Utils utils = new Utils();
                        string decryptedXml = utils.DecryptStr("ENCRYPTION_KEY_PLACEHOLDER", xmlInfo.XmlData);
                        xmlInfo.XmlData = decryptedXml;
                        break;
                    }
                }
                return settings;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Unexpected error when loading version 500 settings from file: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a 4.0 object from scratch out of the 3.0 files. The groups file yields the
        /// policies list, one policy file per group and the computers file; the general file yields
        /// the logging settings; the database file is rebuilt. The profile files are only read for
        /// lookups, and no 3.0 file outside these is carried over. Missing defaults, profiles,
        /// permissions, logging or a computer's parent group stop the conversion with null.
        /// </summary>
        private ESECSettingsBase ConvertSettings_300_to_400(ESECSettingsBase settings)
		{
			try
			{
				GFILog.LogInfo("Converting ESEC 3 settings to ESEC 4 settings.");
				ESECSettings_300 settings300 = (ESECSettings_300)settings;
				ESECSettings_400 settings400 = new ESECSettings_400();

				foreach(XMLFileInfo xmlInfo in settings300.XmlFiles)
				{
                    // policies
					if(xmlInfo.RelativeName.ToLower() == "toolcfg_groups.xml")
					{
						GFILog.LogInfo("Converting policies...");

						// change groups xml into policies xml
						XmlDocument tempDoc = new XmlDocument();
						tempDoc.LoadXml(xmlInfo.XmlData);
						XMLFileInfo polInfo = new XMLFileInfo();
						polInfo.RelativeName = "toolcfg_policies.xml";
						polInfo.XmlData = "<?xml version=\"1.0\" encoding=\"utf-8\"?><ESECConfiguration Version=\"6.0\"><Policies /></ESECConfiguration>";
						XmlDocument polDoc = new XmlDocument();
						polDoc.LoadXml(polInfo.XmlData);

						Utils utils = new Utils();

						
						// Maps each 3.0 group's id attribute to the guid of the policy made from
						// it, so that each computer's parent attribute can become a PolicyGuid
						// further down. A repeated group id makes Add throw, and the conversion
						// returns null.
						Dictionary<string, string> groupPolicyGuids = new Dictionary<string, string>();

						// get default group settings
						XMLFileInfo defProfileInfo = null;
						// The default profile is the entry named endpointsecurity.dta. Groups
						// whose permissions or logging are inherited read that profile instead of
						// their own.
						foreach(XMLFileInfo xi in settings300.XmlFiles)
						{
							if(xi.RelativeName == "endpointsecurity.dta")
							{
								defProfileInfo = xi;
								break;
							}
						}
						if(defProfileInfo==null)
						{
							GFILog.LogError("Unable to retrieve esec 3 default group settings.");
							return null;
						}
						XmlDocument defProfileDoc = new XmlDocument();
						defProfileDoc.LoadXml(defProfileInfo.XmlData);
						// Inherited permissions are read from the first Configuration of the
						// default profile, and inherited logging from its Logging section.
						XmlNode defProfileNode = defProfileDoc.SelectSingleNode("Settings/Configuration");

						XmlNodeList groups30Nodes = tempDoc.SelectNodes("Settings/Configuration[@section=\"Groups\"]/Groups/Group");
						foreach(XmlNode group30Node in groups30Nodes)
						{
							// add new policy node
							XmlElement polNode = polDoc.CreateElement("Policy");

							// add policy Guid
							XmlAttribute attr = polDoc.CreateAttribute("policyGUID");
							// The generated guid is stored without dashes. It serves as the
							// policyGUID attribute and, with .xml appended, as the policy file
							// name.
							string policyGuid = utils.GenerateGUID();
							policyGuid = policyGuid.Replace("-", "");
							attr.Value = policyGuid;
							polNode.Attributes.Append(attr);

							// add policy Name
							string groupName = group30Node.SelectSingleNode("Name").InnerText;
							attr = polDoc.CreateAttribute("policyName");
							attr.Value = groupName;
							polNode.Attributes.Append(attr);

							polDoc.SelectSingleNode("ESECConfiguration/Policies").AppendChild(polNode);

							// create xml file for policy
							XmlDocument polFileDoc = new XmlDocument();
							// Each policy starts as a skeleton with empty sections. The steps
							// below fill the credentials, ports, device categories, users and
							// logger.
							polFileDoc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ESECConfiguration Version=\"6.0\">\n<Policy guid=\"" + policyGuid + "\"><LogonCredentials /><ControlledPorts /><ControlledDeviceCategories /><PowerUsers /><Users /><DeviceExceptions /><FileFilter /><FileUsers /><Logger /><Alerting /></Policy>\n</ESECConfiguration>");

							groupPolicyGuids.Add(group30Node.Attributes["id"].Value, policyGuid);

							// convert credentials
							attr = polFileDoc.CreateAttribute("inherit");
							// inheritCred is copied as the inherit flag. "1" takes the user and
							// password from the MainGroup; any other value takes them from the
							// group itself. A password is encrypted with the fixed key unless it
							// is empty, in which case the attribute stays empty.
							attr.Value = group30Node.Attributes["inheritCred"].Value; // its the same
							polFileDoc.SelectSingleNode("ESECConfiguration/Policy/LogonCredentials").Attributes.Append(attr);
							if(attr.Value!="1")
							{
								attr = polFileDoc.CreateAttribute("userName");
								attr.Value = group30Node.SelectSingleNode("User").InnerText;
								polFileDoc.SelectSingleNode("ESECConfiguration/Policy/LogonCredentials").Attributes.Append(attr);
								attr = polFileDoc.CreateAttribute("password");
								string origPass = group30Node.SelectSingleNode("Pass").InnerText;
								if(origPass=="")
								{
									attr.Value = "";
								}
								else
								{
									attr.Value = utils.EncryptStr("ENCRYPTION_KEY_PLACEHOLDER", origPass);
								}
								polFileDoc.SelectSingleNode("ESECConfiguration/Policy/LogonCredentials").Attributes.Append(attr);
							}
							else
							{
								// The MainGroup supplies the credentials of every group that
								// inherits them; a MainGroup without User or Pass throws, and the
								// conversion returns null.
								XmlNode mainGroupNode = tempDoc.SelectSingleNode("Settings/Configuration[@section=\"Groups\"]/MainGroup");
								attr = polFileDoc.CreateAttribute("userName");
								attr.Value = mainGroupNode.SelectSingleNode("User").InnerText;
								polFileDoc.SelectSingleNode("ESECConfiguration/Policy/LogonCredentials").Attributes.Append(attr);
								attr = polFileDoc.CreateAttribute("password");
								string origPass = mainGroupNode.SelectSingleNode("Pass").InnerText;
								if(origPass=="")
								{
									attr.Value = "";
								}
								else
								{
									attr.Value = utils.EncryptStr("ENCRYPTION_KEY_PLACEHOLDER", origPass);
								}
								polFileDoc.SelectSingleNode("ESECConfiguration/Policy/LogonCredentials").Attributes.Append(attr);
							}

							// get profile info
							string policyFile = group30Node.SelectSingleNode("File").InnerText.ToLower();
							XMLFileInfo settingsInfo = null;
							foreach(XMLFileInfo xi in settings300.XmlFiles)
							{
								if(xi.RelativeName == policyFile)
								{
									settingsInfo = xi;
									break;
								}
							}
							if(settingsInfo==null)
							{
								GFILog.LogError("Unable to find esec 3 settings for group with file {0}.", policyFile);
								return null;
							}
							XmlDocument settingsInfoDoc = new XmlDocument();
							settingsInfoDoc.LoadXml(settingsInfo.XmlData);

							// deviceCategory
							XmlNode permissionsNode = settingsInfoDoc.SelectSingleNode("Settings/Configuration[@section=\"Permissions\"]");
							if(permissionsNode==null)
							{
								GFILog.LogError("Error loading group permissions node for {0}!", policyFile);
								return null;
							}
							// inherited="1" on Permissions switches the device lookups below to
							// the default profile.
							bool inherited = false;
							if(permissionsNode.SelectSingleNode("Permissions").Attributes["inherited"].Value=="1")
							{
								inherited = true;
							}
							string bitDeviceCategory = "";
							// Builds one character per device id and a user list per device. For
							// ids 1 to 8, a present device adds 1 or 0 by its enabled flag, and a
							// missing one adds nothing. At id 9 a 0 is added first and i becomes
							// 10, so device 9's own flag follows and its users get category 9; the
							// next increment ends the loop. With all nine devices enabled the
							// result is 1111111101.
							for(int i=1;i<10;i++)
							{
								XmlNode deviceNode = null;
								if(!inherited)
								{
									deviceNode = permissionsNode.SelectSingleNode("Permissions/Device[@id=\"" + i + "\"]");
								}
								else
								{
									deviceNode = defProfileNode.SelectSingleNode("Permissions/Device[@id=\"" + i + "\"]");
								}
								if(i==9)	// append a 0 for usb modems, device category does not support this
								{
									bitDeviceCategory += "0";
									i++;
								}
								if(deviceNode != null)
								{
									if(deviceNode.Attributes["enabled"].Value=="1")
									{
										bitDeviceCategory += "1";
									}
									else
									{
										bitDeviceCategory += "0";
									}
									// add user list into policy file
									XmlNode usersNode = polFileDoc.SelectSingleNode("ESECConfiguration/Policy/Users");
									// Each child of the device node is read as one user with sid,
									// isGroup and rights attributes. Users are merged by name, so
									// a user listed on several devices gets one User element
									// holding one Category per device.
									foreach(XmlNode userNode in deviceNode)
									{
										string userName = userNode.InnerText;
										// EscapeSpecialCharacters turns the name into an XPath
										// string literal, so names containing quotes still match.
										XmlNode polUserNode = usersNode.SelectSingleNode("User[@name=" + EscapeSpecialCharacters(userName) + "]");
										if(polUserNode==null)
										{
											// add user
											polUserNode = polFileDoc.CreateElement("User");
											attr = polFileDoc.CreateAttribute("name");
											attr.Value = userName;
											polUserNode.Attributes.Append(attr);
											attr = polFileDoc.CreateAttribute("sid");
											attr.Value = userNode.Attributes["sid"].Value;
											polUserNode.Attributes.Append(attr);
											attr = polFileDoc.CreateAttribute("isGroup");
											attr.Value = userNode.Attributes["isGroup"].Value;
											polUserNode.Attributes.Append(attr);
										}
										XmlNode categoryListNode = polUserNode.SelectSingleNode("DeviceCategories");
										if(categoryListNode==null)
										{
											categoryListNode = polFileDoc.CreateElement("DeviceCategories");
											polUserNode.AppendChild(categoryListNode);
										}
										XmlElement categoryNode = polFileDoc.CreateElement("Category");
										attr = polFileDoc.CreateAttribute("id");
										// The category id is i - 1: device 1 becomes category 0,
										// and the device read at i = 9 becomes category 9 because
										// i was raised to 10 above.
										attr.Value = (i - 1).ToString();
										categoryNode.Attributes.Append(attr);

										// compute category priority
										int priority = 1;
										XmlNodeList catNodes = categoryListNode.SelectNodes("Category");
										if(catNodes != null)
										{
											int currPriority = 0;
											foreach(XmlNode catNode in catNodes)
											{
												if((catNode.Attributes["priority"]!= null)&&(catNode.Attributes["priority"].Value!=""))
												{
													// parse node priority
													if(int.TryParse(catNode.Attributes["priority"].Value, out currPriority))
													{
														if(currPriority >= priority)
														{
															priority = currPriority + 1;
														}
													}
												}
											}
										}

										attr = polFileDoc.CreateAttribute("priority");
										attr.Value = priority.ToString();
										categoryNode.Attributes.Append(attr);

										attr = polFileDoc.CreateAttribute("readAccess");
										// Rights 1179817 grant read only, 2032127 grants read and
										// write, and any other value grants neither.
										if((userNode.Attributes["rights"].Value=="1179817")||(userNode.Attributes["rights"].Value=="2032127"))
										{
											attr.Value = "1";
										}
										else
										{
											attr.Value = "0";
										}
										categoryNode.Attributes.Append(attr);
										attr = polFileDoc.CreateAttribute("writeAccess");
										if(userNode.Attributes["rights"].Value=="2032127")
										{
											attr.Value = "1";
										}
										else
										{
											attr.Value = "0";
										}
										categoryNode.Attributes.Append(attr);
										categoryListNode.AppendChild(categoryNode);

										// AppendChild on a node already in Users moves it to the
										// end instead of adding a copy, so a user merged from an
										// earlier device is not duplicated.
										usersNode.AppendChild(polUserNode);
									}
								}
							}
							// Every converted policy controls the same fixed eight-character port
							// string, while the device-category string is the one built above.
							attr = polFileDoc.SelectSingleNode("ESECConfiguration/Policy/ControlledPorts").Attributes["ports"];
							if(attr==null)
							{
								attr = polFileDoc.CreateAttribute("ports");
								polFileDoc.SelectSingleNode("ESECConfiguration/Policy/ControlledPorts").Attributes.Append(attr);
							}
							attr.Value = "11111111";
							attr = polFileDoc.SelectSingleNode("ESECConfiguration/Policy/ControlledDeviceCategories").Attributes["deviceCategory"];
							if(attr==null)
							{
								attr = polFileDoc.CreateAttribute("deviceCategory");
								polFileDoc.SelectSingleNode("ESECConfiguration/Policy/ControlledDeviceCategories").Attributes.Append(attr);
							}
							attr.Value = bitDeviceCategory;

							// logging & alerting
							XmlNode loggingNode = settingsInfoDoc.SelectSingleNode("Settings/Configuration[@section=\"Logging\"]");
							// A Logging section missing from the group's profile throws here, and
							// the conversion returns null. inherited="1" switches to the default
							// profile's Logging.
							if(loggingNode.SelectSingleNode("Logging").Attributes["inherited"].Value == "1")
							{
								inherited = true;
							}
							else
							{
								inherited = false;
							}
							if(inherited)
							{
								loggingNode = defProfileDoc.SelectSingleNode("Settings/Configuration[@section=\"Logging\"]/Logging");
							}
							else
							{
								loggingNode = settingsInfoDoc.SelectSingleNode("Settings/Configuration[@section=\"Logging\"]/Logging");
							}
							if(loggingNode==null)
							{
								GFILog.LogError("Error reading logging node from esec 3 settings.");
								return null;
							}
							// add logging node to policy
							XmlElement newNode = polFileDoc.CreateElement("Logger");
							// eventLog maps to windowsLog and database maps to centralDB; each is
							// "1" only when the source holds "1".
							attr = polFileDoc.CreateAttribute("windowsLog");
							if(loggingNode.Attributes["eventLog"].Value == "1")
							{
								attr.Value = "1";
							}
							else
							{
								attr.Value = "0";
							}
							newNode.Attributes.Append(attr);
							attr = polFileDoc.CreateAttribute("centralDB");
							if(loggingNode.Attributes["database"].Value == "1")
							{
								attr.Value = "1";
							}
							else
							{
								attr.Value = "0";
							}
							newNode.Attributes.Append(attr);
							// ReplaceChild puts the new Logger where the empty one stood, so the
							// skeleton's section order is kept.
							polFileDoc.SelectSingleNode("ESECConfiguration/Policy").ReplaceChild(newNode, polFileDoc.SelectSingleNode("ESECConfiguration/Policy/Logger"));


							// add new policy file
							XMLFileInfo polFileInfo = new XMLFileInfo();

							// The policy file name matches the policyGUID attribute, the form that
							// the 4.0 loader and GetAvailableSettings derive from the policies
							// list.
							polFileInfo.RelativeName = policyGuid + ".xml";
							polFileInfo.XmlData = polFileDoc.InnerXml;
							settings400.XmlFiles.Add(polFileInfo);
						}
						
						// save policy file
						XMLFileInfo policiesFileInfo = new XMLFileInfo();
						// The policies list is added once, after all groups, inside the groups
						// branch, so a 3.0 set without a groups file yields no policies at all.
						policiesFileInfo.RelativeName = "toolcfg_policies.xml";
						policiesFileInfo.XmlData = polDoc.InnerXml;
						settings400.XmlFiles.Add(policiesFileInfo);

						GFILog.LogInfo("Converting computer nodes...");
						// computers
						XmlNodeList computerNodes = tempDoc.SelectNodes("Settings/Configuration[@section=\"Groups\"]/Computers/Computer");
                        XMLFileInfo computersInfo = null;
                        XmlDocument compDoc = null;
						// No computers entry is produced when the groups file lists no computers.
						if(computerNodes.Count > 0)
						{
							computersInfo = new XMLFileInfo();
							computersInfo.RelativeName = "toolcfg_computers.xml";
							compDoc = new XmlDocument();
							compDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><ArrayOfComputer xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"></ArrayOfComputer>");
							foreach(XmlNode computerNode30 in computerNodes)
							{
								XmlElement compNode = compDoc.CreateElement("Computer");
							
								// create guid
								string guid = utils.GenerateGUID();
								XmlElement newNode = compDoc.CreateElement("ComputerGuid");
								newNode.InnerText = guid;
								compNode.AppendChild(newNode);

								newNode = compDoc.CreateElement("ComputerName");
								newNode.InnerText = computerNode30.SelectSingleNode("Name").InnerText;
								compNode.AppendChild(newNode);

								string parentPolicyGuid;
								// Each computer's parent attribute must name a converted group; an
								// unknown parent stops the conversion with null.
								if(!groupPolicyGuids.TryGetValue(computerNode30.Attributes["parent"].Value, out parentPolicyGuid))
								{
									GFILog.LogError("Error getting esec 3 computer's parent group!");
									return null;
								}
								newNode = compDoc.CreateElement("PolicyGuid");
								newNode.InnerText = parentPolicyGuid;
								compNode.AppendChild(newNode);
									
								// Converted computers start with LastDeployment 0, pending
								// deployment, and deployment and schedule types of 0.
								newNode = compDoc.CreateElement("LastDeployment");
								newNode.InnerText = "0";
								compNode.AppendChild(newNode);
									
								newNode = compDoc.CreateElement("PendingDeployment");
								newNode.InnerText = "true";
								compNode.AppendChild(newNode);
									
								newNode = compDoc.CreateElement("DeploymentType");
								newNode.InnerText = "0";
								compNode.AppendChild(newNode);
									
								newNode = compDoc.CreateElement("ScheduleDeployment");
								newNode.InnerText = "0";
								compNode.AppendChild(newNode);
                                
								// append computer
								compDoc.SelectSingleNode("ArrayOfComputer").AppendChild(compNode);
							}
							// The whole computers document is stored as its InnerXml, declaration
							// included.
							computersInfo.XmlData = compDoc.InnerXml;
							settings400.XmlFiles.Add(computersInfo);
						}
					}
					// general
					if(xmlInfo.RelativeName.ToLower() == "toolcfg_general.xml")
					{
						GFILog.LogInfo("Converting general settings...");

						XmlDocument tempXmlDoc = new XmlDocument();
						tempXmlDoc.LoadXml(xmlInfo.XmlData);

						// logger settings
						XmlNode loggerNode = tempXmlDoc.SelectSingleNode("Settings/Configuration[@section=\"General\"]/EventLogFile");
						if(loggerNode==null)
						{
							GFILog.LogInfo("Can not find log name in esec 3 settings, skipping node...");
						}
						else
						{
							string logName = loggerNode.InnerText;
						
							XmlDocument loggerDoc = new XmlDocument();
							loggerDoc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><ESECConfiguration Version=\"6.0\"><Logging defaultWinLog=\"\" logName=\"\"></Logging></ESECConfiguration>");
							loggerDoc.SelectSingleNode("ESECConfiguration/Logging").Attributes["logName"].Value = logName;
							if((logName=="Application") || 
								(logName=="System"))
							{
								loggerDoc.SelectSingleNode("ESECConfiguration/Logging").Attributes["defaultWinLog"].Value = "1";
							}
							else
							{
								loggerDoc.SelectSingleNode("ESECConfiguration/Logging").Attributes["defaultWinLog"].Value = "0";
							}
							XMLFileInfo loggerInfo = new XMLFileInfo();
							loggerInfo.RelativeName = "toolcfg_loggingsettings.xml";
							loggerInfo.XmlData = loggerDoc.InnerXml;
							settings400.XmlFiles.Add(loggerInfo);
						}
					}
					// db
					if(xmlInfo.RelativeName.ToLower() == "toolcfg_dbconfig.xml")
					{
						GFILog.LogInfo("Converting database settings...");

						XmlDocument dbOldConfigDoc = new XmlDocument();
						dbOldConfigDoc.LoadXml(xmlInfo.XmlData);
						XmlDocument dbNewConfigDoc = new XmlDocument();
						// Server, Database, User and Pass are copied from the old file into a
						// template whose maintenance values stay 0. If any of the four is missing,
						// SelectSingleNode returns null and the conversion returns null.
						dbNewConfigDoc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Settings><Configuration section=\"Database\"><Server></Server><Database>esec44</Database><User></User><Pass></Pass><MaintenanceType>0</MaintenanceType><MaintenanceIntervalValue>0</MaintenanceIntervalValue><MaintenanceIntervalUnits>0</MaintenanceIntervalUnits></Configuration></Settings>");
						dbNewConfigDoc.SelectSingleNode("Settings/Configuration[@section=\"Database\"]/Server").InnerText =
							dbOldConfigDoc.SelectSingleNode("Settings/Configuration[@section=\"Database\"]/Server").InnerText;
						dbNewConfigDoc.SelectSingleNode("Settings/Configuration[@section=\"Database\"]/Database").InnerText =
							dbOldConfigDoc.SelectSingleNode("Settings/Configuration[@section=\"Database\"]/Database").InnerText;
						dbNewConfigDoc.SelectSingleNode("Settings/Configuration[@section=\"Database\"]/User").InnerText =
							dbOldConfigDoc.SelectSingleNode("Settings/Configuration[@section=\"Database\"]/User").InnerText;
						dbNewConfigDoc.SelectSingleNode("Settings/Configuration[@section=\"Database\"]/Pass").InnerText =
							dbOldConfigDoc.SelectSingleNode("Settings/Configuration[@section=\"Database\"]/Pass").InnerText;
						XMLFileInfo dbInfo = new XMLFileInfo();
						dbInfo.RelativeName = "toolcfg_dbconfig.xml";
						dbInfo.XmlData = dbNewConfigDoc.InnerXml;
						settings400.XmlFiles.Add(dbInfo);
					}
				}
				GFILog.LogInfo("Settings conversion finished.");
				return settings400;
			}
			catch(Exception ex)
			{
				GFILog.LogError("Unexpected exception: {0}", ex.Message);
				return null;
			}
		}

        /// <summary>
        /// Hands the 4.0 list to the 4.1 type and sets Version to 4.1 on each file whose root is
        /// ESECConfiguration with a Version attribute. Files with other roots, such as the
        /// Settings-rooted database file or ArrayOfComputer, are left as they are. Every entry is
        /// parsed, so one entry that isn't well-formed XML makes the step return null.
        /// </summary>
        private ESECSettingsBase ConvertSettings_400_to_410(ESECSettingsBase settings)
        {
            try
            {
                ESECSettings_400 settings400 = (ESECSettings_400)settings;
                ESECSettings_410 settings410 = new ESECSettings_410();
                settings410.XmlFiles = settings400.XmlFiles;

                foreach (XMLFileInfo xmlInfo in settings410.XmlFiles)
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(xmlInfo.XmlData);
                    XmlNode rootNode = xmlDoc.SelectSingleNode("ESECConfiguration");
                    if (rootNode != null)
                    {
                        XmlAttribute versionAttribute = rootNode.Attributes["Version"];
                        if (versionAttribute != null)
                        {
                            versionAttribute.Value = "4.1";
                            xmlInfo.XmlData = xmlDoc.OuterXml;
                        }
                    }
                }
                return settings410;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Unexpected exception: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same step for 4.1 to 4.2: only ESECConfiguration roots with a Version attribute are
        /// restamped.
        /// </summary>
        private ESECSettingsBase ConvertSettings_410_to_420(ESECSettingsBase settings)
        {
            try
            {
                ESECSettings_410 settings410 = (ESECSettings_410)settings;
                ESECSettings_420 settings420 = new ESECSettings_420();
                settings420.XmlFiles = settings410.XmlFiles;

                foreach (XMLFileInfo xmlInfo in settings420.XmlFiles)
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(xmlInfo.XmlData);
                    XmlNode rootNode = xmlDoc.SelectSingleNode("ESECConfiguration");
                    if (rootNode != null)
                    {
                        XmlAttribute versionAttribute = rootNode.Attributes["Version"];
                        if (versionAttribute != null)
                        {
                            versionAttribute.Value = "4.2";
                            xmlInfo.XmlData = xmlDoc.OuterXml;
                        }
                    }
                }
                return settings420;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Unexpected exception: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same step for 4.2 to 4.3.
        /// </summary>
        private ESECSettingsBase ConvertSettings_420_to_430(ESECSettingsBase settings)
        {
            try
            {
                ESECSettings_420 settings420 = (ESECSettings_420)settings;
                ESECSettings_430 settings430 = new ESECSettings_430();
                settings430.XmlFiles = settings420.XmlFiles;

                foreach (XMLFileInfo xmlInfo in settings430.XmlFiles)
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(xmlInfo.XmlData);
                    XmlNode rootNode = xmlDoc.SelectSingleNode("ESECConfiguration");
                    if (rootNode != null)
                    {
                        XmlAttribute versionAttribute = rootNode.Attributes["Version"];
                        if (versionAttribute != null)
                        {
                            versionAttribute.Value = "4.3";
                            xmlInfo.XmlData = xmlDoc.OuterXml;
                        }
                    }
                }
                return settings430;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Unexpected exception: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same step for 4.3 to 5.0.
        /// </summary>
        private ESECSettingsBase ConvertSettings_430_to_500(ESECSettingsBase settings)
        {
            try
            {
                ESECSettings_430 settings430 = (ESECSettings_430)settings;
                ESECSettings_500 settings500 = new ESECSettings_500();
                settings500.XmlFiles = settings430.XmlFiles;

                foreach (XMLFileInfo xmlInfo in settings500.XmlFiles)
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(xmlInfo.XmlData);
                    XmlNode rootNode = xmlDoc.SelectSingleNode("ESECConfiguration");
                    if (rootNode != null)
                    {
                        XmlAttribute versionAttribute = rootNode.Attributes["Version"];
                        if (versionAttribute != null)
                        {
                            versionAttribute.Value = "5.0";
                            xmlInfo.XmlData = xmlDoc.OuterXml;
                        }
                    }
                }
                return settings500;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Unexpected exception: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same step for 5.0 to 6.0, the last one; its output is the type every save method casts
        /// to.
        /// </summary>
        private ESECSettingsBase ConvertSettings_500_to_600(ESECSettingsBase settings)
        {
            try
            {
                ESECSettings_500 settings500 = (ESECSettings_500)settings;
                ESECSettings_600 settings600 = new ESECSettings_600();
                settings600.XmlFiles = settings500.XmlFiles;

                foreach (XMLFileInfo xmlInfo in settings600.XmlFiles)
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(xmlInfo.XmlData);
                    XmlNode rootNode = xmlDoc.SelectSingleNode("ESECConfiguration");
                    if (rootNode != null)
                    {
                        XmlAttribute versionAttribute = rootNode.Attributes["Version"];
                        if (versionAttribute != null)
                        {
                            versionAttribute.Value = "6.0";
                            xmlInfo.XmlData = xmlDoc.OuterXml;
                        }
                    }
                }
                return settings600;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Unexpected exception: {0}", ex.Message);
                return null;
            }
        }

        // Used to determine the Policy Actions
        public System.Collections.Generic.List<PolicyChoices> GetPolicyActions(ESECSettingsBase settingsBase, String dataFolder)
        {
            // Pairs each source policy with the first destination policy of the same name,
            // ignoring case, and proposes Action.Create with the destination's guid. Source
            // policies without a namesake get no entry. The settings must already be the 6.0 type;
            // otherwise the cast throws and an empty list is returned, as it is when the
            // destination list can't be read.
            System.Collections.Generic.List<PolicyChoices> matchingPolicies = new System.Collections.Generic.List<PolicyChoices>();
            try
            {
                ESECSettings_600 settings = (ESECSettings_600)settingsBase;

                XmlDocument xmlDoc = null;
                foreach (XMLFileInfo xmlInfo in settings.XmlFiles)
                {
                    if (xmlInfo.RelativeName.ToLower() == "toolcfg_policies.xml")
                    {
                        xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(xmlInfo.XmlData);
                        break;
                    }
                }

                if (xmlDoc == null)
                {
                    GFILog.LogWarning("Unable to find toolcfg_policies.xml data within the source esec settings.");
                    return matchingPolicies;
                }

                // check current policies....
                XmlDocument currentPoliciesDoc = new XmlDocument();
                // The destination list is read from the dataFolder argument, joined with a
                // backslash; a missing file ends in the catch with an empty list.
                currentPoliciesDoc.Load(dataFolder + "\\toolcfg_policies.xml");

                XmlNodeList policies = xmlDoc.SelectNodes("ESECConfiguration/Policies/Policy");
                XmlNodeList currentPolicyNodes = currentPoliciesDoc.SelectNodes("ESECConfiguration/Policies/Policy");

                foreach (XmlNode policy in policies)
                {
                    foreach (XmlNode curPolicy in currentPolicyNodes)
                    {
                        // E.g. source Sales and destination sales match; the choice keeps the
                        // source spelling as its name and the destination's guid.
                        if (policy.Attributes["policyName"].Value.ToLower() == curPolicy.Attributes["policyName"].Value.ToLower())
                        {
                            // name matches
                            PolicyChoices pc = new PolicyChoices();
                            pc.Action = Action.Create;
                            pc.PolicyGuid = curPolicy.Attributes["policyGUID"].Value;
                            pc.PolicyName = policy.Attributes["policyName"].Value;
                            matchingPolicies.Add(pc);
                            break;
                        }
                    }
                }
                return matchingPolicies;
            }
            catch(Exception ex)
            {
                GFILog.LogError("Unknown exception in determining the policy actions: {0}", ex.Message);
                return new System.Collections.Generic.List<PolicyChoices>();
            }
        }

        // Used when updating the Policy Actions
        public void SetPolicyActions(System.Collections.Generic.List<PolicyChoices> polChoices)
        {
            // Replaces any earlier choices. Guids without dashes go through
            // ConvertGuidToLinesFormat, so they compare with the destination guids that the save
            // normalises the same way.
            this.policyChoices = new System.Collections.Generic.List<PolicyChoices>();
            for (int i = 0; i < polChoices.Count; i++)
            {
                if (!polChoices[i].PolicyGuid.Contains("-")) 
                {
                    PolicyChoices choice = polChoices[i];
                    String policyGuid = polChoices[i].PolicyGuid;
                    Utils util = new Utils();
                    util.ConvertGuidToLinesFormat(ref policyGuid);
                    choice.PolicyGuid = policyGuid;
                    
                    this.policyChoices.Add(choice);
                }
                else
                {
                    policyChoices.Add(polChoices[i]);
                }
                
            }
        }

        /// <summary>
        /// Builds the mask of setting groups present. Each known relative name, matched exactly and
        /// case-sensitively, sets its flag; several names share AlertingOptions or AdvancedOptions.
        /// For the policies list, each policy file is opened, and the three policy flags are set
        /// from the sections that carry attributes. All 2047 low bits set becomes NoFilter, no bit
        /// becomes NoData, and any exception gives Error.
        /// </summary>
        public SettingFilters GetAvailableSettings(ESECSettingsBase settings)
        {
            try
            {
                ESECSettings_600 settings600 = (ESECSettings_600)settings;

                // Policy Setting Checkbox Selection
                SettingFilters filter = 0;
                foreach (XMLFileInfo xmlInfo in settings600.XmlFiles)
                {
                    switch (xmlInfo.RelativeName)
                    {
                        case "toolcfg_computers.xml":
                            filter |= SettingFilters.PolicyComputers;
                            break;
                        case "toolcfg_alertingoptions.xml":
                            filter |= SettingFilters.AlertingOptions;
                            break;
                        case "toolcfg_gficomms.xml":
                            filter |= SettingFilters.AlertingOptions;
                            break;
                        case "toolcfg_groups.xml":
                            filter |= SettingFilters.AlertingOptions;
                            break;
                        case "toolcfg_users.xml":
                            filter |= SettingFilters.AlertingOptions;
                            break;
                        case "toolcfg_loggingsettings.xml":
                            filter |= SettingFilters.LoggingOptions;
                            break;
                        case "toolcfg_dbconfig.xml":
                            filter |= SettingFilters.DatabaseOptions;
                            break;
                        case "toolcfg_custommessages.xml":
                            filter |= SettingFilters.CustomMessages;
                            break;
                        case "toolcfg_advancedsettings.xml":
                            filter |= SettingFilters.AdvancedOptions;
                            break;
                        case "toolcfg_updates.xml":
                            filter |= SettingFilters.AdvancedOptions;
                            break;
                        case "toolcfg_autoprotectsettings.xml":
                            filter |= SettingFilters.AutoProtectSettings;
                            break;
                        case "toolcfg_devices.xml":
                            filter |= SettingFilters.Devices;
                            break;
                        case "toolcfg_filters.xml":
                            filter |= SettingFilters.SqlFilters;
                            break;
                        case "toolcfg_licensing.xml":
                            filter |= SettingFilters.Licensing;
                            break;
                        case "toolcfg_contenttemplates.xml":
                            filter |= SettingFilters.PolicyContentTemplates;
                            break;
                        case "toolcfg_policies.xml":
                            XmlDocument polDoc = new XmlDocument();
                            polDoc.LoadXml(xmlInfo.XmlData);
                            XmlNodeList policyNodes = polDoc.SelectNodes("ESECConfiguration/Policies/Policy");
                            foreach (XmlNode policyNode in policyNodes)
                            {
                                // find on what xml this policy belongs
                                string policyFile = policyNode.Attributes["policyGUID"].Value.Replace("-", "") + ".xml";
                                XMLFileInfo policyInfo = null;
                                foreach (XMLFileInfo xi in settings600.XmlFiles)
                                {
                                    if (xi.RelativeName.ToLower() == policyFile.ToLower())
                                    {
                                        policyInfo = xi;
                                        break;
                                    }
                                }
                                if (policyInfo == null)
                                {
                                    GFILog.LogWarning("Could not find entry for policy file {0}.", policyFile);
                                    continue;
                                }

                                XmlDocument polSetDoc = new XmlDocument();
                                polSetDoc.LoadXml(policyInfo.XmlData);
                                XmlNode xnode = polSetDoc.SelectSingleNode("ESECConfiguration/Policy");

                                // determine policy security settings availability                                
                                if ((filter & SettingFilters.PolicySecuritySettings) == 0)
                                {
                                    // A section counts only when its own element has attributes;
                                    // e.g. Users holding User children but no attributes of its
                                    // own doesn't count. The flag is tested first, so later
                                    // policies aren't inspected for it once it is set.
                                    if (((xnode.SelectSingleNode("LogonCredentials") != null) &&
                                        (xnode.SelectSingleNode("LogonCredentials").Attributes.Count > 0))
                                        || ((xnode.SelectSingleNode("ControlledPorts") != null) &&
                                        (xnode.SelectSingleNode("ControlledPorts").Attributes.Count > 0))
                                        || ((xnode.SelectSingleNode("ControlledDeviceCategories") != null) &&
                                        (xnode.SelectSingleNode("ControlledDeviceCategories").Attributes.Count > 0))
                                        || ((xnode.SelectSingleNode("PowerUsers") != null) &&
                                        (xnode.SelectSingleNode("PowerUsers").Attributes.Count > 0))
                                        || ((xnode.SelectSingleNode("Users") != null) &&
                                        (xnode.SelectSingleNode("Users").Attributes.Count > 0))
                                        || ((xnode.SelectSingleNode("DeviceExceptions") != null) &&
                                        (xnode.SelectSingleNode("DeviceExceptions").Attributes.Count > 0))
                                        || ((xnode.SelectSingleNode("EncryptionSupport") != null) &&
                                            (xnode.SelectSingleNode("EncryptionSupport").Attributes.Count > 0)))
                                    {
                                        filter |= SettingFilters.PolicySecuritySettings;
                                    }
                                }
                                // determine policy file settings availability
                                if ((filter & SettingFilters.PolicyFileControl) == 0)
                                {
                                    // FileFilter, FileUsers, Logger and Alerting are read without
                                    // a null check, so a policy file lacking one throws and the
                                    // whole call returns Error.
                                    if ((xnode.SelectSingleNode("FileFilter").Attributes.Count > 0)
                                        || (xnode.SelectSingleNode("FileUsers").Attributes.Count > 0)
                                        || ((xnode.SelectSingleNode("ContentBlocking") != null) && (xnode.SelectSingleNode("ContentBlocking").Attributes.Count > 0))
                                            || ((xnode.SelectSingleNode("ContentBlockingUsers") != null) && (xnode.SelectSingleNode("ContentBlockingUsers").Attributes.Count > 0))
                                        || ((xnode.SelectSingleNode("FileOptions") != null) && (xnode.SelectSingleNode("FileOptions").Attributes.Count > 0)))
                                    {
                                        filter |= SettingFilters.PolicyFileControl;
                                    }
                                }
                                // determine policy logger and alerting settings availability
                                if ((filter & SettingFilters.PolicyLoggingAlerting) == 0)
                                {
                                    if ((xnode.SelectSingleNode("Logger").Attributes.Count > 0)
                                        || (xnode.SelectSingleNode("Alerting").Attributes.Count > 0))
                                    {
                                        filter |= SettingFilters.PolicyLoggingAlerting;
                                    }

                                }
                            }
                            break;
                    }
                }

                // all settings are available, no filtering needed
                if (filter == (SettingFilters)2047)
                {
                    filter = SettingFilters.NoFilter;
                }
                // A set with none of the known files yields NoData rather than an empty mask.
                if (filter == 0)
                {
                    filter = SettingFilters.NoData;
                }
                return filter;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Unknown exception when getting available import settings: {0}", ex.Message);
                return SettingFilters.Error; 
            }
        }

        /// <summary>
        /// Converts the settings to 6.0 and merges them into the data folder file by file, writing
        /// a file only when filter is NoFilter or holds that file's flag. Most files replace the
        /// destination's whole. Alerting, logging, policies, computer groups and computers are
        /// instead merged into the destination's own files. Policies follow the choices from
        /// SetPolicyActions. Computers are remapped to the new policy and group guids and checked
        /// against the license limit. At the end, computers on policies that got new settings are
        /// marked for deployment.
        /// </summary>
        public bool SaveSettingsToDataFolder(string dataFolder, ESECSettingsBase settings, SettingFilters filter, out ErrorDetails errorDetails)
        {
            // ErrorDetails is a struct, since its fields are assigned through the out parameter
            // before the whole value is; every return path must leave all three flags set, which
            // is why each failure below resets them.
            errorDetails.ExcessiveComputerNumber = false;
            errorDetails.LicenseInvalid = false;
            errorDetails.SkippedComputers = false;
            try
            {
                GFILog.LogInfo("Saving settings to data folder: {0}.", dataFolder);

                // convert settings first
                ESECSettings_600 settings600 = (ESECSettings_600)ConvertSettings(settings);

                if (settings600 == null)
                {
                    GFILog.LogError("Unable to convert settings");
                    return false;
                }

                // Every branch reuses both documents and reloads them before each use; only the
                // source document has its resolver removed.
                XmlDocument xmlSourceFileDoc = new XmlDocument();
                xmlSourceFileDoc.XmlResolver = null;
                XmlDocument xmlDestinationFileDoc = new XmlDocument();

                // translate policy guids
                Dictionary<string, string> guidTranslation = new Dictionary<string, string>();
                // new guids for new policies whose guid is already taken in the destination
                Dictionary<string, string> policyModifiers = new Dictionary<string, string>();
                // guid inside a source policy file -> guid of its file name, where the two differ
                Dictionary<string, string> newGuidTranslation = new Dictionary<string, string>();

                // Holds the source guids of policies the user chose to ignore; computers assigned
                // to them are not imported.
                List<string> policiesToBeIgnored = new List<string>();

                // Holds the guids recorded by Overwrite choices; computers on them replace the
                // destination computer that has the same guid.
                List<string> overwrittenPolicyGuids = new List<string>();
                // Holds the guid of every policy settings file written, used at the end to mark
                // computers for deployment. OrderBy below is stable, so apart from the computer
                // groups the files keep their list order.
                List<string> newSettingsPolicyGuids = new List<string>();

                // combine important settings; the computer groups go first, so that the computers
                // read after them take the destination's guid of a group of the same name
                foreach (XMLFileInfo xmlInfo in settings600.XmlFiles.OrderBy(xmlFile => xmlFile.RelativeName != "toolcfg_computergroups.xml"))
                {
                    // Advanced
                    if (xmlInfo.RelativeName == "toolcfg_advancedsettings.xml")
                    {
                        // The advanced settings and the updates file are both governed by
                        // AdvancedOptions and replace the destination files whole.
                        if ((filter == SettingFilters.NoFilter) ||
                            ((filter & SettingFilters.AdvancedOptions) == SettingFilters.AdvancedOptions))
                        {
                            SaveXmlFile(dataFolder, xmlInfo);
                        }
                    }
                    if (xmlInfo.RelativeName == "toolcfg_updates.xml")
                    {
                        if ((filter == SettingFilters.NoFilter) ||
                            ((filter & SettingFilters.AdvancedOptions) == SettingFilters.AdvancedOptions))
                        {
                            SaveXmlFile(dataFolder, xmlInfo);
                        }
                    }

                    // Alerting
                    if (xmlInfo.RelativeName == "toolcfg_alertingoptions.xml")
                    {
                        if ((filter == SettingFilters.NoFilter) ||
                            ((filter & SettingFilters.AlertingOptions) == SettingFilters.AlertingOptions))
                        {
                            // Alerting from 4.3 or 5.0 replaces the file whole. Any other version
                            // merges only the seven listed elements into the destination and
                            // leaves its other settings. The merge target is Config.AlertingXml,
                            // which lies under Config.DataFolder rather than the dataFolder
                            // argument.
                            xmlSourceFileDoc.LoadXml(xmlInfo.XmlData);
                            string version = GetVersionFromXml(xmlSourceFileDoc);
                            if ((version == "4.3") || (version == "5.0"))
                            {
                                SaveXmlFile(dataFolder, xmlInfo);
                            }
                            else
                            {
                                xmlDestinationFileDoc.Load(Config.AlertingXml);

                                string[] alertingSettings = {"EmailServers", "EmailSubject", "EmailHTMLFormat", "EmailMessage", "NetMessage", "SMSMessage", "SenderAddress"} ;
                                foreach (string xmlSetting in alertingSettings)
                                {
                                    // Each listed element found in the source replaces the
                                    // destination's and is appended at the end of the
                                    // AlertingOptions section; an element the source lacks leaves
                                    // the destination value. These paths use the Section attribute
                                    // with a capital S.
                                    XmlNode xnSourceNode = xmlSourceFileDoc.SelectSingleNode("ESECConfiguration/Configuration[@Section=\"AlertingOptions\"]/"
                                        + xmlSetting);
                                    if (xnSourceNode != null)
                                    {
                                        XmlNode xnDestNode = xmlDestinationFileDoc.SelectSingleNode("ESECConfiguration/Configuration[@Section=\"AlertingOptions\"]/"
                                            + xmlSetting);
                                        if (xnDestNode != null)
                                        {
                                            xnDestNode.ParentNode.RemoveChild(xnDestNode);
                                        }
                                        XmlNode xnNewDestNode = xmlDestinationFileDoc.ImportNode(xnSourceNode, true);
                                        if (xnNewDestNode != null)
                                        {
                                            // A destination without that AlertingOptions section
                                            // makes AppendChild run on null, which ends the whole
                                            // save with false.
                                            xmlDestinationFileDoc.SelectSingleNode("ESECConfiguration/Configuration[@Section=\"AlertingOptions\"]").AppendChild(xnNewDestNode);
                                        }
                                    }
                                }
                                xmlDestinationFileDoc.Save(Config.AlertingXml);
                            }
                        }
                    }
                    
                    // AutoProtectSettings
                    if (xmlInfo.RelativeName == "toolcfg_autoprotectsettings.xml")
                    {
                        if ((filter == SettingFilters.NoFilter) ||
                            ((filter & SettingFilters.AutoProtectSettings) == SettingFilters.AutoProtectSettings))
                        {
                            SaveXmlFile(dataFolder, xmlInfo);
                        }
                    }

                    // DBConfig
                    if (xmlInfo.RelativeName == "toolcfg_dbconfig.xml")
                    {
                        if ((filter == SettingFilters.NoFilter) ||
                            ((filter & SettingFilters.DatabaseOptions) == SettingFilters.DatabaseOptions))
                        {
                            // A database file whose Settings root doesn't carry Version 5.0,
                            // including one with no Version, gets RollOverIntervalValue 4 and
                            // RollOverIntervalUnits 1 appended to its Database section before
                            // saving.
                            xmlSourceFileDoc.LoadXml(xmlInfo.XmlData);
                            string version = GetVersionFromDatabaseXml(xmlSourceFileDoc);
                            if (version != "5.0")
                            {
                                XmlNode xnDBNode = xmlSourceFileDoc.SelectSingleNode("Settings/Configuration[@section=\"Database\"]");
                                if (xnDBNode != null)
                                {
                                    string[] nodeNames = { "RollOverIntervalValue", "RollOverIntervalUnits" };
                                    foreach (string nodeName in nodeNames)
                                    {
                                        System.Xml.XmlElement xeNode = xmlSourceFileDoc.CreateElement(nodeName);
                                        if (xeNode != null)
                                        {
                                            if (nodeName == nodeNames[0])
                                            {
                                                xeNode.InnerText = "4";
                                            }
                                            else
                                            {
                                                xeNode.InnerText = "1";
                                            }
                                            xnDBNode.AppendChild(xeNode);
                                        }
                                    }
                                }
                                xmlInfo.XmlData = xmlSourceFileDoc.OuterXml;
                            }
                            // The data folder keeps this file encrypted, as DatabaseSettings reads
                            // it; the ciphertext also replaces XmlData in the caller's settings
                            // object.
                            Utils utils = new Utils();
                            xmlInfo.XmlData = utils.EncryptStr("ENCRYPTION_KEY_PLACEHOLDER", xmlInfo.XmlData);
                            SaveXmlFile(dataFolder, xmlInfo);
                        }
                    }

                    // Devices
                    if (xmlInfo.RelativeName == "toolcfg_devices.xml")
                    {
                        if ((filter == SettingFilters.NoFilter) ||
                            ((filter & SettingFilters.Devices) == SettingFilters.Devices))
                        {
                            SaveXmlFile(dataFolder, xmlInfo);
                        }
                    }
                    // ContentTemplates
                    if (xmlInfo.RelativeName == "toolcfg_contenttemplates.xml")
                    {
                        if ((filter == SettingFilters.NoFilter) ||
                            ((filter & SettingFilters.PolicyContentTemplates) == SettingFilters.PolicyContentTemplates))
                        {
                            SaveXmlFile(dataFolder, xmlInfo);
                        }
                    }

                    // Filters
                    if (xmlInfo.RelativeName == "toolcfg_filters.xml")
                    {
                        if ((filter == SettingFilters.NoFilter) ||
                            ((filter & SettingFilters.SqlFilters) == SettingFilters.SqlFilters))
                        {
                            // The three queries are added only when the imported file contains
                            // none of the ids. The first id gates the rest: if its query isn't
                            // found, nothing is inserted. Otherwise each found query is placed
                            // before the closing QueryFilters tag, with line breaks added between
                            // elements. Any failure in this step is swallowed, and the file is
                            // saved as imported.
                            if ((!xmlInfo.XmlData.Contains(encryptionNodeId)) &&
                                !xmlInfo.XmlData.Contains(invalidPasswordId) &&
                                !xmlInfo.XmlData.Contains(deviceConnectedId))
                            {
                                try
                                {
                                    string insertData = "";
                                    string queryData = "";
                                    QueryFilter queryFilter = new QueryFilter();
                                    queryFilter.MoveToQuery(encryptionNodeId);
                                    queryData = queryFilter.QueryNodes[queryFilter.QueryNodeIndex].OuterXml;
                                    if (queryData.Contains(encryptionNodeId))
                                    {
                                        insertData += "  " + queryData;
                                        queryFilter.MoveToQuery(invalidPasswordId);
                                        queryData = queryFilter.QueryNodes[queryFilter.QueryNodeIndex].OuterXml;
                                        if (queryData.Contains(invalidPasswordId))
                                        {
                                            insertData += "\n  " + queryData;
                                        }
                                        queryFilter.MoveToQuery(deviceConnectedId);
                                        queryData = queryFilter.QueryNodes[queryFilter.QueryNodeIndex].OuterXml;
                                        if (queryData.Contains(deviceConnectedId))
                                        {
                                            insertData += "\n  " + queryData;
                                        }
                                        insertData += "\n</QueryFilters>";
                                        // The first replacement puts each element that starts with
                                        // L on a new line indented by four spaces; the second puts
                                        // every other adjacent tag on a new line indented by two.
                                        insertData = insertData.Replace("><L", ">\n    <L");
                                        insertData = insertData.Replace("><", ">\n  <");

                                        if (insertData != "")
                                        {
                                            // The inserted text ends with its own closing tag, so
                                            // replacing the existing tag places the queries inside
                                            // the root. A file whose root has no separate closing
                                            // tag is left unchanged.
                                            xmlInfo.XmlData = xmlInfo.XmlData.Replace("</QueryFilters>", insertData);
                                        }
                                    }
                                }
                                catch
                                {
                                    // just in case the xml parse fails for any reason
                                }
                            }
                            SaveXmlFile(dataFolder, xmlInfo);
                        }
                    }

                    // Licensing
                    if (xmlInfo.RelativeName == "toolcfg_licensing.xml")
                    {
                        // The license is checked at most once per instance. It is written only
                        // when neither the invalid-key flag nor the excessive-computer flag is
                        // set, so a rejected license leaves the destination's file in place.
                        if ((filter == SettingFilters.NoFilter) ||
                            ((filter & SettingFilters.Licensing) == SettingFilters.Licensing))
                        {
                            // verify license 'sanity'
                            if (!licenseVerified)
                            {
                                // VerifyLicensing first clears all three flags, so errorDetails
                                // reflects only this check.
                                VerifyLicensing(dataFolder, xmlInfo, out errorDetails);
                            }
                            if (!errorDetails.LicenseInvalid && !errorDetails.ExcessiveComputerNumber)
                            {
                                SaveXmlFile(dataFolder, xmlInfo);
                            }
                        }
                    }

                    // General
					if (xmlInfo.RelativeName == "toolcfg_generalsettings.xml")
					{
						// Only the EventLogFile text is used; it is copied into the logName
						// attribute of the destination logging settings file, and no other general
						// setting is written.
						if ((filter == SettingFilters.NoFilter) ||
							((filter & SettingFilters.LoggingOptions) == SettingFilters.LoggingOptions))
						{
							// copy logger setting into the logging settings xml
							xmlSourceFileDoc.LoadXml(xmlInfo.XmlData);
							XmlNode logNameNode = xmlSourceFileDoc.SelectSingleNode("Settings/Configuration/EventLogFile");
							if (logNameNode != null)
							{
								xmlDestinationFileDoc.Load(dataFolder + "\\toolcfg_loggingsettings.xml");
								xmlDestinationFileDoc.SelectSingleNode("ESECConfiguration/Logging").Attributes["logName"].Value =
									logNameNode.InnerText;
								xmlDestinationFileDoc.Save(dataFolder + "\\toolcfg_loggingsettings.xml");
							}
						}
					}

                    // GFI Comms
                    if (xmlInfo.RelativeName == "toolcfg_gficomms.xml")
                    {
                        if ((filter == SettingFilters.NoFilter) ||
                            ((filter & SettingFilters.AlertingOptions) == SettingFilters.AlertingOptions))
                        {
                            SaveXmlFile(dataFolder, xmlInfo);
                        }
                    }
                    // Custom messages
                    if (xmlInfo.RelativeName == "toolcfg_custommessages.xml")
                    {
                        if ((filter == SettingFilters.NoFilter) ||
                            ((filter & SettingFilters.CustomMessages) == SettingFilters.CustomMessages))
                        {
                            SaveXmlFile(dataFolder, xmlInfo);
                        }
                    }
                    
                    // Groups
                    if (xmlInfo.RelativeName == "toolcfg_groups.xml")
                    {
                        if ((filter == SettingFilters.NoFilter) ||
                            ((filter & SettingFilters.AlertingOptions) == SettingFilters.AlertingOptions))
                        {
                            SaveXmlFile(dataFolder, xmlInfo);
                        }
                    }
                    // Logging
                    if (xmlInfo.RelativeName == "toolcfg_loggingsettings.xml")
                    {
                        if ((filter == SettingFilters.NoFilter) ||
                            ((filter & SettingFilters.LoggingOptions) == SettingFilters.LoggingOptions))
                        {
                            // A logging file with an EventFilters element replaces the destination
                            // whole. One without, such as the file built from 3.0 settings, only
                            // sets defaultWinLog and logName on the existing destination file;
                            // that file must exist, or the save fails.
                            XmlDocument xmlNewLogDoc = new XmlDocument();
                            xmlNewLogDoc.LoadXml(xmlInfo.XmlData);
                            XmlNode xnFilter = xmlNewLogDoc.SelectSingleNode("ESECConfiguration/EventFilters");
                            if (xnFilter != null)
                            {
                                SaveXmlFile(dataFolder, xmlInfo);
                            }
                            else
                            {
                                XmlDocument oldLoggingDoc = new XmlDocument();
                                string strPath = dataFolder + "\\" + xmlInfo.RelativeName;
                                oldLoggingDoc.Load(strPath);

                                string loggerVal = xmlNewLogDoc.SelectSingleNode("ESECConfiguration/Logging").Attributes["defaultWinLog"].Value;
                                oldLoggingDoc.SelectSingleNode("ESECConfiguration/Logging").Attributes["defaultWinLog"].Value = loggerVal;
                                loggerVal = xmlNewLogDoc.SelectSingleNode("ESECConfiguration/Logging").Attributes["logName"].Value;
                                oldLoggingDoc.SelectSingleNode("ESECConfiguration/Logging").Attributes["logName"].Value = loggerVal;

                                oldLoggingDoc.Save(strPath);
                            }
                        }
                    }
                    // Users
                    if (xmlInfo.RelativeName == "toolcfg_users.xml")
                    {
                        if ((filter == SettingFilters.NoFilter) ||
                            ((filter & SettingFilters.AlertingOptions) == SettingFilters.AlertingOptions))
                        {
                            SaveXmlFile(dataFolder, xmlInfo);
                        }
                    }

                    // Policies
                    if (xmlInfo.RelativeName == "toolcfg_policies.xml")
                    {
                        // The list is merged when any policy flag is set. With PolicyComputers
                        // alone, the policy nodes are merged but no policy settings file is read
                        // or written, since every settings block below needs a section flag or
                        // NoFilter.
                        if ((filter == SettingFilters.NoFilter) ||
                            ((filter & SettingFilters.PolicyComputers) == SettingFilters.PolicyComputers) ||
                            ((filter & SettingFilters.PolicyFileControl) == SettingFilters.PolicyFileControl) ||
                            ((filter & SettingFilters.PolicyLoggingAlerting) == SettingFilters.PolicyLoggingAlerting) ||
                            ((filter & SettingFilters.PolicySecuritySettings) == SettingFilters.PolicySecuritySettings))
                        {
                            // combine policies xml & related files
                            xmlSourceFileDoc.LoadXml(xmlInfo.XmlData);
                            xmlDestinationFileDoc.Load(dataFolder + "\\toolcfg_policies.xml");

                            bool polChanged = false;

                            // Destination guids are normalised and saved first, so the guid
                            // comparisons and XPath lookups below see the same form as the
                            // normalised source guids.
                            foreach (XmlNode node in xmlDestinationFileDoc.SelectNodes("ESECConfiguration/Policies/Policy"))
                            {
                                string polGuid = node.Attributes["policyGUID"].Value;
                                if (!polGuid.Contains("-"))
                                {
                                    Utils checker = new Utils();
                                    checker.ConvertGuidToLinesFormat(ref polGuid);
                                    node.Attributes["policyGUID"].Value = polGuid;
                                    polChanged = true;
                                }
                            }

                            if (polChanged)
                            {
                                xmlDestinationFileDoc.Save(dataFolder + "\\toolcfg_policies.xml");
                            }


                            foreach (XmlNode node in xmlSourceFileDoc.SelectNodes("ESECConfiguration/Policies/Policy"))
                            {
                                XmlDocument policyDoc = new XmlDocument();

                                string policyName = node.Attributes["policyName"].Value;

                                string policyGuid = node.Attributes["policyGUID"].Value;

                                // The source guid is normalised in the node itself, so every later
                                // read of policyGUID sees the dashed form.
                                if(!policyGuid.Contains("-"))
                                {
                                    Utils checker = new Utils();
                                    checker.ConvertGuidToLinesFormat(ref policyGuid);
                                    node.Attributes["policyGUID"].Value = policyGuid;
                                }

                                // Default target file; the action branches below may point it
                                // elsewhere, and the settings block recomputes it.
                                string policyPath = dataFolder + @"\Policies\" + node.Attributes["policyGUID"].Value.Replace("-", "") + ".xml";
                                /* If user chose not to overwrite a policy, do not overwrite its xml settings file.
                                 * Either replace the guid of the node and file settings file guid attribute, either add a new policy nodei
                                 * that will be inserted with a new guid and a new file, if a policy with the same name already exists.*/

                                PolicyChoices pc = new PolicyChoices();
                                bool exists = false;
                                // The user's choice is found by policy name, ignoring case; no
                                // choice means the policy is treated as new.
                                foreach (PolicyChoices polCh in this.policyChoices)
                                {
                                    if (polCh.PolicyName.ToLower() == policyName.ToLower())
                                    {
                                        pc = polCh;
                                        exists = true;
                                        break;
                                    }
                                }

                                string newPolicyGuid = "";
                                string oldPolicyGuid = "";
                                bool nodeGuidChanged = false;
                                if (exists)
                                {
                                    switch (pc.Action)
                                    {
                                        // Create keeps the destination policy and adds a new one
                                        // with a fresh guid and a free name: with Office and
                                        // Office (1) taken, the copy becomes Office (2).
                                        // guidTranslation sends computers on the source guid to
                                        // the new policy.
                                        case Action.Create:
                                            GFILog.LogInfo("Policy <{0}> already exists in the destination, creating a new policy from it.", policyName);
                                            // need to cr8 new policy
                                            XmlElement polNode = xmlDestinationFileDoc.CreateElement("Policy");

                                            // add policy Guid
                                            XmlAttribute attr = xmlDestinationFileDoc.CreateAttribute("policyGUID");
                                            Utils utils = new Utils();
                                            newPolicyGuid = utils.GenerateGUID();
                                            attr.Value = newPolicyGuid;
                                            polNode.Attributes.Append(attr);
                                            // guidTranslation.Add throws if two source policies
                                            // share a guid, which ends the save with false.
                                            guidTranslation.Add(node.Attributes["policyGUID"].Value, newPolicyGuid);

                                            bool policyNameExists = true;
                                            string chosenPolicyName = policyName;
                                            int policyMarker = 1;
                                            while (policyNameExists)
                                            {
                                                // The name probe compares exactly, so a destination
                                                // name that differs only in case doesn't count as
                                                // taken.
                                                if (xmlDestinationFileDoc.SelectSingleNode("ESECConfiguration/Policies/Policy[@policyName=" + EscapeSpecialCharacters(chosenPolicyName) + "]") != null)
                                                {
                                                    chosenPolicyName = policyName + " (" + policyMarker + ")";
                                                    policyMarker++;
                                                }
                                                else
                                                {
                                                    policyNameExists = false;
                                                }
                                            }

                                            // add policy Name
                                            attr = xmlDestinationFileDoc.CreateAttribute("policyName");
                                            attr.Value = chosenPolicyName;
                                            polNode.Attributes.Append(attr);

                                            xmlDestinationFileDoc.SelectSingleNode("ESECConfiguration/Policies").AppendChild(polNode);

                                            // create xml file for policy
                                            policyDoc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ESECConfiguration Version=\"6.0\">\n<Policy guid=\"" + newPolicyGuid + "\"><LogonCredentials /><ControlledPorts /><ControlledDeviceCategories /><PowerUsers /><Users /><DeviceExceptions /><FileFilter /><FileUsers /><Logger /><Alerting /></Policy>\n</ESECConfiguration>");

                                            policyPath = dataFolder + @"\Policies\" + newPolicyGuid.Replace("-", "") + ".xml";


                                            break;
                                        // Ignore records the source guid and skips the rest of
                                        // this policy, so neither its node nor its file is
                                        // written, and its computers are left out later.
                                        case Action.Ignore:
                                            GFILog.LogInfo("Policy <{0}> already exists in the destination and will be ignored.", policyName);
                                            policiesToBeIgnored.Add(node.Attributes["policyGUID"].Value);
                                            continue;
                                        // Overwrite makes the destination policy chosen by name
                                        // take the source's identity. If another destination
                                        // policy already uses the source guid under a different
                                        // name, a fresh guid goes to both the source node and the
                                        // chosen policy, and the chosen policy's file is renamed
                                        // to match. Otherwise the chosen policy takes the source
                                        // guid. Either way its name becomes the source name.
                                        case Action.Overwrite:
                                            GFILog.LogInfo("Policy <{0}> already exists in the destination, is will overwrite the original policy.", policyName);
                                            // if you have to overwrite and the guids do not match... just cr8 a new policy with the source guid

                                            XmlNode checkForDuplicateGuidNode = xmlDestinationFileDoc.SelectSingleNode("ESECConfiguration/Policies/Policy[@policyGUID=\"" +
                                                node.Attributes["policyGUID"].Value + "\"]");
                                            if ((checkForDuplicateGuidNode != null) &&
                                                (checkForDuplicateGuidNode.Attributes["policyName"].Value != node.Attributes["policyName"].Value))
                                            {
                                                // Guid.NewGuid().ToString() gives a lower-case
                                                // dashed guid.
                                                string tempPolGuid = System.Guid.NewGuid().ToString();
                                                oldPolicyGuid = pc.PolicyGuid;
                                                pc.PolicyGuid = tempPolGuid;
                                                node.Attributes["policyGUID"].Value = tempPolGuid;
                                                nodeGuidChanged = true;
                                                newPolicyGuid = tempPolGuid;
                                                // The new guid is recorded here, not the chosen
                                                // policy's old one.
                                                overwrittenPolicyGuids.Add(node.Attributes["policyGUID"].Value);
                                            }
                                            else
                                            {
                                                // Without a clash, the recorded guid is the chosen
                                                // destination policy's original guid.
                                                overwrittenPolicyGuids.Add(pc.PolicyGuid);
                                            }
                                            

                                            XmlNode xnode;
                                            if (oldPolicyGuid != "")
                                            {
                                                xnode = xmlDestinationFileDoc.SelectSingleNode("ESECConfiguration/Policies/Policy[@policyGUID=\"" +
                                                    oldPolicyGuid + "\"]");
                                                xnode.Attributes["policyGUID"].Value = pc.PolicyGuid;
                                            }
                                            // overwrite policy and settings file
                                            else
                                            {
                                                xnode = xmlDestinationFileDoc.SelectSingleNode("ESECConfiguration/Policies/Policy[@policyGUID=\"" + pc.PolicyGuid
                                                    + "\"]");
                                                xnode.Attributes["policyGUID"].Value = node.Attributes["policyGUID"].Value;
                                            }
                                            xnode.Attributes["policyName"].Value = node.Attributes["policyName"].Value;

                                            // The lookup runs after the rename above, so it finds
                                            // the first destination policy with the chosen name,
                                            // often the node just updated, and maps the source
                                            // guid to that policy's current guid.
                                            if (checkForDuplicateGuidNode == null)
                                            {
                                                XmlNode sameNamePolicyNode = xmlDestinationFileDoc.SelectSingleNode("ESECConfiguration/Policies/Policy[@policyName=" +
                                                EscapeSpecialCharacters(pc.PolicyName) + "]");
                                                if (sameNamePolicyNode != null)
                                                {
                                                    guidTranslation.Add(node.Attributes["policyGUID"].Value,
                                                        sameNamePolicyNode.Attributes["policyGUID"].Value);
                                                }
                                            }
                                            

                                            // The destination settings file is found under the
                                            // chosen policy's old guid, lower-cased without
                                            // dashes, and renamed after the guid the policy now
                                            // carries; e.g. b2c3.xml becomes a1f0.xml when the
                                            // policy takes guid A1-F0.
                                            string polSettingsFilePath = "";
                                            if (oldPolicyGuid != "")
                                            {
                                                polSettingsFilePath = dataFolder + @"\Policies\" + oldPolicyGuid.ToLower().Replace("-", "") + ".xml";
                                            }
                                            else
                                            {
                                                polSettingsFilePath = dataFolder + @"\Policies\" + pc.PolicyGuid.ToLower().Replace("-", "") + ".xml";
                                            }
                                            string newPolSettingsPath = "";
                                            

                                            // rename settings file if exists
                                            if (System.IO.File.Exists(polSettingsFilePath))
                                            {
                                                if (oldPolicyGuid != "")
                                                {
                                                    newPolSettingsPath = dataFolder + @"\Policies\" + pc.PolicyGuid.ToLower().Replace("-", "") + ".xml";
                                                }
                                                else
                                                {
                                                    newPolSettingsPath = dataFolder + @"\Policies\" + node.Attributes["policyGUID"].Value.ToLower().Replace("-", "") + ".xml";
                                                }
                                                // Both paths must resolve inside Policies. A guid
                                                // that leads elsewhere, e.g. one containing ..\,
                                                // throws before anything is moved, and the save ends
                                                // with false.
                                                EnsurePathInPoliciesFolder(dataFolder, polSettingsFilePath);
                                                EnsurePathInPoliciesFolder(dataFolder, newPolSettingsPath);
                                                // File.Move throws when a file with the new name
                                                // already exists, which also ends the save with
                                                // false.
                                                System.IO.File.Move(polSettingsFilePath, newPolSettingsPath);
                                            }
                                            policyPath = dataFolder + @"\Policies\" + pc.PolicyGuid.ToLower().Replace("-", "") + ".xml";
                                            if (newPolSettingsPath != "")
                                            {
                                                policyPath = newPolSettingsPath;
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                else
                                {
                                    // check if to be modified policy with same guid exists
                                    bool collision = false;
                                    string tempPolGuid = "";
                                    foreach (XmlNode checkNode in xmlDestinationFileDoc.SelectNodes("ESECConfiguration/Policies/Policy"))
                                    {
                                        if (node.Attributes["policyGUID"].Value == checkNode.Attributes["policyGUID"].Value)
                                        {
                                            collision = true;
                                            break;
                                        }
                                    }
                                    if (collision)
                                    {
                                        tempPolGuid = System.Guid.NewGuid().ToString();
                                        // policyModifiers.Add throws for a source guid seen twice,
                                        // which ends the save with false.
                                        policyModifiers.Add(node.Attributes["policyGUID"].Value, tempPolGuid);
                                    }
                                    XmlElement polNode = xmlDestinationFileDoc.CreateElement("Policy");
                                    XmlAttribute attr = xmlDestinationFileDoc.CreateAttribute("policyGUID");
                                    if (tempPolGuid != "")
                                    {
                                        attr.Value = tempPolGuid;
                                    }
                                    else
                                    {
                                        attr.Value = node.Attributes["policyGUID"].Value;
                                    }
                                    polNode.Attributes.Append(attr);
                                    attr = xmlDestinationFileDoc.CreateAttribute("policyName");
                                    attr.Value = node.Attributes["policyName"].Value;
                                    polNode.Attributes.Append(attr);
                                    xmlDestinationFileDoc.SelectSingleNode("ESECConfiguration/Policies").AppendChild(polNode);
                                }

                                // no policy settings xml will be extracted from source to destination directory
                                XmlDocument sourcePolicyXmlSettings = null;
                                // Policy settings are read only with a section flag or NoFilter.
                                // The source file is found by the node's guid, or by the old guid
                                // after an Overwrite clash, each lower-cased without dashes. A
                                // missing file ends the save with false and leaves the files
                                // already written in place.
                                if ((filter == SettingFilters.NoFilter) ||
                                    ((filter & SettingFilters.PolicyFileControl) == SettingFilters.PolicyFileControl) ||
                                    ((filter & SettingFilters.PolicyLoggingAlerting) == SettingFilters.PolicyLoggingAlerting) ||
                                    ((filter & SettingFilters.PolicySecuritySettings) == SettingFilters.PolicySecuritySettings))
                                {
                                    sourcePolicyXmlSettings = new XmlDocument();
                                    // determine source xml
                                    XMLFileInfo sourcePolicyXmlSettingsFileInfo = null;
                                    foreach (XMLFileInfo xi in settings600.XmlFiles)
                                    {
                                        if (xi.RelativeName.ToLower() == (node.Attributes["policyGUID"].Value.ToLower().Replace("-", "") + ".xml")
                                            || ((oldPolicyGuid != "") && (xi.RelativeName.ToLower() == (oldPolicyGuid.ToLower().Replace("-","") + ".xml"))))
                                            
                                        {
                                            sourcePolicyXmlSettingsFileInfo = xi;
                                            break;
                                        }
                                    }
                                    if (sourcePolicyXmlSettingsFileInfo == null)
                                    {
                                        GFILog.LogError("Unable to find settings node for policy: {0}", node.Attributes["policyGUID"].Value.ToLower());
                                        errorDetails.ExcessiveComputerNumber = false;
                                        errorDetails.LicenseInvalid = false;
                                        errorDetails.SkippedComputers = false;
                                        return false;
                                    }
                                    sourcePolicyXmlSettings.LoadXml(sourcePolicyXmlSettingsFileInfo.XmlData);

                                    // Fixing the guid in the source policy settings xml
                                    string newGuid = "";
                                    // E.g. RelativeName ab12cd.xml gives ab12cd. When this differs
                                    // from the file's inner guid attribute, ignoring dashes, the
                                    // attribute is rewritten to the file-name guid. The old-to-new
                                    // pair goes into newGuidTranslation, so computers pointing at
                                    // the inner guid are moved.
                                    string fileNameGuid = sourcePolicyXmlSettingsFileInfo.RelativeName.Substring(0, sourcePolicyXmlSettingsFileInfo.RelativeName.Length - ".xml".Length).ToLower();
                                    XmlNode policyNode = sourcePolicyXmlSettings.SelectSingleNode("ESECConfiguration/Policy");
                                    string policyXmlGuid = policyNode.Attributes["guid"].Value.ToLower();

                                    // An inner guid without dashes is normalised and becomes the
                                    // tentative target guid; later assignments may replace it.
                                    if (!policyXmlGuid.Contains("-"))
                                    {
                                        Utils checker = new Utils();
                                        checker.ConvertGuidToLinesFormat(ref policyXmlGuid);
                                        newGuid = policyXmlGuid;
                                    }

                                    if (fileNameGuid.Replace("-", "") != policyXmlGuid.Replace("-",""))
                                    {
                                        GFILog.LogInfo("Fixing policy guid in source policy xml: {0}", sourcePolicyXmlSettingsFileInfo.RelativeName);

                                        if (!fileNameGuid.Contains("-"))
                                        {
                                            Utils checker = new Utils();
                                            checker.ConvertGuidToLinesFormat(ref fileNameGuid);
                                            policyNode.Attributes["guid"].Value = fileNameGuid;
                                        }
                                        else
                                        {
                                            policyNode.Attributes["guid"].Value = fileNameGuid;
                                        }
                                        // newGuidTranslation.Add throws when two source files
                                        // carry the same mismatched inner guid.
                                        newGuidTranslation.Add(policyXmlGuid, policyNode.Attributes["guid"].Value);
                                    }

                                    // Order of precedence for the target guid: a guid from
                                    // policyModifiers replaces the normalised inner guid, and the
                                    // Overwrite clash guid replaces both.
                                    if (policyModifiers.ContainsKey(node.Attributes["policyGUID"].Value))
                                    {
                                        if (!policyModifiers.TryGetValue(node.Attributes["policyGUID"].Value, out newGuid))
                                        {
                                            GFILog.LogError("Error getting the new policy guid for the renamed policy with guid: {0}.", node.Attributes["policyGUID"].Value);
                                        }
                                    }
                                    if (nodeGuidChanged)
                                    {
                                        newGuid = newPolicyGuid;
                                    }
                                    // load policy file to write into
                                    if (newGuid == "")
                                    {
                                        // Without a target guid, the action picks the file. A
                                        // Create copy uses its new guid with the dashes removed.
                                        // An Overwrite uses the chosen policy's current guid, and
                                        // anything else uses the source guid; these two are
                                        // lower-cased without dashes, e.g. AB-12 gives ab12.xml.
                                        if (exists && (pc.Action == Action.Create))
                                        {
                                            policyPath = dataFolder + @"\Policies\" + newPolicyGuid.Replace("-", "") + ".xml";
                                        }
                                        else if (exists)
                                        {
                                            if (oldPolicyGuid != "")
                                            {
                                                policyPath = dataFolder + @"\Policies\" + pc.PolicyGuid.ToLower().Replace("-", "") + ".xml";
                                            }
                                            else
                                            {
                                                policyPath = dataFolder + @"\Policies\" + node.Attributes["policyGUID"].Value.ToLower().Replace("-", "") + ".xml";
                                            }
                                        }
                                        else
                                        {
                                            policyPath = dataFolder + @"\Policies\" + node.Attributes["policyGUID"].Value.ToLower().Replace("-", "") + ".xml";
                                        }
                                    }
                                    else
                                    {
                                        policyPath = dataFolder + @"\Policies\" + newGuid.ToLower().Replace("-", "") + ".xml";
                                    }

                                    // An existing destination file is loaded, so sections outside
                                    // the selected flags survive; otherwise a skeleton carrying
                                    // the source guid is started.
                                    if (System.IO.File.Exists(policyPath))
                                    {
                                        policyDoc.Load(policyPath);
                                    }
                                    else
                                    {
                                        policyDoc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ESECConfiguration Version=\"6.0\">\n<Policy guid=\"" + node.Attributes["policyGUID"].Value +
                                            "\"><LogonCredentials /><ControlledPorts /><ControlledDeviceCategories /><PowerUsers /><Users /><DeviceExceptions /><FileFilter /><FileUsers /><Logger /><Alerting /></Policy>\n</ESECConfiguration>");
                                    }
                                    // An empty document here means neither load produced content,
                                    // and the save stops with false.
                                    if (policyDoc.InnerXml == "")
                                    {
                                        GFILog.LogError("Error loading destination policy settings xml");
                                        errorDetails.ExcessiveComputerNumber = false;
                                        errorDetails.LicenseInvalid = false;
                                        errorDetails.SkippedComputers = false;
                                        return false;
                                    }
                                    // When a target guid is set, it is stamped into the
                                    // destination file's guid attribute.
                                    if (newGuid != "")
                                    {
                                        policyDoc.SelectSingleNode("ESECConfiguration/Policy").Attributes["guid"].Value = newGuid;
                                    }
                                }

                                // copy all node filtered settings
                                if ((filter == SettingFilters.NoFilter) ||
                                    ((filter & SettingFilters.PolicySecuritySettings) == SettingFilters.PolicySecuritySettings))
                                {
                                    // Each condition here implies the one that loaded
                                    // sourcePolicyXmlSettings, so it is never null in these
                                    // blocks. ImportNode replaces a section with the source's, or
                                    // with an empty element when the source lacks it, so a missing
                                    // source section clears the destination's. VolumeEncryption
                                    // alone is copied only when present, which keeps the
                                    // destination's otherwise.
                                    ImportNode(sourcePolicyXmlSettings, policyDoc, "ESECConfiguration/Policy", "LogonCredentials");
                                    ImportNode(sourcePolicyXmlSettings, policyDoc, "ESECConfiguration/Policy", "ControlledPorts");
                                    ImportNode(sourcePolicyXmlSettings, policyDoc, "ESECConfiguration/Policy", "ControlledDeviceCategories");
                                    ImportNode(sourcePolicyXmlSettings, policyDoc, "ESECConfiguration/Policy", "PowerUsers");
                                    ImportNode(sourcePolicyXmlSettings, policyDoc, "ESECConfiguration/Policy", "Users");
                                    ImportNode(sourcePolicyXmlSettings, policyDoc, "ESECConfiguration/Policy", "DeviceExceptions");
                                    ImportNode(sourcePolicyXmlSettings, policyDoc, "ESECConfiguration/Policy", "EncryptionSupport");

                                    XmlNode volumeEncryptionNode = sourcePolicyXmlSettings.SelectSingleNode("ESECConfiguration/Policy/VolumeEncryption");
                                    if (volumeEncryptionNode != null)
                                    {
                                        ImportNode(sourcePolicyXmlSettings, policyDoc, "ESECConfiguration/Policy", "VolumeEncryption");
                                    }
                                }
                                if ((filter == SettingFilters.NoFilter) ||
                                    ((filter & SettingFilters.PolicyFileControl) == SettingFilters.PolicyFileControl))
                                {
                                    ImportNode(sourcePolicyXmlSettings, policyDoc, "ESECConfiguration/Policy", "FileFilter");
                                    ImportNode(sourcePolicyXmlSettings, policyDoc, "ESECConfiguration/Policy", "FileUsers");
                                    ImportNode(sourcePolicyXmlSettings, policyDoc, "ESECConfiguration/Policy", "ContentBlockingUsers");
                                    ImportNode(sourcePolicyXmlSettings, policyDoc, "ESECConfiguration/Policy", "ContentBlocking");
                                    ImportNode(sourcePolicyXmlSettings, policyDoc, "ESECConfiguration/Policy", "FileOptions");


                                }
                                if ((filter == SettingFilters.NoFilter) ||
                                    ((filter & SettingFilters.PolicyLoggingAlerting) == SettingFilters.PolicyLoggingAlerting))
                                {
                                   
                                    // A five-character event type string gets a trailing 0 before
                                    // the copy, e.g. 10110 becomes 101100; other lengths are left
                                    // as they are. The change is made in the source document.
                                    XmlNode policy = sourcePolicyXmlSettings.SelectSingleNode("ESECConfiguration/Policy/Logger");
                                    if(policy != null)
                                    {
                                        XmlAttribute att = policy.Attributes["logEventTypes"];

                                        if (att != null && att.Value.Length == 5)
                                        {
                                            att.Value = att.Value+"0";
                                        }                                        
                                    }

                                    policy = sourcePolicyXmlSettings.SelectSingleNode("ESECConfiguration/Policy/Alerting");
                                    if (policy != null)
                                    {
                                        XmlAttribute att = policy.Attributes["alertEventTypes"];

                                        if (att != null && att.Value.Length == 5)
                                        {
                                            att.Value = att.Value + "0";
                                        }
                                    }


                                    ImportNode(sourcePolicyXmlSettings, policyDoc, "ESECConfiguration/Policy", "Logger");
                                    ImportNode(sourcePolicyXmlSettings, policyDoc, "ESECConfiguration/Policy", "Alerting");
                                }

                                if ((filter == SettingFilters.NoFilter) ||
                                ((filter & SettingFilters.PolicyFileControl) == SettingFilters.PolicyFileControl) ||
                                ((filter & SettingFilters.PolicyLoggingAlerting) == SettingFilters.PolicyLoggingAlerting) ||
                                ((filter & SettingFilters.PolicySecuritySettings) == SettingFilters.PolicySecuritySettings))
                                {
                                    // After an Overwrite, the file takes the source file's own
                                    // guid, normalised, instead of any target guid set above.
                                    if (exists && (pc.Action == Action.Overwrite))
                                    {
                                        string tempGuid = sourcePolicyXmlSettings.SelectSingleNode("ESECConfiguration/Policy").Attributes["guid"].Value;
                                        
                                        if (!tempGuid.Contains("-"))
                                        {
                                            Utils checker = new Utils();
                                            checker.ConvertGuidToLinesFormat(ref tempGuid);
                                        }
                                        policyDoc.SelectSingleNode("ESECConfiguration/Policy").Attributes["guid"].Value = tempGuid;
                                    }
                                    // The recorded guid is the file's final guid attribute,
                                    // compared exactly with each computer's PolicyGuid at the end.
                                    newSettingsPolicyGuids.Add(policyDoc.SelectSingleNode("ESECConfiguration/Policy").Attributes["guid"].Value);
                                    // The path is checked to resolve inside Policies before the
                                    // file is written.
                                    EnsurePathInPoliciesFolder(dataFolder, policyPath);
                                    policyDoc.Save(policyPath);
                                }
                            }

                            // The list is saved once after every source policy, including the
                            // appended and renamed nodes.
                            xmlDestinationFileDoc.Save(dataFolder + "\\toolcfg_policies.xml");
                        }
                    }
                    
                    // Computer Groups
                    if (xmlInfo.RelativeName == "toolcfg_computergroups.xml")
                    {
                        // Runs before all other files because of the ordering above. A source
                        // group whose name matches a destination group is not imported; its guid
                        // is mapped to the existing one. The match ignores case for A to Z only,
                        // since translate lowers just those letters. Otherwise a destination group
                        // with the same guid takes the source name, and a group matching neither
                        // is copied in. The target is Config.ComputerGroupsXml under
                        // Config.DataFolder.
                        if ((filter == SettingFilters.NoFilter) ||
                            ((filter & SettingFilters.PolicyComputers) == SettingFilters.PolicyComputers))
                        {
                            // merge computer groups
                            xmlSourceFileDoc.LoadXml(xmlInfo.XmlData);
                            xmlDestinationFileDoc.Load(Config.ComputerGroupsXml);

                            foreach (XmlNode node in xmlSourceFileDoc.SelectNodes("ESECConfiguration/Groups/Group"))
                            {
                                XmlDocument groupDoc = new XmlDocument();

                                // groupName and groupGUID are required on every source group; a
                                // missing one throws, and the save ends with false.
                                string groupName = node.Attributes["groupName"].Value;
                                string groupGuid = node.Attributes["groupGUID"].Value;

                                // compute group name to escape
                                string escapedGroupName = EscapeSpecialCharacters(groupName.ToLower());

                                // check if group name already exists
                                // if group name exists, do not merge into database; save the new group guid into the dictionary
                                XmlNode groupNode = xmlDestinationFileDoc.SelectSingleNode("ESECConfiguration/Groups/Group[translate(@groupName, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz') = "
                                    + escapedGroupName + "]");
                                if (groupNode != null)
                                {
                                    //skip group import
                                    string existingGroupGuid = groupNode.Attributes["groupGUID"].Value;
                                    changedGroupGuids.Add(groupGuid, existingGroupGuid);
                                }
                                else
                                {
                                    groupNode = xmlDestinationFileDoc.SelectSingleNode("ESECConfiguration/Groups/Group[@groupGUID = \""
                                       + groupGuid + "\"]");
                                    if (groupNode != null)
                                    {
                                        groupNode.Attributes["groupName"].Value = groupName;
                                    }
                                    else
                                    {
                                        // ImportNode copies the source group as it is, keeping its
                                        // guid.
                                        xmlDestinationFileDoc.SelectSingleNode("ESECConfiguration/Groups").AppendChild(xmlDestinationFileDoc.ImportNode(node, true));
                                    }
                                }
                            }

                            xmlDestinationFileDoc.Save(Config.ComputerGroupsXml);
                        }
                    }

                    // Computers
                    if (xmlInfo.RelativeName == "toolcfg_computers.xml")
                    {
                        // Computers are merged only when the source lists any. The license is
                        // verified once: from the imported license when Licensing is selected,
                        // otherwise from the destination's own file. An unverifiable license ends
                        // the save with false. More destination computers than the limit stops the
                        // file loop with break, so later files are skipped while the method still
                        // returns true.
                        if ((filter == SettingFilters.NoFilter) ||
                            ((filter & SettingFilters.PolicyComputers) == SettingFilters.PolicyComputers))
                        {
                            xmlSourceFileDoc.LoadXml(xmlInfo.XmlData);
                            XmlNodeList xnListSourceComps = xmlSourceFileDoc.SelectNodes("ArrayOfComputer/Computer");
                            if (xnListSourceComps.Count > 0)
                            {
                                if (!licenseVerified)
                                {
                                    // try to use the licensing info that needs to be imported, if available
                                    if ((filter == SettingFilters.NoFilter) ||
                                        ((filter & SettingFilters.Licensing) == SettingFilters.Licensing))
                                    {
                                        // find licensing file info
                                        foreach (XMLFileInfo xi in settings600.XmlFiles)
                                        {
                                            if (xi.RelativeName == "toolcfg_licensing.xml")
                                            {
                                                // Only the first licensing entry is checked. If the
                                                // list has none, the license stays unverified and
                                                // the save ends with false below.
                                                VerifyLicensing(dataFolder, xi, out errorDetails);
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // read licensing from destination folder
                                        XmlDocument licDoc = new XmlDocument();
                                        // Without the Licensing flag, the destination's own
                                        // license file is read from dataFolder and checked
                                        // instead.
                                        licDoc.Load(dataFolder + "\\toolcfg_licensing.xml");
                                        XMLFileInfo xmlInfoLic = new XMLFileInfo();
                                        xmlInfoLic.RelativeName = "toolcfg_licensing.xml";
                                        xmlInfoLic.XmlData = licDoc.OuterXml;
                                        VerifyLicensing(dataFolder, xmlInfoLic, out errorDetails);
                                    }
                                }
                                // licenseVerified stays false only when reading the license threw
                                // or no licensing entry was found.
                                if (!licenseVerified)
                                {
                                    GFILog.LogWarning("Unable to verify licensing for some reason, aborting import operations...");
                                    errorDetails.ExcessiveComputerNumber = false;
                                    errorDetails.LicenseInvalid = false;
                                    errorDetails.SkippedComputers = false;
                                    return false;
                                }

                                // number of computers that are in the source xml exceeds
                                // the numberof computers available via license key.
                                if (errorDetails.ExcessiveComputerNumber)
                                {
                                    GFILog.LogWarning("The number of computers in the destination xml exceeds the allowed computer count imposed by the license key. Aborting import.");
                                    break;
                                }

                                // Destination PolicyGuids are normalised in memory before
                                // FillHashTables, so source and destination guids compare in the
                                // same form.
                                xmlDestinationFileDoc.Load(dataFolder + "\\toolcfg_computers.xml");

                                // convert destination policy guids to the dashed format
                                XmlNodeList destinationComputerNodes = xmlDestinationFileDoc.SelectNodes("ArrayOfComputer/Computer");
                                foreach (XmlNode destinationComputerNode in destinationComputerNodes)
                                {
                                    XmlNode destinationPolicyGuidNode = destinationComputerNode.SelectSingleNode("PolicyGuid");
                                    if (destinationPolicyGuidNode != null)
                                    {
                                        string destinationPolicyGuidNodeValue = destinationComputerNode.SelectSingleNode("PolicyGuid").InnerText;
                                        if ((destinationPolicyGuidNodeValue != "") && (!destinationPolicyGuidNodeValue.Contains("-")))
                                        {
                                            Utils checker = new Utils();
                                            checker.ConvertGuidToLinesFormat(ref destinationPolicyGuidNodeValue);
                                            destinationComputerNode.SelectSingleNode("PolicyGuid").InnerText = destinationPolicyGuidNodeValue;
                                        }
                                    }
                                }

                                // Hashtable.Add throws for a guid already present, e.g. when two
                                // destination computers share a guid or entries remain from an
                                // earlier call on this instance; the save then ends with false.
                                FillHashTables(xmlDestinationFileDoc);

                                // Each source computer is normalised, skipped if its policy was
                                // ignored, and flagged for deployment. It then goes through up to
                                // four remapping branches, and one that no branch added is
                                // appended by the final branch.
                                foreach (XmlNode node in xnListSourceComps)
                                {
                                    string policyGuid = "";

                                    XmlNode policyGuidNode = node.SelectSingleNode("PolicyGuid");
                                    if (policyGuidNode != null)
                                    {
                                        policyGuid = node.SelectSingleNode("PolicyGuid").InnerText;
                                    }

                                    if ((!policyGuid.Contains("-")) && (policyGuid != ""))
                                    {
                                        Utils checker = new Utils();
                                        checker.ConvertGuidToLinesFormat(ref policyGuid);
                                        node.SelectSingleNode("PolicyGuid").InnerText = policyGuid;
                                    }

                                    // policiesToBeIgnored holds normalised guids, so the
                                    // comparison uses the normalised policyGuid.
                                    if (!policiesToBeIgnored.Contains(policyGuid))
                                    {
                                        // && binds before ||, so the test reads (type not 0 and
                                        // not 1) or not pending. E.g. type 1 pending true is left
                                        // alone, while type 0 pending false becomes pending with
                                        // type 2.
                                        if ((node.SelectSingleNode("DeploymentType").InnerText != "0") && (node.SelectSingleNode("DeploymentType").InnerText != "1") ||
                                        (node.SelectSingleNode("PendingDeployment").InnerText.ToLower() != "true"))
                                        {
                                            node.SelectSingleNode("PendingDeployment").InnerText = "true";
                                            node.SelectSingleNode("DeploymentType").InnerText = "2";
                                        }

                                        string computerGuid = node.SelectSingleNode("ComputerGuid").InnerText;
                                        string computerName = node.SelectSingleNode("ComputerName").InnerText;

                                        // create group guid if empty
                                        if (node.SelectSingleNode("GroupGuid") == null)
                                        {
                                            XmlElement newNode = xmlSourceFileDoc.CreateElement("GroupGuid");
                                            newNode.InnerText = "";
                                            node.AppendChild(newNode);
                                        }

                                        bool computerAdded = false;
                                        // For a policy taken over by Overwrite, the destination
                                        // computer with the same guid is removed, and the source
                                        // computer gets a guid not yet in computerGuids. If its
                                        // name already exists, the first destination computer with
                                        // that name, ignoring case, is removed too.
                                        if (overwrittenPolicyGuids.Contains(policyGuid))
                                        {
                                            // locate duplicate guid node
                                            XmlNode existingNode = xmlDestinationFileDoc.SelectSingleNode("ArrayOfComputer/Computer[ComputerGuid=\"" + computerGuid + "\"]");
                                            if (existingNode != null)
                                            {
                                                // The removed computer's guid stays in
                                                // computerGuids, so VerifyCompNameAndGuid below
                                                // still treats it as taken and issues a new one.
                                                existingNode.ParentNode.RemoveChild(existingNode);
                                            }

                                            // get new computer guid
                                            bool incrementDuplicateCount = false;
                                            VerifyCompNameAndGuid(node, out computerGuid, out incrementDuplicateCount);
                                            // update node guid
                                            node.SelectSingleNode("ComputerGuid").InnerText = computerGuid;

                                            if (incrementDuplicateCount)
                                            {
                                                // delete computer with that computer name
                                                XmlNode dupNode = null;
                                                bool found = false;
                                                foreach (XmlNode xnTest in xmlDestinationFileDoc.SelectNodes("ArrayOfComputer/Computer"))
                                                {
                                                    if (xnTest.SelectSingleNode("ComputerName").InnerText.ToLower() == computerName.ToLower())
                                                    {
                                                        dupNode = xnTest;
                                                        dupNode.ParentNode.RemoveChild(dupNode);
                                                        found = true;
                                                        break;
                                                    }
                                                }
                                                // The error is logged only if neither the same-guid
                                                // computer nor the same-name computer was found.
                                                if (!found && existingNode == null)
                                                {
                                                    GFILog.LogError("Unable to find duplicate computer with name {0}, to delete!", computerName);
                                                }
                                            }


                                            // check if number of existing computers reached the number of computer imposed by the licensing key
                                            if (maximumComputersFromLicensing > -1 && xmlDestinationFileDoc.SelectNodes("ArrayOfComputer/Computer").Count
                                                == maximumComputersFromLicensing)
                                            {
                                                // The limit is checked before appending: with a
                                                // limit of 50 and 50 computers present, the loop
                                                // stops and SkippedComputers is set, and the
                                                // computers merged so far are still saved.
                                                GFILog.LogWarning("The total number of computers reached the maximum number of computers" +
                                                    " available with this license key. Import operation will not import any more computers.");
                                                errorDetails.SkippedComputers = true;
                                                break;
                                            }
                                            //append computer
                                            xmlDestinationFileDoc.SelectSingleNode("ArrayOfComputer").AppendChild(xmlDestinationFileDoc.ImportNode(node, true));
                                            // update hash table
                                            computerGuids.Add(computerGuid, computerName.ToLower());
                                            computerAdded = true;
                                        }
                                        // add new computers only
                                        if (guidTranslation.ContainsKey(policyGuid))
                                        {
                                            // For a Create copy or a same-name Overwrite, a
                                            // destination computer on the source guid with the
                                            // same name is removed. The computer then gets a free
                                            // guid, and its PolicyGuid is set to the translated
                                            // guid.
                                            XmlNodeList xnListDuplicateComp = xmlDestinationFileDoc.SelectNodes("ArrayOfComputer/Computer[PolicyGuid=\"" + policyGuid + "\"]");
                                            foreach (XmlNode xnTest in xnListDuplicateComp)
                                            {
                                                if (xnTest.SelectSingleNode("ComputerName").InnerText.ToLower() == computerName.ToLower())
                                                {
                                                    // duplicate node
                                                    xnTest.ParentNode.RemoveChild(xnTest);
                                                    break;
                                                }
                                            }

                                            bool incrementDuplicateCount = false;
                                            VerifyCompNameAndGuid(node, out computerGuid, out incrementDuplicateCount);
                                            // update node guid
                                            node.SelectSingleNode("ComputerGuid").InnerText = computerGuid;

                                            // modify policy Guid
                                            string newGuid = "";
                                            if (!guidTranslation.TryGetValue(policyGuid, out newGuid))
                                            {
                                                GFILog.LogError("Unable to get new policy guid for policy guid: {0}", policyGuid);

                                                errorDetails.ExcessiveComputerNumber = false;
                                                errorDetails.LicenseInvalid = false;
                                                errorDetails.SkippedComputers = false;
                                                return false;
                                            }
                                            node.SelectSingleNode("PolicyGuid").InnerText = newGuid;

                                            // check if number of existing computers reached the number of computer imposed by the licensing key
                                            if (maximumComputersFromLicensing > -1 && xmlDestinationFileDoc.SelectNodes("ArrayOfComputer/Computer").Count
                                                == maximumComputersFromLicensing)
                                            {
                                                GFILog.LogWarning("The total number of computers reached the maximum number of computers" +
                                                    " available with this license key. Import operation will not import any more computers.");
                                                errorDetails.SkippedComputers = true;
                                                break;
                                            }
                                            xmlDestinationFileDoc.SelectSingleNode("ArrayOfComputer").AppendChild(xmlDestinationFileDoc.ImportNode(node, true));
                                            // VerifyCompNameAndGuid returned a guid that is not
                                            // yet a key, so this Add doesn't clash.
                                            computerGuids.Add(computerGuid, computerName.ToLower());
                                            computerAdded = true;

                                        }
                                        // add modified policy computers
                                        if (policyModifiers.ContainsKey(policyGuid))
                                        {
                                            // For a policy renamed after a guid collision, the
                                            // first destination computer with the same name is
                                            // removed, whatever its policy. The computer then gets
                                            // a free guid and the modified policy guid.
                                            XmlNodeList xnListDuplicateComp = xmlDestinationFileDoc.SelectNodes("ArrayOfComputer/Computer");
                                            foreach (XmlNode xnTest in xnListDuplicateComp)
                                            {
                                                if (xnTest.SelectSingleNode("ComputerName").InnerText.ToLower() == computerName.ToLower())
                                                {
                                                    // duplicate node
                                                    xnTest.ParentNode.RemoveChild(xnTest);
                                                    break;
                                                }
                                            }
                                            bool incrementDuplicateCount = false;
                                            VerifyCompNameAndGuid(node, out computerGuid, out incrementDuplicateCount);
                                            // update node guid
                                            node.SelectSingleNode("ComputerGuid").InnerText = computerGuid;

                                            // modify policy Guid
                                            string newGuid = "";
                                            if (!policyModifiers.TryGetValue(policyGuid, out newGuid))
                                            {
                                                GFILog.LogError("Unable to get new policy guid for policy guid: {0}", policyGuid);

                                                errorDetails.ExcessiveComputerNumber = false;
                                                errorDetails.LicenseInvalid = false;
                                                errorDetails.SkippedComputers = false;
                                                return false;
                                            }
                                            XmlNode policyGuidNodeNew = node.SelectSingleNode("PolicyGuid");
                                            if (policyGuidNodeNew != null)
                                            {
                                                policyGuidNodeNew.InnerText = newGuid;
                                            }

                                            // check if number of existing computers reached the number of computer imposed by the licensing key
                                            if (maximumComputersFromLicensing > -1 && xmlDestinationFileDoc.SelectNodes("ArrayOfComputer/Computer").Count
                                                == maximumComputersFromLicensing)
                                            {
                                                GFILog.LogWarning("The total number of computers reached the maximum number of computers" +
                                                    " available with this license key. Import operation will not import any more computers.");
                                                errorDetails.SkippedComputers = true;
                                                break;
                                            }
                                            xmlDestinationFileDoc.SelectSingleNode("ArrayOfComputer").AppendChild(xmlDestinationFileDoc.ImportNode(node, true));
                                            computerGuids.Add(computerGuid, computerName.ToLower());
                                            computerAdded = true;
                                        }
                                        // add policy computers whose policy guid was fixed
                                        if (newGuidTranslation.ContainsKey(policyGuid))
                                        {
                                            // A computer whose policy guid was fixed from the file
                                            // name only gets its PolicyGuid rewritten here; if no
                                            // other branch added it, the final branch appends it.
                                            string newGuid = "";
                                            if (!newGuidTranslation.TryGetValue(policyGuid, out newGuid))
                                            {
                                                GFILog.LogError("Unable to get new policy guid for policy guid: {0}", policyGuid);

                                                errorDetails.ExcessiveComputerNumber = false;
                                                errorDetails.LicenseInvalid = false;
                                                errorDetails.SkippedComputers = false;
                                                return false;
                                            }
                                            XmlNode policyGuidNodeNew = node.SelectSingleNode("PolicyGuid");
                                            if (policyGuidNodeNew != null)
                                            {
                                                policyGuidNodeNew.InnerText = newGuid;
                                            }
                                        }

                                        // add all nonduplicate computers
                                        if (!computerAdded)
                                        {
                                            // need this check to not add duplicate computers from wrongly exported xmls
                                            bool incrementDuplicateCount = false;
                                            // The final branch gives the computer a free guid and
                                            // removes the first destination computer with the same
                                            // name, if one exists. It then checks the limit, moves
                                            // the GroupGuid to the destination group's guid when
                                            // the groups merge mapped it, and appends the
                                            // computer.
                                            VerifyCompNameAndGuid(node, out computerGuid, out incrementDuplicateCount);
                                            // update node guid
                                            node.SelectSingleNode("ComputerGuid").InnerText = computerGuid;

                                            if (incrementDuplicateCount)
                                            {
                                                // delete computer with that computer name
                                                XmlNode dupNode = null;
                                                bool found = false;
                                                foreach (XmlNode xnTest in xmlDestinationFileDoc.SelectNodes("ArrayOfComputer/Computer"))
                                                {
                                                    if (xnTest.SelectSingleNode("ComputerName").InnerText.ToLower() == computerName.ToLower())
                                                    {
                                                        dupNode = xnTest;
                                                        dupNode.ParentNode.RemoveChild(dupNode);
                                                        found = true;
                                                        break;
                                                    }
                                                }
                                                if (!found)
                                                {
                                                    GFILog.LogError("Unable to find duplicate computer with name {0}, to delete!", computerName);
                                                }
                                            }

                                            // check if number of existing computers reached the number of computer imposed by the licensing key
                                            if (maximumComputersFromLicensing > -1 && xmlDestinationFileDoc.SelectNodes("ArrayOfComputer/Computer").Count
                                                == maximumComputersFromLicensing)
                                            {
                                                GFILog.LogWarning("The total number of computers reached the maximum number of computers" +
                                                    " available with this license key. Import operation will not import any more computers.");
                                                errorDetails.SkippedComputers = true;
                                                break;
                                            }
                                            


                                            if (node.SelectSingleNode("GroupGuid") != null &&
                                                node.SelectSingleNode("GroupGuid").InnerText != "")
                                            {
                                                String groupGuid = node.SelectSingleNode("GroupGuid").InnerText;
                                                if (groupGuid == null) groupGuid = "";
                                                String newGroupGuid = "";
                                               
                                                // changedGroupGuids was filled by the
                                                // computer-groups merge, which the ordering runs
                                                // before this file.
                                                if (changedGroupGuids.TryGetValue(groupGuid, out newGroupGuid))
                                                {
                                                    node.SelectSingleNode("GroupGuid").InnerText = newGroupGuid;
                                                    
                                                }
                                            }

                                            xmlDestinationFileDoc.SelectSingleNode("ArrayOfComputer").AppendChild(xmlDestinationFileDoc.ImportNode(node, true));
                                            computerGuids.Add(computerGuid, node.SelectSingleNode("ComputerName").InnerText.ToLower());
                                        }
                                    }
                                }
                                // The file is saved even after a limit stop, keeping every
                                // computer appended before it.
                                xmlDestinationFileDoc.Save(dataFolder + "\\toolcfg_computers.xml");
                            }
                        }
                    }
                }

                // Computers on any policy that got a settings file, and whose PendingDeployment is
                // exactly false, are set pending with type 2. The guid comparison is exact, so
                // both sides must be written in the same form.
                if (newSettingsPolicyGuids.Count > 0)
                {
                    xmlDestinationFileDoc.Load(dataFolder + "\\toolcfg_computers.xml");
                    XmlNodeList compNodes = xmlDestinationFileDoc.SelectNodes("ArrayOfComputer/Computer");
                    if (compNodes.Count > 0)
                    {
                        // update all decovered policy guids to be deployed
                        foreach (XmlNode node in compNodes)
                        {
                            // Every destination computer needs PolicyGuid, PendingDeployment and
                            // DeploymentType here. One lacking PolicyGuid throws, and the save
                            // ends with false after all files were written.
                            string computerPolicyGuid = node.SelectSingleNode("PolicyGuid").InnerText;
                            if (newSettingsPolicyGuids.Contains(computerPolicyGuid) &&
                                (node.SelectSingleNode("PendingDeployment").InnerText == "false"))
                            {
                                node.SelectSingleNode("PendingDeployment").InnerText = "true";
                                node.SelectSingleNode("DeploymentType").InnerText = "2";
                            }
                        }
                        xmlDestinationFileDoc.Save(dataFolder + "\\toolcfg_computers.xml");
                    }
                }
                GFILog.LogInfo("Save settings do data folder finished.");
                return true;
            }
            catch(Exception ex)
            {
                GFILog.LogError("Unexpected exception: {0}", ex.Message);
                errorDetails.ExcessiveComputerNumber = false;
                errorDetails.LicenseInvalid = false;
                errorDetails.SkippedComputers = false;
                return false;
            }
        }

        /// <summary>
        /// Reads the LicenseKey and sets the flags. A missing or empty key, an invalid one or an
        /// expired evaluation key marks the license invalid. A key that is not unlimited stores
        /// ComputersAllowed as the limit and flags excess when the destination already holds more
        /// computers. licenseVerified becomes true whenever no exception occurs, even for an
        /// invalid key. E.g. 25 allowed and 30 present sets ExcessiveComputerNumber.
        /// </summary>
        private void VerifyLicensing(string dataFolder, XMLFileInfo xmlInfo, out ErrorDetails errorDetails)
        {
            errorDetails.ExcessiveComputerNumber = false;
            errorDetails.LicenseInvalid = false;
            errorDetails.SkippedComputers = false;
            try
            {
                // verify license 'sanity'
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xmlInfo.XmlData);
                XmlNode keyNode = xmlDoc.SelectSingleNode("ESECConfiguration/Settings/Configuration[@section=\"Licensing\"]/LicenseKey");
                if ((keyNode == null) || keyNode.InnerText == "")
                {
                    GFILog.LogWarning("Unable to find node for license key or key empty, skipping import of license key.");
                    errorDetails.LicenseInvalid = true;
                }
                else
                {
                    LicenseValidator lv = new LicenseValidator(keyNode.InnerText);
                    // An expired key that is not an evaluation passes this test.
                    if ((!(lv.IsValid)) || ((lv.IsExpired) && (lv.IsEvaluation)))
                    {
                        GFILog.LogWarning("Invalid license key or key expired, will not be imported.");
                        errorDetails.LicenseInvalid = true;
                    }
                    // verify number of existing computers do not exceed maximum licensed for computers
                    else if (!lv.IsUnlimited)
                    {
                        //licensed for specific number of computers
                        this.maximumComputersFromLicensing = lv.ComputersAllowed;
                        XmlDocument xmlDoc2 = new XmlDocument();
                        // The count comes from Config.ComputersXml under Config.DataFolder, not
                        // from the dataFolder argument.
                        xmlDoc2.Load(Config.ComputersXml);
                        int computerNumber = xmlDoc2.SelectNodes("ArrayOfComputer/Computer").Count;
                        if (maximumComputersFromLicensing < computerNumber)
                        {
                            errorDetails.ExcessiveComputerNumber = true;
                        }
                    }
                }
                licenseVerified = true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error verifying license: {0}", ex.Message);
                // A failure leaves licenseVerified false, so a later branch tries again, and the
                // computers merge then ends the save with false.
                licenseVerified = false;
            }
        }

        /// <summary>
        /// Replaces one section of the destination policy with the source's. A missing source
        /// section is replaced by an empty element. The old section is removed and the copy
        /// appended last, so the destination's section order changes. The parent path must exist in
        /// the destination.
        /// </summary>
        private void ImportNode(XmlDocument sourcePolicySettingsXml, XmlDocument policySettingsXml, string path, string nodeName)
        {
            XmlNode newNode = sourcePolicySettingsXml.SelectSingleNode(path + "/" + nodeName);
            if (newNode == null)
            {
                // The empty element is created in the source document and imported the same way as
                // a found one.
                newNode = sourcePolicySettingsXml.CreateElement(nodeName);
            }

            XmlNode oldNode = policySettingsXml.SelectSingleNode(path + "/" + nodeName);
            if (oldNode != null)
            {
                oldNode.ParentNode.RemoveChild(oldNode);
            }
            policySettingsXml.SelectSingleNode(path).AppendChild(policySettingsXml.ImportNode(newNode, true));
        }

        /// <summary>
        /// Seeds computerGuids with every destination computer; each must have ComputerGuid and
        /// ComputerName, and a duplicate guid throws on Add.
        /// </summary>
        private void FillHashTables(XmlDocument destinationXml)
        {
            XmlNodeList destinationComputerNodes = destinationXml.SelectNodes("ArrayOfComputer/Computer");
            foreach (XmlNode destinationComputerNode in destinationComputerNodes)
            {
                computerGuids.Add(destinationComputerNode.SelectSingleNode("ComputerGuid").InnerText, destinationComputerNode.SelectSingleNode("ComputerName").InnerText.ToLower());
            }
        }

        /// <summary>
        /// Reports whether the name is already known, by a linear scan of the lower-cased names.
        /// Returns the computer's guid, or, if that guid is taken, a freshly generated one,
        /// repeated until no known guid matches. The guid is not recorded here; each caller adds it
        /// after appending.
        /// </summary>
        private void VerifyCompNameAndGuid(XmlNode sourceComputer, out string newComputerGuid, out bool compNameExists)
        {
            bool searchCycle = true;
            string compGuid = sourceComputer.SelectSingleNode("ComputerGuid").InnerText;
            string computerName = sourceComputer.SelectSingleNode("ComputerName").InnerText;
            // check whether a computer with this name already exists
            if (computerGuids.ContainsValue(computerName.ToLower()))
            {
                compNameExists = true;
            }
            else
            {
                compNameExists = false;
            }

            // regenerate comp guid
            string newCompGuid = compGuid;
            while (searchCycle)
            {
                if (computerGuids.ContainsKey(newCompGuid))
                {
                    Utils utils = new Utils();
                    newCompGuid = utils.GenerateGUID();
                }
                else
                {
                    // found new guid
                    searchCycle = false;
                }
            }

            newComputerGuid = newCompGuid;
        }


		/// <summary>
		/// Encrypts the database entry in place. Then, unless filter contains NoFilter, it drops
		/// the entries of every unselected setting group and clears the unselected sections inside
		/// each policy file, and it serializes the rest. The encryption and removals change the
		/// caller's settings object.
		/// </summary>
		public bool SaveSettingsToFile(string fileName, ESECSettingsBase settings, SettingFilters filter)
		{
			try
			{
				GFILog.LogInfo("Saving settings to file: {0}.", fileName);
				ESECSettings_600 settings600 = (ESECSettings_600)settings;
				// encrypt xmls
				foreach(XMLFileInfo xmlInfo in settings600.XmlFiles)
                {
                    GFILog.LogInfo("File = {0}", xmlInfo.RelativeName);
					// Only the first database entry is encrypted; the break also ends the scan.
					if(xmlInfo.RelativeName.ToLower()=="toolcfg_dbconfig.xml")
					{
						Utils utils = new Utils();
						xmlInfo.XmlData = utils.EncryptStr("ENCRYPTION_KEY_PLACEHOLDER", xmlInfo.XmlData);
						break;
					}
				}
                // remove unwanted settings
                if ((filter & SettingFilters.NoFilter) != SettingFilters.NoFilter)
                {
                    // Each removal loop breaks right after Remove, since changing a List during
                    // its foreach would throw on the next step. The advanced options loop removes
                    // two entries, so it walks a ToArray copy instead.
                    if ((filter & SettingFilters.PolicyComputers) != SettingFilters.PolicyComputers)
                    {
                        foreach (XMLFileInfo xmlInfo in settings600.XmlFiles)
                        {
                            if (xmlInfo.RelativeName.ToLower() == "toolcfg_computers.xml")
                            {
                                settings600.XmlFiles.Remove(xmlInfo);
                                break;
                            }
                        }
                    }
                    if ((filter & SettingFilters.AlertingOptions) != SettingFilters.AlertingOptions)
                    {
                        foreach (XMLFileInfo xmlInfo in settings600.XmlFiles)
                        {
                            if (xmlInfo.RelativeName.ToLower() == "toolcfg_alertingoptions.xml")
                            {
                                settings600.XmlFiles.Remove(xmlInfo);
                                break;
                            }
                        }
                        foreach (XMLFileInfo xmlInfo in settings600.XmlFiles)
                        {
                            if (xmlInfo.RelativeName.ToLower() == "toolcfg_gficomms.xml")
                            {
                                settings600.XmlFiles.Remove(xmlInfo);
                                break;
                            }
                        }
                        foreach (XMLFileInfo xmlInfo in settings600.XmlFiles)
                        {
                            if (xmlInfo.RelativeName.ToLower() == "toolcfg_groups.xml")
                            {
                                settings600.XmlFiles.Remove(xmlInfo);
                                break;
                            }
                        }
                        foreach (XMLFileInfo xmlInfo in settings600.XmlFiles)
                        {
                            if (xmlInfo.RelativeName.ToLower() == "toolcfg_users.xml")
                            {
                                settings600.XmlFiles.Remove(xmlInfo);
                                break;
                            }
                        }
                    }
                    if ((filter & SettingFilters.LoggingOptions) != SettingFilters.LoggingOptions)
                    {
                        foreach (XMLFileInfo xmlInfo in settings600.XmlFiles)
                        {
                            if (xmlInfo.RelativeName.ToLower() == "toolcfg_loggingsettings.xml")
                            {
                                settings600.XmlFiles.Remove(xmlInfo);
                                break;
                            }
                        }
                    }
                    if ((filter & SettingFilters.DatabaseOptions) != SettingFilters.DatabaseOptions)
                    {
                        foreach (XMLFileInfo xmlInfo in settings600.XmlFiles)
                        {
                            if (xmlInfo.RelativeName.ToLower() == "toolcfg_dbconfig.xml")
                            {
                                settings600.XmlFiles.Remove(xmlInfo);
                                break;
                            }
                        }
                    }
                    if ((filter & SettingFilters.CustomMessages) != SettingFilters.CustomMessages)
                    {
                        foreach (XMLFileInfo xmlInfo in settings600.XmlFiles)
                        {
                            if (xmlInfo.RelativeName.ToLower() == "toolcfg_custommessages.xml")
                            {
                                settings600.XmlFiles.Remove(xmlInfo);
                                break;
                            }
                        }
                    }
                    if ((filter & SettingFilters.AdvancedOptions) != SettingFilters.AdvancedOptions)
                    {
                        foreach (XMLFileInfo xmlInfo in settings600.XmlFiles.ToArray())
                        {
                            if ((xmlInfo.RelativeName.ToLower() == "toolcfg_advancedsettings.xml")||
                                (xmlInfo.RelativeName.ToLower() == "toolcfg_updates.xml"))
                            {
                                settings600.XmlFiles.Remove(xmlInfo);
                            }
                        }
                    }
                    if ((filter & SettingFilters.PolicyContentTemplates) != SettingFilters.PolicyContentTemplates)
                    {
                        foreach (XMLFileInfo xmlInfo in settings600.XmlFiles)
                        {
                            if (xmlInfo.RelativeName.ToLower() == "toolcfg_contenttemplates.xml")
                            {
                                settings600.XmlFiles.Remove(xmlInfo);
                                break;
                            }
                        }
                    }
                    if ((filter & SettingFilters.AutoProtectSettings) != SettingFilters.AutoProtectSettings)
                    {
                        foreach (XMLFileInfo xmlInfo in settings600.XmlFiles)
                        {
                            if (xmlInfo.RelativeName.ToLower() == "toolcfg_autoprotectsettings.xml")
                            {
                                settings600.XmlFiles.Remove(xmlInfo);
                                break;
                            }
                        }
                    }
                    if ((filter & SettingFilters.Devices) != SettingFilters.Devices)
                    {
                        foreach (XMLFileInfo xmlInfo in settings600.XmlFiles)
                        {
                            if (xmlInfo.RelativeName.ToLower() == "toolcfg_devices.xml")
                            {
                                settings600.XmlFiles.Remove(xmlInfo);
                                break;
                            }
                        }
                    }
                    if ((filter & SettingFilters.SqlFilters) != SettingFilters.SqlFilters)
                    {
                        foreach (XMLFileInfo xmlInfo in settings600.XmlFiles)
                        {
                            if (xmlInfo.RelativeName.ToLower() == "toolcfg_filters.xml")
                            {
                                settings600.XmlFiles.Remove(xmlInfo);
                                break;
                            }
                        }
                    }
                    if ((filter & SettingFilters.Licensing) != SettingFilters.Licensing)
                    {
                        foreach (XMLFileInfo xmlInfo in settings600.XmlFiles)
                        {
                            if (xmlInfo.RelativeName.ToLower() == "toolcfg_licensing.xml")
                            {
                                settings600.XmlFiles.Remove(xmlInfo);
                                break;
                            }
                        }
                    }

                    // policy files
                    XMLFileInfo currPolicySettingsXmlInfo = null;
                    XMLFileInfo policiesXmlInfo = null;
                    // The policies list is found by name; without it, no policy file is filtered,
                    // and the case is only logged.
                    foreach (XMLFileInfo xmlInfo in settings600.XmlFiles)
                    {
                        if (xmlInfo.RelativeName.ToLower() == "toolcfg_policies.xml")
                        {
                            policiesXmlInfo = xmlInfo;
                            break;
                        }
                    }
                    if (policiesXmlInfo == null)
                    {
                        GFILog.LogInfo("No policies xml found, not saving any policy setting.");
                    }
                    else
                    {

                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(policiesXmlInfo.XmlData);
                        XmlNodeList policyNodes = xmlDoc.SelectNodes("ESECConfiguration/Policies/Policy");
                        // determine available policy settings
                        foreach (XmlNode policyNode in policyNodes)
                        {
                            // find on what xml this policy belongs
                            string policyFile = policyNode.Attributes["policyGUID"].Value.Replace("-", "") + ".xml";
                            // index counts the entries before the match, so XmlFiles[index] below
                            // is this same entry. The branch test depends only on filter, so every
                            // policy takes the same branch, and the branch that writes back
                            // removes nothing.
                            int index = 0;
                            currPolicySettingsXmlInfo = null;
                            foreach (XMLFileInfo xmlInfo in settings600.XmlFiles)
                            {
                                if (xmlInfo.RelativeName.ToLower() == policyFile.ToLower())
                                {
                                    currPolicySettingsXmlInfo = xmlInfo;
                                    break;
                                }
                                index++;
                            }
                            if (currPolicySettingsXmlInfo == null)
                            {
                                // A policy whose file is missing is logged and left alone; its
                                // list entry stays.
                                GFILog.LogError("Could not find entry for policy file {0}.", policyFile);
                                continue;
                            }

                            // With none of the four policy flags, each policy file and the
                            // policies list are removed. Removing the list again for later
                            // policies finds nothing and changes nothing.
                            if (((filter & SettingFilters.PolicyComputers) != SettingFilters.PolicyComputers) &&
                                ((filter & SettingFilters.PolicySecuritySettings) != SettingFilters.PolicySecuritySettings) &&
                                ((filter & SettingFilters.PolicyFileControl) != SettingFilters.PolicyFileControl) &&
                                ((filter & SettingFilters.PolicyLoggingAlerting) != SettingFilters.PolicyLoggingAlerting))
                            {
                                // remove policy completely
                                settings600.XmlFiles.Remove(currPolicySettingsXmlInfo);
                                settings600.XmlFiles.Remove(policiesXmlInfo);
                            }
                            else
                            {
                                XmlDocument policySettingsXml = new XmlDocument();
                                policySettingsXml.LoadXml(currPolicySettingsXmlInfo.XmlData);

                                XmlNode node = null;


                                // The sections of each unselected policy flag are emptied in this
                                // copy; the selected ones are kept as they are.
                                if ((filter & SettingFilters.PolicySecuritySettings) != SettingFilters.PolicySecuritySettings)
                                {
                                    node = policySettingsXml.SelectSingleNode("ESECConfiguration/Policy/LogonCredentials");
                                    if (node != null)
                                    {
                                        // RemoveAll clears the section's attributes and children
                                        // but keeps the empty element, which GetAvailableSettings
                                        // then reads as absent.
                                        node.RemoveAll();
                                    }
                                    node = policySettingsXml.SelectSingleNode("ESECConfiguration/Policy/ControlledPorts");
                                    if (node != null)
                                    {
                                        node.RemoveAll();
                                    }
                                    node = policySettingsXml.SelectSingleNode("ESECConfiguration/Policy/ControlledDeviceCategories");
                                    if (node != null)
                                    {
                                        node.RemoveAll();
                                    }
                                    node = policySettingsXml.SelectSingleNode("ESECConfiguration/Policy/PowerUsers");
                                    if (node != null)
                                    {
                                        node.RemoveAll();
                                    }
                                    node = policySettingsXml.SelectSingleNode("ESECConfiguration/Policy/Users");
                                    if (node != null)
                                    {
                                        node.RemoveAll();
                                    }
                                    node = policySettingsXml.SelectSingleNode("ESECConfiguration/Policy/DeviceExceptions");
                                    if (node != null)
                                    {
                                        node.RemoveAll();
                                    }
                                    node = policySettingsXml.SelectSingleNode("ESECConfiguration/Policy/EncryptionSupport");
                                    if (node != null)
                                    {
                                        node.RemoveAll();
                                    }
                                }
                                if ((filter & SettingFilters.PolicyFileControl) != SettingFilters.PolicyFileControl)
                                {
                                    node = policySettingsXml.SelectSingleNode("ESECConfiguration/Policy/FileFilter");
                                    if (node != null)
                                    {
                                        node.RemoveAll();
                                    }
                                    node = policySettingsXml.SelectSingleNode("ESECConfiguration/Policy/FileUsers");
                                    if (node != null)
                                    {
                                        node.RemoveAll();
                                    }
                                    node = policySettingsXml.SelectSingleNode("ESECConfiguration/Policy/ContentBlockingUsers");
                                    if (node != null)
                                    {
                                        node.RemoveAll();
                                    }
                                    node = policySettingsXml.SelectSingleNode("ESECConfiguration/Policy/ContentBlocking");
                                    if (node != null)
                                    {
                                        node.RemoveAll();
                                    }
                                    node = policySettingsXml.SelectSingleNode("ESECConfiguration/Policy/FileOptions");
                                    if (node != null)
                                    {
                                        node.RemoveAll();
                                    }
                                }
                                if ((filter & SettingFilters.PolicyLoggingAlerting) != SettingFilters.PolicyLoggingAlerting)
                                {
                                    node = policySettingsXml.SelectSingleNode("ESECConfiguration/Policy/Logger");
                                    if (node != null)
                                    {
                                        node.RemoveAll();
                                    }
                                    node = policySettingsXml.SelectSingleNode("ESECConfiguration/Policy/Alerting");
                                    if (node != null)
                                    {
                                        node.RemoveAll();
                                    }
                                }
                                // update policy file in settings600
                                settings600.XmlFiles[index].XmlData = policySettingsXml.InnerXml;
                            }
                        }
                    }
                }
				// serialize settings and save into file
				Serializer ser = new Serializer();
				ser.Serialize(settings600, fileName);
				GFILog.LogInfo("Settings saved.");
				return true;
			}
			catch(Exception ex)
			{
				GFILog.LogError("Unexpected exception: {0}", ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Returns the Version attribute of an ESECConfiguration root, or an empty string when the
		/// attribute is missing. A document with another root throws inside and, after logging,
		/// also gives an empty string.
		/// </summary>
		private string GetVersionFromXml(XmlDocument xmlDoc)
		{
			try
			{
				XmlNode rootNode = xmlDoc.SelectSingleNode("ESECConfiguration");
				XmlAttribute atrVersion = rootNode.Attributes["Version"];
				if(atrVersion!=null)
				{
					return atrVersion.Value;
				}
				else
				{
					return "";
				}
			}
			catch(Exception ex)
			{
				GFILog.LogError("Unexpected exception: {0}", ex.Message);
				return "";
			}
		}

		/// <summary>
		/// Same lookup on a Settings root, the root of the database file.
		/// </summary>
		private string GetVersionFromDatabaseXml(XmlDocument xmlDoc)
		{
			try
			{
				XmlNode rootNode = xmlDoc.SelectSingleNode("Settings");
				XmlAttribute atrVersion = rootNode.Attributes["Version"];
				if(atrVersion!=null)
				{
					return atrVersion.Value;
				}
				else
				{
					return "";
				}
			}
			catch(Exception ex)
			{
				GFILog.LogError("Unexpected exception: {0}", ex.Message);
				return "";
			}
		}

		/// <summary>
		/// Without a branding file, the older profile file under Profiles means 3.0, and anything
		/// else gives an empty string. With one, MajorVer and MinorVer under ProductName are tried
		/// before ProductMajorVer and ProductMinorVer, e.g. 5 and 0 give 5.0. A missing part
		/// returns an empty string at once, and a branding file that fails to load leaves the
		/// version empty.
		/// </summary>
		private string GetVersionFromDataFolder(string dataFolder)
		{
            string dataFile = dataFolder + "\\General\\branding.xml";
            string version = "";
			if (!File.Exists(dataFile))
			{
                if (File.Exists(dataFolder + "\\Profiles\\endpointsecurity.dta"))
                {
                    version = "3.0";
                }
                else
                {
                    GFILog.LogError("Nor the branding, neither the endpointsecurity.dta file exists. Unable to determine ESEC version.");
                }
            }
			else
			{
				try
				{
					XmlDocument doc = new XmlDocument();
					doc.Load(dataFile);
					// The nested ProductName form is tried first, then the flat ProductMajorVer
					// form.
					XmlNode verNode = doc.SelectSingleNode("brandingstrings/ProductName/MajorVer");
					if (verNode == null)
					{
						verNode = doc.SelectSingleNode("brandingstrings/ProductMajorVer");
					}
					if (verNode == null)
					{
						return "";
					}
					version = verNode.InnerText;
					verNode = doc.SelectSingleNode("brandingstrings/ProductName/MinorVer");
					if (verNode == null)
					{
						verNode = doc.SelectSingleNode("brandingstrings/ProductMinorVer");
					}
					if (verNode == null)
					{
						return "";
					}
					// E.g. major 4 and minor 3 give 4.3, the form that the cases of
					// LoadSettingsFromDataFolder list.
					version += "." + verNode.InnerText;
				}
				catch(Exception ex)
				{
					GFILog.LogError("Error getting version information: " + ex.Message);
				}
			}
			GFILog.LogInfo("Version is: {0}", version);
			return version;
		}

		private XMLFileInfo LoadXmlFile(string dataFolder, string relativeName)
		{
			// Relative names may include subfolders and are joined with a backslash; a missing
			// file throws to the caller's catch. The stored name is lower-cased, the form every
			// later lookup uses.
			string path = dataFolder + "\\" + relativeName;
			TextReader tr = new StreamReader(path);
			XMLFileInfo xmlInfo = new XMLFileInfo();
			xmlInfo.RelativeName = relativeName.ToLower();
			// ReadToEnd takes the whole text; the reader detects a byte order mark and otherwise
			// reads UTF-8.
			xmlInfo.XmlData = tr.ReadToEnd();
			tr.Close();
			return xmlInfo;
		}

		private void SaveXmlFile(string dataFolder, XMLFileInfo xmlFileInfo)
		{
			// The existing file is deleted and the text written in full. RelativeName decides the
			// path, so the names written are the lower-cased ones from the loaders.
			string path = dataFolder + "\\" + xmlFileInfo.RelativeName;
			if (File.Exists(path))
				File.Delete(path);
			// StreamWriter created from a path writes UTF-8 without a byte order mark.
			TextWriter tw = new StreamWriter(path);
			tw.Write(xmlFileInfo.XmlData);
			tw.Close();
		}

        private static void EnsurePathInPoliciesFolder(string dataFolder, string path)
        {
            // GetFullPath resolves .. segments, so Policies\..\x.xml becomes the data folder's
            // x.xml and fails the prefix test. The folder path keeps its trailing separator, so a
            // sibling folder such as PoliciesOld doesn't pass; case is ignored.
            string policiesFolder = Path.GetFullPath(dataFolder + @"\Policies\");
            string fullPath = Path.GetFullPath(path);
            if (!fullPath.StartsWith(policiesFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Policy file path is outside the policies folder: " + path);
            }
        }

        /// <summary>
        /// Makes an XPath 1.0 string literal, which has no escape character. A value without double
        /// quotes is wrapped in them, and one without single quotes in those. One with both is
        /// split at each double quote and joined with concat, e.g. a"b'c gives concat("a", '"',
        /// "b'c").
        /// </summary>
        private static string EscapeSpecialCharacters(string value)
        {
            // E.g. it's becomes "it's".
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            // E.g. say "hi" becomes 'say "hi"'.
            if (!value.Contains("'"))
                return "'" + value + "'";

            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("concat(");

            // Splitting at double quotes gives the pieces between them. An empty piece, from a
            // leading, trailing or doubled quote, is skipped, and only the quote literal is
            // written for it.
            string[] parts = value.Split('"');

            for (int i = 0; i < parts.Length; i++)
            {
                // placeSeparator records whether anything precedes the quote literal, so a value
                // starting with a double quote gives concat('"', ...) without a leading comma.
                bool placeSeparator = i > 0;
                if (parts[i] != "")
                {
                    if (i > 0)
                        builder.Append(", ");

                    builder.Append('\"');
                    builder.Append(parts[i]);
                    builder.Append('\"');

                    placeSeparator = true;
                }

                // A quote literal follows every piece except the last, restoring each double quote
                // that Split removed.
                if (i < parts.Length - 1)
                {
                    if (placeSeparator)
                        builder.Append(", ");

                    builder.Append("'\"'");
                }
            }
            builder.Append(")");
            return builder.ToString();

        }
	}
}
