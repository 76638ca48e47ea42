/*
 * Keeps an in-memory XML document of vendors and devices, loaded from the path in
 * Config.DevicesXml, and offers lookup, insert, update and remove operations on the Device and
 * Vendor elements under the ESECConfiguration root. Devices are read through a cursor:
 * GetFirstDevice rebuilds a cached list of DeviceEntry objects when it is stale, and GetNextDevice
 * steps an index through that list. Vendors use a separate cursor over a node list that
 * VendorCount fills, so MoveFirstVendor, MoveNextVendor or MoveToVendor must run before vendor
 * properties are read or written. Edits stay in memory until Save writes the document back, and
 * Reload reads the file again only when it changed after the last list rebuild. Errors are logged
 * and turned into null, empty, false, 0 or -1 results instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using GfiLogging;
using System.Globalization;
using System.IO;
namespace CymeVio.DeviceData
{
    #region Definition


    internal class Devices_old
    {

        #region "declarations"
        /// <summary>
        /// The whole configuration document; every method reads or edits this one copy, and only
        /// Save writes it back to disk.
        /// </summary>
        private XmlDocument m_xmlDoc;
        /// <summary>
        /// Time of the last list rebuild as an OLE Automation date (fractional days), compared by
        /// Reload with the file's last write time; it stays 0 until UpdateList first runs.
        /// </summary>
        private double m_lastRead;
        /// <summary>
        /// Position in m_devicesList; GetFirstDevice sets it to 0 and GetNextDevice increments it
        /// before reading.
        /// </summary>
        private int m_deviceIndex;
        /// <summary>
        /// Vendor elements from the most recent VendorCount call; the vendor property methods index
        /// into it with m_indexOfVendorNodes, so it is null until VendorCount has run.
        /// </summary>
        private XmlNodeList vendorNodes;
        /// <summary>
        /// Position of the current vendor in vendorNodes.
        /// </summary>
        private int m_indexOfVendorNodes;
        /// <summary>
        /// Snapshot built by UpdateList; its entries are separate objects, so changing one does not
        /// change the document.
        /// </summary>
        private List<DeviceEntry> m_devicesList = new List<DeviceEntry>();
        /// <summary>
        /// Vendor filter the cached list was built with; an empty string means all vendors.
        /// </summary>
        private string lastVendorId = "";
        /// <summary>
        /// True while the cached list holds the devices of all vendors.
        /// </summary>
        private bool listUpdateAll;
        /// <summary>
        /// True while the cached list holds the devices of the single vendor in lastVendorId.
        /// </summary>
        private bool listUpdateVendor;
        /// <summary>
        /// Set by InsertDevice, UpdateDevice and RemoveDevice so the next cursor call rebuilds the
        /// cached list.
        /// </summary>
        private bool deviceListModified;
        /// <summary>
        /// US English culture built with user overrides turned off.
        /// </summary>
        private CultureInfo cultinf;
        #endregion "declarations"

        #endregion

        #region "Public methods"

        /// <summary>
        /// If loading fails, the error is logged and the object keeps an empty document, so later
        /// queries find no nodes and return their failure values.
        /// </summary>
        public Devices_old()
        {
            try
            {
                m_xmlDoc = new XmlDocument();
                cultinf = new CultureInfo("en-US", false);
                m_deviceIndex = 0;
                m_xmlDoc.Load(Config.DevicesXml);
            }
            catch (Exception ex)
            {
                GFILog.LogError("Internal error occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Besides counting, this stores the selected vendor nodes in vendorNodes, which the vendor
        /// cursor methods rely on.
        /// </summary>
        public int VendorCount()
        {
            try
            {
                vendorNodes = m_xmlDoc.SelectNodes("ESECConfiguration/Vendors/Vendor");
                return vendorNodes.Count;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error determining vendor count: " + ex.Message);
                return 0;
            }
        }





        /// <summary>
        ///     Rebuilds the list of devices from the document, optionally for a single vendor.
        /// </summary>
        private void UpdateList(string vendorId)
        {
            // Failures are caught and logged; the list keeps whatever entries were added before
            // the failure, and the flags stay as they were.
            try
            {
                XmlNodeList devices;
                DeviceEntry dev;

                m_devicesList.Clear();
                m_deviceIndex = 0;
                // Resetting the index with the list keeps the cursor from pointing past the end of
                // a shorter rebuilt list.
                devices = m_xmlDoc.SelectNodes("ESECConfiguration/Devices/Device");

                // Load the list with all of the devices. If a vendor id is supplied 
                // then just do all the devices for that vendor.
                foreach (XmlNode device in devices)
                {
                    // A null or empty vendorId matches every device; otherwise the vendorID
                    // attribute must equal it exactly, case included.
                    if (vendorId == null || vendorId == "" || vendorId == device.Attributes["vendorID"].Value)
                    {
                        dev = new DeviceEntry();
                        // A Device missing any of these attributes makes Value throw here, which
                        // ends the rebuild in the catch below.
                        dev.DeviceId = device.Attributes["id"].Value;
                        dev.DeviceDescr = device.Attributes["description"].Value;
                        dev.VendorId = device.Attributes["vendorID"].Value;
                        dev.OriginalDeviceId = device.Attributes["originalDeviceID"].Value;
                        dev.Serial = device.Attributes["serial"].Value;
                        dev.HardwareId = device.Attributes["hardwareID"].Value;
                        dev.DeviceCategory = int.Parse(device.Attributes["deviceCategory"].Value);
                        XmlNodeList nodesPort;
                        nodesPort = device.SelectNodes("Port");
                        string portStr;
                        int i;
                        portStr = "";
                        i = 0;
                        // Joins the Port texts with semicolons and no trailing separator, e.g.
                        // ports COM1 and COM2 give "COM1;COM2", one port gives "COM1", and no Port
                        // elements give "".
                        foreach (XmlNode portElem in nodesPort)
                        {
                            i += 1;
                            portStr += portElem.InnerText;
                            if (nodesPort.Count != i)
                                portStr += ";";
                        }
                        dev.DevicePorts = portStr;
                        m_devicesList.Add(dev);
                    }
                }

                // Reload compares this timestamp with the file's write time to decide whether the
                // file changed since the list was built.
                m_lastRead = DateTime.Now.ToOADate();

                // Records which kind of list is cached so the cursor methods can tell whether it
                // matches the next request.
                if (vendorId != null && vendorId != "")
                {
                    listUpdateAll = false;
                    listUpdateVendor = true;
                }
                else
                {
                    listUpdateVendor = false;
                    listUpdateAll = true;
                }

                m_lastRead = DateTime.Now.ToOADate();
                deviceListModified = false;
                // Stores the filter, turning null into "", so a later request for another vendor
                // is seen as a mismatch and triggers a rebuild.
                if (vendorId == null)
                    lastVendorId = "";
                else
                    lastVendorId = vendorId;
            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Error updating list from xml: " + ex.Message);
            }
        }

        public DeviceEntry GetFirstDevice(string vendorId)
        {
            try
            {
                // Null is treated like an empty string, meaning all vendors.
                if (vendorId == null)
                    vendorId = "";
                // The list is rebuilt only if it is of the wrong kind, belongs to another vendor,
                // or was invalidated by an edit; otherwise the cached snapshot is reused.
                if (vendorId == "")
                {
                    // If we don't want a vendor specific list
                    if (!listUpdateAll || deviceListModified == true)
                        UpdateList("");
                }
                else
                {
                    // this vendor - update the device list
                    if (!listUpdateVendor || deviceListModified == true || vendorId != lastVendorId)
                        UpdateList(vendorId);
                }

                // Restarts the walk at the first entry whether or not a rebuild happened.
                m_deviceIndex = 0;
                if (m_devicesList.Count > 0)
                    return m_devicesList[0];
                else
                    return null;
            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Error getting first device: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Expects GetFirstDevice to have been called with the same vendorId; if this call triggers
        /// a rebuild, the index is reset to 0 and then incremented, so the walk continues at the
        /// second entry of the new list.
        /// </summary>
        public DeviceEntry GetNextDevice(string vendorId)
        {
            try
            {
                // Same staleness check as GetFirstDevice, so an insert made during a walk forces a
                // rebuild here.
                if (vendorId == null)
                    vendorId = "";
                if (vendorId == "")
                {
                    // If we don't want a vendor specific list
                    if (!listUpdateAll || deviceListModified == true)
                        UpdateList("");
                }
                else
                {
                    // this vendor - update the device list
                    if (!listUpdateVendor || deviceListModified == true || vendorId != lastVendorId)
                        UpdateList(vendorId);
                }

                // With 3 cached devices, the calls after GetFirstDevice return indexes 1 and 2,
                // and the third returns null because index 3 is not below Count.
                m_deviceIndex += 1;
                if (m_deviceIndex < m_devicesList.Count)
                    return m_devicesList[m_deviceIndex];
                else
                    return null;
            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Error getting next device: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads straight from the document, not from the cached list, so it reflects edits that
        /// have not been saved or rebuilt yet.
        /// </summary>
        public DeviceEntry GetDevice(string deviceId)
        {
            try
            {
                XmlNode device;
                DeviceEntry dev;

                // The id is placed inside double quotes in the XPath expression; when no element
                // matches, device is null, the attribute access throws, and the catch returns
                // null.
                device = m_xmlDoc.SelectSingleNode("/ESECConfiguration/Devices/Device[@id=\"" + deviceId + "\"]");

                dev = new DeviceEntry();

                // The same attribute mapping as UpdateList; any missing attribute makes the method
                // log and return null.
                dev.DeviceId = device.Attributes["id"].Value;
                dev.DeviceDescr = device.Attributes["description"].Value;
                dev.VendorId = device.Attributes["vendorID"].Value;
                dev.OriginalDeviceId = device.Attributes["originalDeviceID"].Value;
                dev.Serial = device.Attributes["serial"].Value;
                dev.HardwareId = device.Attributes["hardwareID"].Value;
                dev.DeviceCategory = int.Parse(device.Attributes["deviceCategory"].Value);

                XmlNodeList nodesPort;
                nodesPort = device.SelectNodes("Port");
                string portStr;
                int i;
                portStr = "";
                i = 0;
                // Builds the same semicolon-joined port string as UpdateList, e.g. two ports A and
                // B give "A;B".
                foreach (XmlNode portElem in nodesPort)
                {
                    i += 1;
                    portStr += portElem.InnerText;
                    if (nodesPort.Count != i)
                        portStr += ";";
                }
                dev.DevicePorts = portStr;
                return dev;
            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Error getting device {0}: " + ex.Message, deviceId);
                return null;
            }
        }

        /// <summary>
        /// Returns the id of the first Device in document order that matches, or "" when none
        /// matches or the query fails.
        /// </summary>
        public string DeviceExists(string vendorId, string originalId, string serial)
        {
            try
            {
                XmlNode device;

                // With an empty serial the serial attribute is not tested, so a device with any
                // serial matches on vendor and original id alone.
                if (serial != "")
                {
                    // XPathLiteral is applied to each value before it is put in the predicate;
                    // stacked predicates require all three attributes to match.
                    device = m_xmlDoc.SelectSingleNode("ESECConfiguration/Devices/Device[@vendorID=" + ComputerGroups.XPathLiteral(vendorId) + "][@originalDeviceID=" + ComputerGroups.XPathLiteral(originalId) + "][@serial=" + ComputerGroups.XPathLiteral(serial) + "]");
                }
                else
                {
                    device = m_xmlDoc.SelectSingleNode("ESECConfiguration/Devices/Device[@vendorID=" + ComputerGroups.XPathLiteral(vendorId) + "][@originalDeviceID=" + ComputerGroups.XPathLiteral(originalId) + "]");
                }

                if (device != null)
                {
                    return device.Attributes["id"].Value;
                }
                else
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Error determining whether device exists: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Looks the id up in the document rather than in the cached list; a failed query is logged
        /// and reported as false.
        /// </summary>
        public bool DeviceExists(string deviceId)
        {
            try
            {
                XmlNode device;
                device = m_xmlDoc.SelectSingleNode("ESECConfiguration/Devices/Device[@id=\"" + deviceId + "\"]");
                if (device != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Error determining whether device {0} exists: " + ex.Message, deviceId);
                return false;
            }
        }

        /// <summary>
        /// The id is not checked against existing devices, so a duplicate id adds a second element,
        /// and lookups by id then find the first one.
        /// </summary>
        public int InsertDevice(DeviceEntry device)
        {
            // 1 - success
            // -1 - error
            try
            {
                XmlNode nodeDevices;
                XmlElement nodeDevice;
                XmlAttribute nodeAttr;
                // If the Devices element is absent this is null, and the append below throws,
                // giving -1.
                nodeDevices = m_xmlDoc.SelectSingleNode("ESECConfiguration/Devices");
                nodeDevice = m_xmlDoc.CreateElement("Device");
                nodeAttr = m_xmlDoc.CreateAttribute("id");
                nodeAttr.Value = device.DeviceId;
                nodeDevice.Attributes.Append(nodeAttr);

                nodeAttr = m_xmlDoc.CreateAttribute("description");
                nodeAttr.Value = device.DeviceDescr;
                nodeDevice.Attributes.Append(nodeAttr);

                nodeAttr = m_xmlDoc.CreateAttribute("vendorID");
                nodeAttr.Value = device.VendorId;
                nodeDevice.Attributes.Append(nodeAttr);

                nodeAttr = m_xmlDoc.CreateAttribute("originalDeviceID");
                nodeAttr.Value = device.OriginalDeviceId;
                nodeDevice.Attributes.Append(nodeAttr);

                nodeAttr = m_xmlDoc.CreateAttribute("serial");
                nodeAttr.Value = device.Serial;
                nodeDevice.Attributes.Append(nodeAttr);

                nodeAttr = m_xmlDoc.CreateAttribute("hardwareID");
                nodeAttr.Value = device.HardwareId;
                nodeDevice.Attributes.Append(nodeAttr);

                nodeAttr = m_xmlDoc.CreateAttribute("deviceCategory");
                nodeAttr.Value = device.DeviceCategory.ToString();
                nodeDevice.Attributes.Append(nodeAttr);

                // Each semicolon-separated part becomes one Port element, e.g. "COM1;COM2" gives
                // two, while "" gives one empty Port element; a null DevicePorts throws and
                // returns -1.
                var ports = device.DevicePorts.Split(";".ToCharArray());
                foreach (var port in ports)
                {
                    var node = m_xmlDoc.CreateElement("Port");
                    node.InnerText = port;
                    nodeDevice.AppendChild(node);
                }
                // The new element goes after the existing devices, so first-match lookups prefer
                // older entries with the same attributes.
                nodeDevices.AppendChild(nodeDevice);
                // Only the flag is set; the cached list is rebuilt lazily by the next
                // GetFirstDevice or GetNextDevice call.
                deviceListModified = true;
                return 1;
            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Error inserting device {0}: " + ex.Message, device.DeviceId);
                return -1;
            }
        }

        /// <summary>
        /// Finds the element by DeviceId and rewrites everything else; the id itself is never
        /// changed here.
        /// </summary>
        public bool UpdateDevice(DeviceEntry device)
        {
            try
            {
                XmlNode nodeDevice;
                nodeDevice = m_xmlDoc.SelectSingleNode("ESECConfiguration/Devices/Device[@id=\"" + device.DeviceId + "\"]");
                if (nodeDevice == null)
                {
                    GFILog.LogEntry(GFILogType.Error, "Unable to find device {0}.", device.DeviceId);
                    return false;
                }
                // Each attribute must already exist, since a missing one makes Attributes return
                // null and throw, leaving the attributes set so far changed and returning false.
                nodeDevice.Attributes["description"].Value = device.DeviceDescr;
                nodeDevice.Attributes["vendorID"].Value = device.VendorId;
                nodeDevice.Attributes["originalDeviceID"].Value = device.OriginalDeviceId;
                nodeDevice.Attributes["serial"].Value = device.Serial;
                nodeDevice.Attributes["hardwareID"].Value = device.HardwareId;
                nodeDevice.Attributes["deviceCategory"].Value = device.DeviceCategory.ToString();
                nodeDevice.Attributes["originalDeviceID"].Value = device.OriginalDeviceId;

                XmlNodeList portElems = nodeDevice.SelectNodes("Port");
                // The matches are copied to a list first so that removing nodes does not disturb
                // the node list being enumerated.
                foreach (XmlNode portElem in portElems.Cast<XmlNode>().ToList())
                {
                    portElem.ParentNode.RemoveChild(portElem);
                }

                // Replaces the old ports with the split of DevicePorts, e.g. "A;B" leaves exactly
                // two Port elements.
                var ports = device.DevicePorts.Split(";".ToCharArray());
                foreach (var port in ports)
                {
                    var node = m_xmlDoc.CreateElement("Port");
                    node.InnerText = port;
                    nodeDevice.AppendChild(node);
                }
                deviceListModified = true;
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Error updating device {0}: " + ex.Message, device.DeviceId);
                return false;
            }
        }

        /// <summary>
        /// Returns 1 on success and 0 on failure; an unknown id makes the lookup null and the
        /// removal throw, which is logged and gives 0.
        /// </summary>
        public int RemoveDevice(string deviceId)
        {
            try
            {
                XmlNode device;
                device = m_xmlDoc.SelectSingleNode("/ESECConfiguration/Devices/Device[@id=\"" + deviceId + "\"]");
                device.ParentNode.RemoveChild(device);
                // Marks the cached list stale so a walk in progress rebuilds without the removed
                // device on its next call.
                deviceListModified = true;
                return 1;
            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Error removing device {0}: " + ex.Message, deviceId);
                return 0;
            }
        }

        /// <summary>
        /// VendorCount refreshes vendorNodes, so properties read after this reflect the current
        /// document; with no vendors the index is left unchanged and false is returned.
        /// </summary>
        public bool MoveFirstVendor()
        {
            try
            {
                if (VendorCount() < 1)
                {
                    return false;
                }
                else
                {
                    m_indexOfVendorNodes = 0;
                    return true;
                }
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error selecting the first vendor: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The usual walk is MoveFirstVendor, then property calls repeated while MoveNextVendor
        /// returns true.
        /// </summary>
        public bool MoveNextVendor()
        {
            try
            {
                m_indexOfVendorNodes += 1;
                // The index stays past the end when false is returned, so property calls made
                // afterwards log an error and return "" or do nothing.
                if (m_indexOfVendorNodes >= VendorCount())
                    return false;
                else
                    return true;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error selecting the next vendor: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// VendorCount runs on every iteration, re-selecting the vendor nodes, and ids are compared
        /// exactly, case included.
        /// </summary>
        public bool MoveToVendor(string vendorId)
        {
            try
            {
                for (int i = 0; i < VendorCount(); i++)
                {
                    if (vendorNodes[i].Attributes["id"].Value == vendorId)
                    {
                        m_indexOfVendorNodes = i;
                        return true;
                    }
                }
                // No match leaves the current vendor position unchanged.
                return false;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error selecting the vendor {0}: " + ex.Message, vendorId);
                return false;
            }
        }

        /// <summary>
        /// A missing attribute and an attribute with an empty value both return "", so callers
        /// cannot tell them apart.
        /// </summary>
        public string GetVendorProperty(string propertyName)
        {
            try
            {
                XmlAttribute attr;
                attr = vendorNodes[m_indexOfVendorNodes].Attributes[propertyName];
                if (attr == null)
                    return "";
                else
                    return attr.Value;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error getting the vendor property {0}: " + ex.Message, propertyName);
                return "";
            }
        }

        /// <summary>
        /// The attribute is created on the selected vendor element if absent; the element belongs
        /// to m_xmlDoc, so Save persists the change.
        /// </summary>
        public void SetVendorProperty(string propertyName, string propertyValue)
        {
            try
            {
                XmlAttribute attr;
                attr = vendorNodes[m_indexOfVendorNodes].Attributes[propertyName];
                if (attr == null)
                {
                    attr = m_xmlDoc.CreateAttribute(propertyName);
                    vendorNodes[m_indexOfVendorNodes].Attributes.Append(attr);
                }
                attr.Value = propertyValue;
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error setting the vendor property {0}: " + ex.Message, propertyName);
            }
        }

        /// <summary>
        /// No check for an existing id is made, and vendorNodes is not refreshed; the new vendor
        /// appears to the cursor after the next VendorCount or Move call.
        /// </summary>
        public bool InsertVendor(string vendorId)
        {
            try
            {
                XmlElement vendorNode;
                XmlAttribute attrNode;
                vendorNode = m_xmlDoc.CreateElement("Vendor");
                attrNode = m_xmlDoc.CreateAttribute("id");
                attrNode.Value = vendorId;
                vendorNode.Attributes.Append(attrNode);
                m_xmlDoc.SelectSingleNode("ESECConfiguration/Vendors").AppendChild(vendorNode);
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Error inserting vendor {0}: " + ex.Message, vendorId);
                return false;
            }
        }

        /// <summary>
        /// The id is matched inside double quotes, exactly as given.
        /// </summary>
        public bool VendorExists(string vendorId)
        {
            try
            {
                XmlNode vendorNode;
                vendorNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/Vendors/Vendor[@id=\"" + vendorId + "\"]");
                if (vendorNode == null)
                    return false;
                else
                    return true;
            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Error determining whether vendor {0} exists: " + ex.Message, vendorId);
                return false;
            }
        }

        /// <summary>
        /// Only the Vendor element is removed; Device elements that carry its id in vendorID stay,
        /// and an unknown id is logged and returns false.
        /// </summary>
        public bool DeleteVendor(string vendorId)
        {
            try
            {
                XmlNode vendorNode;
                vendorNode = m_xmlDoc.SelectSingleNode("ESECConfiguration/Vendors/Vendor[@id=\"" + vendorId + "\"]");
                vendorNode.ParentNode.RemoveChild(vendorNode);
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Error ddeleting vendor {0}: " + ex.Message, vendorId);
                return false;
            }
        }

        /// <summary>
        /// When the file was written after the last rebuild, the document is loaded again, dropping
        /// unsaved in-memory edits, and the list is rebuilt for vendorId; an older file is left
        /// alone.
        /// </summary>
        public void Reload(string vendorId)
        {
            try
            {
                FileInfo theFileAccess;
                theFileAccess = new FileInfo(Config.DevicesXml);
                if (this.m_lastRead < theFileAccess.LastWriteTime.ToOADate())
                {
                    m_xmlDoc.Load(Config.DevicesXml);
                    UpdateList(vendorId);
                }
            }
            catch (Exception ex)
            {
                GFILog.LogError("Error refreshing Xml: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the whole in-memory document over the file at Config.DevicesXml.
        /// </summary>
        public bool Save()
        {
            try
            {
                m_xmlDoc.Save(Config.DevicesXml);
                return true;
            }
            catch (Exception ex)
            {
                GFILog.LogEntry(GFILogType.Error, "Unable to save Xml file: " + ex.Message);
                return false;
            }
        }

        #endregion
    }
}
