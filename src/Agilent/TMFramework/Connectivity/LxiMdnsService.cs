/*
 * Describes one mDNS service: its name, type, port, full DNS name, domain, host name, host IP
 * address and TXT fields. Every setter is internal, so only code in this assembly fills it in,
 * while outside callers receive it read-only through LxiMdnsServiceChangedEventArgs.Service.
 */
using System.Collections.Generic;

namespace Agilent.TMFramework.Connectivity
{
    public class LxiMdnsService
    {
        #region Member Variables

        private string m_serviceName;
        private LxiMdnsServiceType m_serviceType;
        private ushort m_port;
        private string m_fullDnsName;
        private string m_domain;
        private string m_hostName;
        private string m_hostIpAddress;
        private List<LxiMdnsTxtField> m_txtFields;

        #endregion

        #region Constructor

        /// <summary>
        /// The TXT list starts empty rather than null, so callers can iterate it or add to it
        /// without a null check.
        /// </summary>
        public LxiMdnsService()
        {
            // Initialize member variables
            m_txtFields = new List<LxiMdnsTxtField>();
        }

        #endregion

        #region Public Properties

        public string ServiceName { get { return (m_serviceName); } internal set { m_serviceName = value; } }
        public LxiMdnsServiceType ServiceType { get { return (m_serviceType); } internal set { m_serviceType = value; } }
        public ushort Port { get { return (m_port); } internal set { m_port = value; } }
        public string FullDnsName { get { return (m_fullDnsName); } internal set { m_fullDnsName = value; } }
        public string Domain { get { return (m_domain); } internal set { m_domain = value; } }
        public string HostName { get { return (m_hostName); } internal set { m_hostName = value; } }
        public string HostIpAddress { get { return (m_hostIpAddress); } internal set { m_hostIpAddress = value; } }
        /// <summary>
        /// The property cannot be reassigned, but the list it returns is mutable, so any holder can
        /// add or remove fields.
        /// </summary>
        public List<LxiMdnsTxtField> TxtFields { get { return (m_txtFields); } }

        #endregion

    }
}
