/*
 * Records what happens to profiles during one synchronisation with a remote client: which accounts
 * were sent, received, requested or reported unavailable. Each add method ignores entries already
 * present, and the array overloads add element by element. Received and unavailable accounts are
 * kept apart, since adding an account to one list takes it out of the other.
 * HaveAllRequestedProfilesArrived checks whether every requested account is settled either way.
 * HaveExchangedProfiles tells whether any profile moved at all.
 */
using System;
using System.Collections.Generic;
using PortablePersonality.Protocol;

namespace PortablePersonality.Service
{
    public class SyncSessionMetaData
    {
        #region PUBLIC METHODS
        /// <summary>
        /// Disable standard constructor.
        /// </summary>
        private SyncSessionMetaData() { }

        /// <summary>
        /// All lists start empty rather than null, so the properties and add methods need no null
        /// checks.
        /// </summary>
        internal SyncSessionMetaData(Client remoteClient)
        {
            m_remoteClient = remoteClient;
            m_listSentProfiles = new List<string>();
            m_listReceivedProfiles = new List<string>();
            m_listRequestedProfiles = new List<IDirtyProfileInfo>();
            m_listUnavailableProfiles = new List<string>();
        }

        public void AddUnavailableProfile(string accountName)
        {
            if (!m_listUnavailableProfiles.Contains(accountName))
            {
                m_listUnavailableProfiles.Add(accountName);
                // Taking the account out of the received list lets a later AddReceivedProfile add
                // it again and clear the unavailable mark.
                int index = Array.IndexOf<string>(m_listReceivedProfiles.ToArray(), accountName);
                if (-1 != index)
                {
                    m_listReceivedProfiles.RemoveAt(index);
                }
            }
        }
        public void AddUnavailableProfile(string[] accountName)
        {
            foreach (string account in accountName)
                AddUnavailableProfile(account);
        }

        public void AddRequestedProfile(IDirtyProfileInfo profileInfo)
        {
            // Duplicates are found with the list's Contains, which compares profile info objects
            // with Equals.
            if (!m_listRequestedProfiles.Contains(profileInfo))
                m_listRequestedProfiles.Add(profileInfo);
        }
        public void AddRequestedProfile(IDirtyProfileInfo[] profiles)
        {
            foreach (IDirtyProfileInfo di in profiles)
                AddRequestedProfile(di);
        }

        public void AddSentProfile(string accountName)
        {
            if (!m_listSentProfiles.Contains(accountName))
            {
                m_listSentProfiles.Add(accountName);
            }
        }
        public void AddSentProfile(string[] accountName)
        {
            foreach (string s in accountName)
                AddSentProfile(s);
        }
        public void AddReceivedProfile(string accountName)
        {
            if (!m_listReceivedProfiles.Contains(accountName))
            {
                m_listReceivedProfiles.Add(accountName);
                // remove from unavailable profile list
                m_listUnavailableProfiles.Remove(accountName);
            }
        }
        public void AddReceivedProfile(string[] accountName)
        {
            foreach (string s in accountName)
                AddReceivedProfile(s);
        }

        /// <summary>
        /// Checks whether all profiles that were requested by this client (this.RequestedProfiles)
        /// have already arrived.
        /// </summary>
        /// <returns>true, when all requested profiles have already arrived, false otherwise</returns>
        private bool CheckHaveAllRequestedProfilesArrived()
        {
            // This count comparison is a fast reject only: fewer received and unavailable accounts
            // than requested ones cannot hold them all. Accounts that were not requested may arrive
            // as well, so more is no reject.
            if (m_listRequestedProfiles.Count > m_listReceivedProfiles.Count + m_listUnavailableProfiles.Count)
                return false;

            // Each requested entry is cast to DirtyProfileInfo, so an entry of another
            // IDirtyProfileInfo type throws here. For example, with a and b requested, a received
            // and b unavailable, the result is true; with b in neither list, it is false.
            foreach (DirtyProfileInfo profileInfo in m_listRequestedProfiles)
            {
                if (!m_listReceivedProfiles.Contains(profileInfo.AccountName) &&
                    !m_listUnavailableProfiles.Contains(profileInfo.AccountName))
                    return false;
            }
            return true;
        }
        #endregion

        #region PROPERTIES
        public Client RemoteClient
        {
            get { return m_remoteClient; }
        }
        public List<String> SentProfiles
        {
            // The lists are returned directly, so changes made through them skip the duplicate
            // check and the received/unavailable exclusion.
            get { return m_listSentProfiles; }
        }
        public List<String> ReceivedProfiles
        {
            get { return m_listReceivedProfiles; }
        }
        public List<String> UnavailableProfiles
        {
            get { return m_listUnavailableProfiles; }
        }
        public List<IDirtyProfileInfo> RequestedProfiles
        {
            get { return m_listRequestedProfiles; }
        }
        public bool HaveAllRequestedProfilesArrived
        {
            get { return CheckHaveAllRequestedProfilesArrived(); }
        }
        public bool HaveExchangedProfiles
        {
            get
            {
                // Unavailable and requested accounts do not count as an exchange.
                return ReceivedProfiles.Count > 0 || SentProfiles.Count > 0;
            }
        }
        #endregion

        #region PRIVATE VARIABLES
        Client m_remoteClient = null;
        List<string> m_listSentProfiles = null;
        List<string> m_listReceivedProfiles = null;
        List<string> m_listUnavailableProfiles = null;
        List<IDirtyProfileInfo> m_listRequestedProfiles = null;
        #endregion
    }
}
