/*
 * Holds one device entry of a policy's settings as a plain mutable record. Each public property
 * reads and writes exactly one private field, with no validation, conversion or defaults beyond
 * the CLR's, so an unset entry has null strings and zero integers.
 */
namespace CymeVio.DeviceData
{
    public class PolicySettingsDeviceEntry
    {
        #region Fields

        private string m_deviceId;
        private string m_deviceDescr;
        private string m_vendorId;
        private string m_originalDeviceId;
        private string m_serial;
        private string m_hardwareId;
        /// <summary>
        /// Category, priority and both access values are plain ints with no range check here; an
        /// entry that was never assigned reads 0 for each.
        /// </summary>
        private int m_deviceCategory;
        private string m_devicePorts;
        private int m_devicePriority;
        private int m_readAccess;
        private int m_writeAccess;

        #endregion


        #region Properties

        public string DeviceId
        {
            get { return m_deviceId; }
            set { m_deviceId = value; }
        }

        public string DeviceDescr
        {
            get { return m_deviceDescr; }
            set { m_deviceDescr = value; }
        }

        public string VendorId
        {
            get { return m_vendorId; }
            set { m_vendorId = value; }
        }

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

        /// <summary>
        /// Backed by m_devicePriority: the property drops the Device prefix that the field keeps,
        /// so a search for one name will not find the other.
        /// </summary>
        public int Priority
        {
            get { return m_devicePriority; }
            set { m_devicePriority = value; }
        }

        public int ReadAccess
        {
            get { return m_readAccess; }
            set { m_readAccess = value; }
        }

        public int WriteAccess
        {
            get { return m_writeAccess; }
            set { m_writeAccess = value; }
        }

        #endregion
    }
}
