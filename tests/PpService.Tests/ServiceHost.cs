using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using PortablePersonality.TransmissionAPI;
using PortablePersonality.TransmissionAPI.TransmissionComponent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PortablePersonality.Service.Tests
{
    /// <summary>
    /// Runs the one PpService of this test run in a fresh working folder with its own registry
    /// (holding its associated accounts) and event log folders, as the service runs when started
    /// from that folder.
    /// </summary>
    public static class ServiceHost
    {
        /// <summary>
        /// The "accounts" registry value the service finds at its start: pairs of name and password.
        /// </summary>
        public static readonly string[] StartAccounts = { "startuser01", "secret01" };
        private static readonly string s_baseDir;
        private static readonly int s_port;
        private static PpService s_service = null;
        private static ExecutionMode? s_mode = null;

        static ServiceHost()
        {
            s_baseDir = NewFolder("service");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(s_baseDir, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(s_baseDir, "eventlog"));
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            s_port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable("P2_TRANSPORT_PORT", s_port.ToString());
            Environment.CurrentDirectory = s_baseDir;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Config.RegistryKey))
                key.SetValue("accounts", StartAccounts, RegistryValueKind.MultiString);
        }

        #region Properties
        public static string BaseDir
        {
            get { return s_baseDir; }
        }

        public static string ProfilesDir
        {
            get { return Path.Combine(s_baseDir, "profiles"); }
        }

        public static int Port
        {
            get { return s_port; }
        }

        /// <summary>
        /// Builds the service once (it wires the transport's and the ProfileManager's events) and
        /// runs its OnStart.
        /// </summary>
        public static PpService Service
        {
            get
            {
                if (s_service == null)
                {
                    s_service = new PpService();
                    Invoke("OnStart", new object[] { new string[] { } });
                }
                return s_service;
            }
        }
        #endregion

        /// <summary>
        /// Starts the transport as OnStart does on Win32NT (LISTENING_AND_DISCOVERING) or on WinCE
        /// (LISTENING_ONLY); a change of mode restarts it, which closes every open connection.
        /// </summary>
        public static void StartTransport(ExecutionMode mode)
        {
            if (Service != null && s_mode == mode)
                return;
            if (s_mode != null)
                TransportApi.Instance.Stop();
            TransportApi.Instance.Start(mode);
            s_mode = mode;
        }

        /// <summary>
        /// Calls a protected ServiceBase method of the service, as the service control manager would.
        /// </summary>
        public static void Invoke(string method, object[] args)
        {
            typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(s_service ?? Service, args);
        }

        public static string NewFolder(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "pp-" + name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Polls until the condition holds or the time is up; returns the condition's last value.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    return condition();
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
