using System;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// Error raised by the P2 protocol and profile processing.
    /// </summary>
    public class PpException : Exception
    {
        public PpException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// A command type or payload that cannot be parsed.
    /// </summary>
    public class PpCommandParserException : PpException
    {
        public PpCommandParserException(string message)
            : base(message)
        {
        }
    }
}
