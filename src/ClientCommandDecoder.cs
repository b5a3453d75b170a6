/*
 * Turns a stream of received bytes into queued protocol commands. AddRawData appends bytes to a
 * ByteBuffer and runs ParseCommands. ParseCommands cuts out each complete frame in the buffer,
 * checks its version and command byte, and enqueues a Command for each good frame. Bad frames add
 * messages to a separate error queue. An incomplete trailing frame stays in the buffer until later
 * data completes it. The methods that enqueue, dequeue, clear or copy the command queue lock it,
 * so one thread can add data while another takes commands.
 */
using System;
using System.Collections.Generic;
using PortablePersonality.Protocol;

namespace PortablePersonality.Service
{
    public class ClientCommandDecoder
    {
        public ClientCommandDecoder()
        {
            m_commandQ = new Queue<Command>();
            m_errorQ = new Queue<string>();
            m_arrByteBuffer = new ByteBuffer();
        }

        /// <summary>
        /// Returns the number of commands this call completed, not the queue total. Frames rejected
        /// here add to the error queue instead.
        /// </summary>
        public int AddRawData(byte[] data, int offset, int length)
        {
            m_arrByteBuffer.AddBytesAndFreeUnusedBytes(data, offset, length);
            return ParseCommands();
        }
        public int AddRawData(byte[] data)
        {
            return AddRawData(data, 0, data.Length);
        }

        public Command GetNextCommand()
        {
            // Returns null rather than throwing when the queue is empty. The queue is locked, as
            // the receive thread fills it while a worker thread empties it.
            lock (m_commandQ)
                return (CommandCount == 0) ? null : m_commandQ.Dequeue();
        }
        public void ClearCommandQueue()
        {
            lock (m_commandQ)
                m_commandQ.Clear();
        }

        public void ClearByteBuffer()
        {
            m_arrByteBuffer.Clear();
        }

        public void ClearErrorQueue()
        {
            m_errorQ.Clear();
        }
        public string GetNextErrorMessage()
        {
            return (ErrorCount == 0) ? null : m_errorQ.Dequeue();
        }
        private int ParseCommands()
        {
            uint ulPpCommandLength;
            int cmdPPLen;
            int nNewCommands = 0;
            // Six bytes is the smallest frame: a four-byte length, a version byte and a command
            // byte. Fewer bytes wait for the next AddRawData.
            while (m_arrByteBuffer.Length >= 6)
            {
                // get header info
                m_arrByteBuffer.TryReadUInt32(out ulPpCommandLength);

                // a command must at least hold its header and fit into the buffer
                if (ulPpCommandLength < 6 || ulPpCommandLength > (uint)int.MaxValue)
                {
                    // A bad length leaves no way to find the next frame boundary, so all buffered
                    // data is dropped, not just this frame.
                    m_arrByteBuffer.Clear();
                    AddError("Discarded received data: invalid command length");
                    break;
                }
                // The length counts the whole frame, including its own four bytes. For example, a
                // length of 10 leaves 4 payload bytes after the version and command bytes.
                cmdPPLen = (int)ulPpCommandLength - 6; // subtract header size (command id + version)

                // not enough data, exit loop
                if (m_arrByteBuffer.Length < ulPpCommandLength - 4)
                {
                    // Rewinding over the length field keeps the partial frame whole, so its header
                    // is read again once more bytes have arrived.
                    m_arrByteBuffer.Position -= 4;
                    break;
                }

                // check protocol version
                byte bVersion;
                m_arrByteBuffer.TryReadByte(out bVersion);
                if (bVersion != Config.PpProtocolHeaderVersion)
                {
                    // Skips the command byte and the payload, so the loop resumes at the next
                    // frame's length field.
                    m_arrByteBuffer.Position += 1 + cmdPPLen;
                    AddError("Discarded a command: incompatible command version");
                    continue;
                }

                // check command type
                byte bCmdByte;
                m_arrByteBuffer.TryReadByte(out bCmdByte);
                PpCommand ppCmd = PpConverter.Byte2PpCommand(bCmdByte);
                if (ppCmd.Equals(PpCommand.INVALID))
                {
                    // The command byte is already consumed here, so only the payload is skipped.
                    m_arrByteBuffer.Position += cmdPPLen;
                    AddError("Discarded a command: unknown command type");
                    continue;
                }

                Command cmd = new Command(ppCmd, m_arrByteBuffer.DataBuffer, m_arrByteBuffer.Position, cmdPPLen);
                lock (m_commandQ)
                    m_commandQ.Enqueue(cmd);
                // The Command was built from the buffer at the payload's start, so the position
                // moves past the payload only after it is created.
                m_arrByteBuffer.Position += cmdPPLen;
                ++nNewCommands;
            }

            return nNewCommands;
        }

        private void AddError(string errorMessage)
        {
            m_errorQ.Enqueue(errorMessage);
        }

        #region PROPERTIES

        public int CommandCount
        {
            get
            {
                return m_commandQ.Count;
            }
        }

        public Command[] Commands
        {
            get
            {
                lock (m_commandQ)
                    return m_commandQ.ToArray();
            }
        }

        public int ErrorCount
        {
            get
            {
                return m_errorQ.Count;
            }
        }

        public string[] Errors
        {
            get
            {
                return m_errorQ.ToArray();
            }
        }
        #endregion

        #region PRIVATE VARIABLES

        Queue<Command> m_commandQ;
        Queue<string> m_errorQ;
        ByteBuffer m_arrByteBuffer;
        #endregion
    }
}
