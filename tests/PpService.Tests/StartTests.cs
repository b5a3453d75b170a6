/*
 * Tests the service at three levels: as a separate mono process started in a new folder, in
 * process through ServiceHost's shared instance and registry, and through its installer.
 * RunService launches the built executable with its own Mono registry and event log folders under
 * the given folder, and polls the process's captured output until a condition holds, then kills
 * it. The in-process tests change the shared registry value and Config state and restore both in
 * finally blocks, since later tests in this run see the same service.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using PortablePersonality.Protocol;
using PortablePersonality.Service.Installation;
using PortablePersonality.TransmissionAPI.TransmissionComponent;
using Xunit;

namespace PortablePersonality.Service.Tests
{
    /// <summary>
    /// Starting the service as a process (with the validation and repair of the profiles it finds),
    /// reloading its accounts on the custom command, and installing and uninstalling it.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// Registry path of the service's own key. The install test writes an ImagePath value here
        /// pointing to the build output before calling Install, and deletes the whole key
        /// afterwards.
        /// </summary>
        private const string ImagePathKey = @"System\CurrentControlSet\Services\Portable Personality Service";
        /// <summary>
        /// A sources block with one entry of key 1 and version 2; Info writes its values with
        /// src="1" so they refer to this entry.
        /// </summary>
        private const string Sources = "<sources><src key=\"1\" ver=\"2\">5b0c1f3e-2d4a-4c6b-8e9f-0a1b2c3d4e5f</src></sources>";

        [Fact]
        public void MainCreatesFoldersAndRegistryValuesAndLoadsProfiles()
        {
            // Each run gets a new temp folder, so the process starts with no profiles, registry or
            // event log but those written here.
            string dir = ServiceHost.NewFolder("start");
            string profiles = Path.Combine(dir, "profiles");
            Directory.CreateDirectory(profiles);
            // A loadable profile, together with a file that is no profile and is expected to be
            // moved into profiles/invalid.
            File.WriteAllText(Path.Combine(profiles, "alexsample.xml"),
                "<root>" + Sources + "<list id=\"profile\">" + Info("color", 1, "red") + "</list></root>");
            File.WriteAllText(Path.Combine(profiles, "notes.txt"), "no profile");
            // Mono keeps each registry key as a folder holding values.xml; this is the file of the
            // service's key inside the process's registry folder, in lowercase path parts.
            string values = Path.Combine(dir, "registry", "LocalMachine", "system", "currentcontrolset", "services",
                "portablepersonality", "p2_service", "values.xml");
            Dictionary<string, string> registry = new Dictionary<string, string>();

            // ReadValues fills the dictionary as a side effect, so once the condition holds it
            // keeps the values of the last successful read, which the assertions below use.
            RunService(dir, log => log.Contains("Loaded existing Account Profile alexsample.xml") &&
                File.Exists(Path.Combine(profiles, "invalid", "notes.txt")) && ReadValues(values, registry) &&
                registry.ContainsKey("guid") && registry.ContainsKey("srcversion") && registry.ContainsKey("StartTime"));
            Assert.True(Directory.Exists(Path.Combine(profiles, "dbg")));
            Assert.False(File.Exists(Path.Combine(profiles, "notes.txt")));
            Assert.True(File.Exists(Path.Combine(profiles, "alexsample.xml")));
            Assert.NotEqual(Guid.Empty, new Guid(registry["guid"]));
            Assert.Equal("1", registry["srcversion"]);
            // StartTime is stored as an OLE Automation date, parsed with the invariant culture;
            // the check only requires that it lies within the last minute.
            double started = double.Parse(registry["StartTime"], CultureInfo.InvariantCulture);
            Assert.InRange(DateTime.Now - DateTime.FromOADate(started), TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void StartRepairsProfilesOrMovesThemAside()
        {
            string dir = ServiceHost.NewFolder("repair");
            string profiles = Path.Combine(dir, "profiles");
            Directory.CreateDirectory(profiles);
            // The mergekeys attribute makes the info with id "name" the merge key of this list,
            // which the first and third repaired profiles rely on.
            string keyList = "<list id=\"profile\" mergekeys=\"name\">";
            // account, profile, a node the repaired file keeps, a node it no longer has
            string[][] repaired =
            {
                // A merge key info gets the merge key mode.
                new[] { "folderfixkey01", "<root>" + Sources + keyList + Info("name", 1, "anna") + "</list></root>",
                    "/root/list/info[@id='name' and @mergemode='0']", "/root/list/info[@mergemode='1']" },
                // An info without merge mode is removed and the rest kept.
                new[] { "folderfixinfo01", "<root>" + Sources + "<list id=\"profile\">" + Info("color", 1, "red") +
                    "<info id=\"size\"><value src=\"1\">9</value></info></list></root>",
                    "/root/list/info[@id='color']", "/root/list/info[@id='size']" },
                // Two items with the same merge key are merged into the first, two infos with the
                // same id as well; the nodes behind them stay.
                new[] { "folderfixdup01", "<root>" + Sources + keyList + "<item id=\"person\">" + Info("name", 0, "anna") +
                    Info("age", 1, "30") + Info("age", 1, "31") + Info("zip", 1, "123") + "</item><item id=\"person\">" +
                    Info("name", 0, "anna") + Info("city", 1, "rome") + "</item><item id=\"person\">" + Info("name", 0, "ben") +
                    "</item></list></root>",
                    "/root/list/item[info[@id='zip'] and info[@id='city']]/following-sibling::item[info='ben']", "/root/list/item[3]" },
                // Invalid sources entries are removed and the rest kept.
                new[] { "folderfixsrcs01", "<root>" + Sources.Replace("<sources>", "<sources><src/><src/>") + "<list id=\"profile\">" +
                    Info("color", 1, "red") + "</list></root>", "/root/sources/src[@key='1']", "/root/sources/src[2]" },
            };
            // One child only, sources not first, a list left empty, no well-formed XML.
            string[][] rejected =
            {
                new[] { "folderbadroot01", "<root>" + Sources + "</root>" },
                new[] { "folderbadsrcs01", "<root><list id=\"profile\">" + Info("color", 1, "red") + "</list>" + Sources + "</root>" },
                new[] { "folderbadlist01", "<root>" + Sources + "<list id=\"profile\"><info id=\"color\" mergemode=\"99\"/></list></root>" },
                new[] { "folderbadxml01", "<root>" + Sources + "<list id=\"profile\">" },
            };
            // Every profile, repaired or rejected, is written before the process starts, so all
            // are found by the one start.
            foreach (string[] profile in repaired.Concat(rejected))
                File.WriteAllText(Path.Combine(profiles, profile[0] + ".xml"), profile[1]);

            // The run ends only when every repaired profile has been reported as loaded and every
            // rejected one sits in profiles/invalid and no longer in profiles.
            RunService(dir, log => repaired.All(profile => log.Contains("Loaded existing Account Profile " + profile[0] + ".xml")) &&
                rejected.All(profile => File.Exists(Path.Combine(profiles, "invalid", profile[0] + ".xml")) &&
                    !File.Exists(Path.Combine(profiles, profile[0] + ".xml"))));
            // Each repaired row's third entry is an XPath that must match the repaired file and
            // its fourth one that must no longer match.
            foreach (string[] profile in repaired)
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Path.Combine(profiles, profile[0] + ".xml"));
                Assert.True(doc.SelectSingleNode(profile[2]) != null, profile[0]);
                Assert.True(doc.SelectSingleNode(profile[3]) == null, profile[0]);
            }
            foreach (string[] profile in rejected)
                Assert.False(File.Exists(Path.Combine(profiles, profile[0] + ".xml")), profile[0]);
        }

        [Fact]
        public void CustomCommandReloadsAccountsFromRegistry()
        {
            // The service runs in the test's folder and registry before its accounts are read.
            Assert.NotNull(ServiceHost.Service);
            // The accounts read at start are kept to be restored in finally, since later tests
            // share this Config.
            P2UserAccount[] original = Config.Instance.AssociatedAccounts;
            // The start read the accounts of the registry.
            Assert.Equal(new P2UserAccount[] { new P2UserAccount(ServiceHost.StartAccounts[0], ServiceHost.StartAccounts[1]) }, original);
            // Collects the new account list of every change event, so the test can count how many
            // reloads actually changed something.
            List<P2UserAccount[]> changes = new List<P2UserAccount[]>();
            AccountNamesChangedHandler handler = (oldAccounts, newAccounts) => changes.Add(newAccounts);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Config.RegistryKey, true))
            {
                // The registry value as it was before the test; the finally block writes it back,
                // or deletes it if there was none.
                object stored = key.GetValue("accounts");
                Config.Instance.OnAccountNamesChanged += handler;
                try
                {
                    P2UserAccount[] expected = new P2UserAccount[]
                    {
                        new P2UserAccount("folderuser01", "secret01"),
                        new P2UserAccount("folderuser02", "secret02")
                    };
                    key.SetValue("accounts", new string[] { "folderuser01", "secret01", "folderuser02", "secret02" },
                        RegistryValueKind.MultiString);
                    // OnCustomCommand is protected, so it is called by reflection as the service
                    // control manager would, with command number 0.
                    ServiceHost.Invoke("OnCustomCommand", new object[] { 0 });
                    Assert.Equal(expected, Config.Instance.AssociatedAccounts);
                    Assert.Single(changes);
                    Assert.Equal(expected, changes[0]);

                    // The same pairs again, and a trailing name without its second value, change nothing.
                    key.SetValue("accounts", new string[] { "folderuser02", "secret02", "folderuser01", "secret01", "folderuser03" },
                        RegistryValueKind.MultiString);
                    // The same two pairs in reverse order plus an unpaired name must raise no
                    // event: order does not count and a trailing name without its password is
                    // dropped.
                    ServiceHost.Invoke("OnCustomCommand", new object[] { 0 });
                    Assert.Single(changes);

                    // A value that is no string array leaves the accounts as they are.
                    P2UserAccount[] reloaded = Config.Instance.AssociatedAccounts;
                    Assert.Equal(2, reloaded.Length);
                    key.SetValue("accounts", "folderuser04", RegistryValueKind.String);
                    ServiceHost.Invoke("OnCustomCommand", new object[] { 0 });
                    // Assert.Same checks that the array instance is unchanged, not only its
                    // contents.
                    Assert.Same(reloaded, Config.Instance.AssociatedAccounts);
                    Assert.Single(changes);

                    // Without the value no account is associated.
                    key.DeleteValue("accounts");
                    ServiceHost.Invoke("OnCustomCommand", new object[] { 0 });
                    Assert.Empty(Config.Instance.AssociatedAccounts);
                    // Removing the value empties the associated accounts and counts as the second
                    // change.
                    Assert.Equal(2, changes.Count);

                    // An associated account held in memory only gets its file back on a
                    // synchronization update; an account that is not associated does not.
                    ServiceHost.StartTransport(ExecutionMode.LISTENING_ONLY);
                    // Both accounts start at version 5 from this source and are sent at version 6
                    // below, so the service asks for both profiles.
                    Guid desktop = Guid.NewGuid();
                    string[] accounts = { "annasync001", "bertsync002" };
                    foreach (string account in accounts)
                    {
                        SynchronizationTests.WriteProfile(account, "red", new ProfileSource(desktop, 5));
                        // Deleting the file leaves the account known to the service only in
                        // memory; the wait makes sure the service has noticed the deletion before
                        // the update arrives.
                        File.Delete(Path.Combine(ServiceHost.ProfilesDir, account + ".xml"));
                        Assert.True(ServiceHost.WaitFor(() => !ProfileFolderTests.HasFileEntry(account)));
                    }
                    // Only the first account is associated from here on, the second is not.
                    key.SetValue("accounts", new string[] { accounts[0], "secret01" }, RegistryValueKind.MultiString);
                    ServiceHost.Invoke("OnCustomCommand", new object[] { 0 });
                    using (WireClient client = new WireClient())
                    {
                        client.Send(PpCommand.SEND_PROFILE_INFO, (object)accounts.Select(account =>
                            new DirtyProfileInfo(account, new ProfileSource[] { new ProfileSource(desktop, 6) })).ToArray());
                        Assert.Equal(PpCommand.REQ_PROFILE, client.Receive().Command);
                        foreach (string account in accounts)
                            client.Send(PpCommand.SEND_PROFILE, account, SynchronizationTests.ProfileXml("blue", new ProfileSource(desktop, 6)));
                        // Waits until ProfileFolderTests.ValueOf reports blue for the unassociated
                        // account, so that both merges are done before the files are checked.
                        Assert.True(ServiceHost.WaitFor(() => ProfileFolderTests.ValueOf(client, "/root/list/info/value", accounts[1]) == "blue"));
                    }
                    XmlDocument file = new XmlDocument();
                    file.Load(Path.Combine(ServiceHost.ProfilesDir, accounts[0] + ".xml"));
                    Assert.Equal("6", file.SelectSingleNode("/root/sources/src/@ver").Value);
                    Assert.Equal("blue", file.SelectSingleNode("/root/list/info/value").InnerText);
                    // The unassociated account got the merged profile but no file back.
                    Assert.False(File.Exists(Path.Combine(ServiceHost.ProfilesDir, accounts[1] + ".xml")));
                }
                finally
                {
                    // Unhooked first, so that restoring the registry and accounts below does not
                    // add to the changes list.
                    Config.Instance.OnAccountNamesChanged -= handler;
                    if (stored == null)
                        key.DeleteValue("accounts", false);
                    else
                        key.SetValue("accounts", stored);
                    // Sets the accounts back directly rather than by another custom command.
                    Config.Instance.AssociatedAccounts = original;
                }
            }
        }

        [Fact]
        public void InstallWritesServiceKeyAndEventSourceAndUninstallRemovesIt()
        {
            // The service ran before, so its Config created the service key already.
            Assert.NotNull(ServiceHost.Service);
            // Read from the in-process service, whose Config already wrote this guid into the
            // service key; Install must leave the same value there.
            Guid serviceGuid = Config.Instance.ServiceGuid;
            string exe = new Uri(typeof(PpService).Assembly.CodeBase).LocalPath;
            // Remembered so that the finally block can register the source again if Uninstall
            // removed one that existed before the test.
            bool sourceExisted = EventLog.SourceExists(Config.EventLogSource);
            using (RegistryKey imageKey = Registry.LocalMachine.CreateSubKey(ImagePathKey))
                imageKey.SetValue("ImagePath", exe);
            try
            {
                Installer installer = new Installer();
                installer.Install(new Hashtable());
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Config.RegistryKey))
                {
                    Assert.Equal(serviceGuid.ToString(), key.GetValue("guid"));
                    Assert.Equal(typeof(PpService).Assembly.GetName().Version.ToString(), key.GetValue("Version"));
                }
                Assert.True(EventLog.SourceExists(Config.EventLogSource));
                // The source must be registered in the log named by Config.EventLogFolder on the
                // local machine.
                Assert.Equal(Config.EventLogFolder, EventLog.LogNameFromSourceName(Config.EventLogSource, "."));

                installer.Uninstall(new Hashtable());
                Assert.False(EventLog.SourceExists(Config.EventLogSource));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(ImagePathKey, false);
                // Install added the Version value to the shared service key; it is removed so
                // later tests see the key as before.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Config.RegistryKey, true))
                    key.DeleteValue("Version", false);
                if (sourceExisted && !EventLog.SourceExists(Config.EventLogSource))
                    EventLog.CreateEventSource(Config.EventLogSource, Config.EventLogFolder);
            }
        }

        /// <summary>
        /// Runs the built service as a process in the folder, with its own registry and event log,
        /// until the condition on its log (and files) holds; then ends it.
        /// </summary>
        private static void RunService(string dir, Func<string, bool> done)
        {
            // CodeBase is the build output beside the transport library; Location may be a shadow copy.
            string exe = new Uri(typeof(PpService).Assembly.CodeBase).LocalPath;
            // CodeBase is used, not Location, as the comment above says; the path is quoted so
            // that spaces in it survive.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\"");
            start.WorkingDirectory = dir;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            // MONO_IOMAP=all makes Mono map paths without regard to case and path separators.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Registry and event log point into the run's folder, so the process does not touch
            // the test process's own registry and log under ServiceHost.BaseDir.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(dir, "eventlog");
            // Sends the process's Trace output to standard output, where the log below captures
            // it.
            start.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
            StringBuilder log = new StringBuilder();
            using (Process service = new Process())
            {
                service.StartInfo = start;
                // Output and error lines arrive on other threads, so every read and write of the
                // builder is locked.
                service.OutputDataReceived += (sender, e) => { lock (log) log.AppendLine(e.Data); };
                service.ErrorDataReceived += (sender, e) => { lock (log) log.AppendLine(e.Data); };
                service.Start();
                service.BeginOutputReadLine();
                service.BeginErrorReadLine();
                try
                {
                    // Allows 20 seconds instead of WaitFor's default 10; on failure the message
                    // holds everything the process wrote.
                    Assert.True(ServiceHost.WaitFor(() =>
                    {
                        string text;
                        lock (log)
                            text = log.ToString();
                        return done(text);
                    }, 20000), "log:\n" + log);
                }
                finally
                {
                    // The process may still be running when the condition holds; it is killed, and
                    // WaitForExit makes sure it has ended before the folder is used again.
                    if (!service.HasExited)
                        service.Kill();
                    service.WaitForExit();
                }
            }
        }

        private static string Info(string id, int mergeMode, string value)
        {
            // Every value names source key 1, the only entry of Sources; the merge mode is written
            // as given, so tests can use values the service treats as invalid.
            return "<info id=\"" + id + "\" mergemode=\"" + mergeMode + "\"><value src=\"1\">" + value + "</value></info>";
        }

        /// <summary>
        /// Reads the values of one key from Mono's registry folder; false while the file is not
        /// written yet.
        /// </summary>
        private static bool ReadValues(string path, Dictionary<string, string> values)
        {
            // The process may not have written the file yet; false makes WaitFor try again.
            if (!File.Exists(path))
                return false;
            XmlDocument doc = new XmlDocument();
            try
            {
                // The process may be writing the file at this moment, so a half-written or locked
                // file counts as not ready instead of failing the test.
                doc.Load(path);
            }
            catch (XmlException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
            // Each child holds one value with its name in the name attribute; a name read again
            // overwrites the earlier entry.
            foreach (XmlNode value in doc.DocumentElement.ChildNodes)
                values[value.Attributes["name"].Value] = value.InnerText;
            return true;
        }
    }
}
