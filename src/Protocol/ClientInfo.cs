using System;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// Name and GUID of a client, or of the service itself.
    /// </summary>
    public class ClientInfo
    {
        #region Constructor
        public ClientInfo(string name, Guid guid)
        {
            m_name = name;
            m_guid = guid;
        }
        #endregion Constructor

        #region Properties
        public string Name
        {
            get { return m_name; }
        }

        /// <summary>
        /// Set again when the client names its GUID at the start of a session.
        /// </summary>
        public Guid GUID
        {
            get { return m_guid; }
            set { m_guid = value; }
        }
        #endregion Properties

        public override string ToString()
        {
            return m_name;
        }

        #region PRIVATE VARIABLES
        private string m_name = null;
        private Guid m_guid;
        #endregion
    }
}
