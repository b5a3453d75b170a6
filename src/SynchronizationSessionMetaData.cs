/*
 * Tracks one synchronization session with a remote client: which profiles were sent, received and
 * requested. The internal constructor starts all three lists empty, and the getters return the
 * lists themselves, so callers record progress by adding to them.
 */
using System.Collections.Generic;

using PortablePersonality.Protocol;

namespace PortablePersonality.Service {
	public class SynchronizationSessionMetaData {
        private Client m_remoteClient;
        private List<ProfileInfo> m_listSentProfiles;
        private List<ProfileInfo> m_listReceivedProfiles;
        private List<ProfileInfo> m_listRequestedProfiles;


        private SynchronizationSessionMetaData() {
        }

        internal SynchronizationSessionMetaData(Client remoteClient) {
            m_remoteClient = remoteClient;
            m_listSentProfiles = new List<ProfileInfo>();
            m_listReceivedProfiles = new List<ProfileInfo>();
            m_listRequestedProfiles = new List<ProfileInfo>();
		}

        /// <summary>
        /// Returns true once at least one profile was sent or received; requested profiles alone do
        /// not count.
        /// </summary>
        public bool HaveExchangedProfiles() {
            return ReceivedProfiles.Count > 0 || SentProfiles.Count > 0;
        }

        public Client RemoteClient {
            get { return m_remoteClient; }
        }
        
        public List<ProfileInfo> SentProfiles {
            get { return m_listSentProfiles; }
        }

        public List<ProfileInfo> ReceivedProfiles {
            get { return m_listReceivedProfiles; }
        }

        public List<ProfileInfo> RequestedProfiles {
            get { return m_listRequestedProfiles; }
            // Swaps in a new list, so a list reference obtained earlier stops reflecting the
            // session.
            internal set { m_listRequestedProfiles = value; }
        }
	}
}
