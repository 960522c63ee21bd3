/*
 * Holds one name/value pair of a service's TXT data, kept in LxiMdnsService.TxtFields; both parts
 * are set once by the constructor and are read-only afterwards.
 */
namespace Agilent.TMFramework.Connectivity
{
    public class LxiMdnsTxtField
    {
        #region Member Variables

        private string m_name;
        private string m_value;

        #endregion

        #region Constructor

        public LxiMdnsTxtField(string name, string value)
        {
            m_name = name;
            m_value = value;
        }

        #endregion

        #region Public Properties

        public string Name { get { return(m_name); } }
        public string Value { get { return(m_value); } }

        #endregion
    }
}
