/*
 * Plays the desktop side of the service's wire protocol in tests. Frame turns fields into one
 * length-prefixed frame, which Send writes to a loopback TCP connection, and Receive reads frames
 * back as Reply objects. A frame is a uint32 total length that counts itself, the byte 1, a
 * command byte, then fields written little-endian by BinaryWriter; strings, byte arrays and other
 * arrays carry an int32 count first. A Reply's reader only moves forward, so fields must be read
 * in the order the service wrote them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using PortablePersonality.Protocol;

namespace PortablePersonality.Service.Tests
{
    /// <summary>
    /// A desktop client as the service sees it: it connects over loopback and speaks the frames of
    /// the P2 wire format, written and read field by field.
    /// </summary>
    public sealed class WireClient : IDisposable
    {
        private TcpClient m_tcp;
        private NetworkStream m_stream;

        public WireClient()
        {
            m_tcp = new TcpClient("127.0.0.1", ServiceHost.Port);
            // A 10 second receive timeout makes a silent service show up as an IOException from
            // Read instead of blocking the test, which WaitForClose relies on.
            m_tcp.ReceiveTimeout = 10000;
            m_stream = m_tcp.GetStream();
        }

        /// <summary>
        /// Frames the fields (string, int, ulong, Guid, string[], byte[], ProfileSource,
        /// DirtyProfileInfo[], ClientInfo) under the command and sends it.
        /// </summary>
        public void Send(PpCommand command, params object[] fields)
        {
            byte[] frame = Frame(command, fields);
            m_stream.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Writes the bytes as given, with no length or command added, so a test can put hand-built
        /// or malformed frames on the connection.
        /// </summary>
        public void SendRaw(byte[] bytes)
        {
            m_stream.Write(bytes, 0, bytes.Length);
        }

        public static byte[] Frame(PpCommand command, params object[] fields)
        {
            MemoryStream payload = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(payload);
            foreach (object field in fields)
                Write(writer, field);
            // Flushes before payload.Length is read so the length covers every field written.
            writer.Flush();
            MemoryStream frame = new MemoryStream();
            BinaryWriter frameWriter = new BinaryWriter(frame);
            // The length counts the whole frame: its own 4 bytes, the byte 1, the command byte and
            // the payload. For Send(cmd, "ab") the payload is a 4-byte count plus 2 bytes, so both
            // the length and the frame size are 12.
            frameWriter.Write((uint)(6 + payload.Length));
            frameWriter.Write((byte)1);
            frameWriter.Write((byte)command);
            frameWriter.Write(payload.ToArray());
            frameWriter.Flush();
            return frame.ToArray();
        }

        private static void Write(BinaryWriter writer, object field)
        {
            // A null field matches no branch and ends in the ArgumentException.
            if (field is string)
            {
                byte[] bytes = Encoding.UTF8.GetBytes((string)field);
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
            else if (field is int)
                writer.Write((int)field);
            else if (field is ulong)
                writer.Write((ulong)field);
            else if (field is Guid)
                writer.Write(((Guid)field).ToByteArray());
            else if (field is byte[])
            {
                // This byte[] branch sits above the general Array branch, so byte arrays go out as
                // one raw block after their count; element by element, each byte would hit the
                // ArgumentException.
                writer.Write(((byte[])field).Length);
                writer.Write((byte[])field);
            }
            else if (field is ProfileSource)
            {
                Write(writer, ((ProfileSource)field).Guid);
                writer.Write(((ProfileSource)field).Version);
            }
            else if (field is DirtyProfileInfo)
            {
                Write(writer, ((DirtyProfileInfo)field).AccountName);
                // Sources goes through Write again, so an array of ProfileSource comes out as a
                // count followed by each Guid and version, the shape ReadProfileInfos reads.
                Write(writer, ((DirtyProfileInfo)field).Sources);
            }
            else if (field is ClientInfo)
            {
                Write(writer, ((ClientInfo)field).Name);
                Write(writer, ((ClientInfo)field).GUID);
            }
            else if (field is Array)
            {
                // Any other array is an int32 count followed by each element by the same rules, so
                // arrays nest and an empty array is just a zero count.
                writer.Write(((Array)field).Length);
                foreach (object item in (Array)field)
                    Write(writer, item);
            }
            else
                throw new ArgumentException("no wire form for " + field);
        }

        /// <summary>
        /// Reads the next frame, or null when the service closed the connection.
        /// </summary>
        public Reply Receive()
        {
            byte[] header = ReadExactly(4);
            if (header == null)
                return null;
            // The length includes these 4 bytes, so only length - 4 remain; a 10-byte frame leaves
            // 6.
            int length = (int)BitConverter.ToUInt32(header, 0);
            byte[] rest = ReadExactly(length - 4);
            if (rest == null)
                return null;
            // rest[0] is the fixed byte, skipped without a check; rest[1] is the command, and
            // fields start at offset 2.
            return new Reply((PpCommand)rest[1], rest, 2);
        }

        /// <summary>
        /// Reads frames until one of the command arrives; fails when the connection closes first.
        /// </summary>
        public Reply Receive(PpCommand command)
        {
            Reply reply;
            // Frames of other commands are read and dropped, so later Receive calls never see
            // them.
            while ((reply = Receive()) != null)
            {
                if (reply.Command == command)
                    return reply;
            }
            throw new IOException("connection closed before " + command);
        }

        /// <summary>
        /// True when the service closes the connection; the frames it sent first are collected.
        /// </summary>
        public bool WaitForClose(List<Reply> received)
        {
            try
            {
                Reply reply;
                while ((reply = Receive()) != null)
                    received.Add(reply);
                return true;
            }
            catch (IOException)
            {
                // Any read failure lands here, as when the 10 second timeout passes with the
                // connection still open, so false means no close was seen.
                return false;
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = m_stream.Read(buffer, read, count - read);
                // Returns null on end of stream even after a partial read, so a frame cut off
                // midway looks the same as a clean close to callers.
                if (n == 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            m_tcp.Close();
        }
    }

    /// <summary>
    /// One frame the service sent, read field by field.
    /// </summary>
    public sealed class Reply
    {
        private BinaryReader m_reader;

        public Reply(PpCommand command, byte[] frame, int offset)
        {
            Command = command;
            // The reader sees only the bytes from offset on; each Read method consumes its field,
            // and reading past the end throws EndOfStreamException.
            m_reader = new BinaryReader(new MemoryStream(frame, offset, frame.Length - offset));
        }

        public PpCommand Command { get; private set; }

        public int ReadInt()
        {
            return m_reader.ReadInt32();
        }

        public string ReadString()
        {
            // A string is an int32 byte count followed by that many UTF-8 bytes, as Write
            // produces.
            return Encoding.UTF8.GetString(m_reader.ReadBytes(m_reader.ReadInt32()));
        }

        public string[] ReadStrings()
        {
            string[] items = new string[m_reader.ReadInt32()];
            for (int i = 0; i < items.Length; i++)
                items[i] = ReadString();
            return items;
        }

        public Guid ReadGuid()
        {
            // Takes 16 bytes in the layout Guid.ToByteArray writes.
            return new Guid(m_reader.ReadBytes(16));
        }

        /// <summary>
        /// Reads a profile info[] as account name to its sources (Guid, version).
        /// </summary>
        public Dictionary<string, Dictionary<Guid, ulong>> ReadProfileInfos()
        {
            Dictionary<string, Dictionary<Guid, ulong>> infos = new Dictionary<string, Dictionary<Guid, ulong>>();
            int count = m_reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string account = ReadString();
                Dictionary<Guid, ulong> sources = new Dictionary<Guid, ulong>();
                int sourceCount = m_reader.ReadInt32();
                for (int j = 0; j < sourceCount; j++)
                    sources[ReadGuid()] = m_reader.ReadUInt64();
                // A repeated account replaces the earlier entry, as a repeated Guid does within
                // one account's sources.
                infos[account] = sources;
            }
            return infos;
        }

        /// <summary>
        /// Reads a client info as its name and Guid.
        /// </summary>
        public KeyValuePair<string, Guid> ReadClientInfo()
        {
            // The name precedes the Guid on the wire, the order Write uses for ClientInfo.
            string name = ReadString();
            return new KeyValuePair<string, Guid>(name, ReadGuid());
        }
    }
}
