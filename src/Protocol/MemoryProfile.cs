using System;
using System.IO;
using System.Threading;
using System.Xml;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// A profile held in memory as an XML document. Callers lock it with RequestControl and
    /// unlock it with ReleaseControl on the same thread.
    /// </summary>
    public interface IMemoryProfile : IProfileInfo
    {
        XmlDocument Xml { get; set; }
        void RequestControl();
        void ReleaseControl();
    }

    public class MemoryProfile : ProfileInfo, IMemoryProfile
    {
        #region Constructor
        public MemoryProfile(string accountName, XmlDocument xml)
            : base(accountName)
        {
            m_xml = xml;
        }

        /// <summary>
        /// Loads the document from the stream, which is read from its current position.
        /// </summary>
        public MemoryProfile(string accountName, Stream stream)
            : base(accountName)
        {
            m_xml = new XmlDocument();
            m_xml.Load(stream);
        }
        #endregion Constructor

        #region Locking
        /// <summary>
        /// Blocks until no other thread holds this profile. The thread that holds it may call
        /// again, and must then release it as often.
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
        public XmlDocument Xml
        {
            get { return m_xml; }
            set { m_xml = value; }
        }
        #endregion Properties

        #region PRIVATE VARIABLES
        private XmlDocument m_xml = null;
        private object m_lock = new object();
        #endregion
    }

    /// <summary>
    /// A memory profile that also carries the list of its sources.
    /// </summary>
    public class DirtyMemoryProfile : MemoryProfile, IDirtyProfileInfo
    {
        #region Constructor
        public DirtyMemoryProfile(string accountName, XmlDocument xml, ProfileSource[] sources)
            : base(accountName, xml)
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
    /// A dirty memory profile that came from a provider. Only its type tells it apart.
    /// </summary>
    public class DirtyMemoryProviderProfile : DirtyMemoryProfile
    {
        #region Constructor
        public DirtyMemoryProviderProfile(string accountName, XmlDocument xml, ProfileSource[] sources)
            : base(accountName, xml, sources)
        {
        }
        #endregion Constructor
    }

    /// <summary>
    /// A memory profile together with the client that provided it.
    /// </summary>
    public class MemoryProviderProfile : MemoryProfile, IProviderProfile
    {
        #region Constructor
        public MemoryProviderProfile(string accountName, XmlDocument xml, ClientInfo provider)
            : base(accountName, xml)
        {
            m_provider = provider;
        }
        #endregion Constructor

        #region Properties
        public ClientInfo Provider
        {
            get { return m_provider; }
        }

        /// <summary>
        /// The provider's GUID.
        /// </summary>
        public Guid Guid
        {
            get { return m_provider.GUID; }
        }
        #endregion Properties

        #region PRIVATE VARIABLES
        private ClientInfo m_provider = null;
        #endregion
    }
}
