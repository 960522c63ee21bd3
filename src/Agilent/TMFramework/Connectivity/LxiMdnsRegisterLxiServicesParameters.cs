/*
 * Bundles the ten arguments of RegisterLxiServicesAsync into one object so they fit the single
 * state parameter of ThreadPool.QueueUserWorkItem. RegisterLxiServicesWorker casts the state back
 * to this type and reads each property in turn to call RegisterLxiServicesImpl. Nothing here
 * validates or converts the values.
 */
namespace Agilent.TMFramework.Connectivity
{
    public class LxiMdnsRegisterLxiServicesParameters
    {
        #region Member Variables

        /// <summary>
        /// Given separately from the array; nothing here checks it against macAddress.Length.
        /// </summary>
        private uint m_macAddressLength;
        private byte[] m_macAddress;

        private LxiMdnsServiceType m_serviceTypes;
        private string m_hostName;
        private string m_resolvedServiceName;
        private string m_desiredServiceName;

        private string m_instClass;
        private string m_model;
        private string m_serialNumber;
        private string m_firmwareVersion;


        #endregion

        #region Constructor

        /// <summary>
        /// Parameters arrive positionally from RegisterLxiServicesAsync, and many are adjacent
        /// strings, so swapping two of them at either end would still compile and silently mix up
        /// fields.
        /// </summary>
        public LxiMdnsRegisterLxiServicesParameters( uint macAddressLength, byte[] macAddress, 
            LxiMdnsServiceType serviceTypes, string hostName, string resolvedServiceName, string desiredServiceName, 
            string instClass, string model, string serialNumber, string firmwareVersion)
        {
            // Assign values to the member variables
            m_macAddressLength = macAddressLength;
            // Only the array reference is stored, not a copy, so changes the caller makes to the
            // array after queuing are seen by the worker.
            m_macAddress = macAddress;

            // A flags value: several services can be requested together, e.g. Http | Lxi gives 0x4
            // | 0x2 = 0x6.
            m_serviceTypes = serviceTypes;
            m_hostName = hostName;
            m_resolvedServiceName = resolvedServiceName;
            m_desiredServiceName = desiredServiceName;

            m_instClass = instClass;
            m_model = model;
            m_serialNumber = serialNumber;
            m_firmwareVersion = firmwareVersion;
        }

        #endregion

        #region Public Properties

        public uint MacAddressLength { get { return(m_macAddressLength); } }
        public byte[] MacAddress { get { return(m_macAddress); } }

        public LxiMdnsServiceType ServiceTypes { get { return(m_serviceTypes); } }
        public string HostName { get { return(m_hostName); } }
        public string ResolvedServiceName { get { return(m_resolvedServiceName); } }
        public string DesiredServiceName { get { return(m_desiredServiceName); } }

        public string InstClass { get { return(m_instClass); } }
        public string Model { get { return(m_model); } }
        public string SerialNumber { get { return(m_serialNumber); } }
        public string FirmwareVersion { get { return(m_firmwareVersion); } }

        #endregion

    }
}
