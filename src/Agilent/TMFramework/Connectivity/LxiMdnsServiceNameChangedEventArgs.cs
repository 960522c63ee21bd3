/*
 * Carries a service name change to LxiMdnsServiceNameChanged subscribers; the adaptor's
 * raise_LxiMdnsServiceNameChanged and OnLxiMdnsServiceNameChanged hand this object to each
 * attached handler.
 */
using System;

namespace Agilent.TMFramework.Connectivity
{
    public class LxiMdnsServiceNameChangedEventArgs : EventArgs
    {
        #region Member Variables

        private string m_newServiceName;
        private string m_oldServiceName;

        #endregion

        #region Constructor

        /// <summary>
        /// Names are stored as given, with no check, so either may be null.
        /// </summary>
        public LxiMdnsServiceNameChangedEventArgs(string newServiceName, string oldServiceName)
        {
            // Assign values to the member variables
            m_newServiceName = newServiceName;
            m_oldServiceName = oldServiceName;
        }

        #endregion

        #region Public Properties

        public string NewServiceName { get { return(m_newServiceName); } }
        public string OldServiceName { get { return(m_oldServiceName); } }

        #endregion
    }
}
