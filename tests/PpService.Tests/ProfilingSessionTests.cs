/*
 * Tests drive the profiling service over a WireClient: each one starts the transport in
 * listening-only mode, sends session commands (init, lists, items, infos, end) and then polls the
 * profiles folder until the written XML holds an expected size value. SendColorSession builds the
 * colors list keyed and sorted by name, and other test classes share it. Warnings and errors from
 * a session are not read at once; the tests read them in the single message the service sends when
 * a later bad command makes it close the connection. All file checks go through the Size path, so
 * every session here must produce an item c1 with a size info.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using PortablePersonality.Protocol;
using PortablePersonality.TransmissionAPI.TransmissionComponent;
using Xunit;

namespace PortablePersonality.Service.Tests
{
    /// <summary>
    /// Profiling sessions spoken over the wire: the provider and account profiles they write and
    /// update, and the corrections and rejections of the nodes a client sends.
    /// </summary>
    public class ProfilingSessionTests
    {
        /// <summary>
        /// Points at the size info of item c1 in the colors list under the profile list;
        /// WaitForProfile matches its value, so a session that never writes c1/size makes the wait
        /// fail.
        /// </summary>
        private const string Size = "/root/list[@id='profile']/list[@id='colors']/item[@id='c1']/info[@id='size']";

        /// <summary>
        /// A first session writes the provider and the account profile; a second session of the
        /// same provider, in either profiling mode, brings its changed value into both, its new
        /// version into the profile info and an event to the listeners, and leaves the account
        /// file free for an outside edit.
        /// </summary>
        [Theory]
        [InlineData(PpProfilingMode.UseOldButUpdateWithNew, "profilerold01")]
        [InlineData(PpProfilingMode.UseNew, "profilernew01")]
        public void SessionWritesProfilesAndNextSessionUpdatesThem(PpProfilingMode mode, string account)
        {
            ServiceHost.StartTransport(ExecutionMode.LISTENING_ONLY);
            Guid provider = Guid.NewGuid();
            using (WireClient client = new WireClient())
            {
                // This client is disposed before the files are checked, and WaitForProfile polls
                // because the file may not yet be written when the session ends.
                SendColorSession(client, provider, mode, account, "red", "2");
            }

            // The provider profile file is named account_providerGuid, and waiting for size "2"
            // ensures this session's content is on disk.
            XmlDocument providerProfile = WaitForProfile(account + "_" + provider, "2");
            // The only source has key "1" and holds the provider GUID; value nodes point at it
            // through src='1'.
            XmlNode source = providerProfile.SelectSingleNode("/root/sources/src");
            Assert.Equal("1", source.Attributes["key"].Value);
            Assert.Equal(provider, new Guid(source.InnerText));
            XmlNode colors = providerProfile.SelectSingleNode("/root/list[@id='profile']/list[@id='colors']");
            // Both attributes come from the two "name" arrays that SendColorSession sends with
            // SEND_LIST.
            Assert.Equal("name", colors.Attributes["mergekeys"].Value);
            Assert.Equal("name", colors.Attributes["sort"].Value);
            XmlNode name = colors.SelectSingleNode("item[@id='c1']/info[@id='name']");
            // The key info sent as UNSPECIFIED is stored with mergemode 0, and size, sent as
            // OVERWRITE, with 1.
            Assert.Equal("0", name.Attributes["mergemode"].Value);
            Assert.Equal("red", name.SelectSingleNode("value[@src='1']").InnerText);
            Assert.Equal("1", providerProfile.SelectSingleNode(Size).Attributes["mergemode"].Value);

            XmlDocument accountProfile = WaitForProfile(account, "2");
            // Unlike the provider file, the account profile names the service's own GUID as its
            // source.
            Assert.Equal(Config.Instance.ServiceGuid, new Guid(accountProfile.SelectSingleNode("/root/sources/src").InnerText));
            Assert.Equal("red", accountProfile.SelectSingleNode(Size + "/../info[@id='name']/value").InnerText);

            // The listener is opened before the second session so that it is connected when the
            // update event is sent.
            using (WireClient listener = SynchronizationTests.Listen(1))
            using (WireClient client = new WireClient())
            {
                // Same provider and item, only size changes from 2 to 3, so both files must reach
                // "3".
                SendColorSession(client, provider, mode, account, "red", "3");
                WaitForProfile(account + "_" + provider, "3");
                accountProfile = WaitForProfile(account, "3");

                // The event carries the account name, then a client info that is read and
                // discarded, then the profile XML with the new value.
                Reply updated = listener.Receive(PpCommand.SEND_EVENT_PROFILE_UPDATED);
                Assert.Equal(account, updated.ReadString());
                updated.ReadClientInfo();
                XmlDocument sent = new XmlDocument();
                sent.LoadXml(updated.ReadString());
                Assert.Equal("3", sent.SelectSingleNode(Size + "/value").InnerText);

                client.Send(PpCommand.REQ_PROFILE_INFO, (object)new string[] { account });
                // The version reported for the service's GUID must equal the ver attribute in the
                // account file's source.
                ulong version = client.Receive(PpCommand.SEND_PROFILE_INFO).ReadProfileInfos()[account][Config.Instance.ServiceGuid];
                Assert.Equal(accountProfile.SelectSingleNode("/root/sources/src/@ver").Value, version.ToString());

                string path = Path.Combine(ServiceHost.ProfilesDir, account + ".xml");
                // The edit is saved to a temporary sibling and swapped in with File.Replace; this
                // only succeeds if the account file is not held open, and the service must reload
                // it and serve "4" on request.
                accountProfile.SelectSingleNode(Size + "/value").InnerText = "4";
                accountProfile.Save(path + ".tmp");
                File.Replace(path + ".tmp", path, null);
                Assert.True(ServiceHost.WaitFor(() => ProfileFolderTests.ValueOf(client, Size + "/value", account) == "4"));
            }
        }

        /// <summary>
        /// A stored provider profile without sources fails the account's creation; once the file
        /// is corrected, the next session creates the account.
        /// </summary>
        [Fact]
        public void FailedAccountCreationLeavesAccountAndProviderFree()
        {
            ServiceHost.StartTransport(ExecutionMode.LISTENING_ONLY);
            Guid provider = Guid.NewGuid();
            // A provider file for the account with a random provider GUID and an empty sources
            // element, written to .tmp and then moved in so it appears complete.
            string stored = Path.Combine(ServiceHost.ProfilesDir, "profilerfail01_" + Guid.NewGuid() + ".xml");
            File.WriteAllText(stored + ".tmp", "<root><sources/><list id=\"profile\"><info id=\"theme\" mergemode=\"1\"/></list></root>");
            File.Move(stored + ".tmp", stored);
            // Reads the manager's private provider table by reflection to wait until the stored
            // file has been picked up under the account name.
            IDictionary providers = (IDictionary)typeof(ProfileManager).GetField("m_providerProfileInfos",
                BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ProfileManager.Instance);
            Assert.True(ServiceHost.WaitFor(() => providers.Contains("profilerfail01")));
            using (WireClient client = new WireClient())
            using (WireClient next = new WireClient())
            {
                SendColorSession(client, provider, PpProfilingMode.UseNew, "profilerfail01", "red", "2");
                client.Send(PpCommand.REQ_PROFILE_INFO, (object)new string[] { "profilerfail01" });
                // The session with the sourceless provider file fails to create the account, so no
                // profile info comes back for it.
                Assert.Empty(client.Receive(PpCommand.SEND_PROFILE_INFO).ReadProfileInfos());
                // The replacement has a source, so the next session, on a second client, can
                // create the account with size "3".
                File.WriteAllText(stored + ".tmp", SynchronizationTests.ProfileXml("dark", new ProfileSource(Guid.NewGuid(), 1)));
                File.Replace(stored + ".tmp", stored, null);
                SendColorSession(next, provider, PpProfilingMode.UseNew, "profilerfail01", "red", "3");
                WaitForProfile("profilerfail01", "3");
            }
        }

        /// <summary>
        /// An invalid merge mode becomes the default one and two items with equal merge keys become
        /// one; both corrections reach the client when the service closes the connection on an
        /// error.
        /// </summary>
        [Fact]
        public void InvalidMergeModeAndDuplicateKeyAreCorrectedAndReported()
        {
            ServiceHost.StartTransport(ExecutionMode.LISTENING_ONLY);
            Guid provider = Guid.NewGuid();
            using (WireClient client = new WireClient())
            {
                client.Send(PpCommand.SEND_INITSESSION, provider, (int)PpProfilingMode.UseOldButUpdateWithNew, "profilerfix01");
                // The second array names the merge keys; the later duplicate-key warning depends
                // on it naming "name".
                client.Send(PpCommand.SEND_LIST, "colors", new string[0], new string[] { "name" }, "");
                client.Send(PpCommand.SEND_ITEM, "c1", "colors");
                client.Send(PpCommand.SEND_INFO, "name", "red", (int)PpMergeMode.UNSPECIFIED, "colors/c1");
                client.Send(PpCommand.SEND_INFO, "size", "2", 99, "colors/c1");
                // A second c1 with the same key value "red" is merged into the first item, and the
                // size sent last, "5", is the one the wait below expects.
                client.Send(PpCommand.SEND_ITEM, "c1", "colors");
                client.Send(PpCommand.SEND_INFO, "name", "red", (int)PpMergeMode.UNSPECIFIED, "colors/c1");
                client.Send(PpCommand.SEND_INFO, "size", "5", (int)PpMergeMode.OVERWRITE, "colors/c1");
                client.Send(PpCommand.SEND_SESSION_END);

                XmlDocument profile = WaitForProfile("profilerfix01_" + provider, "5");
                Assert.Equal(1, profile.SelectNodes("/root/list/list[@id='colors']/item").Count);
                Assert.Equal("1", profile.SelectSingleNode(Size).Attributes["mergemode"].Value);

                // SEND_ITEM framed with only one field ends before its parent is read, so the
                // service sends the collected warnings and closes.
                client.SendRaw(WireClient.Frame(PpCommand.SEND_ITEM, "c2"));
                string message = client.Receive(PpCommand.SEND_MSG).ReadString();
                Assert.Contains("Warning: Invalid merge mode of Info Node \"colors/c1/size\" was corrected to default merge mode OVERWRITE", message);
                Assert.Contains("Warning: Duplicate merge keys [name] found. Merging item nodes", message);
                Assert.True(client.WaitForClose(new List<Reply>()));
            }
        }

        /// <summary>
        /// Commands outside a session and a second session start are refused, an empty list, an
        /// item under an item and a wrong merge mode of a key info are mended, infos beside each
        /// other in a list or at the top keep their merge modes, and a parent that does not exist ends the
        /// connection with all those messages and its own.
        /// </summary>
        [Fact]
        public void InvalidNodesAreRefusedRemovedOrCorrected()
        {
            ServiceHost.StartTransport(ExecutionMode.LISTENING_ONLY);
            Guid provider = Guid.NewGuid();
            using (WireClient client = new WireClient())
            {
                // Sent before any session; refused with the internal-error text asserted below.
                client.Send(PpCommand.SEND_ITEM, "early", "");
                client.Send(PpCommand.SEND_INITSESSION, provider, (int)PpProfilingMode.UseNew, "profilerrules01");
                // A second session start while one is open is refused.
                client.Send(PpCommand.SEND_INITSESSION, provider, (int)PpProfilingMode.UseNew, "profilerrules01");
                // A list with no children is removed with a warning.
                client.Send(PpCommand.SEND_LIST, "empty", new string[0], new string[0], "");
                client.Send(PpCommand.SEND_LIST, "colors", new string[0], new string[] { "name" }, "");
                client.Send(PpCommand.SEND_ITEM, "c1", "colors");
                // The key info sent as OVERWRITE is changed to UNSPECIFIED (stored as "0").
                client.Send(PpCommand.SEND_INFO, "name", "red", (int)PpMergeMode.OVERWRITE, "colors/c1");
                client.Send(PpCommand.SEND_INFO, "size", "2", (int)PpMergeMode.OVERWRITE, "colors/c1");
                // An item whose parent is an item is removed together with its depth info.
                client.Send(PpCommand.SEND_ITEM, "inner", "colors/c1");
                client.Send(PpCommand.SEND_INFO, "depth", "1", (int)PpMergeMode.UNSPECIFIED, "colors/c1/inner");
                client.Send(PpCommand.SEND_LIST, "desktop", new string[0], new string[0], "");
                client.Send(PpCommand.SEND_INFO, "theme", "dark", (int)PpMergeMode.OVERWRITE, "desktop");
                // MERGE_INTEGER is kept as "5" on an info beside another in a list, and no change
                // warning names it.
                client.Send(PpCommand.SEND_INFO, "width", "80", (int)PpMergeMode.MERGE_INTEGER, "desktop");
                // An empty parent puts the info directly into the profile list.
                client.Send(PpCommand.SEND_INFO, "volume", "7", (int)PpMergeMode.OVERWRITE, "");
                client.Send(PpCommand.SEND_SESSION_END);

                XmlDocument profile = WaitForProfile("profilerrules01_" + provider, "2");
                Assert.Null(profile.SelectSingleNode("//list[@id='empty']"));
                Assert.Null(profile.SelectSingleNode("//item[@id='inner']"));
                Assert.Equal("0", profile.SelectSingleNode(Size + "/../info[@id='name']").Attributes["mergemode"].Value);
                // Each info directly in a list, the content root too, keeps its own merge mode.
                Assert.Equal("1", profile.SelectSingleNode("//list[@id='desktop']/info[@id='theme']/@mergemode").Value);
                Assert.Equal("5", profile.SelectSingleNode("//list[@id='desktop']/info[@id='width']/@mergemode").Value);
                Assert.Equal("1", profile.SelectSingleNode("/root/list[@id='profile']/info[@id='volume']/@mergemode").Value);

                client.Send(PpCommand.SEND_INITSESSION, provider, (int)PpProfilingMode.UseNew, "profilerrules01");
                // Parent "nowhere" is reported as "profile/nowhere"; this error ends the
                // connection and brings every earlier message with it.
                client.Send(PpCommand.SEND_LIST, "late", new string[0], new string[0], "nowhere");
                string message = client.Receive(PpCommand.SEND_MSG).ReadString();
                Assert.Contains("Error: An Internal error occured when processing SEND_ITEM command. : Cannot process SEND_ITEM command.", message);
                Assert.Contains("Cannot process SEND_INITSESSION command.", message);
                Assert.Contains("Warning: list node must have at least one child node. Removing node: <list id=\"empty\" />", message);
                Assert.Contains("Warning: Changing merge mode of key info node from OVERWRITE to UNSPECIFIED", message);
                Assert.Contains("Warning: Item Node's parent must be a list node", message);
                Assert.DoesNotContain("from MERGE_INTEGER", message);
                Assert.Contains("Warning: Specified parent \"profile/nowhere\" not found.", message);
                Assert.True(client.WaitForClose(new List<Reply>()));
            }
        }

        /// <summary>
        /// One session: a colors list keyed and sorted by name with the items c1, c2, ... in that
        /// order, each holding the key info name and the overwritten info size.
        /// </summary>
        internal static void SendColorSession(WireClient client, Guid provider, PpProfilingMode mode, string account, params string[] namesAndSizes)
        {
            client.Send(PpCommand.SEND_INITSESSION, provider, (int)mode, account);
            client.Send(PpCommand.SEND_LIST, "colors", new string[] { "name" }, new string[] { "name" }, "");
            // Arguments come in name, size pairs: i = 0 gives item c1 and i = 2 gives c2, each
            // with name at i and size at i + 1.
            for (int i = 0; i < namesAndSizes.Length; i += 2)
            {
                string item = "c" + (i / 2 + 1);
                client.Send(PpCommand.SEND_ITEM, item, "colors");
                // Name is the merge key, so it is sent as UNSPECIFIED; size is overwritten.
                client.Send(PpCommand.SEND_INFO, "name", namesAndSizes[i], (int)PpMergeMode.UNSPECIFIED, "colors/" + item);
                client.Send(PpCommand.SEND_INFO, "size", namesAndSizes[i + 1], (int)PpMergeMode.OVERWRITE, "colors/" + item);
            }
            client.Send(PpCommand.SEND_SESSION_END);
        }

        /// <summary>
        /// Waits until profiles/name.xml holds the size value and returns it.
        /// </summary>
        private static XmlDocument WaitForProfile(string name, string size)
        {
            string path = Path.Combine(ServiceHost.ProfilesDir, name + ".xml");
            XmlDocument profile = null;
            Assert.True(ServiceHost.WaitFor(() =>
            {
                try
                {
                    // A new document is loaded on every poll so that a file rewritten between
                    // polls is read afresh.
                    profile = new XmlDocument();
                    profile.LoadXml(File.ReadAllText(path));
                    XmlNode value = profile.SelectSingleNode(Size + "/value");
                    return value != null && value.InnerText == size;
                }
                catch (Exception)
                {
                    // A missing, partly written or unparsable file counts as not ready yet rather
                    // than as a failure.
                    return false;
                }
            }), name + ".xml never held size " + size);
            // This is the document from the last poll, which is the one that matched, since a
            // failed wait has already failed the assert.
            return profile;
        }
    }
}
