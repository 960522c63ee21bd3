/*
 * Bundles the three arguments of RegisterHostNameAsync into one object, because
 * ThreadPool.QueueUserWorkItem hands its callback a single state value; RegisterHostNameWorker
 * casts that state back to this type and passes each property to RegisterHostNameImpl.
 */
namespace Agilent.TMFramework.Connectivity
{
    public class LxiMdnsRegisterHostNameParameters
    {
        #region Member Variables

        private string m_resolvedHostName;
        private string m_desiredHostName;
        private string m_ipAddress;

        #endregion

        #region Constructor

        /// <summary>
        /// Values are set once here and never changed, so the worker sees the strings exactly as
        /// they were when the job was queued.
        /// </summary>
        public LxiMdnsRegisterHostNameParameters(string resolvedHostName, string desiredHostName, string ipAddress)
        {
            // Assign values to the member variables
            m_resolvedHostName = resolvedHostName;
            m_desiredHostName = desiredHostName;
            m_ipAddress = ipAddress;
        }

        #endregion

        #region Public Properties

        public string ResolvedHostName { get { return(m_resolvedHostName); } }
        public string DesiredHostName { get { return(m_desiredHostName); } }
        public string IpAddress { get { return(m_ipAddress); } }

        #endregion
    }
}
