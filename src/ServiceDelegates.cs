using System;
using PortablePersonality.Protocol;

namespace PortablePersonality.Service
{
    /// <summary>
    /// Raised after a command was sent to a client.
    /// </summary>
    public delegate void CommandSentHandler(object sender, PpCommand commandType, Client client);

    /// <summary>
    /// Raised when a command was received from a client.
    /// </summary>
    public delegate void CommandReceivedHandler(object sender, Command command, Client client);

    /// <summary>
    /// Raised when a profile was sent to or received from a client.
    /// </summary>
    public delegate void ProfileHandler(object sender, IProfileInfo profileInfo, Client client);

    /// <summary>
    /// Raised when a sync session with a client has ended.
    /// </summary>
    public delegate void SynchronizationHandler(object sender, SyncSessionMetaData sessionData, Client clientWith);
}
