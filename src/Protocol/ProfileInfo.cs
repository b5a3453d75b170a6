using System;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// Names the account a profile belongs to.
    /// </summary>
    public interface IProfileInfo
    {
        string AccountName { get; }
    }

    /// <summary>
    /// A profile that knows which sources, and which version of each, it holds.
    /// </summary>
    public interface IDirtyProfileInfo : IProfileInfo
    {
        ProfileSource[] Sources { get; }
    }

    /// <summary>
    /// A profile that was provided by one client, identified by its GUID.
    /// </summary>
    public interface IProviderProfile : IProfileInfo
    {
        Guid Guid { get; }
    }

    public class ProfileInfo : IProfileInfo
    {
        #region Constructor
        public ProfileInfo(string accountName)
        {
            m_accountName = accountName;
        }
        #endregion Constructor

        #region Properties
        public string AccountName
        {
            get { return m_accountName; }
        }
        #endregion Properties

        #region PRIVATE VARIABLES
        private string m_accountName = null;
        #endregion
    }

    /// <summary>
    /// The account name and sources of a profile, without its content.
    /// </summary>
    public class DirtyProfileInfo : ProfileInfo, IDirtyProfileInfo
    {
        #region Constructor
        public DirtyProfileInfo(string accountName, ProfileSource[] sources)
            : base(accountName)
        {
            m_sources = sources;
        }
        #endregion Constructor

        #region Properties
        public ProfileSource[] Sources
        {
            get { return m_sources; }
            set { m_sources = value; }
        }
        #endregion Properties

        #region PRIVATE VARIABLES
        private ProfileSource[] m_sources = null;
        #endregion
    }

    /// <summary>
    /// Stands for a profile the remote side does not have. It carries no document, so it is no
    /// IMemoryProfile.
    /// </summary>
    public class UnavailableProfile : ProfileInfo, IProviderProfile
    {
        #region Constructor
        public UnavailableProfile(string accountName)
            : base(accountName)
        {
        }
        #endregion Constructor

        #region Properties
        /// <summary>
        /// No provider is known, so this is always Guid.Empty.
        /// </summary>
        public Guid Guid
        {
            get { return Guid.Empty; }
        }
        #endregion Properties
    }
}
