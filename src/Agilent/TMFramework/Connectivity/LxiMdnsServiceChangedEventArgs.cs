/*
 * Payload of LxiMdnsServiceChanged, which the adaptor raises through raise_LxiMdnsServiceChanged
 * or OnLxiMdnsServiceChanged; it reports whether a service was added, on which adapter index, with
 * which error code and which service details.
 */
using System;

namespace Agilent.TMFramework.Connectivity
{
    public class LxiMdnsServiceChangedEventArgs : EventArgs
    {
        #region Member Variables

        private bool m_added;
        private LxiMdnsError m_error;
        private int m_adapterIndex;
        private LxiMdnsService m_service;

        #endregion

        #region Constructor

        public LxiMdnsServiceChangedEventArgs(bool added, int adapterIndex, LxiMdnsError error, LxiMdnsService service)  {
            // Assign values to the member variables
            m_added = added;
            m_adapterIndex = adapterIndex;
            m_error = error;
            m_service = service;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// True when the service was added, false when it was not.
        /// </summary>
        public bool Added { get { return m_added; } }
        /// <summary>
        /// NoError is 0; every other LxiMdnsError value is negative.
        /// </summary>
        public LxiMdnsError Error { get { return m_error; } }
        public int AdapterIndex { get { return m_adapterIndex; } }
        public LxiMdnsService Service { get { return m_service; } }

        #endregion
    }
}
