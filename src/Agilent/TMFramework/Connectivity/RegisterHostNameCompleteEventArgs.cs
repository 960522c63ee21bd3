/*
 * Outcome of a host name registration, given to RegisterHostNameComplete handlers by
 * RegisterHostName and by RegisterHostNameWorker; HostName is the adaptor's resolved host name at
 * completion.
 */
using System;

namespace Agilent.TMFramework.Connectivity
{
    public class RegisterHostNameCompleteEventArgs : EventArgs
    {
        #region Member Variables

        private string m_hostName;
        private LxiMdnsError m_registerError;

        #endregion

        #region Constructor

        /// <summary>
        /// Handlers receive this while the busy flag is still set, so starting a new registration
        /// from inside a handler returns Refused.
        /// </summary>
        public RegisterHostNameCompleteEventArgs( string hostName, LxiMdnsError registerError)  {
            // Assign values to the member variables
            m_hostName = hostName;
            m_registerError = registerError;
        }

        #endregion

        #region Public Properties

        public string HostName { get { return m_hostName; } }
        public LxiMdnsError RegisterError { get { return m_registerError; } }

        #endregion
    }
}
