using System;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// A growing byte buffer with a read position. Position is an index into DataBuffer; the bytes
    /// before it are read and are dropped when more bytes are added.
    /// </summary>
    public class ByteBuffer
    {
        #region Constructor
        public ByteBuffer()
        {
            m_buffer = new byte[0];
            m_position = 0;
        }
        #endregion Constructor

        #region Writing
        /// <summary>
        /// Appends length bytes of data from offset. The bytes before Position are dropped, so
        /// Position is 0 afterwards and still addresses the same unread byte.
        /// </summary>
        public void AddBytesAndFreeUnusedBytes(byte[] data, int offset, int length)
        {
            int unread = m_buffer.Length - m_position;
            byte[] newBuffer = new byte[unread + length];
            Array.Copy(m_buffer, m_position, newBuffer, 0, unread);
            Array.Copy(data, offset, newBuffer, unread, length);
            m_buffer = newBuffer;
            m_position = 0;
        }

        public void Clear()
        {
            m_buffer = new byte[0];
            m_position = 0;
        }
        #endregion Writing

        #region Reading
        /// <summary>
        /// Reads a little-endian UInt32 and advances Position by 4. Returns false, and leaves
        /// Position as it is, when fewer than 4 bytes are unread.
        /// </summary>
        public bool TryReadUInt32(out uint value)
        {
            value = 0;
            if (this.Length < 4)
                return false;
            value = (uint)(m_buffer[m_position]
                | (m_buffer[m_position + 1] << 8)
                | (m_buffer[m_position + 2] << 16)
                | (m_buffer[m_position + 3] << 24));
            m_position += 4;
            return true;
        }

        /// <summary>
        /// Reads one byte and advances Position by 1. Returns false when no byte is unread.
        /// </summary>
        public bool TryReadByte(out byte value)
        {
            value = 0;
            if (this.Length < 1)
                return false;
            value = m_buffer[m_position];
            m_position += 1;
            return true;
        }
        #endregion Reading

        #region Properties
        /// <summary>
        /// Number of unread bytes from Position on.
        /// </summary>
        public int Length
        {
            get { return m_buffer.Length - m_position; }
        }

        public int Position
        {
            get { return m_position; }
            set { m_position = value; }
        }

        /// <summary>
        /// The buffer itself, not a copy. Valid until bytes are added or the buffer is cleared.
        /// </summary>
        public byte[] DataBuffer
        {
            get { return m_buffer; }
        }
        #endregion Properties

        #region PRIVATE VARIABLES
        private byte[] m_buffer = null;
        private int m_position = 0;
        #endregion
    }
}
