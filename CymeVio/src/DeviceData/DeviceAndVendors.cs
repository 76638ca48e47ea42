using System.Collections.Generic;
using System.Linq;

namespace CymeVio.DeviceData
{
    public class DeviceAndVendorEntries
    {
        private List<DeviceEntry> deviceEntries;
        private List<VendorEntry> vendorEntries;

        public List<DeviceEntry> DeviceEntries
        {
            get { return deviceEntries; }
            set { deviceEntries = value; }
        }
        public List<VendorEntry> VendorEntries
        {
            get { return vendorEntries; }
            set { vendorEntries = value; }
        }


    }
    /// <summary>
    /// Stores one vendor entry of the devices file (Config.DevicesXml)
    /// </summary>
    public class VendorEntry
    {
        private string vendorId;
        private string vendorName;

        public string VendorId
        {
            get { return vendorId; }
            set { vendorId = value; }
        }
        public string VendorName
        {
            get { return vendorName; }
            set { vendorName = value; }
        }

    }
    /// <summary>
    /// Holds the device id, device description and vendor id.
    /// </summary>
    public class DeviceEntry
    {
        private string m_deviceId;
        private string m_deviceDescr;
        private string m_vendorId;
        private string m_originalDeviceId;
        private string m_serial;
        private int m_deviceCategory;
        private string m_devicePorts;
        private string m_hardwareId;

		/// <summary>
		/// Is the device id currently in the product device definition file (Config.DevicesXml)
		/// </summary>
        public string DeviceId
        {
            get { return m_deviceId; }
            set { m_deviceId = value; }
        }
		/// <summary>
		/// A device description, most times it is the device inquire block.
		/// </summary>
        public string DeviceDescr
        {
            get { return m_deviceDescr; }
            set { m_deviceDescr = value; }
        }
		/// <summary>
		/// The vendor id associated with the device.
		/// </summary>
        public string VendorId
        {
            get { return m_vendorId; }
            set { m_vendorId = value; }
        }
		/// <summary>
		/// Is the device id found in the list of active devices on the client.
		/// </summary>
        public string OriginalDeviceId
        {
            get { return m_originalDeviceId; }
            set { m_originalDeviceId = value; }
        }
        public string Serial
        {
            get { return m_serial; }
            set { m_serial = value; }
        }

        public string HardwareId
        {
            get { return m_hardwareId; }
            set { m_hardwareId = value; }
        }

        public int DeviceCategory
        {
            get { return m_deviceCategory; }
            set { m_deviceCategory = value; }
        }

        public string DevicePorts
        {
            get { return m_devicePorts; }
            set { m_devicePorts = value; }
        }
    }
}
