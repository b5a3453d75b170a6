using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using PortablePersonality.Protocol;
using PortablePersonality.TransmissionAPI.TransmissionComponent;
using Xunit;

namespace PortablePersonality.Service.Tests
{
    /// <summary>
    /// Profile infos and profiles on request, synchronization sessions started by either side and
    /// the profile event listeners, spoken over the wire.
    /// </summary>
    public class SynchronizationTests
    {
        /// <summary>
        /// An account the service never has; asking for it makes the service answer at once.
        /// </summary>
        private const string Nobody = "syncuser0000";
        private static readonly Guid s_desktop = new Guid("7d1e6a40-5b2c-4f0e-9a31-0c5d2e8f1a01");
        private static readonly Guid s_tablet = new Guid("7d1e6a40-5b2c-4f0e-9a31-0c5d2e8f1a02");

        /// <summary>
        /// REQ_PROFILE_INFO is answered with the infos of all accounts, or of the named accounts
        /// the service has.
        /// </summary>
        [Fact]
        public void ReqProfileInfoListsAllOrNamedAccounts()
        {
            ServiceHost.StartTransport(ExecutionMode.LISTENING_ONLY);
            WriteProfile("syncuser0401", "red", new ProfileSource(s_desktop, 3));
            WriteProfile("syncuser0402", "red", new ProfileSource(s_desktop, 4), new ProfileSource(s_tablet, 1));
            using (WireClient client = new WireClient())
            {
                client.Send(PpCommand.REQ_PROFILE_INFO, (object)new string[0]);
                Dictionary<string, Dictionary<Guid, ulong>> all = client.Receive(PpCommand.SEND_PROFILE_INFO).ReadProfileInfos();
                Assert.Equal(3UL, all["syncuser0401"][s_desktop]);
                Assert.Equal(2, all["syncuser0402"].Count);
                Assert.Equal(1UL, all["syncuser0402"][s_tablet]);

                client.Send(PpCommand.REQ_PROFILE_INFO, (object)new string[] { "syncuser0402", Nobody });
                Dictionary<string, Dictionary<Guid, ulong>> named = client.Receive(PpCommand.SEND_PROFILE_INFO).ReadProfileInfos();
                Assert.Equal(new string[] { "syncuser0402" }, named.Keys);
                Assert.Equal(4UL, named["syncuser0402"][s_desktop]);
            }
        }

        /// <summary>
        /// REQ_PROFILE is answered with the whole profile, the profile reduced to the sources asked
        /// for, or an empty xml for an unknown account.
        /// </summary>
        [Fact]
        public void ReqProfileSendsWholeReducedOrUnavailableProfile()
        {
            ServiceHost.StartTransport(ExecutionMode.LISTENING_ONLY);
            WriteProfile("syncuser0501", "red", new ProfileSource(s_desktop, 2), new ProfileSource(s_tablet, 5));
            using (WireClient client = new WireClient())
            {
                client.Send(PpCommand.REQ_PROFILE, (object)new DirtyProfileInfo[] { new DirtyProfileInfo("syncuser0501", new ProfileSource[0]) });
                XmlDocument whole = ReadProfile(client.Receive(PpCommand.SEND_PROFILE), "syncuser0501");
                Assert.Equal(2, whole.SelectNodes("/root/sources/src").Count);
                Assert.Equal(2, whole.SelectNodes("/root/list/info").Count);

                client.Send(PpCommand.REQ_PROFILE, (object)new DirtyProfileInfo[] { new DirtyProfileInfo("syncuser0501", new ProfileSource[] { new ProfileSource(s_tablet, 5) }) });
                XmlDocument reduced = ReadProfile(client.Receive(PpCommand.SEND_PROFILE), "syncuser0501");
                XmlNodeList sources = reduced.SelectNodes("/root/sources/src");
                Assert.Equal(1, sources.Count);
                Assert.Equal(s_tablet, new Guid(sources[0].InnerText));
                XmlNodeList infos = reduced.SelectNodes("/root/list/info");
                Assert.Equal(1, infos.Count);
                Assert.Equal("opt2", infos[0].Attributes["id"].Value);

                client.Send(PpCommand.REQ_PROFILE, (object)new DirtyProfileInfo[] { new DirtyProfileInfo("syncuser0599", new ProfileSource[0]) });
                Reply unavailable = client.Receive(PpCommand.SEND_PROFILE);
                Assert.Equal("syncuser0599", unavailable.ReadString());
                Assert.Equal("", unavailable.ReadString());
            }
        }

