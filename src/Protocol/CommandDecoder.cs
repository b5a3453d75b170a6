using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using PortablePersonality.Service;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// Turns the payload of a received command into its argument list. Each decoder appends the
    /// arguments in payload order. A payload that ends before all fields are read, or that holds
    /// a bad value, throws PpCommandParserException.
    /// </summary>
    public static class CommandDecoder
    {
        #region Command Type
        /// <summary>
        /// Reads the command byte of a whole command, frame included (index 5, after the length
        /// and the version byte).
        /// </summary>
        public static PpCommand RetrieveCommandType(byte[] wholeCommand)
        {
            return PpConverter.Byte2PpCommand(wholeCommand[5]);
        }
        #endregion Command Type

        #region Profiling Session
        /// <summary>
        /// Guid client, PpProfilingMode, string account.
        /// </summary>
        public static void Dec_SEND_INITSESSION(ref List<object> args, byte[] payload)
        {
            BinaryReader reader = CreateReader(payload);
            args.Add(ReadGuid(reader));
            int profilingMode = ReadInt32(reader);
            if (!Enum.IsDefined(typeof(PpProfilingMode), profilingMode))
                throw new PpCommandParserException("Unknown profiling mode " + profilingMode + ".");
            args.Add((PpProfilingMode)profilingMode);
            args.Add(ReadString(reader));
        }

        /// <summary>
        /// string id, string[] sort, string[] merge keys, string parent path.
        /// </summary>
        public static void Dec_SEND_LIST(ref List<object> args, byte[] payload)
        {
            BinaryReader reader = CreateReader(payload);
            args.Add(ReadString(reader));
            args.Add(ReadStringArray(reader));
            args.Add(ReadStringArray(reader));
            args.Add(ReadString(reader));
        }

        /// <summary>
        /// string id, string parent path.
        /// </summary>
        public static void Dec_SEND_ITEM(ref List<object> args, byte[] payload)
        {
            BinaryReader reader = CreateReader(payload);
            args.Add(ReadString(reader));
            args.Add(ReadString(reader));
        }

        /// <summary>
        /// string id, string value, int merge mode, string parent path.
        /// </summary>
        public static void Dec_SEND_INFO(ref List<object> args, byte[] payload)
        {
            BinaryReader reader = CreateReader(payload);
            args.Add(ReadString(reader));
            args.Add(ReadString(reader));
            args.Add(ReadInt32(reader));
            args.Add(ReadString(reader));
        }
        #endregion Profiling Session

        #region Profiles
        /// <summary>
        /// string[] account names.
        /// </summary>
        public static void Dec_REQ_PROFILE_INFO(ref List<object> args, byte[] payload)
        {
            BinaryReader reader = CreateReader(payload);
            args.Add(ReadStringArray(reader));
        }

        /// <summary>
        /// DirtyProfileInfo[].
        /// </summary>
        public static void Dec_SEND_PROFILE_INFO(ref List<object> args, byte[] payload)
        {
            BinaryReader reader = CreateReader(payload);
            args.Add(ReadProfileInfos(reader));
        }

        /// <summary>
        /// DirtyProfileInfo[] of the wanted sources.
        /// </summary>
        public static void Dec_REQ_PROFILE(ref List<object> args, byte[] payload)
        {
            BinaryReader reader = CreateReader(payload);
            args.Add(ReadProfileInfos(reader));
        }

        /// <summary>
        /// A DirtyMemoryProfile whose sources come from the xml, or an UnavailableProfile when
        /// the xml is empty (the sender has no such profile).
        /// </summary>
        public static void Dec_SEND_PROFILE(ref List<object> args, byte[] payload)
        {
            BinaryReader reader = CreateReader(payload);
            string accountName = ReadString(reader);
            string xml = ReadString(reader);
            if (xml.Length == 0)
            {
                args.Add(new UnavailableProfile(accountName));
                return;
            }

            // XmlException is not passed on: the caller handles protocol errors only as
            // PpCommandParserException.
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xml);
                args.Add(new DirtyMemoryProfile(accountName, xmlDoc, XmlTools.RetrieveProfileSources(xmlDoc)));
            }
            catch (XmlException ex)
            {
                throw new PpCommandParserException("Profile \"" + accountName + "\" holds no valid xml: " + ex.Message);
            }
            catch (ArgumentException ex)
            {
                throw new PpCommandParserException("Profile \"" + accountName + "\" holds no valid sources: " + ex.Message);
            }
        }

        /// <summary>
        /// string[] account names.
        /// </summary>
        public static void Dec_REQ_CLEAN_PROFILE(ref List<object> args, byte[] payload)
        {
            BinaryReader reader = CreateReader(payload);
            args.Add(ReadStringArray(reader));
        }

        /// <summary>
        /// Guid sender, string account, Stream holding the xml as UTF-8 (at position 0).
        /// </summary>
        public static void Dec_SEND_CLEAN_PROFILE(ref List<object> args, byte[] payload)
        {
            BinaryReader reader = CreateReader(payload);
            args.Add(ReadGuid(reader));
            args.Add(ReadString(reader));
            args.Add(new MemoryStream(ReadBytes(reader)));
        }
        #endregion Profiles

        #region Events
        /// <summary>
        /// int event types, string[] account names.
        /// </summary>
        public static void Dec_SEND_REGISTER_PROFILE_LISTENER(ref List<object> args, byte[] payload)
        {
            BinaryReader reader = CreateReader(payload);
            args.Add(ReadInt32(reader));
            args.Add(ReadStringArray(reader));
        }
        #endregion Events

        #region Messaging
        /// <summary>
        /// string uri, string message.
        /// </summary>
        public static void Dec_SEND_URI(ref List<object> args, byte[] payload)
        {
            BinaryReader reader = CreateReader(payload);
            args.Add(ReadString(reader));
            args.Add(ReadString(reader));
        }

        /// <summary>
        /// string uri, string message, Guid service, Uri service URI.
        /// </summary>
        public static void Dec_SEND_SERVICE_URI(ref List<object> args, byte[] payload)
        {
            BinaryReader reader = CreateReader(payload);
            args.Add(ReadString(reader));
            args.Add(ReadString(reader));
            args.Add(ReadGuid(reader));
            string strServiceUri = ReadString(reader);
            Uri serviceUri = null;
            if (!Uri.TryCreate(strServiceUri, UriKind.Absolute, out serviceUri))
                throw new PpCommandParserException("Malformed service URI \"" + strServiceUri + "\".");
            args.Add(serviceUri);
        }

        /// <summary>
        /// string message.
        /// </summary>
        public static void Dec_SEND_MSG(ref List<object> args, byte[] payload)
        {
            BinaryReader reader = CreateReader(payload);
            args.Add(ReadString(reader));
        }
        #endregion Messaging

        #region Client Info and Relay
        /// <summary>
        /// string[] account names.
        /// </summary>
        public static void Dec_REQ_CLIENT_INFO(ref List<object> args, byte[] payload)
        {
            BinaryReader reader = CreateReader(payload);
            args.Add(ReadStringArray(reader));
        }

        /// <summary>
        /// string account, ClientInfo[].
        /// </summary>
        public static void Dec_SEND_CLIENT_INFO(ref List<object> args, byte[] payload)
        {
            BinaryReader reader = CreateReader(payload);
            args.Add(ReadString(reader));
            int count = ReadCount(reader);
            ClientInfo[] clientInfos = new ClientInfo[count];
            for (int i = 0; i < count; ++i)
                clientInfos[i] = new ClientInfo(ReadString(reader), ReadGuid(reader));
            args.Add(clientInfos);
        }

        /// <summary>
        /// Guid target client, byte[] whole command to pass on.
        /// </summary>
        public static void Dec_SEND_RELAY(ref List<object> args, byte[] payload)
        {
            BinaryReader reader = CreateReader(payload);
            args.Add(ReadGuid(reader));
            args.Add(ReadBytes(reader));
        }
        #endregion Client Info and Relay

        #region Field Readers
        private static BinaryReader CreateReader(byte[] payload)
        {
            return new BinaryReader(new MemoryStream(payload, false));
        }

        /// <summary>
        /// Throws when fewer than byteCount bytes are left in the payload.
        /// </summary>
        private static void Require(BinaryReader reader, long byteCount)
        {
            if (reader.BaseStream.Length - reader.BaseStream.Position < byteCount)
                throw new PpCommandParserException("Payload ends before all fields of the command are read.");
        }

        private static int ReadInt32(BinaryReader reader)
        {
            Require(reader, 4);
            return reader.ReadInt32();
        }

        private static ulong ReadUInt64(BinaryReader reader)
        {
            Require(reader, 8);
            return reader.ReadUInt64();
        }

        /// <summary>
        /// Reads an item count. Every item takes at least one byte, so a count beyond the bytes
        /// left cannot be read either.
        /// </summary>
        private static int ReadCount(BinaryReader reader)
        {
            int count = ReadInt32(reader);
            if (count < 0)
                throw new PpCommandParserException("Negative count " + count + " in payload.");
            Require(reader, count);
            return count;
        }

        private static byte[] ReadBytes(BinaryReader reader)
        {
            return reader.ReadBytes(ReadCount(reader));
        }

        private static string ReadString(BinaryReader reader)
        {
            return Encoding.UTF8.GetString(ReadBytes(reader));
        }

        private static string[] ReadStringArray(BinaryReader reader)
        {
            string[] values = new string[ReadCount(reader)];
            for (int i = 0; i < values.Length; ++i)
                values[i] = ReadString(reader);
            return values;
        }

        private static Guid ReadGuid(BinaryReader reader)
        {
            Require(reader, 16);
            return new Guid(reader.ReadBytes(16));
        }

        /// <summary>
        /// Reads profile infos: account name, then its sources (Guid and version each).
        /// </summary>
        private static DirtyProfileInfo[] ReadProfileInfos(BinaryReader reader)
        {
            DirtyProfileInfo[] profileInfos = new DirtyProfileInfo[ReadCount(reader)];
            for (int i = 0; i < profileInfos.Length; ++i)
            {
                string accountName = ReadString(reader);
                ProfileSource[] sources = new ProfileSource[ReadCount(reader)];
                for (int j = 0; j < sources.Length; ++j)
                    sources[j] = new ProfileSource(ReadGuid(reader), ReadUInt64(reader));
                profileInfos[i] = new DirtyProfileInfo(accountName, sources);
            }
            return profileInfos;
        }
        #endregion Field Readers
    }
}
