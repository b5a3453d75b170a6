using System;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// Raised when the list of accounts associated with the service changes.
    /// </summary>
    public delegate void AccountNamesChangedHandler(P2UserAccount[] oldAccounts, P2UserAccount[] newAccounts);

    /// <summary>
    /// Raised when an account profile was created or updated.
    /// </summary>
    public delegate void ProfileChangedHandler(object sender, ClientInfo clientWhoUpdated, IProfileInfo profileInfo, IMemoryProfile profile);
}
