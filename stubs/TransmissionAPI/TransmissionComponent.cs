// Stand-in for the device transmission components, the transport by which the service and its
// desktop or tablet clients find each other and connect. It carries the same calls over loopback
// TCP.
namespace PortablePersonality.TransmissionAPI.TransmissionComponent
{
    /// <summary>
    /// How the transport runs: only answering peers, or also reaching out to them.
    /// </summary>
    public enum ExecutionMode
    {
        LISTENING_ONLY,
        LISTENING_AND_DISCOVERING
    }

    /// <summary>
    /// The part the local side plays on a connection. With BUILD_CONNECTION the local side starts
    /// the exchange; with VIEW_ONLY it only answers.
    /// </summary>
    public enum ConnectionMode
    {
        BUILD_CONNECTION,
        BUILD_CONNECTION_VIEW_OTHER,
        VIEW_ONLY
    }
}
