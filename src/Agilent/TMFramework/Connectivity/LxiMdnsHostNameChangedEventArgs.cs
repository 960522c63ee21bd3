/*
 * Carries a host name change to LxiMdnsHostNameChanged subscribers; the adaptor's
 * raise_LxiMdnsHostNameChanged and OnLxiMdnsHostNameChanged pass this object to every attached
 * handler, which reads the new and old names through read-only properties.
 */
using System;

namespace Agilent.TMFramework.Connectivity
{
    public class LxiMdnsHostNameChangedEventArgs : EventArgs
    {
        #region Member Variables

        private string m_newHostName;
        private string m_oldHostName;

        #endregion

        #region Constructor

        /// <summary>
        /// Both names are stored as given, with no check, so either may be null.
        /// </summary>
        public LxiMdnsHostNameChangedEventArgs(string newHostName, string oldHostName)
        {
            // Assign values to the member variables
            m_newHostName = newHostName;
            m_oldHostName = oldHostName;
        }

        #endregion

        #region Public Properties

        public string NewHostName { get { return(m_newHostName); } }
        public string OldHostName { get { return(m_oldHostName); } }

        #endregion
    }
}