        /// <summary>
        /// The service asks for the client's infos, requests and merges the newer profile, ends its
        /// turn, serves the client's requests and finishes the session.
        /// </summary>
        [Fact]
        public void ServiceStartedSynchronizationMergesNewerProfileAndServesClient()
        {
            ServiceHost.StartTransport(ExecutionMode.LISTENING_AND_DISCOVERING);
            WriteProfile("syncuser0601", "red", new ProfileSource(s_desktop, 5));
            WriteProfile("syncuser0602", "red", new ProfileSource(s_desktop, 5));
            using (WireClient listener = Listen(4, "syncuser0601"))
            using (WireClient client = new WireClient())
            {
                Assert.Equal(PpCommand.REQ_PROFILE_INFO, client.Receive().Command);
                client.Send(PpCommand.SEND_PROFILE_INFO, (object)new DirtyProfileInfo[]
                {
                    new DirtyProfileInfo("syncuser0601", new ProfileSource[] { new ProfileSource(s_desktop, 6) }),
                    new DirtyProfileInfo("syncuser0602", new ProfileSource[] { new ProfileSource(s_desktop, 4) })
                });
                Reply request = client.Receive();
                Assert.Equal(PpCommand.REQ_PROFILE, request.Command);
                Dictionary<string, Dictionary<Guid, ulong>> requested = request.ReadProfileInfos();
                Assert.Equal(new string[] { "syncuser0601" }, requested.Keys);
                Assert.Equal(6UL, requested["syncuser0601"][s_desktop]);

                // a profile the service did not ask for does not hold up the end of its turn
                client.Send(PpCommand.SEND_PROFILE, "syncuser0603", "");
                client.Send(PpCommand.SEND_PROFILE, "syncuser0601", ProfileXml("blue", new ProfileSource(s_desktop, 6)));
                Assert.Equal(PpCommand.SEND_DONE, client.Receive().Command);
                XmlDocument file = new XmlDocument();
                file.Load(Path.Combine(ServiceHost.ProfilesDir, "syncuser0601.xml"));
                Assert.Equal("6", file.SelectSingleNode("/root/sources/src/@ver").Value);
                Assert.Equal("blue", file.SelectSingleNode("/root/list/info/value").InnerText);

                client.Send(PpCommand.REQ_PROFILE, (object)new DirtyProfileInfo[] { new DirtyProfileInfo("syncuser0602", new ProfileSource[0]) });
                Assert.Equal("syncuser0602", client.Receive(PpCommand.SEND_PROFILE).ReadString());
                client.Send(PpCommand.SEND_DONE);
                Reply synchronized = listener.Receive(PpCommand.SEND_EVENT_SYNCHRONIZED);
                synchronized.ReadClientInfo();
                Assert.Equal(new string[] { "syncuser0601" }, synchronized.ReadStrings());
                Assert.Equal(new string[] { "syncuser0602" }, synchronized.ReadStrings());
            }
        }

        /// <summary>
        /// The client asks first; on its SEND_DONE the service takes its turn, merges the newer
        /// profile and ends with SEND_DONE.
        /// </summary>
        [Fact]
        public void ClientStartedSynchronizationCompletesWithSendDone()
        {
            ServiceHost.StartTransport(ExecutionMode.LISTENING_ONLY);
            WriteProfile("syncuser0701", "red", new ProfileSource(s_desktop, 5));
            using (WireClient client = new WireClient())
            {
                client.Send(PpCommand.REQ_PROFILE_INFO, (object)new string[] { "syncuser0701" });
                Assert.Equal(5UL, client.Receive(PpCommand.SEND_PROFILE_INFO).ReadProfileInfos()["syncuser0701"][s_desktop]);
                client.Send(PpCommand.SEND_DONE);
                Assert.Equal(PpCommand.REQ_PROFILE_INFO, client.Receive().Command);
                client.Send(PpCommand.SEND_PROFILE_INFO, (object)new DirtyProfileInfo[]
                {
                    new DirtyProfileInfo("syncuser0701", new ProfileSource[] { new ProfileSource(s_desktop, 7) })
                });
                Reply request = client.Receive();
                Assert.Equal(PpCommand.REQ_PROFILE, request.Command);
                Assert.Equal(new string[] { "syncuser0701" }, request.ReadProfileInfos().Keys);

                client.Send(PpCommand.SEND_PROFILE, "syncuser0701", ProfileXml("blue", new ProfileSource(s_desktop, 7)));
                Assert.Equal(PpCommand.SEND_DONE, client.Receive().Command);
                XmlDocument file = new XmlDocument();
                file.Load(Path.Combine(ServiceHost.ProfilesDir, "syncuser0701.xml"));
                Assert.Equal("7", file.SelectSingleNode("/root/sources/src/@ver").Value);
                Assert.Equal("blue", file.SelectSingleNode("/root/list/info/value").InnerText);
            }
        }

