using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using System.Runtime.CompilerServices;
using PortablePersonality.TransmissionAPI;
using PortablePersonality.TransmissionAPI.TransmissionComponent;
using PortablePersonality.Protocol;

namespace PortablePersonality.Service
{
    /// <summary>
    /// P2 Service
    /// 
    /// Runs the profiling logic (profiling transmission manager) on RIM PlayBook and Windows Machines.
    /// </summary>
    public class PpService : ServiceBase
    {
        private Container components = null;

        /// <summary>
        /// Every event is wired in the constructor, before OnStart, so nothing raised once
        /// transport starts is missed. Each handler is added once per instance, so a second
        /// PpService would log and dispatch twice.
        /// </summary>
        public PpService()
        {
            InitializeComponent();

            // Hook up event handler
            TransportApi.Instance.OnDeviceAvailable += new DeviceHandler(Controller.Instance.Callback_ClientAvailable);
            TransportApi.Instance.OnDeviceUnavailable += new DeviceHandler(Controller.Instance.Callback_ClientUnavailable);
            TransportApi.Instance.OnDeviceConnected += new DeviceHandler(Controller.Instance.Callback_ClientConnected);
            TransportApi.Instance.OnDeviceDisconnected += new DeviceHandler(Controller.Instance.Callback_ClientDisconnected);
            TransportApi.Instance.OnDataReceived += new DataReceivedHandler(Controller.Instance.Callback_RecvDataFromClient);
            ProfileManager.Instance.OnProfileUpdated += new ProfileChangedHandler(Controller.Instance.Callback_ProfileChanged);
            ProfileManager.Instance.OnProfileCreated += new ProfileChangedHandler(Controller.Instance.Callback_ProfileChanged);
            Controller.Instance.OnCommandSent += new CommandSentHandler(this.LogCommandSentEventToGui);
            Controller.Instance.OnCommandReceived += new CommandReceivedHandler(this.LogCommandReceivedEventToGui);
        }

        /// <summary>
        /// Started by the service control manager on Windows, the service is handed to it, which
        /// calls OnStart and OnStop. Otherwise it runs as a plain process: OnStart is called
        /// directly and the thread then sleeps forever. Stopping the process is the only way out,
        /// and OnStop is not called on that path.
        /// </summary>
        static void Main()
        {
            try
            {
                PpService newService = new PpService();

                if (Config.PlatformID == System.PlatformID.Win32NT && !Environment.UserInteractive)
                {
                    // Report to the service control manager
                    ServiceBase.Run(newService);
                }
                else
                {
                    // Call overriden OnStart() directly
                    newService.OnStart(new string[] { });

                    // Wait
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, without the stack trace, and the process then exits.
                string errorMsg = ex.Message;
                Config.Instance.Log(errorMsg);
            }
        }

        #region GUI Interaction (Log to GUI)
        public void LogCommandReceivedEventToGui(object sender, Command command, Client client)
        {
            string commandStr = (command.CommandType.ToString()) +
                                " received from " + client.Device.DeviceName;
            Config.Instance.Log(commandStr);
        }

        public void LogCommandSentEventToGui(object sender, PpCommand commandType, Client client)
        {
            string commandStr = commandType.ToString() + " sent to " + client.Device.DeviceName;
            Config.Instance.Log(commandStr);
        }
        #endregion GUI Interaction (Log to GUI)

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.ServiceName = "Service1";
        }

        protected override void Dispose(bool disposing)
        {
            // Dispose the service resources...
            if (disposing == true)
            {
                // Dispose the components...
                if (this.components != null)
                {
                    this.components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
         
        #endregion Component Designer generated code

        #region Inherited methods from ServiceBase

        /// <summary>
        /// Starts the transport only on WinCE (listen only) or Win32NT (listen and discover). On
        /// any other platform it initialises the transport but never starts it, and still records a
        /// start time.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                // Init TransportApi
                TransportApi.Instance.Init(Config.TransmissionComponentsDir);

                // Determine mode depending on Platform
                if (Config.PlatformID == System.PlatformID.WinCE)
                {
                    // We are running as application on PlayBook device/simulator
                    // Start profiling transmission mananger in
                    // Mode: Listening Only
                    TransportApi.Instance.Start(ExecutionMode.LISTENING_ONLY);

                    // Log
                    Config.Instance.LogInfo("P2 Application Online. Execution Mode: Listening Only");
                }
                else if (Config.PlatformID == System.PlatformID.Win32NT)
                {
                    // We are running as service on Windows device
                    // Start profiling transmission mananger in
                    // Mode: Listening and Discovering
                    TransportApi.Instance.Start(ExecutionMode.LISTENING_AND_DISCOVERING);

                    // Log
                    Config.Instance.LogInfo("P2 Service Online. Execution Mode: Listening and Discovering");
                }

                // Write StartTime to registry
                Config.Instance.SetServiceRegProperty("StartTime", System.DateTime.Now.ToOADate());
            }
            catch (Exception ex)
            {
                // Any failure is logged and passed on, so the start fails instead of reporting a
                // service without its transport as running.
                Config.Instance.LogError("Starting P2 Service failed:\n" + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// The transport is stopped before the offline message, so that message is logged only
        /// after the connections are closed.
        /// </summary>
        protected override void OnStop()
        {
            // Stop the TransportApi => free()
            TransportApi.Instance.Stop();

            if (Config.PlatformID == System.PlatformID.WinCE)
            {
                // We are running as application on PlayBook device/simulator
                Config.Instance.LogInfo("P2 Application Offline");
            }
            else if (Config.PlatformID == System.PlatformID.Win32NT)
            {
                // We are running as service on Windows device
                Config.Instance.LogInfo("P2 Service Offline");
            }
        }

        protected override void OnCustomCommand(int command)
        {
            switch (command)
            {
                // Custom command 0 reloads the accounts; every other value is logged as a warning
                // and ignored.
                case 0: // RELOAD_ACCOUNTS
                    {
                        Config.Instance.LogInfo("Received CustomCommand RELOAD_ACCOUNTS");
                        Config.Instance.ReloadAccounts();
                    }
                    break;
                default:
                    Config.Instance.LogWarning("OnCustomCommand(): Received unknown CustomCommand: " + command);
                    break;
            }
        }
      
        #endregion Methods inherited from ServiceBase
    }
}
