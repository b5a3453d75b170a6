using System;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// A user account associated with this service, read from the registry as a pair of account
    /// name and password.
    /// </summary>
    public class P2UserAccount
    {
        #region Constructor
        public P2UserAccount(string accountName, string password)
        {
            m_accountName = accountName;
            m_password = password;
        }
        #endregion Constructor

        #region Properties
        public string AccountName
        {
            get { return m_accountName; }
        }
        #endregion Properties

        /// <summary>
        /// Two accounts are equal when both name and password are.
        /// </summary>
        public override bool Equals(object obj)
        {
            P2UserAccount account = obj as P2UserAccount;
            if (account == null)
                return false;
            return m_accountName == account.m_accountName && m_password == account.m_password;
        }

        public override int GetHashCode()
        {
            return m_accountName.GetHashCode();
        }

        #region PRIVATE VARIABLES
        private string m_accountName = null;
        private string m_password = null;
        #endregion
    }
}
