using System;
using System.IO;
using System.Threading;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// A profile stored in a file. Callers lock the file with RequestControl and unlock it with
    /// ReleaseControl on the same thread.
    /// </summary>
    public class LocalProfileInfo : ProfileInfo
    {
        #region Constructor
        public LocalProfileInfo(string accountName, string fullPath)
            : base(accountName)
        {
            m_fileInfo = new FileInfo(fullPath);
        }
        #endregion Constructor

        #region Locking
        /// <summary>
        /// Blocks until no other thread holds this file. The thread that holds it may call again,
        /// and must then release it as often.
        /// </summary>
        public void RequestControl()
        {
            Monitor.Enter(m_lock);
        }

        public void ReleaseControl()
        {
            Monitor.Exit(m_lock);
        }
        #endregion Locking

        #region Properties
        public FileInfo FileInfo
        {
            get { return m_fileInfo; }
        }
        #endregion Properties

        /// <summary>
        /// Equal when account name and full path are.
        /// </summary>
        public override bool Equals(object obj)
        {
            LocalProfileInfo info = obj as LocalProfileInfo;
            if (info == null)
                return false;
            return this.AccountName == info.AccountName && m_fileInfo.FullName == info.m_fileInfo.FullName;
        }

        public override int GetHashCode()
        {
            return this.AccountName.GetHashCode() ^ m_fileInfo.FullName.GetHashCode();
        }

        #region PRIVATE VARIABLES
        private FileInfo m_fileInfo = null;
        private object m_lock = new object();
        #endregion
    }

    /// <summary>
    /// A provider profile stored in a file, with the GUID of its provider.
    /// </summary>
    public class LocalProviderProfileInfo : LocalProfileInfo
    {
        #region Constructor
        public LocalProviderProfileInfo(string accountName, string fullPath, Guid guid)
            : base(accountName, fullPath)
        {
            m_guid = guid;
        }
        #endregion Constructor

        #region Properties
        public Guid Guid
        {
            get { return m_guid; }
        }
        #endregion Properties

        /// <summary>
        /// Equal when account name, full path and provider GUID are.
        /// </summary>
        public override bool Equals(object obj)
        {
            LocalProviderProfileInfo info = obj as LocalProviderProfileInfo;
            if (info == null)
                return false;
            return base.Equals(info) && m_guid == info.m_guid;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() ^ m_guid.GetHashCode();
        }

        #region PRIVATE VARIABLES
        private Guid m_guid;
        #endregion
    }
}
