/*
 * Builds the outgoing command frames of the P2 protocol, so the layouts here must match what
 * CommandDecoder reads field by field. Each public encoder writes its payload with a fresh
 * BinaryWriter from CreateWriter, then hands that writer to Frame. Frame copies the payload out
 * and returns a new stream with the header first. Callers receive that stream through the ref
 * parameter, and any stream it held before is simply replaced. Strings and arrays are each
 * preceded by an Int32 count, which BinaryWriter writes little-endian.
 */
using System;
using System.IO;
using System.Text;
using PortablePersonality.Service;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// Builds the commands the service sends. Each encoder sets the stream to a new MemoryStream
    /// holding the whole command (length, version, command byte, payload) at position 0.
    /// </summary>
    public static class CommandEncoder
    {
        #region Profiles
        /// <summary>
        /// Requests the profile infos of all accounts (empty account list).
        /// </summary>
        public static void Enc_REQ_PROFILE_INFO(ref Stream stream)
        {
            BinaryWriter writer = CreateWriter();
            WriteStringArray(writer, new string[0]);
            stream = Frame(PpCommand.REQ_PROFILE_INFO, writer);
        }

        public static void Enc_SEND_PROFILE_INFO(ref Stream stream, IDirtyProfileInfo[] profileInfos)
        {
            BinaryWriter writer = CreateWriter();
            WriteProfileInfos(writer, profileInfos);
            stream = Frame(PpCommand.SEND_PROFILE_INFO, writer);
        }

        public static void Enc_REQ_PROFILE(ref Stream stream, IDirtyProfileInfo[] profileInfos)
        {
            BinaryWriter writer = CreateWriter();
            WriteProfileInfos(writer, profileInfos);
            stream = Frame(PpCommand.REQ_PROFILE, writer);
        }

        public static void Enc_SEND_PROFILE(ref Stream stream, IMemoryProfile profile)
        {
            BinaryWriter writer = CreateWriter();
            WriteString(writer, profile.AccountName);
            // The whole document goes out as one UTF-8 string via OuterXml; Dec_SEND_PROFILE
            // reloads it and takes the sources from the xml itself.
            WriteString(writer, profile.Xml.OuterXml);
            stream = Frame(PpCommand.SEND_PROFILE, writer);
        }

        /// <summary>
        /// Tells the client that this service has no profile of the account (empty xml).
        /// </summary>
        public static void Enc_SEND_PROFILE(ref Stream stream, string accountName)
        {
            BinaryWriter writer = CreateWriter();
            WriteString(writer, accountName);
            // An empty xml string is the marker that Dec_SEND_PROFILE turns into an
            // UnavailableProfile.
            WriteString(writer, String.Empty);
            stream = Frame(PpCommand.SEND_PROFILE, writer);
        }

        public static void Enc_SEND_CLEAN_PROFILE(ref Stream stream, IMemoryProfile profile)
        {
            BinaryWriter writer = CreateWriter();
            WriteString(writer, profile.AccountName);
            WriteString(writer, profile.Xml.OuterXml);
            stream = Frame(PpCommand.SEND_CLEAN_PROFILE, writer);
        }

        public static void Enc_SEND_DONE(ref Stream stream)
        {
            // No payload, so the frame is just the 6-byte header and its length field reads 6.
            stream = Frame(PpCommand.SEND_DONE, CreateWriter());
        }
        #endregion Profiles

        #region Events
        public static void Enc_SEND_EVENT_PROFILE_UPDATED(ref Stream stream, IProfileInfo profileInfo, ClientInfo clientWhoUpdated, IMemoryProfile profile)
        {
            BinaryWriter writer = CreateWriter();
            WriteString(writer, profileInfo.AccountName);
            WriteClientInfo(writer, clientWhoUpdated);
            WriteString(writer, profile.Xml.OuterXml);
            stream = Frame(PpCommand.SEND_EVENT_PROFILE_UPDATED, writer);
        }

        public static void Enc_SEND_EVENT_PROFILE_DISTRIBUTED(ref Stream stream, ClientInfo clientTo, IProfileInfo profileInfo)
        {
            BinaryWriter writer = CreateWriter();
            WriteClientInfo(writer, clientTo);
            WriteString(writer, profileInfo.AccountName);
            stream = Frame(PpCommand.SEND_EVENT_PROFILE_DISTRIBUTED, writer);
        }

        public static void Enc_SEND_EVENT_SYNCHRONIZED(ref Stream stream, ClientInfo clientWith, string[] receivedProfiles, string[] sentProfiles)
        {
            BinaryWriter writer = CreateWriter();
            WriteClientInfo(writer, clientWith);
            WriteStringArray(writer, receivedProfiles);
            WriteStringArray(writer, sentProfiles);
            stream = Frame(PpCommand.SEND_EVENT_SYNCHRONIZED, writer);
        }
        #endregion Events

        #region Messaging and Client Info
        public static void Enc_SEND_MSG(ref Stream stream, string message)
        {
            BinaryWriter writer = CreateWriter();
            WriteString(writer, message);
            stream = Frame(PpCommand.SEND_MSG, writer);
        }

        public static void Enc_SEND_CLIENT_INFO(ref Stream stream, string accountName, ClientInfo[] clientInfos)
        {
            BinaryWriter writer = CreateWriter();
            WriteString(writer, accountName);
            // Int32 count followed by name and GUID pairs, the layout Dec_SEND_CLIENT_INFO reads
            // back into a ClientInfo array.
            writer.Write(clientInfos.Length);
            foreach (ClientInfo clientInfo in clientInfos)
                WriteClientInfo(writer, clientInfo);
            stream = Frame(PpCommand.SEND_CLIENT_INFO, writer);
        }
        #endregion Messaging and Client Info

        #region Framing and Field Writers
        private static BinaryWriter CreateWriter()
        {
            return new BinaryWriter(new MemoryStream());
        }

        /// <summary>
        /// Puts the header in front of the written payload: the length of the whole command
        /// (6 + payload), the protocol version and the command byte.
        /// </summary>
        private static Stream Frame(PpCommand command, BinaryWriter payloadWriter)
        {
            // Flush so every written field reaches the MemoryStream before ToArray copies it.
            payloadWriter.Flush();
            byte[] payload = ((MemoryStream)payloadWriter.BaseStream).ToArray();

            // Capacity is the exact final size: 4 length bytes, the version byte and the command
            // byte, plus the payload.
            MemoryStream frame = new MemoryStream(6 + payload.Length);
            BinaryWriter writer = new BinaryWriter(frame);
            // The length counts the whole frame, header included; for SEND_MSG with "hi" the
            // payload is 4 + 2 = 6 bytes, so 12 is written.
            writer.Write((uint)(6 + payload.Length));
            writer.Write(Config.PpProtocolHeaderVersion);
            writer.Write((byte)command);
            writer.Write(payload);
            writer.Flush();
            // Rewound so the caller reads the frame from its first byte; without this, reads would
            // start at the end and find nothing.
            frame.Position = 0;
            return frame;
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            // The prefix is the UTF-8 byte count, not the character count. For example, "é" is one
            // char but 2 bytes, and the decoder reads exactly that many bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static void WriteStringArray(BinaryWriter writer, string[] values)
        {
            // An empty array writes only a count of 0, as in Enc_REQ_PROFILE_INFO.
            writer.Write(values.Length);
            foreach (string value in values)
                WriteString(writer, value);
        }

        private static void WriteGuid(BinaryWriter writer, Guid guid)
        {
            // Always 16 bytes, in the byte order of Guid.ToByteArray, which new Guid(byte[]) in
            // the decoder reverses.
            writer.Write(guid.ToByteArray());
        }

        private static void WriteClientInfo(BinaryWriter writer, ClientInfo clientInfo)
        {
            WriteString(writer, clientInfo.Name);
            WriteGuid(writer, clientInfo.GUID);
        }

        /// <summary>
        /// Writes profile infos: account name, then its sources (Guid and version each).
        /// </summary>
        private static void WriteProfileInfos(BinaryWriter writer, IDirtyProfileInfo[] profileInfos)
        {
            writer.Write(profileInfos.Length);
            foreach (IDirtyProfileInfo profileInfo in profileInfos)
            {
                WriteString(writer, profileInfo.AccountName);
                // Int32 source count, so the decoder knows how many Guid and version pairs follow.
                writer.Write(profileInfo.Sources.Length);
                foreach (ProfileSource source in profileInfo.Sources)
                {
                    WriteGuid(writer, source.Guid);
                    // The decoder reads this field as 8 bytes with ReadUInt64, so it must stay 8
                    // bytes wide for the following fields to line up.
                    writer.Write(source.Version);
                }
            }
        }
        #endregion Framing and Field Writers
    }
}
