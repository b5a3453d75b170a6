/*
 * Holds the service's process-wide settings and logging, reached through the lazily created
 * singleton Instance. Construction recreates the event log source and creates the profile folders
 * beneath the service's folder when they are absent. It also opens or creates the service's
 * registry key under the local machine hive. From that key it loads, or first generates, the
 * service GUID, the source version and the list of associated accounts. ReloadAccounts and the
 * AssociatedAccounts setter fire OnAccountNamesChanged, with the old and new arrays, only when the
 * list differs. Fixed names, modes and the protocol version are static values.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using Microsoft.Win32;
using System.Diagnostics;
using PortablePersonality.Protocol;
using PortablePersonality.TransmissionAPI;

namespace PortablePersonality.Service
{
    public class Config
    {
        public event AccountNamesChangedHandler OnAccountNamesChanged;

        /// <summary>
        /// The public reload fires the change event. The constructor uses LoadAccounts instead,
        /// which never fires it.
        /// </summary>
        public void ReloadAccounts()
        {
            ReloadAccounts(true);
        }
        /// <summary>
        /// Returns null both when the value is absent and when reading it throws. The failure is
        /// only logged, so callers cannot tell the two cases apart.
        /// </summary>
        public Object ReadServiceRegProperty(string property)
        {
            try
            {
                return m_serviceRegKey.GetValue(property);
            }
            catch (Exception e)
            {
                LogError("Value of " + property + " in registry key " +
                    m_serviceRegKey.ToString() + " cannot be read:\n" + 
                    e.ToString());
                return null;
            }
        }
        /// <summary>
        /// Reports failure as false after logging the key name. The exception itself is not kept.
        /// </summary>
        public bool SetServiceRegProperty(string property, object value)
        {
            try
            {
                m_serviceRegKey.SetValue(property, value);
                return true;
            }
            catch (Exception)
            {
                LogError("Cannot write to Registry Key :\n" + m_serviceRegKey.ToString());
                return false;
            }
        }
        private void LoadAccounts()
        {
            ReloadAccounts(false);
        }

        /// <summary>
        /// Accounts are stored as one string array read in pairs, entries 2i and 2i+1 forming
        /// account i. With five strings, two accounts are built and the last string is ignored.
        /// </summary>
        private void ReloadAccounts(bool bFireEvent)
        {
            // read accounts from registry
            object objAccount = ReadServiceRegProperty("accounts");
            P2UserAccount[] arrAccountNames = null;
            try
            {
                if (objAccount != null)
                {
                    // The cast throws if the registry value is not a string array. The catch below
                    // logs that, and the previous list stays in place.
                    string[] strs = (string[])objAccount;
                    int nAccount = strs.Length / 2;
                    arrAccountNames = new P2UserAccount[nAccount];
                    for (int i = 0; i < nAccount; ++i)
                    {
                        arrAccountNames[i] = new P2UserAccount(strs[i * 2], strs[i * 2 + 1]);
                    }
                }
                else
                {
                    // An absent value gives an empty array rather than null, so a successful load
                    // always leaves an array behind.
                    arrAccountNames = new P2UserAccount[0];
                }

                if (bFireEvent)
                {
                    // fire OnAccountNamesChanged Event if account list has changed
                    if (false == Tools.IsEqual<P2UserAccount>(m_arrAccountNames, arrAccountNames, true))
                    {
                        if (null != OnAccountNamesChanged)
                        {
                            // This fires before m_arrAccountNames is replaced, so handlers reading
                            // AssociatedAccounts still see the old list.
                            OnAccountNamesChanged(m_arrAccountNames, arrAccountNames);
                        }
                    }
                }
                m_arrAccountNames = arrAccountNames;
            }
            catch (Exception e)
            {
                LogError("Reloading associated accounts from registry failed with exception : " + e.ToString());
            }
        }
        

        public void Log(string msg)
        {
            LogInfo(msg);

        }

        /// <summary>
        /// Unlike LogInfo, LogError and LogWarning, this overload has no try block, so a failing
        /// event log write reaches the caller. The entry type also picks the Trace method: audit
        /// failures trace as errors and audit successes as information.
        /// </summary>
        public void Log(string msg, EventLogEntryType eventLogEntryType)
        {
            if (IsEventLogging)
                EventLog.WriteEntry(msg, eventLogEntryType);

            switch (eventLogEntryType)
            {
                case EventLogEntryType.Error:
                case EventLogEntryType.FailureAudit:
                    Trace.TraceError(msg);
                    break;
                case EventLogEntryType.Information:
                case EventLogEntryType.SuccessAudit:
                    Trace.TraceInformation(msg);
                    break;
                case EventLogEntryType.Warning:
                    Trace.TraceWarning(msg);
                    break;
                default:
                    break;
            }


        }

        /// <summary>
        /// Writes to the event log only while IsEventLogging is set, and always traces. Any
        /// exception is swallowed, so this method never throws to its caller.
        /// </summary>
        public void LogInfo(string msg)
        {
            try
            {
                if (IsEventLogging)
                    EventLog.WriteEntry(msg, EventLogEntryType.Information);
                Trace.TraceInformation(msg);
            }
            catch (Exception)
            { }
        }
        public void LogError(string msg)
        {
            try
            {
                if (IsEventLogging)
                    EventLog.WriteEntry(msg, EventLogEntryType.Error);
                Trace.TraceError(msg);
            }
            catch (Exception)
            { }
        }
        public void LogWarning(string msg)
        {
            try
            {
                if (IsEventLogging)
                    EventLog.WriteEntry(msg, EventLogEntryType.Warning);
                Trace.TraceWarning(msg);
            }
            catch (Exception)
            { }
        }

        #region PROPERTIES
        public Guid ServiceGuid
        {
            get { return m_serviceGuid; }
        }
        public UInt64 SourceVersion
        {
            get { return m_ulSourceVersion; }
            set
            {
                // Each new version is stored at once, so it survives the process ending without
                // the finalizer.
                m_ulSourceVersion = value;
                SetServiceRegProperty("srcversion", m_ulSourceVersion.ToString());
            }
        }

        public P2UserAccount[] AssociatedAccounts
        {
            get
            {
                // The stored array itself is returned, so changes made by callers through it
                // bypass the change event.
                return m_arrAccountNames;
            }
            set
            {
                // A null assignment is stored as an empty array, so comparisons and readers always
                // get an array.
                if (value == null)
                    value = new P2UserAccount[0];

                // reload array of accounts if account list has changed
                if (false == Tools.IsEqual<P2UserAccount>(m_arrAccountNames, value, true))
                {
                    // fire OnAccountNamesChanged Event if account list has changed
                    if (null != OnAccountNamesChanged)
                    {
                        // The event fires before the field changes, so handlers still read the old
                        // list through this property.
                        OnAccountNamesChanged(m_arrAccountNames, value);
                    }
                    m_arrAccountNames = value;
                }
            }
        }
        public XmlWriterSettings XmlSettings
        {
            get { return m_xmlSettings; }
        }
        public DirectoryInfo ProfilesDirectory
        {
            get
            {
                return m_profilesDir;
            }
        }
        public DirectoryInfo InvalidProfilesDirectory
        {
            get
            {
                return m_invalidProfilesDir;
            }
        }
        public EventLog EventLog
        {
            get { return m_eventLog; }
        }
        public bool IsEventLogging
        {
            get { return m_bIsEventLogging; }
        }
        #endregion

        #region STATIC_PROPERTIES
        /// <summary>
        /// Lazily created under a lock, so two threads reaching this first share one Config.
        /// </summary>
        public static Config Instance
        {
            get
            {
                lock (s_instanceLock)
                {
                    if (m_instance == null)
                    {
                        m_instance = new Config();
                    }
                    return m_instance;
                }
            }
        }
        /// <summary>
        /// The directory is set by the constructor, so until Instance is first read this returns
        /// the relative current-directory path.
        /// </summary>
        public static DirectoryInfo TransmissionComponentsDir
        {
            get { return new DirectoryInfo(s_transmissionComponentsDir); }
        }
        public static PlatformID PlatformID
        {
            get { return s_platformId; }
        }
        public static PpMergeMode MergeKeyMode
        {
            get { return s_mergeKeyMode; }
        }
        public static PpMergeMode DefaultMergeMode
        {
            get { return s_defaultMergeMode; }
        }
        public static PpProfilingMode DefaultProfilingMode
        {
            get { return s_defaultProfilingMode; }
        }
        public static bool AbortOnError
        {
            get { return s_bAbortOnError; }
        }
        public static bool MergeDuplicateKeys
        {
            get { return s_bMergeDuplicateKeys; }
        }
        /// <summary>
        /// ClientCommandDecoder compares each received frame's version byte against this value and
        /// discards frames that differ.
        /// </summary>
        public static byte PpProtocolHeaderVersion
        {
            get { return s_bytePpProtocolHeaderVersion; }
        }
        public static string EventLogSource
        {
            get { return s_eventLogSource; }
        }
        public static string EventLogFolder
        {
            get { return s_eventLogFolder; }
        }
        public static string ServiceName
        {
            get { return s_serviceName; }
        }
        public static string ServiceDescription
        {
            get { return s_serviceDescription; }
        }
        public static string ServiceFriendlyName
        {
            get { return s_serviceFriendlyName; }
        }
        public static string RegistryKey
        {
            get { return s_strRegKey; }
        }
        #endregion

        #region PRIVATE CONSTRUCTOR
        /// <summary>
        /// Runs once, inside Instance's lock. The event log is set up first so that the directory
        /// step can already log, and the registry key must be open before the GUID, version and
        /// accounts are read from it.
        /// </summary>
        private Config()
        {
            // create event log
            if (EventLog.SourceExists(Config.EventLogSource))
            {
                // An existing source is deleted and created afresh on every construction, so it
                // ends up registered under EventLogFolder.
                EventLog.DeleteEventSource(EventLogSource);
            }
            EventLog.CreateEventSource(Config.EventLogSource, Config.EventLogFolder);
            m_eventLog = new EventLog();
            m_eventLog.Source = Config.EventLogSource;
            // if eventlog is full - clear values (not every event log implementation supports it):
            try
            {
                // OverwriteAsNeeded lets new entries replace the oldest once the log is full. The
                // zero retention-day count matters only to other overflow actions.
                m_eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
            }
            catch (NotSupportedException)
            {
            }

            // get directories of Transmission Components and Profiles: the folder the service is
            // started from, or the executable's folder when it runs as a Windows service, which
            // starts in the system folder
            string baseDir = System.Environment.CurrentDirectory;
            if (String.Equals(baseDir, System.Environment.SystemDirectory, StringComparison.OrdinalIgnoreCase))
            {
                baseDir = Path.GetDirectoryName(typeof(Config).Assembly.Location);
            }
            // Kept in a static field, which TransmissionComponentsDir reads.
            s_transmissionComponentsDir = baseDir;
            // -- profiles dir
            string strProfilesDir = baseDir + "\\profiles";
            if (false == Directory.Exists(strProfilesDir))
            {
                m_profilesDir = Directory.CreateDirectory(strProfilesDir);
                // Logging this creation relies on the event log set up above.
                Log("Create Profile Directory: " + strProfilesDir);
            }
            else
            {
                m_profilesDir = new DirectoryInfo(strProfilesDir);
            }

            // check if invalid-profiles exists
            string strInvProfilesDir = strProfilesDir + "\\invalid";
            if (false == Directory.Exists(strInvProfilesDir))
            {
                // The invalid folder sits inside the profiles folder.
                m_invalidProfilesDir = Directory.CreateDirectory(strInvProfilesDir);
            }
            else
            {
                m_invalidProfilesDir = new DirectoryInfo(strInvProfilesDir);
            }


            // create xmlWriterSettings
            m_xmlSettings = new XmlWriterSettings();
            // These are the shared settings handed out through XmlSettings: indented output using
            // tabs.
            m_xmlSettings.Indent = true;
            m_xmlSettings.IndentChars = "\t";

            // init. service.regkey fields
            m_serviceRegKey = Registry.LocalMachine.OpenSubKey(Config.RegistryKey, true);
            if (m_serviceRegKey == null)
            {
                m_serviceRegKey = Registry.LocalMachine.CreateSubKey(Config.RegistryKey);
            }

            // guid
            object objValue = null;
            if (null == (objValue = m_serviceRegKey.GetValue("guid")))
            {
                // When no GUID is stored yet, a new one is generated and stored as a string, so
                // later starts read back the same identifier.
                m_serviceGuid = Guid.NewGuid();
                m_serviceRegKey.SetValue("guid", m_serviceGuid.ToString());
            }
            else
            {
                m_serviceGuid = new Guid((string)objValue);
            }
            // client source version
            if (null == (objValue = m_serviceRegKey.GetValue("srcversion")))
            {
                m_ulSourceVersion = 1;
                m_serviceRegKey.SetValue("srcversion", m_ulSourceVersion.ToString());
            }
            else
            {
                // The version is kept as a decimal string and parsed back. A stored value that is
                // not a UInt64 string makes the constructor throw.
                m_ulSourceVersion = UInt64.Parse((string)objValue);
            }

            // init account names
            LoadAccounts();
        }
        #endregion


        #region DESTRUCTOR
        ~Config()
        {
            // The finalizer writes the current source version back to the registry so that it
            // survives a restart. A Config whose construction failed before its event log was
            // created has read no version to write back.
            if (m_eventLog == null)
                return;
            RegistryKey serviceRegKey = Registry.LocalMachine.OpenSubKey(Config.RegistryKey, true);
            if (serviceRegKey == null)
            {
                serviceRegKey = Registry.LocalMachine.CreateSubKey(Config.RegistryKey);
            }

            serviceRegKey.SetValue("srcversion", m_ulSourceVersion.ToString());

            m_eventLog.Close();
        }
        #endregion

        #region PRIVATE VARIABLES

        /// <summary>
        /// Read and assigned only under s_instanceLock, in Instance.
        /// </summary>
        static private Config m_instance = null;
        static private readonly object s_instanceLock = new object();
        private static PpMergeMode s_defaultMergeMode = PpMergeMode.OVERWRITE;
        private static PpProfilingMode s_defaultProfilingMode = PpProfilingMode.UseOldButUpdateWithNew;
        private static PpMergeMode s_mergeKeyMode = PpMergeMode.UNSPECIFIED;
        private static PlatformID s_platformId = Environment.OSVersion.Platform;
        private static bool s_bAbortOnError = false;
        private static bool s_bMergeDuplicateKeys = true;
        private static byte s_bytePpProtocolHeaderVersion = 1;
        private static string s_transmissionComponentsDir = ".\\";
        private static string s_eventLogSource = "P2_Service";
        private static string s_eventLogFolder = "PortablePersonality";
        private static string s_serviceName = "Portable Personality Service";
        private static string s_serviceDescription = "Manages and distributes Portable Personality User Profiles.";
        private static string s_strRegKey = "System\\CurrentControlSet\\Services\\PortablePersonality\\P2_Service";
        /// <summary>
        /// Defaults to the machine name, read once when the type is initialised.
        /// </summary>
        private static string s_serviceFriendlyName = Environment.MachineName;


        Guid m_serviceGuid = Guid.Empty;
        UInt64 m_ulSourceVersion = 0;
        P2UserAccount[] m_arrAccountNames = null;
        DirectoryInfo m_profilesDir;
        DirectoryInfo m_invalidProfilesDir;
        XmlWriterSettings m_xmlSettings;
        RegistryKey m_serviceRegKey = null;
        EventLog m_eventLog;
        /// <summary>
        /// Checked before each event log write. When false, messages go only to Trace.
        /// </summary>
        bool m_bIsEventLogging = true;
        #endregion
    }
}