        /// <summary>
        /// Listeners get the events of the types and accounts they registered for, naming the
        /// account and the client, until they are gone.
        /// </summary>
        [Fact]
        public void ListenersReceiveTheirProfileEvents()
        {
            ServiceHost.StartTransport(ExecutionMode.LISTENING_ONLY);
            Guid clientGuid = Guid.NewGuid();
            using (WireClient one = Listen(1 | 4, "syncuser0801"))
            using (WireClient all = Listen(1 | 2 | 4))
            using (WireClient client = new WireClient())
            {
                foreach (string account in new string[] { "syncuser0802", "syncuser0801" })
                {
                    client.Send(PpCommand.SEND_INITSESSION, clientGuid, 0, account);
                    client.Send(PpCommand.SEND_INFO, "color", "green", 1, "");
                    client.Send(PpCommand.SEND_SESSION_END);
                }
                client.Send(PpCommand.REQ_PROFILE, (object)new DirtyProfileInfo[] { new DirtyProfileInfo("syncuser0801", new ProfileSource[0]) });
                client.Receive(PpCommand.SEND_PROFILE);
                client.Send(PpCommand.SEND_DONE);
                Assert.Equal(PpCommand.REQ_PROFILE_INFO, client.Receive().Command);
                client.Send(PpCommand.SEND_PROFILE_INFO, (object)new DirtyProfileInfo[0]);
                Assert.Equal(PpCommand.SEND_DONE, client.Receive().Command);

                Reply updated = one.Receive();
                Assert.Equal(PpCommand.SEND_EVENT_PROFILE_UPDATED, updated.Command);
                Assert.Equal("syncuser0801", updated.ReadString());
                Assert.Equal(clientGuid, updated.ReadClientInfo().Value);
                Assert.Contains("green", updated.ReadString());
                Reply synchronized = one.Receive();
                Assert.Equal(PpCommand.SEND_EVENT_SYNCHRONIZED, synchronized.Command);
                Assert.Equal(clientGuid, synchronized.ReadClientInfo().Value);
                Assert.Empty(synchronized.ReadStrings());
                Assert.Equal(new string[] { "syncuser0801" }, synchronized.ReadStrings());

                // a client of an earlier test that is gone may still finish its session first
                Reply reply = all.Receive(PpCommand.SEND_EVENT_PROFILE_UPDATED);
                Assert.Equal("syncuser0802", reply.ReadString());
                reply = all.Receive();
                Assert.Equal(PpCommand.SEND_EVENT_PROFILE_UPDATED, reply.Command);
                Assert.Equal("syncuser0801", reply.ReadString());
                reply = all.Receive();
                Assert.Equal(PpCommand.SEND_EVENT_PROFILE_DISTRIBUTED, reply.Command);
                Assert.Equal(clientGuid, reply.ReadClientInfo().Value);
                Assert.Equal("syncuser0801", reply.ReadString());
                Assert.Equal(PpCommand.SEND_EVENT_SYNCHRONIZED, all.Receive().Command);
            }

            // listeners that are gone get no more events
            CommandTests.LogCapture log = new CommandTests.LogCapture();
            Trace.Listeners.Add(log);
            try
            {
                using (WireClient client = new WireClient())
                {
                    Assert.True(ServiceHost.WaitFor(() =>
                    {
                        int start = log.Text.Length;
                        client.Send(PpCommand.SEND_INITSESSION, clientGuid, 0, "syncuser0801");
                        client.Send(PpCommand.SEND_INFO, "color", "green" + start, 1, "");
                        client.Send(PpCommand.SEND_SESSION_END);
                        client.Send(PpCommand.REQ_PROFILE_INFO, (object)new string[] { Nobody });
                        client.Receive(PpCommand.SEND_PROFILE_INFO);
                        return !log.Text.Substring(start).Contains("SEND_EVENT_PROFILE_UPDATED sent to");
                    }));
                }
            }
            finally
            {
                Trace.Listeners.Remove(log);
            }
        }

