/*
 * Builds wire frames with WireClient.Frame or CommandEncoder, feeds their bytes to
 * ClientCommandDecoder through AddRawData, and checks what comes out of GetNextCommand, Errors and
 * GetNextErrorMessage. A bare payload is also parsed directly by the Command constructor, which
 * must raise the same PpCommandParserException as the decoder does. The helpers share one
 * assumption: the first six bytes of a frame are its header, with the length field at byte 0, the
 * version at byte 4 and the command type at byte 5.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using PortablePersonality.Protocol;
using Xunit;

namespace PortablePersonality.Service.Tests
{
    /// <summary>
    /// The protocol decoding the service rests on: framing of the raw byte stream, the commands
    /// that go both ways and the payloads that cannot be parsed.
    /// </summary>
    public class CodecTests
    {
        /// <summary>
        /// Two fixed GUIDs serve as profile sources and client ids, so decoded values can be
        /// compared with known ones.
        /// </summary>
        private static readonly Guid s_desktop = new Guid("3b0c8f52-6d1a-4e7b-8c2f-5a9e1d4c7b01");
        private static readonly Guid s_tablet = new Guid("3b0c8f52-6d1a-4e7b-8c2f-5a9e1d4c7b02");

        /// <summary>
        /// A frame split over two calls waits for its rest, two frames in one call both parse, a
        /// wrong version and an unknown command byte are skipped with an error while the next frame
        /// still parses, and a bad length drops all buffered data with an error.
        /// </summary>
        [Fact]
        public void DecoderJoinsSplitsAndSkipsFrames()
        {
            byte[] hello = WireClient.Frame(PpCommand.SEND_MSG, "hello");
            byte[] ask = WireClient.Frame(PpCommand.REQ_CLIENT_INFO, (object)new string[] { "cmduser0001" });

            ClientCommandDecoder split = new ClientCommandDecoder();
            // Seven bytes hold the six-byte header and only one payload byte, so no command is
            // complete yet; the remaining bytes complete it.
            Assert.Equal(0, split.AddRawData(hello, 0, 7));
            Assert.Equal(1, split.AddRawData(hello, 7, hello.Length - 7));
            Assert.Equal("hello", split.GetNextCommand().Args[0]);

            ClientCommandDecoder both = new ClientCommandDecoder();
            Assert.Equal(2, both.AddRawData(Join(hello, ask)));
            Assert.Equal(PpCommand.SEND_MSG, both.GetNextCommand().CommandType);
            Assert.Equal(new string[] { "cmduser0001" }, both.GetNextCommand().Args[0]);
            Assert.Equal(0, both.ErrorCount);

            byte[] badVersion = WireClient.Frame(PpCommand.SEND_MSG, "old");
            // Byte 4 is the command version; this frame must be rejected as incompatible.
            badVersion[4] = 2;
            byte[] unknown = WireClient.Frame(PpCommand.SEND_MSG, "new");
            // Byte 5 is the command type; 200 must be reported as an unknown command type.
            unknown[5] = 200;
            ClientCommandDecoder skip = new ClientCommandDecoder();
            // Both bad frames keep their length fields, so the decoder can step over them. Only
            // the last frame yields a command, and the two errors are listed in the order the
            // frames arrived.
            Assert.Equal(1, skip.AddRawData(Join(badVersion, unknown, hello)));
            Assert.Equal("hello", skip.GetNextCommand().Args[0]);
            Assert.Equal(new string[] { "Discarded a command: incompatible command version", "Discarded a command: unknown command type" }, skip.Errors);

            byte[] badLength = (byte[])hello.Clone();
            // Overwriting the first byte of the length field makes the length invalid. The decoder
            // then drops everything buffered, including the valid frame behind it, so no command
            // comes out.
            badLength[0] = 5;
            ClientCommandDecoder drop = new ClientCommandDecoder();
            Assert.Equal(0, drop.AddRawData(Join(badLength, hello)));
            Assert.Equal("Discarded received data: invalid command length", drop.GetNextErrorMessage());
            // Data added after the drop parses normally, so discarding the buffer does not leave
            // the decoder stuck.
            Assert.Equal(1, drop.AddRawData(hello));
        }

        /// <summary>
        /// What the service encodes for the commands that go both ways parses back into the same
        /// arguments.
        /// </summary>
        [Fact]
        public void EncodedCommandsDecodeToTheSameArguments()
        {
            // ulong.MaxValue checks that the whole version range survives the round trip, and the
            // empty source array checks a zero-length list.
            IDirtyProfileInfo[] infos = new IDirtyProfileInfo[]
            {
                new DirtyProfileInfo("cmduser0002", new ProfileSource[] { new ProfileSource(s_desktop, 7), new ProfileSource(s_tablet, ulong.MaxValue) }),
                new DirtyProfileInfo("cmduser0003", new ProfileSource[0])
            };
            XmlDocument xml = new XmlDocument();
            // The src element with its key and ver attributes is what the decoded profile's
            // Sources must reflect: the tablet GUID with version 4.
            xml.LoadXml("<root><sources><src key=\"1\" ver=\"4\">" + s_tablet + "</src></sources><list id=\"profile\" /></root>");
            // A non-ASCII name and an empty name test the edges of the string encoding.
            ClientInfo[] clients = new ClientInfo[] { new ClientInfo("Desktop \u00e4\u00f6", s_desktop), new ClientInfo("", s_tablet) };

            List<Stream> frames = new List<Stream>();
            Stream stream = null;
            // Each encoder fills stream through ref, and the result is stored in frames before the
            // next call.
            CommandEncoder.Enc_REQ_PROFILE_INFO(ref stream);
            frames.Add(stream);
            CommandEncoder.Enc_SEND_PROFILE_INFO(ref stream, infos);
            frames.Add(stream);
            CommandEncoder.Enc_REQ_PROFILE(ref stream, infos);
            frames.Add(stream);
            CommandEncoder.Enc_SEND_PROFILE(ref stream, new MemoryProfile("cmduser0002", xml));
            frames.Add(stream);
            // Giving only an account name encodes a profile without a document; it must decode as
            // an IProviderProfile that is not an IMemoryProfile.
            CommandEncoder.Enc_SEND_PROFILE(ref stream, "cmduser0003");
            frames.Add(stream);
            CommandEncoder.Enc_SEND_MSG(ref stream, "Gr\u00fc\u00dfe \u2713");
            frames.Add(stream);
            CommandEncoder.Enc_SEND_CLIENT_INFO(ref stream, "cmduser0002", clients);
            frames.Add(stream);

            ClientCommandDecoder decoder = new ClientCommandDecoder();
            foreach (Stream frame in frames)
                decoder.AddRawData(((MemoryStream)frame).ToArray());
            // Each frame is added whole in its own call, so every frame must queue exactly one
            // command.
            Assert.Equal(frames.Count, decoder.CommandCount);

            // REQ_PROFILE_INFO is encoded with no fields, yet its first argument decodes as an
            // empty string array.
            Assert.Equal(new string[0], Next(decoder, PpCommand.REQ_PROFILE_INFO)[0]);
            AssertInfos(infos, Next(decoder, PpCommand.SEND_PROFILE_INFO)[0]);
            AssertInfos(infos, Next(decoder, PpCommand.REQ_PROFILE)[0]);

            // A profile with a document comes back as a DirtyMemoryProfile whose Sources are read
            // from the sources element in its XML.
            DirtyMemoryProfile profile = Assert.IsType<DirtyMemoryProfile>(Next(decoder, PpCommand.SEND_PROFILE)[0]);
            Assert.Equal("cmduser0002", profile.AccountName);
            Assert.Equal(xml.OuterXml, profile.Xml.OuterXml);
            Assert.Equal(s_tablet, profile.Sources[0].Guid);
            Assert.Equal(4UL, profile.Sources[0].Version);
            object unavailable = Next(decoder, PpCommand.SEND_PROFILE)[0];
            Assert.Equal("cmduser0003", Assert.IsAssignableFrom<IProviderProfile>(unavailable).AccountName);
            Assert.False(unavailable is IMemoryProfile);

            Assert.Equal("Gr\u00fc\u00dfe \u2713", Next(decoder, PpCommand.SEND_MSG)[0]);

            List<object> clientArgs = Next(decoder, PpCommand.SEND_CLIENT_INFO);
            Assert.Equal("cmduser0002", clientArgs[0]);
            ClientInfo[] decoded = (ClientInfo[])clientArgs[1];
            Assert.Equal(2, decoded.Length);
            for (int i = 0; i < clients.Length; i++)
            {
                Assert.Equal(clients[i].Name, decoded[i].Name);
                Assert.Equal(clients[i].GUID, decoded[i].GUID);
            }
        }

        /// <summary>
        /// A payload that ends early or holds a value outside its range is a protocol error,
        /// through the decoder of raw data as through the command itself.
        /// </summary>
        [Fact]
        public void TruncatedOrBadPayloadsThrowParserException()
        {
            byte[] message = WireClient.Frame(PpCommand.SEND_MSG, "a message that is cut");
            // The last four bytes are cut off, then the length field is rewritten to the shorter
            // size. Framing stays consistent and only the payload ends early, so the decoder must
            // throw rather than wait for more data.
            byte[] cut = new byte[message.Length - 4];
            Array.Copy(message, cut, cut.Length);
            BitConverter.GetBytes((uint)cut.Length).CopyTo(cut, 0);
            Assert.Throws<PpCommandParserException>(() => new ClientCommandDecoder().AddRawData(cut));

            byte[] info = Payload(PpCommand.SEND_PROFILE_INFO, (object)new DirtyProfileInfo[] { new DirtyProfileInfo("cmduser0004", new ProfileSource[] { new ProfileSource(s_desktop, 1) }) });
            // A length one byte short of the payload must make parsing fail instead of reading
            // past it.
            Assert.Throws<PpCommandParserException>(() => new Command(PpCommand.SEND_PROFILE_INFO, info, info.Length - 1));
            byte[] relay = Payload(PpCommand.SEND_RELAY, s_desktop);
            Assert.Throws<PpCommandParserException>(() => new Command(PpCommand.SEND_RELAY, relay));

            // Malformed fields inside a complete frame surface as PpCommandParserException from
            // AddRawData itself.
            Assert.Throws<PpCommandParserException>(() => new ClientCommandDecoder().AddRawData(
                WireClient.Frame(PpCommand.SEND_INITSESSION, s_desktop, 2, "cmduser0004")));
            Assert.Throws<PpCommandParserException>(() => new Command(PpCommand.SEND_SERVICE_URI,
                Payload(PpCommand.SEND_SERVICE_URI, "pp://desktop", "hello", s_desktop, "no uri at all")));
            // An unclosed XML document inside SEND_PROFILE must also be reported as a parser
            // exception.
            Assert.Throws<PpCommandParserException>(() => new Command(PpCommand.SEND_PROFILE,
                Payload(PpCommand.SEND_PROFILE, "cmduser0004", "<root><sources>")));
        }

        /// <summary>
        /// Takes the next queued command, checks its type and returns its arguments for further
        /// checks.
        /// </summary>
        private static List<object> Next(ClientCommandDecoder decoder, PpCommand expected)
        {
            Command command = decoder.GetNextCommand();
            Assert.Equal(expected, command.CommandType);
            return command.Args;
        }

        private static void AssertInfos(IDirtyProfileInfo[] expected, object decoded)
        {
            // The decoded array must be exactly DirtyProfileInfo[], even though the encoder took
            // IDirtyProfileInfo[]. Fields are compared one by one because DirtyProfileInfo does
            // not override Equals.
            DirtyProfileInfo[] infos = Assert.IsType<DirtyProfileInfo[]>(decoded);
            Assert.Equal(expected.Length, infos.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Equal(expected[i].AccountName, infos[i].AccountName);
                Assert.Equal(expected[i].Sources.Length, infos[i].Sources.Length);
                for (int j = 0; j < expected[i].Sources.Length; j++)
                {
                    Assert.Equal(expected[i].Sources[j].Guid, infos[i].Sources[j].Guid);
                    Assert.Equal(expected[i].Sources[j].Version, infos[i].Sources[j].Version);
                }
            }
        }

        /// <summary>
        /// The payload of a frame, without its six header bytes.
        /// </summary>
        private static byte[] Payload(PpCommand command, params object[] fields)
        {
            byte[] frame = WireClient.Frame(command, fields);
            // Six header bytes are stripped, so the result can go straight into the Command
            // constructor.
            byte[] payload = new byte[frame.Length - 6];
            Array.Copy(frame, 6, payload, 0, payload.Length);
            return payload;
        }

        private static byte[] Join(params byte[][] parts)
        {
            // Concatenates frames in order, to simulate several frames arriving in one read.
            MemoryStream joined = new MemoryStream();
            foreach (byte[] part in parts)
                joined.Write(part, 0, part.Length);
            return joined.ToArray();
        }
    }
}
