using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Xml;
using PortablePersonality.Protocol;
using PortablePersonality.TransmissionAPI.TransmissionComponent;
using Xunit;

namespace PortablePersonality.Service.Tests
{
    /// <summary>
    /// Service commands spoken over the wire: messages, client infos, relays, clean profiles and the
    /// end of a connection on a protocol error.
    /// </summary>
    public class CommandTests
    {
        /// <summary>
        /// Messages, URIs and service URIs a client sends reach the service's log.
        /// </summary>
        [Fact]
        public void MessagesAndUrisAreLogged()
        {
            ServiceHost.StartTransport(ExecutionMode.LISTENING_ONLY);
            LogCapture log = new LogCapture();
            Trace.Listeners.Add(log);
            try
            {
                using (WireClient client = new WireClient())
                {
                    client.Send(PpCommand.SEND_MSG, "cmduser0901 says hello");
                    client.Send(PpCommand.SEND_URI, "pp://cmduser0902/page", "cmduser0902 points");
                    client.Send(PpCommand.SEND_SERVICE_URI, "pp://cmduser0903", "cmduser0903 offers", Guid.NewGuid(), "http://cmduser0903:4711/pp");
                    Assert.True(ServiceHost.WaitFor(() => log.Text.Contains("http://cmduser0903:4711/pp")), log.Text);
                }
                string text = log.Text;
                Assert.Matches("Received Message from Client .*: cmduser0901 says hello", text);
                Assert.Matches("Received Uri \"cmduser0902 points\" from Client .*: pp://cmduser0902/page", text);
                Assert.Matches("Received Service Uri \"pp://cmduser0903\" from Client .*: http://cmduser0903:4711/pp", text);
            }
            finally
            {
                Trace.Listeners.Remove(log);
            }
        }

        /// <summary>
        /// The client info of an account names every client that offered a profile of it and the
        /// service when it holds that account profile; an account nobody offers has no client.
        /// </summary>
        [Fact]
        public void ReqClientInfoNamesClientsOfferingTheAccount()
        {
            ServiceHost.StartTransport(ExecutionMode.LISTENING_ONLY);
            Guid provider = Guid.NewGuid();
            using (WireClient client = new WireClient())
            {
                ProfilingSessionTests.SendColorSession(client, provider, PpProfilingMode.UseNew, "cmduser1001", "red", "2", "blue", "5");
                client.Send(PpCommand.SEND_PROFILE_INFO, (object)new DirtyProfileInfo[] { new DirtyProfileInfo("cmduser1001", new ProfileSource[0]) });
                client.Send(PpCommand.REQ_CLIENT_INFO, (object)new string[] { "cmduser1001", "cmduser1002" });

                Reply offered = client.Receive(PpCommand.SEND_CLIENT_INFO);
                Assert.Equal("cmduser1001", offered.ReadString());
                Dictionary<Guid, string> clients = ReadClientInfos(offered);
                Assert.Equal(2, clients.Count);
                Assert.Equal(Config.ServiceFriendlyName, clients[Config.Instance.ServiceGuid]);
                Assert.False(string.IsNullOrEmpty(clients[provider]));

                Reply nobody = client.Receive(PpCommand.SEND_CLIENT_INFO);
                Assert.Equal("cmduser1002", nobody.ReadString());
                Assert.Empty(ReadClientInfos(nobody));
            }
        }

        /// <summary>
        /// A relay reaches the client whose GUID its clean profile named, as the whole command
        /// that was enclosed.
        /// </summary>
        [Fact]
        public void SendRelayForwardsTheCommandToTheNamedClient()
        {
            ServiceHost.StartTransport(ExecutionMode.LISTENING_ONLY);
            Guid target = Guid.NewGuid();
            using (WireClient sender = new WireClient())
            using (WireClient receiver = new WireClient())
            {
                receiver.Send(PpCommand.SEND_CLEAN_PROFILE, target, "cmduser1101", "<pp><colors /></pp>");
                receiver.Send(PpCommand.REQ_CLIENT_INFO, (object)new string[] { "cmduser1101" });
                receiver.Receive(PpCommand.SEND_CLIENT_INFO);

                sender.Send(PpCommand.SEND_RELAY, target, WireClient.Frame(PpCommand.SEND_MSG, "cmduser1101 relayed"));
                Reply relayed = receiver.Receive();
                Assert.Equal(PpCommand.SEND_MSG, relayed.Command);
                Assert.Equal("cmduser1101 relayed", relayed.ReadString());
            }
        }

