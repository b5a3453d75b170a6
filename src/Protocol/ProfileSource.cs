using System;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// One source of a profile: the GUID of the client or service that contributed to it, and
    /// the version of that contribution.
    /// </summary>
    public class ProfileSource
    {
        #region Constructor
        public ProfileSource(Guid guid, ulong version)
        {
            m_guid = guid;
            m_version = version;
        }
        #endregion Constructor

        #region Properties
        public Guid Guid
        {
            get { return m_guid; }
        }

        public ulong Version
        {
            get { return m_version; }
        }
        #endregion Properties

        /// <summary>
        /// Two sources are the same when their GUIDs are, whatever their versions.
        /// </summary>
        public override bool Equals(object obj)
        {
            ProfileSource source = obj as ProfileSource;
            if (source == null)
                return false;
            return m_guid == source.m_guid;
        }

        public override int GetHashCode()
        {
            return m_guid.GetHashCode();
        }

        #region PRIVATE VARIABLES
        private Guid m_guid;
        private ulong m_version;
        #endregion
    }
}
