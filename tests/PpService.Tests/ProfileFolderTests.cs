using System;
using System.IO;
using System.Linq;
using System.Xml;
using PortablePersonality.Protocol;
using PortablePersonality.TransmissionAPI.TransmissionComponent;
using Xunit;

namespace PortablePersonality.Service.Tests
{
    /// <summary>
    /// The watched profiles folder: profile files that appear, change, are renamed or deleted
    /// while the service runs.
    /// </summary>
    public class ProfileFolderTests
    {
        private const string Color = "/root/list/info[@id='color']/value";

        [Fact]
        public void WatchedFolderLoadsReloadsAndDropsProfiles()
        {
            ServiceHost.StartTransport(ExecutionMode.LISTENING_ONLY);
            string first = Path.Combine(ServiceHost.ProfilesDir, "folderwatch01.xml");
            string renamed = Path.Combine(ServiceHost.ProfilesDir, "folderwatch02.xml");
            using (WireClient client = new WireClient())
            {
                // A complete file moved into the folder is loaded.
                string staging = Path.Combine(ServiceHost.NewFolder("staging"), "folderwatch01.xml");
                File.WriteAllText(staging, Profile("red"));
                File.Move(staging, first);
                Assert.True(ServiceHost.WaitFor(() => ValueOf(client, Color, "folderwatch01") == "red"));

                // New content replacing the file through a temporary sibling is reloaded.
                File.WriteAllText(first + ".tmp", Profile("blue"));
                File.Replace(first + ".tmp", first, null);
                Assert.True(ServiceHost.WaitFor(() => ValueOf(client, Color, "folderwatch01") == "blue"));

                // The renamed file is loaded under its new account name.
                File.Move(first, renamed);
                Assert.True(ServiceHost.WaitFor(() => ValueOf(client, Color, "folderwatch02") == "blue"));
                Assert.True(ServiceHost.WaitFor(() => HasFileEntry("folderwatch02")));

                // A deleted file's entry is dropped.
                File.Delete(renamed);
                Assert.True(ServiceHost.WaitFor(() => !HasFileEntry("folderwatch02")));
            }
        }

        private static string Profile(string color)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><root><sources><src key=\"1\" ver=\"2\">" +
                "5b0c1f3e-2d4a-4c6b-8e9f-0a1b2c3d4e5f</src></sources><list id=\"profile\"><info id=\"color\" mergemode=\"1\">" +
                "<value src=\"1\">" + color + "</value></info></list></root>";
        }

        /// <summary>
        /// The value at the path in the account's profile as the service sends it on request; null
        /// when it has no such profile.
        /// </summary>
        internal static string ValueOf(WireClient client, string path, string account)
        {
            client.Send(PpCommand.REQ_PROFILE, (object)new DirtyProfileInfo[] { new DirtyProfileInfo(account, new ProfileSource[0]) });
            Reply reply = client.Receive(PpCommand.SEND_PROFILE);
            Assert.Equal(account, reply.ReadString());
            string xml = reply.ReadString();
            if (xml == "")
                return null;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNode value = doc.SelectSingleNode(path);
            return value == null ? null : value.InnerText;
        }

        internal static bool HasFileEntry(string account)
        {
            return ProfileManager.Instance.AccountProfiles.Any(profile => profile.AccountName == account);
        }
    }
}