        /// <summary>
        /// The clean profile of an account holds its nodes named by their ids, with the items of a
        /// list in the order of its sort key and every value of an info, and asking again gives the
        /// same profile; the dirty profile it is made from keeps its lists' attributes.
        /// </summary>
        [Fact]
        public void ReqCleanProfileSendsSortedCleanProfile()
        {
            ServiceHost.StartTransport(ExecutionMode.LISTENING_ONLY);
            using (WireClient client = new WireClient())
            {
                ProfilingSessionTests.SendColorSession(client, Guid.NewGuid(), PpProfilingMode.UseNew, "cmduser1201", "red", "2", "blue", "5");
                foreach (string theme in new string[] { "dark", "light" })
                {
                    client.Send(PpCommand.SEND_INITSESSION, Guid.NewGuid(), (int)PpProfilingMode.UseNew, "cmduser1201");
                    client.Send(PpCommand.SEND_LIST, "desktop", new string[0], new string[0], "");
                    client.Send(PpCommand.SEND_INFO, "theme", theme, (int)PpMergeMode.MERGE_TEST, "desktop");
                    client.Send(PpCommand.SEND_SESSION_END);
                }
                string first = null;
                for (int i = 0; i < 2; i++)
                {
                    client.Send(PpCommand.REQ_CLEAN_PROFILE, (object)new string[] { "cmduser1201", "cmduser1202" });
                    Reply reply = client.Receive(PpCommand.SEND_CLEAN_PROFILE);
                    Assert.Equal("cmduser1201", reply.ReadString());
                    string xml = reply.ReadString();
                    XmlDocument clean = new XmlDocument();
                    clean.LoadXml(xml);
                    XmlNodeList items = clean.SelectNodes("/pp/colors/*");
                    Assert.Equal(2, items.Count);
                    Assert.Equal("c2", items[0].Name);
                    Assert.Equal("blue", items[0].SelectSingleNode("name/value").InnerText);
                    Assert.Equal("5", items[0].SelectSingleNode("size/value").InnerText);
                    Assert.Equal("c1", items[1].Name);
                    Assert.Equal("red", items[1].SelectSingleNode("name/value").InnerText);
                    Assert.Equal(2, clean.SelectNodes("/pp/desktop/theme/value").Count);
                    if (first != null)
                        Assert.Equal(first, xml);
                    first = xml;
                }
                DirtyMemoryProfile profile;
                XmlDocument dirty, cleanXml;
                Assert.True(ProfileManager.Instance.TryGetAccountMemoryProfile("cmduser1201", out profile));
                Assert.True(ProfileMerger.CreateCleanProfile(dirty = (XmlDocument)profile.Xml.Clone(), out cleanXml));
                Assert.Equal("name", dirty.SelectSingleNode("//list[@id='colors']/@sort").Value);
            }
        }

        /// <summary>
        /// A payload that does not parse makes the service send the queued error and close the
        /// connection; a clean profile that is no XML closes it as well.
        /// </summary>
        [Fact]
        public void ProtocolErrorsEndTheConnection()
        {
            ServiceHost.StartTransport(ExecutionMode.LISTENING_ONLY);
            byte[] message = WireClient.Frame(PpCommand.SEND_MSG, "cmduser1301 cut short");
            byte[] cut = new byte[message.Length - 5];
            Array.Copy(message, cut, cut.Length);
            BitConverter.GetBytes((uint)cut.Length).CopyTo(cut, 0);
            using (WireClient client = new WireClient())
            {
                client.SendRaw(cut);
                List<Reply> received = new List<Reply>();
                Assert.True(client.WaitForClose(received));
                Assert.Single(received);
                Assert.Equal(PpCommand.SEND_MSG, received[0].Command);
                Assert.Equal("Error: Payload ends before all fields of the command are read.", received[0].ReadString());
            }
            using (WireClient client = new WireClient())
            {
                client.Send(PpCommand.SEND_CLEAN_PROFILE, Guid.NewGuid(), "cmduser1302", "<pp><colors>");
                Assert.True(client.WaitForClose(new List<Reply>()));
            }
        }

        /// <summary>
        /// Reads a client info[] as GUID to name.
        /// </summary>
        private static Dictionary<Guid, string> ReadClientInfos(Reply reply)
        {
            Dictionary<Guid, string> clients = new Dictionary<Guid, string>();
            int count = reply.ReadInt();
            for (int i = 0; i < count; i++)
            {
                KeyValuePair<string, Guid> client = reply.ReadClientInfo();
                clients[client.Value] = client.Key;
            }
            return clients;
        }

        /// <summary>
        /// Collects what is traced while it is listening.
        /// </summary>
        internal sealed class LogCapture : TraceListener
        {
            private StringBuilder m_text = new StringBuilder();

            public string Text
            {
                get
                {
                    lock (m_text)
                        return m_text.ToString();
                }
            }

            public override void Write(string message)
            {
                lock (m_text)
                    m_text.Append(message);
            }

            public override void WriteLine(string message)
            {
                lock (m_text)
                    m_text.AppendLine(message);
            }
        }
    }
}