        /// <summary>
        /// Each side's turn in a session: what the service answers to profile infos and SEND_DONE
        /// in every role.
        /// </summary>
        [Fact]
        public void SyncRolesAnswerEachStep()
        {
            object nothing = new DirtyProfileInfo[0];
            ServiceHost.StartTransport(ExecutionMode.LISTENING_AND_DISCOVERING);
            using (WireClient client = new WireClient())
            {
                Assert.Equal(PpCommand.REQ_PROFILE_INFO, client.Receive().Command);
                // the service initiated: only the acceptor ends a turn with SEND_DONE
                Exchange(client, PpCommand.INVALID, PpCommand.SEND_DONE);
                // the client has nothing newer: the service ends its turn
                Exchange(client, PpCommand.SEND_DONE, PpCommand.SEND_PROFILE_INFO, nothing);
                // in the client's turn a profile info is not answered
                Exchange(client, PpCommand.INVALID, PpCommand.SEND_PROFILE_INFO, nothing);
                // the client's SEND_DONE finishes the session
                Exchange(client, PpCommand.INVALID, PpCommand.SEND_DONE);
                // after the session, both sides have nothing to exchange: SEND_DONE at once
                Exchange(client, PpCommand.SEND_DONE, PpCommand.SEND_PROFILE_INFO, nothing);
            }
            ServiceHost.StartTransport(ExecutionMode.LISTENING_ONLY);
            using (WireClient client = new WireClient())
            {
                // the client initiated with nothing newer: the service waits for its SEND_DONE
                Exchange(client, PpCommand.INVALID, PpCommand.SEND_PROFILE_INFO, nothing);
                Exchange(client, PpCommand.REQ_PROFILE_INFO, PpCommand.SEND_DONE);
                // in the service's turn the client's SEND_DONE is not answered
                Exchange(client, PpCommand.INVALID, PpCommand.SEND_DONE);
                Exchange(client, PpCommand.SEND_DONE, PpCommand.SEND_PROFILE_INFO, nothing);
                // that finished the session: a new profile info is again answered at once
                Exchange(client, PpCommand.SEND_DONE, PpCommand.SEND_PROFILE_INFO, nothing);
            }
        }

        /// <summary>
        /// Sends the command and asserts the service's next frame; INVALID asserts that it answers
        /// nothing before the reply to a later REQ_PROFILE_INFO.
        /// </summary>
        private static void Exchange(WireClient client, PpCommand answer, PpCommand command, params object[] fields)
        {
            client.Send(command, fields);
            if (answer == PpCommand.INVALID)
            {
                client.Send(PpCommand.REQ_PROFILE_INFO, (object)new string[] { Nobody });
                answer = PpCommand.SEND_PROFILE_INFO;
            }
            Assert.Equal(answer, client.Receive().Command);
        }

        /// <summary>
        /// Connects a client registered for the event types of the accounts (none: all), once the
        /// service has taken the registration.
        /// </summary>
        internal static WireClient Listen(int eventTypes, params string[] accounts)
        {
            WireClient listener = new WireClient();
            listener.Send(PpCommand.SEND_REGISTER_PROFILE_LISTENER, eventTypes, accounts);
            listener.Send(PpCommand.REQ_PROFILE_INFO, (object)new string[] { Nobody });
            listener.Receive(PpCommand.SEND_PROFILE_INFO);
            return listener;
        }

        /// <summary>
        /// Writes an account profile file into the profiles folder and waits until the service
        /// serves its profile info.
        /// </summary>
        internal static void WriteProfile(string account, string value, params ProfileSource[] sources)
        {
            string path = Path.Combine(ServiceHost.ProfilesDir, account + ".xml");
            File.WriteAllText(path + ".tmp", ProfileXml(value, sources));
            File.Move(path + ".tmp", path);
            using (WireClient client = new WireClient())
            {
                Assert.True(ServiceHost.WaitFor(() =>
                {
                    client.Send(PpCommand.REQ_PROFILE_INFO, (object)new string[] { account });
                    return client.Receive(PpCommand.SEND_PROFILE_INFO).ReadProfileInfos().ContainsKey(account);
                }));
            }
        }

        /// <summary>
        /// A profile document with one info per source, each holding the value from that source.
        /// </summary>
        internal static string ProfileXml(string value, params ProfileSource[] sources)
        {
            StringBuilder sourceNodes = new StringBuilder();
            StringBuilder infoNodes = new StringBuilder();
            for (int i = 0; i < sources.Length; i++)
            {
                sourceNodes.AppendFormat("<src key=\"{0}\" ver=\"{1}\">{2}</src>", i + 1, sources[i].Version, sources[i].Guid);
                infoNodes.AppendFormat("<info id=\"opt{0}\" mergemode=\"1\"><value src=\"{0}\">{1}</value></info>", i + 1, value);
            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><root><sources>" + sourceNodes +
                "</sources><list id=\"profile\">" + infoNodes + "</list></root>";
        }

        private static XmlDocument ReadProfile(Reply reply, string account)
        {
            Assert.Equal(account, reply.ReadString());
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(reply.ReadString());
            return xml;
        }
    }
}
