/*
 * Outcome of an LXI service registration, passed to RegisterLxiServicesComplete handlers by
 * RegisterLxiServices and by RegisterLxiServicesWorker, with the resolved service name, the
 * registered service flags and the result code.
 */
using System;

namespace Agilent.TMFramework.Connectivity
{
    public class RegisterLxiServicesCompleteEventArgs : EventArgs
    {
        #region Member Variables

        private string m_serviceName;
        /// <summary>
        /// Copied from the adaptor's registered-service state at completion; it is a bitwise OR of
        /// LxiMdnsServiceType values, and None (0) when no flag is set.
        /// </summary>
        private LxiMdnsServiceType m_registeredServices;
        private LxiMdnsError m_registerError;

        #endregion

        #region Constructor

        /// <summary>
        /// Handlers receive this while the busy flag is still set, so calling RegisterLxiServices
        /// from inside a handler returns Refused.
        /// </summary>
        public RegisterLxiServicesCompleteEventArgs( string serviceName, LxiMdnsServiceType registeredServices, LxiMdnsError registerError)  {
            // Assign values to the member variables
            m_serviceName = serviceName;
            m_registeredServices = registeredServices;
            m_registerError = registerError;
        }

        #endregion

        #region Public Properties

        public string ServiceName { get { return m_serviceName; } }
        public LxiMdnsServiceType RegisteredServices { get { return m_registeredServices; } }
        public LxiMdnsError RegisterError { get { return m_registerError; } }

        #endregion
    }
}
