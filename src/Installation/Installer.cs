/*
 * Registers the program as a Windows service that runs as LocalSystem and starts automatically. On
 * install it makes sure a registry key exists that holds a GUID, created only when none is stored,
 * plus the assembly version. It then reads the service's image path back from the service control
 * manager's key and re-registers the event log source. On uninstall it removes the service and its
 * event source, and deletes a custom log only when no sources remain in it.
 */
namespace PortablePersonality.Service.Installation
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.IO;
    using System.ServiceProcess;

    using Microsoft.Win32;


    [System.ComponentModel.RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components = null;
        private ServiceProcessInstaller serviceProcessInstaller = null;
        private ServiceInstaller serviceInstaller = null;

        public Installer()
        {
            this.InitializeComponent();
        }


        protected override void Dispose( bool disposing )
        {
            if(disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }


        /// <summary>
        /// Because the LocalSystem account is used, username and password stay null, so
        /// installation does not ask for credentials.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new ServiceProcessInstaller();
            this.serviceInstaller = new ServiceInstaller();

            this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;

            this.serviceInstaller.Description = Config.ServiceDescription;
            this.serviceInstaller.ServiceName = Config.ServiceName;
            this.serviceInstaller.StartType = ServiceStartMode.Automatic;

            this.Installers.AddRange(new System.Configuration.Install.Installer[] { this.serviceInstaller, this.serviceProcessInstaller });
        }

        /// <summary>
        /// base.Install runs first because it registers the service, and the ImagePath value read
        /// further down exists only after that.
        /// </summary>
        public override void Install(IDictionary stateServer)
        {
            try
            {
                base.Install(stateServer);

                RegistryKey HKLM = Registry.LocalMachine;
                // Opened writable so that the PortablePersonality and P2_Service subkeys can be
                // created beneath it.
                RegistryKey CurrentCtrlSet = HKLM.OpenSubKey(@"System\CurrentControlSet\Services\", true);
                RegistryKey ppRegKey = null;
                RegistryKey serviceRegKey = null;
                if (!TryGetSubKey(CurrentCtrlSet, "PortablePersonality", out ppRegKey))
                    ppRegKey = CurrentCtrlSet.CreateSubKey("PortablePersonality");
                if (!TryGetSubKey(ppRegKey, "P2_Service", out serviceRegKey))
                    serviceRegKey = ppRegKey.CreateSubKey("P2_Service");

                string strGUID = null;
                // A stored guid is reused, so reinstalling keeps the same identifier; a new one is
                // generated only when the value is absent.
                if (!TryGetValue(serviceRegKey, "guid", out strGUID))
                {
                    strGUID = Guid.NewGuid().ToString();
                    serviceRegKey.SetValue("guid", strGUID, RegistryValueKind.String);
                }

                Trace.WriteLine("GUID = " + strGUID);
                FileInfo fi = new FileInfo(this.GetType().Assembly.Location);
                string path = fi.DirectoryName;
                Trace.WriteLine("path = " + path);
                Trace.WriteLine("Assebmbly = " + this.GetType().Assembly.FullName);

                // FullName has the form "Name, Version=a.b.c.d, Culture=..., PublicKeyToken=...".
                // Element 1, trimmed, is "Version=a.b.c.d", and Substring(8) drops the 8-character
                // "Version=" prefix, leaving "a.b.c.d".
                string[] strName = (this.GetType().Assembly.FullName).Split(',');
                string version = (strName[1].Trim()).Substring(8);
                serviceRegKey.SetValue("Version", version);
                Trace.WriteLine("Version = " + version);

                // the service control manager writes the image path under the service's own key
                string strImagePath = null;
                // The service's own key is named by ServiceName, which InitializeComponent set
                // from Config.ServiceName.
                RegistryKey scmRegKey = CurrentCtrlSet.OpenSubKey(this.serviceInstaller.ServiceName);
                if ((strImagePath = (string)scmRegKey.GetValue("ImagePath")) == null)
                    throw new Exception("Service's Image Path cannot be retrieved from Registry");
                scmRegKey.Close();
                serviceRegKey.Close();
                ppRegKey.Close();
                CurrentCtrlSet.Close();

                FileInfo imageFi = new FileInfo(strImagePath);
                strImagePath = imageFi.DirectoryName;
                Trace.WriteLine("InstallPath = " + strImagePath);

                // install event log
                if (EventLog.SourceExists(Config.EventLogSource))
                    EventLog.DeleteEventSource(Config.EventLogSource);

                // After the deletion above, this creates the source again, bound to
                // Config.EventLogFolder even if it was registered to another log before.
                if (!EventLog.SourceExists(Config.EventLogSource))
                    EventLog.CreateEventSource(Config.EventLogSource, Config.EventLogFolder);
            }
            catch (System.Exception ex)
            {
                // Any failure is wrapped, with the original exception kept as the inner exception.
                throw new InstallException("An error occurred during the installation.", ex);
            }
        }

        public override void Uninstall(IDictionary stateServer)
        {
            try
            {
                // execute default action - deregister service
                base.Uninstall(stateServer);

                // uninstall eventlog from service
                if (EventLog.SourceExists(Config.EventLogSource))
                    EventLog.DeleteEventSource(Config.EventLogSource);

                // The Application log is never deleted. A custom log is deleted only when no event
                // source subkeys are left under it.
                if (EventLog.Exists(Config.EventLogFolder) && Config.EventLogFolder.ToLower() != "application")
                {
                    if (FindSourceNamesFromLog(Config.EventLogFolder).Length == 0)
                    {
                        EventLog.Delete(Config.EventLogFolder);
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw new InstallException("An error occured during the uninstallation:\n" + ex.ToString());
            }
        }



        #region Registry Routines

        /// <summary>
        /// Opens the key writable. Returns false, with subKey null, when the subkey does not exist.
        /// </summary>
        private bool TryGetSubKey(RegistryKey parentKey, string subKeyName, out RegistryKey subKey)
        {
            return null != (subKey = parentKey.OpenSubKey(subKeyName, true));
        }

        /// <summary>
        /// The value is set to "" when missing, so callers must rely on the returned flag rather
        /// than on the string.
        /// </summary>
        private bool TryGetValue(RegistryKey parentKey, string valueName, out string value)
        {
            value = "";
            object objVal = null;
            if (null != (objVal = parentKey.GetValue(valueName)))
            {
                value = objVal.ToString();
            }
            return objVal != null;
        }

        /// <summary>
        /// Source names are the subkey names of the log's key under Eventlog. The result is an
        /// empty array when the log key is missing or has no subkeys.
        /// </summary>
        private string[] FindSourceNamesFromLog(string logName)
        {
            List<string> sources = new List<string>();
            RegistryKey logKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Eventlog\\" + logName);
            if (logKey != null && logKey.SubKeyCount > 0)
            {
                string[] others = logKey.GetSubKeyNames();
                sources.Capacity = logKey.SubKeyCount;
                sources.AddRange(others);
            }
            if (logKey != null)
                logKey.Close();
            return sources.ToArray();
        }

        #endregion
    }
}
