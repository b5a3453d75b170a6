using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using PortablePersonality.Protocol;

namespace PortablePersonality.Service
{
    /// <summary>
    /// This class contains functions that provide a way of managing the profiles that the Service uses.
    /// </summary>
    class ProfileManager
    {
        /// <summary>
        /// Shared instance, created on the first read of Instance; because the constructor scans
        /// and loads the whole profiles directory, that first read does all of that work.
        /// </summary>
        private static ProfileManager m_instance = null;

        /// <summary>
        /// Gets the only instance of the ProfileManager class.
        /// </summary>
        public static ProfileManager Instance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = new ProfileManager();
                }
                return m_instance;
            }
        }

        /// <summary>
        /// Creates a new instance of the ProfileManager class.
        /// </summary>
        public ProfileManager()
        {
            // All three maps are keyed by account name. Provider file entries are grouped in one
            // list per account, one entry per provider GUID, and the memory map holds the merged
            // account profiles that updates are applied to.
            m_accountProfileInfos = new Dictionary<string, LocalAccountProfile>();
            m_providerProfileInfos = new Dictionary<string, List<LocalProviderProfile>>();
            m_accountProfiles = new Dictionary<string, DirtyMemoryProfile>();
            // The provider-session UpdateAccountProfile writes its session and subtract debug
            // copies into this subdirectory; DirectoryInfo.Create leaves an existing directory as
            // it is.
            m_dbgDir = new DirectoryInfo(Config.Instance.ProfilesDirectory + @"\dbg");
            m_dbgDir.Create();

            // Only top-level files are read. The account format is tried before the provider
            // format, so a name that passes both checks is loaded as an account profile. Files
            // that pass neither check are moved to the invalid-profiles directory here, and files
            // that fail loading are moved there by the load methods themselves.
            FileInfo[] files = Config.Instance.ProfilesDirectory.GetFiles("*.*");
            foreach (FileInfo file in files)
            {
                if (IsValidAccountProfileFormat(file))
                {
                    MemoryProfile accountProfile = null;
                    LocalAccountProfile localAccountProfile = null;
                    // Validation and repair run at start-up, so a repaired document is written
                    // back to its file before the service uses it.
                    if (LoadAccountProfileInfo(file, out localAccountProfile, out accountProfile, validateAndRepair: true))
                    {
                        AddAccountProfileInfo(localAccountProfile);
                        AddAccountMemoryProfile(accountProfile);
                    }
                }
                else if (IsValidProviderProfileFormat(file))
                {
                    LocalProviderProfile providerProfile = null;
                    if (LoadProviderProfileInfo(file, out providerProfile, validateAndRepair: true))
                    {
                        AddProviderProfileInfo(providerProfile);
                    }
                }
                else
                {
                    BackupInvalidProfile(file);
                }
            }

            // The watcher is started only after the initial scan. Having DirectoryName in the
            // filter makes deletions and renames of the dbg and invalid-profiles subdirectories
            // raise events, which the handlers use to recreate them.
            m_fileSystemWatcher = new FileSystemWatcher(Config.Instance.ProfilesDirectory.FullName);
            m_fileSystemWatcher.IncludeSubdirectories = false;
            m_fileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
            // Created and Changed share one handler, which reloads a known file only when its
            // write time differs from the one the service stored.
            m_fileSystemWatcher.Created += new FileSystemEventHandler(Callback_fileSystemWatcher_ChangedOrCreated);
            m_fileSystemWatcher.Deleted += new FileSystemEventHandler(Callback_fileSystemWatcher_Deleted);
            m_fileSystemWatcher.Changed += new FileSystemEventHandler(Callback_fileSystemWatcher_ChangedOrCreated);
            m_fileSystemWatcher.Renamed += new RenamedEventHandler(Callback_fileSystemWatcher_Renamed);
            m_fileSystemWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// For a known account or provider entry the handler takes control of the entry and reloads
        /// it only if the file's LastWriteTime differs from LastUpdateByService. A write made by
        /// the update or create methods stored exactly that time, so it causes no reload. Valid
        /// files with no entry yet are loaded and added, and files matching neither name format are
        /// moved to the invalid-profiles directory.
        /// </summary>
        private void Callback_fileSystemWatcher_ChangedOrCreated(object sender, FileSystemEventArgs e)
        {
            // Any path ending in the letters "tmp" is skipped, which covers ".tmp" files as well
            // as any other name ending that way.
            if (e.FullPath.EndsWith("tmp"))
                return;

            FileInfo file = new FileInfo(e.FullPath);
            if (file.Name == Config.Instance.InvalidProfilesDirectory.Name)
                return;
            if (file.Name == m_dbgDir.Name)
                return;

            string name;
            if (IsValidAccountProfileFormat(file, out name))
            {
                LocalAccountProfile localProfile = null;
                MemoryProfile remoteProfile = null;
                if (TryGetAccountProfileInfo(name, out localProfile))
                {
                    // localProfile is overwritten by the out parameter of the reload, so the
                    // object that was actually locked is kept here, and that object is the one
                    // released in finally.
                    LocalAccountProfile lockedProfile = localProfile;
                    try
                    {
                        // Control of the entry is taken before the time comparison, in the same
                        // way the update methods take it around their own writes.
                        localProfile.RequestControl();
                        if (localProfile.LastUpdateByService != file.LastWriteTime)
                        {
                            // The old entry is removed before the reload. If loading fails, the
                            // file has already been moved to the invalid-profiles directory and
                            // the account is left without a file entry, while its memory profile
                            // stays in place.
                            RemoveAccountProfileInfo(name);
                            if (LoadAccountProfileInfo(file, out localProfile, out remoteProfile, validateAndRepair: true))
                            {
                                AddAccountProfileInfo(localProfile);
                                // The account's memory profile is replaced by one built from the
                                // reloaded file, so edits made on disk take the place of the
                                // merged in-memory state.
                                AddAccountMemoryProfile(remoteProfile);
                            }
                        }
                    }
                    finally
                    {
                        lockedProfile.ReleaseControl();
                    }
                }
                else
                {
                    if (LoadAccountProfileInfo(file, out localProfile, out remoteProfile, validateAndRepair: true))
                    {
                        AddAccountProfileInfo(localProfile);
                        AddAccountMemoryProfile(remoteProfile);
                    }
                }
            }
            else
            {
                Guid providerGuid;
                // Provider files follow the same steps as account files, with the entry identified
                // by account name and provider GUID together.
                if (IsValidProviderProfileFormat(file, out name, out providerGuid))
                {
                    LocalProviderProfile profileInfo = null;
                    if (TryGetProviderProfileInfo(name, providerGuid, out profileInfo))
                    {
                        LocalProviderProfile lockedProfileInfo = profileInfo;
                        try
                        {
                            profileInfo.RequestControl();
                            if (profileInfo.LastUpdateByService != file.LastWriteTime)
                            {
                                RemoveProviderProfileInfo(name, providerGuid);
                                if (LoadProviderProfileInfo(file, out profileInfo, validateAndRepair: true))
                                {
                                    AddProviderProfileInfo(profileInfo);
                                }
                            }
                        }
                        finally
                        {
                            lockedProfileInfo.ReleaseControl();
                        }
                    }
                    else
                    {
                        if (LoadProviderProfileInfo(file, out profileInfo, validateAndRepair: true))
                        {
                            AddProviderProfileInfo(profileInfo);
                        }
                    }
                }
                else
                {
                    // A file that is neither an account nor a provider profile name is moved out
                    // of the profiles directory.
                    BackupInvalidProfile(file);
                }
            }

        }

        /// <summary>
        /// Only the map entries for the file are removed; an account's memory profile stays in
        /// m_accountProfiles after its file is deleted. A deleted invalid-profiles directory is
        /// created again, which gives later BackupInvalidProfile moves their target, whereas a
        /// deleted dbg directory just ends the handler.
        /// </summary>
        private void Callback_fileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            FileInfo file = new FileInfo(e.FullPath);
            string name;
            Guid providerGuid;
            if (file.Name == Config.Instance.InvalidProfilesDirectory.Name)
                Config.Instance.InvalidProfilesDirectory.Create();

            if (file.Name == m_dbgDir.Name)
                return;

            if (IsValidAccountProfileFormat(file, out name))
            {
                Config.Instance.LogInfo("The Account Profile file " + file.Name + " was deleted.");
                RemoveAccountProfileInfo(name);
            }
            else
            {
                if (IsValidProviderProfileFormat(file, out name, out providerGuid))
                {
                    Config.Instance.LogInfo("The Provider Profile file " + file.Name + " was deleted.");
                    RemoveProviderProfileInfo(name, providerGuid);
                }
            }
        }

        /// <summary>
        /// A dbg or invalid-profiles directory that was renamed away is recreated under its old
        /// name before the file logic runs.
        /// </summary>
        private void Callback_fileSystemWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            FileInfo oldFile = new FileInfo(e.OldFullPath);
            FileInfo newFile = new FileInfo(e.FullPath);
            if (oldFile.Name == Config.Instance.InvalidProfilesDirectory.Name)
                Config.Instance.InvalidProfilesDirectory.Create();

            if (oldFile.Name == m_dbgDir.Name)
                m_dbgDir.Create();

            // A rename inside the profiles folder drops the old name's entry. The new name is then
            // loaded as if it had just been created.
            if (oldFile.Directory.FullName == Config.Instance.ProfilesDirectory.FullName)
                this.Callback_fileSystemWatcher_Deleted(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, oldFile.DirectoryName, oldFile.Name));

            // RenamedEventArgs carries the new path in FullPath, so the new name is checked like a
            // created file and is moved to the invalid-profiles directory when it matches neither
            // format.
            this.Callback_fileSystemWatcher_ChangedOrCreated(sender, e);
        }

        /// <summary>
        /// Both events pass the manager, the client behind the change, the profile's info and the
        /// in-memory profile. OnProfileUpdated is raised after the account profile's own locks are
        /// released, and OnProfileCreated is raised while the new profile's locks are still held.
        /// </summary>
        public event ProfileChangedHandler OnProfileUpdated;
        public event ProfileChangedHandler OnProfileCreated;

        private Dictionary<string, LocalAccountProfile> m_accountProfileInfos;
        private Dictionary<string, List<LocalProviderProfile>> m_providerProfileInfos;
        /// <summary>
        /// An account can have a memory profile but no file entry; the update methods create a
        /// missing file entry only for accounts listed in Config.Instance.AssociatedAccounts.
        /// </summary>
        private Dictionary<string, DirtyMemoryProfile> m_accountProfiles;
        private DirectoryInfo m_dbgDir = null;
        private FileSystemWatcher m_fileSystemWatcher = null;

        /// <summary>
        /// Returns a new array filled under the map's lock, so callers can enumerate it while
        /// watcher threads change the map; the elements are the live entry objects.
        /// </summary>
        public LocalProfileInfo[] AccountProfiles
        {
            get
            {
                lock (m_accountProfileInfos)
                {
                    LocalAccountProfile[] values = new LocalAccountProfile[m_accountProfileInfos.Values.Count];
                    m_accountProfileInfos.Values.CopyTo(values, 0);
                    return values;
                }
            }
        }

        /// <summary>
        /// Snapshot of the in-memory account profiles, taken under the map's lock like
        /// AccountProfiles.
        /// </summary>
        public DirtyMemoryProfile[] MemoryAccountProfiles
        {
            get
            {
                lock (m_accountProfiles)
                {
                    DirtyMemoryProfile[] values = new DirtyMemoryProfile[m_accountProfiles.Values.Count];
                    m_accountProfiles.Values.CopyTo(values, 0);
                    return values;
                }
            }
        }

        /// <summary>
        /// Lookup under the map's lock; accountProfile is null when the account has no memory
        /// profile.
        /// </summary>
        public bool TryGetAccountMemoryProfile(string accountName, out DirtyMemoryProfile accountProfile)
        {
            accountProfile = null;
            lock (m_accountProfiles)
            {
                return m_accountProfiles.TryGetValue(accountName, out accountProfile);
            }
        }

        /// <summary>
        /// Converts a plain memory profile into a DirtyMemoryProfile through XmlTools and stores it
        /// under its account name, replacing any earlier profile. Exact runtime type names are
        /// compared, so only MemoryProviderProfile and DirtyMemoryProviderProfile instances are
        /// refused.
        /// </summary>
        public void AddAccountMemoryProfile(MemoryProfile profile)
        {
            if (profile.GetType().Name == typeof(MemoryProviderProfile).Name)
            {
                throw new ArgumentException("profile must not be a MemoryProviderProfile");
            }
            if (profile.GetType().Name == typeof(DirtyMemoryProviderProfile).Name)
            {
                throw new ArgumentException("profile must not be a DirtyMemoryProviderProfile");
            }
            lock (m_accountProfiles)
            {
                m_accountProfiles[profile.AccountName] = XmlTools.CreateDirtyMemoryProfile(profile);
            }
        }

        /// <summary>
        /// Stores the given object itself, without conversion, replacing any profile held under the
        /// same account name.
        /// </summary>
        public void AddAccountMemoryProfile(DirtyMemoryProfile profile)
        {
            if (profile.GetType().Name == typeof(DirtyMemoryProviderProfile).Name)
            {
                throw new ArgumentException("profile must not be a MemoryProviderProfile");
            }
            lock (m_accountProfiles)
            {
                m_accountProfiles[profile.AccountName] = profile;
            }
        }

        /// <summary>
        /// Returns false when the account had no memory profile.
        /// </summary>
        public bool RemoveAccountMemoryProfile(string accountName)
        {
            lock (m_accountProfiles)
            {
                return m_accountProfiles.Remove(accountName);
            }
        }

        /// <summary>
        /// Updates a local account profile with a profile that was found in a P2Provider.
        /// If such a profile does not exist, it will be created.
        /// </summary>
        /// <param name="sessionProfile">The profile that was read from a P2Provider.</param>
        /// <param name="clientWhoUpdated">The client that read the profile.</param>
        /// <param name="errorMsg">Contains error logs. Just pass a List of type string</param>
        /// <param name="profilingMode">Determines how the stored provider profile is combined with the session profile.</param>
        /// <returns>True if the profile was updated. False otherwise.</returns>
        public bool UpdateAccountProfile(MemoryProviderProfile sessionProfile, ClientInfo clientWhoUpdated, ref List<string> errorMsg, PpProfilingMode profilingMode)
        {
            FileInfo localFile = new FileInfo(Config.Instance.ProfilesDirectory.FullName + @"\" + sessionProfile.AccountName + "_" + sessionProfile.Provider.GUID.ToString() + ".xml");
            string localFileNewNameFormat = localFile.DirectoryName + @"\dbg\" + sessionProfile.AccountName + "_" + sessionProfile.Provider.GUID.ToString() + "_session" + localFile.Extension;
            string localFileNewNameFormatDiff = localFile.DirectoryName + @"\dbg\" + sessionProfile.AccountName + "_" + sessionProfile.Provider.GUID.ToString() + "_subtract" + localFile.Extension;

            XmlWriter writer = null;
            MemoryProviderProfile localProfileForNewAccountProfile = null;
            MemoryProviderProfile localProfileForThisAccountProfile = null;

            LocalProviderProfile localFileProfileInformation = null;
            DirtyMemoryProfile accountProfile = null;
            LocalAccountProfile accountProfileInfo = null;
            try
            {
                // The incoming session profile is written to its debug copy before anything else.
                // A failure at this point returns false before any entry has been locked.
                writer = XmlWriter.Create(localFileNewNameFormat, Config.Instance.XmlSettings);
                sessionProfile.Xml.Save(writer);
                writer.Close();

                // An existing provider file is merged according to profilingMode; otherwise the
                // session profile becomes a new provider file. Either way the provider entry stays
                // locked until the outer finally.
                if (TryGetProviderProfileInfo(sessionProfile.AccountName, sessionProfile.Provider.GUID, out localFileProfileInformation))
                {
                    localFileProfileInformation.RequestControl();

                    XmlDocument oldLocalProviderProfile = new XmlDocument();

                    // The stored file is kept as the base. A clone of it becomes
                    // localProfileForThisAccountProfile, SubtractProfiles turns the loaded
                    // document into what the session has that the stored file lacks, and that
                    // remainder is added to the clone. The clone is saved as the provider file,
                    // the remainder goes to the subtract debug file, and only the remainder is
                    // handed on to the existing account profile.
                    if (profilingMode == PpProfilingMode.UseOldButUpdateWithNew)
                    {
                        #region Update old profile file

                        oldLocalProviderProfile.Load(localFileProfileInformation.FileInfo.FullName);
                        // SubtractProfiles returns its result through the ref parameter, so the
                        // unchanged stored content has to be held in this clone.
                        localProfileForThisAccountProfile = new MemoryProviderProfile(sessionProfile.AccountName, (XmlDocument)oldLocalProviderProfile.Clone(), clientWhoUpdated);
                        // Computing relative complement sessionProfile.Provider's xml-profile \ localFileProfileInformation.FileInfo.Name and 
                        // saving it to localFileNewNameFormatDiff
                        if (!ProfileMerger.SubtractProfiles(sessionProfile.Xml, ref oldLocalProviderProfile, ref errorMsg))
                        {
                            throw new XmlException("Creating Relative Complement " + localFileNewNameFormat + " \\ " + localFileProfileInformation.FileInfo.Name + " failed.");
                        }
                        else
                        {
                            XmlDocument firstArgument = oldLocalProviderProfile;
                            XmlDocument secondArgument = localProfileForThisAccountProfile.Xml;

                            // Upating provider's old profile with relative complement from new profile
                            if (!ProfileMerger.AddProfiles(firstArgument, ref secondArgument, ref errorMsg))
                            {
                                throw new XmlException("Updating provider's old profile " + localFileProfileInformation.FileInfo.Name + " with the relative complement of provider's old profile and new profile " + localFileNewNameFormatDiff + " to the provider's old profile failed.");
                            }
                            else
                            {
                                // Saving new complete provider profile to localFileProfileInformation.FileInfo.FullPath
                                writer = XmlWriter.Create(localFileProfileInformation.FileInfo.FullName, Config.Instance.XmlSettings);
                                localProfileForThisAccountProfile.Xml.Save(writer);
                                writer.Close();
                                localFileProfileInformation.FileInfo.Refresh();
                                // Refresh makes FileInfo read the new write time instead of a
                                // cached value; storing that time lets the watcher's Changed event
                                // for this write skip the reload.
                                localFileProfileInformation.LastUpdateByService = localFileProfileInformation.FileInfo.LastWriteTime;

                                // Saving relative complement to new profile
                                writer = XmlWriter.Create(localFileNewNameFormatDiff, Config.Instance.XmlSettings);
                                firstArgument.Save(writer);
                                writer.Close();

                                localProfileForNewAccountProfile = new MemoryProviderProfile(sessionProfile.AccountName, firstArgument, sessionProfile.Provider);
                            }
                        }

                        #endregion Update old profile file
                    }
                    else if(profilingMode == PpProfilingMode.UseNew)
                    {
                        #region Dont care. Simply set new local profile to new information

                        // UseNew adds the whole session profile into the stored file, saves the
                        // result and uses that one merged document both as the provider profile
                        // and as the content for the account profile.
                        oldLocalProviderProfile.Load(localFileProfileInformation.FileInfo.FullName);

                        // Upating provider's old profile with relative complement from new profile
                        if (!ProfileMerger.AddProfiles(sessionProfile.Xml, ref oldLocalProviderProfile, ref errorMsg))
                        {
                            throw new XmlException("Updating provider's old profile " + localFileProfileInformation.FileInfo.Name + " by adding the session profile " + sessionProfile.ToString() + " failed.");
                        }
                        else
                        {
                            // saving updated profile to localFileProfileInformation.FileInfo.FullName
                            writer = XmlWriter.Create(localFileProfileInformation.FileInfo.FullName, Config.Instance.XmlSettings);
                            oldLocalProviderProfile.Save(writer);
                            writer.Close();
                            localFileProfileInformation.FileInfo.Refresh();
                            localFileProfileInformation.LastUpdateByService = localFileProfileInformation.FileInfo.LastWriteTime;

                            // creating new memory profile
                            localProfileForNewAccountProfile = new MemoryProviderProfile(sessionProfile.AccountName, oldLocalProviderProfile, sessionProfile.Provider);
                            localProfileForThisAccountProfile = localProfileForNewAccountProfile;
                        }

                        #endregion Dont care. Simply set new local profile to new information
                    }
                }
                else
                {
                    //File does not exist
                    string providerProfileFileName = CreateProviderProfileFileName(sessionProfile.AccountName, sessionProfile.Provider.GUID);
                    // The new entry gets the path from CreateProviderProfileFileName and is locked
                    // and registered before the file exists, so a watcher event raised by the
                    // write below finds an entry to compare against; its LastUpdateByService stays
                    // DateTime.MinValue until set after the write.
                    localFileProfileInformation = new LocalProviderProfile(sessionProfile.AccountName, providerProfileFileName, sessionProfile.Provider.GUID);

                    // Lock profile
                    localFileProfileInformation.RequestControl();

                    // Add profile to profileManager
                    AddProviderProfileInfo(localFileProfileInformation);

                    writer = XmlWriter.Create(providerProfileFileName, Config.Instance.XmlSettings);
                    sessionProfile.Xml.Save(writer);
                    writer.Close();
                    localFileProfileInformation.FileInfo.Refresh();
                    localFileProfileInformation.LastUpdateByService = localFileProfileInformation.FileInfo.LastWriteTime;

                    // With no stored file the session profile object itself fills both roles, so
                    // the version and GUID edits below change sessionProfile's own document after
                    // it has been saved.
                    localProfileForNewAccountProfile = sessionProfile;
                    localProfileForThisAccountProfile = sessionProfile;
                }

                // DocumentElement.FirstChild is the sources element in the skeleton
                // CreateAccountProfile builds, and its first child is the first source. That
                // source's ver attribute is parsed as a long and raised by one, e.g. "7" becomes
                // "8". The provider file is already saved at this point, so the raised version
                // reaches only the in-memory documents. A missing or non-numeric ver throws, and
                // the catch turns that into a false result.
                XmlNode firstSourceNode = localProfileForThisAccountProfile.Xml.DocumentElement.FirstChild.FirstChild;

                XmlAttribute oldSequenceNodeValue = firstSourceNode.Attributes["ver"];
                long oldSequence = long.Parse(oldSequenceNodeValue.Value);
                oldSequence++;
                oldSequenceNodeValue.Value = oldSequence.ToString();

                // now both profile's sourceGuids need to be set to the service GUID
                firstSourceNode = localProfileForNewAccountProfile.Xml.DocumentElement.FirstChild.FirstChild;
                // The first source's first child gets the service GUID, and the version step after
                // the merge finds the service's source by that value.
                firstSourceNode.FirstChild.Value = Config.Instance.ServiceGuid.ToString();

                // An account with no memory profile yet is created from
                // localProfileForThisAccountProfile, which in UseOldButUpdateWithNew mode is the
                // whole updated stored profile rather than the remainder.
                if (!TryGetAccountMemoryProfile(localProfileForNewAccountProfile.AccountName, out accountProfile))
                {
                    return CreateAccountProfile(localProfileForThisAccountProfile, clientWhoUpdated, out accountProfile, ref errorMsg);
                }
                else
                {

                    try
                    {
                        //Lock account profile
                        accountProfile.RequestControl();

                        // get account profile information. this could be null if the profile of a provider no-one use anymore shall be updated
                        if (!TryGetAccountProfileInfo(localProfileForNewAccountProfile.AccountName, out accountProfileInfo))
                        {
                            // The file entry is created only for accounts in AssociatedAccounts.
                            // For any other account accountProfileInfo stays null, the merge
                            // happens in memory only and no account file is written.
                            foreach (P2UserAccount account in Config.Instance.AssociatedAccounts)
                            {
                                if (account.AccountName == localProfileForNewAccountProfile.AccountName)
                                {
                                    accountProfileInfo = new LocalAccountProfile(localProfileForNewAccountProfile.AccountName, CreateAccountProfileFileName(localProfileForNewAccountProfile.AccountName));
                                    break;
                                }
                            }
                        }

                        // Lock account profile file
                        if (accountProfileInfo != null)
                        {
                            accountProfileInfo.RequestControl();
                            // A new entry is registered while locked, so the watcher event from the
                            // write below finds it.
                            AddAccountProfileInfo(accountProfileInfo);
                            // An existing account file over 3,000,000 bytes is moved to the
                            // invalid-profiles directory, and the save below then writes the
                            // memory profile to a new file at the same path.
                            if (accountProfileInfo.FileInfo.Exists && accountProfileInfo.FileInfo.Length > 3000000)//Backup if file bigger than 3MB
                            {
                                Config.Instance.LogWarning("Backing up profile for account " + accountProfileInfo.AccountName + ". " + accountProfileInfo.FileInfo.FullName + " is bigger than 3MB and will be backed up and cleared.");
                                // Back up
                                BackupInvalidProfile(accountProfileInfo.FileInfo);
                            }

                        }
                        Config.Instance.LogInfo("Provider \"" + clientWhoUpdated.ToString() + "\" updates Account Profile \"" + localProfileForNewAccountProfile.AccountName + "\"");


                        XmlDocument accountArgument = accountProfile.Xml;
                        // Upating account profile with sessionProfile's relative complement
                        if (!ProfileMerger.AddProfiles(localProfileForNewAccountProfile.Xml, ref accountArgument, ref errorMsg))
                        {
                            throw new XmlException("Updating account profile " + accountProfile.AccountName + " with session profile from Provider " + clientWhoUpdated.ToString() + " failed.");
                        }
                        XmlNode sourcesNode = accountProfile.Xml.DocumentElement.FirstChild;
                        // Only the first source whose first child value equals the service GUID
                        // gets a new version. The shared Config.Instance.SourceVersion counter is
                        // incremented and its new value written, e.g. 41 becomes 42; if no source
                        // matches, the counter is left unchanged.
                        for (int i = 0; i < sourcesNode.ChildNodes.Count; i++)
                        {
                            if (sourcesNode.ChildNodes[i].FirstChild.Value == Config.Instance.ServiceGuid.ToString())
                            {
                                XmlAttribute versionAttribute = sourcesNode.ChildNodes[i].Attributes["ver"];
                                versionAttribute.Value = (++Config.Instance.SourceVersion).ToString();
                                break;
                            }
                        }
                        // Sources is recomputed from the merged XML so the object's source list
                        // matches its document.
                        accountProfile.Sources = XmlTools.RetrieveProfileSources(accountProfile.Xml);

                        // The write time is stored while the entry is still locked, so the
                        // watcher's event for this write finds equal times and does not reload the
                        // account.
                        if (accountProfileInfo != null)
                        {
                            XmlWriter accountWriter = XmlWriter.Create(accountProfileInfo.FileInfo.FullName, Config.Instance.XmlSettings);
                            accountProfile.Xml.Save(accountWriter);
                            accountWriter.Close();
                            accountProfileInfo.FileInfo.Refresh();
                            accountProfileInfo.LastUpdateByService = accountProfileInfo.FileInfo.LastWriteTime;
                        }
                    }
                    finally
                    {
                        // The account memory profile and its file are released here. The provider
                        // profile lock is released in the outer finally block, on every path
                        // including early returns.
                        if (accountProfile != null) accountProfile.ReleaseControl();
                        if (accountProfileInfo != null) accountProfileInfo.ReleaseControl();
                    }

                    // Raised after the account locks are released but before the outer finally
                    // frees the provider entry; handlers receive the merged memory profile.
                    if (OnProfileUpdated != null)
                    {
                        OnProfileUpdated(this, clientWhoUpdated, new ProfileInfo(accountProfile.AccountName), accountProfile);
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                // Any failure ends up here as false, with the exception text added to errorMsg for
                // the caller. A writer left open by the failure is closed.
                if (writer != null && writer.WriteState != WriteState.Closed)
                    writer.Close();
                errorMsg.Add(e.ToString());
                return false;
            }
            finally
            {
                if (localFileProfileInformation != null) localFileProfileInformation.ReleaseControl();
            }
        }

        /// <summary>
        /// Updates an account profile if new version is available.
        /// </summary>
        /// <param name="newProfile">The new Account Profile.</param>
        /// <returns>True if the account profile was updated (either create a new one or replaced an existing one). False otherwise.</returns>
        /// 
        /// <param name="errorLogs">Contains error logs. Just pass a List of type string</param>
        public bool UpdateAccountProfile(IMemoryProfile newProfile, ClientInfo clientWhoUpdated, ref List<string> errorLogs)
        {
            // A new account is handed to CreateAccountProfile. Otherwise the memory profile, and
            // its file entry when one exists or can be created, are locked,
            // ProfileMerger.UpdateProfile merges the new profile in, the file is rewritten, and
            // OnProfileUpdated is raised once both locks are released.
            try
            {
                DirtyMemoryProfile fileProfile = null;
                if (!TryGetAccountMemoryProfile(newProfile.AccountName, out fileProfile))
                {
                    return CreateAccountProfile(newProfile, clientWhoUpdated, out fileProfile, ref errorLogs);
                }

                Config.Instance.LogInfo("Client \"" + clientWhoUpdated.ToString() + "\" updates Account Profile \"" + newProfile.AccountName + "\"");

                LocalAccountProfile localFile = null;
                IMemoryProfile newLocalProfile = null;
                // The inner try has no catch: the locks are released in its finally, and any
                // exception then reaches the outer catch, which logs it, adds it to errorLogs and
                // returns false.
                try
                {
                    fileProfile.RequestControl();
                    if (!TryGetAccountProfileInfo(newProfile.AccountName, out localFile))
                    {
                        // As in the provider-session overload, a missing file entry is created
                        // only for accounts in AssociatedAccounts.
                        if (Tools.Contains(Config.Instance.AssociatedAccounts, newProfile.AccountName))
                        {
                            localFile = new LocalAccountProfile(newProfile.AccountName, CreateAccountProfileFileName(newProfile.AccountName));
                        }
                    }

                    if (localFile != null)
                    {
                        localFile.RequestControl();
                        // A new entry is registered while locked, so the watcher event from the
                        // write below finds it.
                        AddAccountProfileInfo(localFile);
                        // Same size limit as in the provider-session overload: a file over
                        // 3,000,000 bytes is moved away before the memory profile is written to
                        // the same path.
                        if (localFile.FileInfo.Exists && localFile.FileInfo.Length > 3000000)//Backup if file bigger than 3MB
                        {
                            Config.Instance.LogWarning("Backing up profile for account " + localFile.AccountName + ". " + localFile.FileInfo.FullName + " is bigger than 3MB and will be backed up and cleared.");
                            // Back up
                            BackupInvalidProfile(localFile.FileInfo);
                        }

                    }
                    // UpdateProfile merges into the object passed by ref and keeps it, so tmp and
                    // fileProfile stay the same locked profile.
                    IMemoryProfile tmp = fileProfile;
                    ProfileMerger.UpdateProfile(newProfile, ref tmp, ref errorLogs);
                    newLocalProfile = tmp;
                    fileProfile.Sources = XmlTools.RetrieveProfileSources(fileProfile.Xml);


                    if (localFile != null)
                    {
                        XmlWriter writer = XmlWriter.Create(localFile.FileInfo.FullName, Config.Instance.XmlSettings);
                        newLocalProfile.Xml.Save(writer);
                        writer.Close();
                        localFile.FileInfo.Refresh();
                        // Storing the refreshed write time under the lock keeps the watcher from
                        // reloading the file after this write.
                        localFile.LastUpdateByService = localFile.FileInfo.LastWriteTime;
                    }
                }
                finally
                {
                    fileProfile.ReleaseControl();
                    if (localFile != null) localFile.ReleaseControl();
                }

                // Merge errors do not fail the update. They are joined with ";" into a single
                // warning and the method still returns true.
                if (errorLogs.Count > 0)
                {
                    string concat = string.Join(";", errorLogs.ToArray());
                    Config.Instance.LogWarning("Updating Profile \"" + newProfile.AccountName + " produced the following errors: " + concat);
                }

                if (OnProfileUpdated != null)
                {
                    OnProfileUpdated(this, clientWhoUpdated, new ProfileInfo(newLocalProfile.AccountName), newLocalProfile);
                }
                return true;
            }
            catch (Exception ex)
            {
                // The failure message is logged and also appended to errorLogs, after any merge
                // errors already collected there.
                string message = "Updating Profile \"" + newProfile.AccountName + " failed. Exception: " + ex.ToString();
                if (errorLogs.Count > 0)
                {
                    string concat = string.Join(";", errorLogs.ToArray());
                    Config.Instance.LogError("Updating Profile \"" + newProfile.AccountName + " produced the following errors: " + concat + ". Exception: " + ex.ToString());
                    Config.Instance.LogError(message);
                }
                else
                {
                    Config.Instance.LogError(message);
                }
                errorLogs.Add(message);
                return false;

            }
        }

        private bool TryGetAccountProfileInfo(string accountName, out LocalProfileInfo accountProfileInfo)
        {
            LocalAccountProfile tmp = null;
            accountProfileInfo = null;
            if (TryGetAccountProfileInfo(accountName, out tmp))
            {
                accountProfileInfo = tmp;
            }
            return false;
        }

        private bool TryGetProviderProfileInfo(string accountName, Guid providerGuid, out LocalProviderProfileInfo providerProfileInfo)
        {
            LocalProviderProfile tmp = null;
            providerProfileInfo = null;
            if (TryGetProviderProfileInfo(accountName, providerGuid, out tmp))
            {
                providerProfileInfo = tmp;
            }
            return false;
        }
        /// <summary>
        /// Returns the account's provider entries typed as the base info class; the array from
        /// TryGetProviderProfiles is assigned directly through array covariance.
        /// </summary>
        private bool TryGetProviderProfileInfo(string accountName, out LocalProviderProfileInfo[] providerProfiles)
        {
            providerProfiles = null;
            LocalProviderProfile[] tmp = null;
            if (TryGetProviderProfiles(accountName, out tmp))
            {
                providerProfiles = tmp;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Lookup of an account's file entry by name under the map's lock.
        /// </summary>
        private bool TryGetAccountProfileInfo(string accountName, out LocalAccountProfile accountProfileInfo)
        {
            lock (m_accountProfileInfos)
            {
                return m_accountProfileInfos.TryGetValue(accountName, out accountProfileInfo);
            }
        }

        /// <summary>
        /// Linear search of the account's list for the first entry with the given provider GUID;
        /// returns false when either the account or the GUID is unknown.
        /// </summary>
        private bool TryGetProviderProfileInfo(string accountName, Guid providerGuid, out LocalProviderProfile providerProfileInfo)
        {
            List<LocalProviderProfile> ppList = null;
            providerProfileInfo = null;

            lock (m_providerProfileInfos)
            {
                if (m_providerProfileInfos.TryGetValue(accountName, out ppList))
                {
                    foreach (LocalProviderProfile pp in ppList)
                    {
                        if (pp.Guid == providerGuid)
                        {
                            providerProfileInfo = pp;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Copies the list into an array under the lock, so callers can iterate it and lock single
        /// entries without holding the map's lock.
        /// </summary>
        private bool TryGetProviderProfiles(string accountName, out LocalProviderProfile[] providerProfiles)
        {
            providerProfiles = null;
            List<LocalProviderProfile> profileInfos = null;
            lock (m_providerProfileInfos)
            {
                if (m_providerProfileInfos.TryGetValue(accountName, out profileInfos))
                {
                    providerProfiles = profileInfos.ToArray();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Registers an empty, locked memory profile and file entry first, then builds the document
        /// from the profile's own XML when it is a memory profile, or from an empty skeleton
        /// otherwise. The account's other stored provider files are merged in, the service source's
        /// version is raised, and the file is written. On failure the memory profile is removed
        /// again and false is returned.
        /// </summary>
        private bool CreateAccountProfile(IProfileInfo profile, ClientInfo clientWhoCreated, out DirtyMemoryProfile newProfile, ref List<string> errorLogs)
        {
            XmlDocument xml = null;
            Guid sourceGuid = Guid.Empty;

            string accountProfileFileName = CreateAccountProfileFileName(profile.AccountName);
            LocalAccountProfile accountProfile = new LocalAccountProfile(profile.AccountName, accountProfileFileName);

            XmlWriter writer = null;
            newProfile = null;

            try
            {
                accountProfile.RequestControl();

                // Registering the empty profiles before the content exists means a concurrent
                // update finds this account's memory profile and takes the update path instead of
                // creating the account a second time.
                newProfile = new DirtyMemoryProfile(accountProfile.AccountName, null, new ProfileSource[] { });
                newProfile.RequestControl();
                AddAccountMemoryProfile(newProfile);
                AddAccountProfileInfo(accountProfile);

                // creates profile
                if (Tools.SupportsInterface(profile, typeof(IProviderProfile).Name, typeof(IMemoryProfile).Name))
                {
                    // A provider memory profile supplies both the base XML and its GUID, so its
                    // own stored file is skipped in the merge below. Other memory profiles supply
                    // only the XML and leave sourceGuid as Guid.Empty.
                    xml = ((profile as IMemoryProfile).Xml);
                    sourceGuid = ((profile as IProviderProfile).Guid);
                }
                else if (Tools.SupportsInterface(profile, typeof(IMemoryProfile).Name))
                {
                    xml = ((profile as IMemoryProfile).Xml);
                }
                else
                {
                    // Skeleton for profiles without XML: a declaration with UTF-8, then a root
                    // element holding an empty sources element followed by a list element with id
                    // "pp". Code elsewhere reads DocumentElement.FirstChild as the sources
                    // element, which this order provides.
                    xml = new XmlDocument();
                    XmlDeclaration xmldecl = xml.CreateXmlDeclaration("1.0", System.Text.Encoding.UTF8.WebName, null);
                    xml.AppendChild(xmldecl);
                    XmlElement root = xml.CreateElement("root");
                    XmlElement list = xml.CreateElement("list");
                    XmlElement sources = xml.CreateElement("sources");
                    list.SetAttribute("id", "pp");
                    root.AppendChild(sources);
                    root.AppendChild(list);
                    xml.AppendChild(root);
                }

                // search through all provider profiles for this account
                XmlDocument fileXml = null;
                List<string> mergeErrors = null;
                LocalProviderProfile[] providerProfiles;
                // Each provider file is loaded under its own lock. A file that fails to load is
                // logged, deleted and skipped, so one bad file does not stop the creation.
                if (TryGetProviderProfiles(profile.AccountName, out providerProfiles))
                {
                    foreach (LocalProviderProfile providerProfile in providerProfiles)
                    {
                        try
                        {
                            if (providerProfile.Guid == sourceGuid) continue;
                            fileXml = new XmlDocument();
                            providerProfile.RequestControl();
                            fileXml.Load(providerProfile.FileInfo.FullName);
                            // Only the file is read under its lock; the merge below works on the
                            // loaded copy.
                            providerProfile.ReleaseControl();
                        }
                        catch (Exception e)
                        {
                            Config.Instance.LogError(e.ToString());
                            fileXml = null;
                            if (providerProfile.FileInfo.Exists) providerProfile.FileInfo.Delete();
                            providerProfile.ReleaseControl();
                            continue;
                        }

                        // The loaded file's first source is given the service GUID before merging,
                        // so in the merged document that source carries the value the version loop
                        // below looks for.
                        XmlNode serviceSourceNode = fileXml.DocumentElement.FirstChild.FirstChild;

                        serviceSourceNode.FirstChild.Value = Config.Instance.ServiceGuid.ToString();
                        mergeErrors = new List<string>();
                        ProfileMerger.AddProfiles(fileXml, ref xml, ref mergeErrors);
                        // Merge errors are added to errorLogs together with the provider file's
                        // name but do not stop the loop; the list is reused for the next file.
                        if (mergeErrors.Count > 0)
                        {
                            string concat = string.Join(";", mergeErrors.ToArray());
                            string errorLog = "Merging profile \"" + providerProfile.FileInfo.Name + "\" with Account Profile \"" + profile.AccountName + "\" produced the following errors: " + concat;
                            errorLogs.Add(errorLog);
                            mergeErrors.Clear();
                        }
                    }
                }

                XmlNodeList children = xml.DocumentElement.FirstChild.ChildNodes;
                for (int i = 0; i < children.Count; i++)
                {
                    // Same version step as in the update: the first source carrying the service
                    // GUID gets the next SourceVersion value.
                    if (children[i].FirstChild.Value == Config.Instance.ServiceGuid.ToString())
                    {
                        XmlAttribute versionAttribute = children[i].Attributes["ver"];
                        versionAttribute.Value = (++Config.Instance.SourceVersion).ToString();
                        break;
                    }
                }

                // Sources and Xml are set on the locked memory profile only after all merging is
                // done; until then it holds no document and an empty source list.
                newProfile.Sources = XmlTools.RetrieveProfileSources(xml);
                newProfile.Xml = xml;

                // creates actual file
                Config.Instance.LogInfo("Creating new Account Profile \"" + accountProfile.AccountName + "\"");
                writer = XmlWriter.Create(accountProfileFileName, Config.Instance.XmlSettings);
                xml.Save(writer);
                writer.Close();
                accountProfile.FileInfo.Refresh();
                accountProfile.LastUpdateByService = accountProfile.FileInfo.LastWriteTime;

                // Raised inside the try, before finally releases the locks, so handlers run while
                // both the memory profile and the file entry are still held.
                if (OnProfileCreated != null)
                {
                    OnProfileCreated(this, clientWhoCreated, accountProfile, newProfile);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (writer != null)
                    if (writer.WriteState != WriteState.Closed)
                        writer.Close();

                string errorLog = "Cannot create profile for user account \"" + profile.AccountName + "\" at location \"" + accountProfile.FileInfo.FullName + "\". Exception: " + ex.ToString();
                errorLogs.Add(errorLog);
                // The empty profile registered above is dropped and freed, so a later update
                // creates the account anew.
                if (newProfile != null)
                {
                    RemoveAccountMemoryProfile(newProfile.AccountName);
                    newProfile.ReleaseControl();
                }
                // ReleaseControl was already called above and newProfile is set to null here, so
                // the finally does not release it a second time.
                newProfile = null;
                return false;
            }
            finally
            {
                if (newProfile != null) newProfile.ReleaseControl();
                accountProfile.ReleaseControl();
            }
        }

        /// <summary>
        /// A failed validation or any exception moves the file to the invalid-profiles directory
        /// and returns false. When repair succeeded but reported errors, the repaired document is
        /// saved back over the file. The account name is the file name without its extension, and
        /// the file's current LastWriteTime becomes the entry's LastUpdateByService, so a watcher
        /// event with that same time causes no reload.
        /// </summary>
        private bool LoadAccountProfileInfo(FileInfo fileInfo, out LocalAccountProfile profileInfo, out MemoryProfile profile, bool validateAndRepair)
        {
            profileInfo = null;
            profile = null;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(fileInfo.FullName);
                List<string> errorList = new List<string>();
                string message = "";
                if (validateAndRepair)
                {
                    if (!ProfileMerger.ValidateAndRepairProfile(ref doc, ref errorList))
                    {
                        message = "Did not load existing Account Profile " + fileInfo.Name + ".";
                        if (errorList.Count > 0)
                        {
                            message = message + "The following errors occurred: " + string.Join("\n", errorList.ToArray());
                        }
                        BackupInvalidProfile(fileInfo);
                        return false;
                    }
                }
                message = "Loaded existing Account Profile " + fileInfo.Name + ".";

                if (errorList.Count > 0)
                {
                    message = message + "The following errors occurred: " + string.Join("\n", errorList.ToArray());

                    // A non-empty error list after a successful repair leads to the repaired
                    // document being written back over the original file.
                    XmlWriter writer = XmlWriter.Create(fileInfo.FullName, Config.Instance.XmlSettings);
                    doc.Save(writer);
                    writer.Close();
                }

                string accountName = Tools.RemoveFileExtension(fileInfo);
                profile = new MemoryProfile(accountName, doc);
                profileInfo = new LocalAccountProfile(accountName, fileInfo.FullName, fileInfo.LastWriteTime);
                Config.Instance.LogInfo(message);
                return true;
            }
            catch (Exception ex)
            {
                Config.Instance.LogWarning("Validating the profile " + fileInfo.FullName + " the following Excecption occured: " + ex.ToString());
                BackupInvalidProfile(fileInfo);
                return false;
            }
        }

        /// <summary>
        /// Same steps as the account loader, with account name and provider GUID taken from the
        /// file name again. The entry is built without a time, so its LastUpdateByService is
        /// DateTime.MinValue and the next change event for the file reloads it.
        /// </summary>
        private bool LoadProviderProfileInfo(FileInfo fileInfo, out LocalProviderProfile validatedProfileInfo, bool validateAndRepair)
        {
            validatedProfileInfo = null;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(fileInfo.FullName);
                List<string> errorList = new List<string>();
                string message = "";
                if (validateAndRepair)
                {
                    if (!ProfileMerger.ValidateAndRepairProfile(ref doc, ref errorList))
                    {
                        message = "Did not load existing Provider Profile " + fileInfo.Name + ".";
                        if (errorList.Count > 0)
                        {
                            message = message + "The following errors occurred: " + string.Join("\n", errorList.ToArray());
                        }
                        BackupInvalidProfile(fileInfo);
                        return false;
                    }
                }
                message = "Loaded existing Provider Profile " + fileInfo.Name + ".";

                if (errorList.Count > 0)
                {
                    message = message + "The following errors occurred: " + string.Join("\n", errorList.ToArray());

                    XmlWriter writer = XmlWriter.Create(fileInfo.FullName, Config.Instance.XmlSettings);
                    doc.Save(writer);
                    writer.Close();
                }

                string accountName;
                Guid guid;
                IsValidProviderProfileFormat(fileInfo, out accountName, out guid);
                validatedProfileInfo = new LocalProviderProfile(accountName, fileInfo.FullName, guid);
                Config.Instance.LogInfo(message);
                return true;
            }
            catch (Exception ex)
            {
                Config.Instance.LogWarning("Validating the profile " + fileInfo.FullName + " the following Excecption occured: " + ex.ToString());
                BackupInvalidProfile(fileInfo);
                return false;
            }
        }

        /// <summary>
        /// Moves a profile file into the invalid-profiles directory under the first free name:
        /// "&lt;name&gt;&lt;ext&gt;", then "&lt;name&gt; (1)&lt;ext&gt;", "&lt;name&gt;
        /// (2)&lt;ext&gt;" and so on. With acct.xml and acct (1).xml already there, the file
        /// becomes acct (2).xml. A missing file is ignored, and any exception is only logged.
        /// </summary>
        private void BackupInvalidProfile(FileInfo invalidProfile)
        {
            try
            {
                if (!invalidProfile.Exists) return;
                string strippedName = Tools.RemoveFileExtension(invalidProfile);
                string indexStr = "";
                int index = 0;
                string backupFileName = Config.Instance.InvalidProfilesDirectory.FullName + @"\" + strippedName + indexStr + invalidProfile.Extension;
                while (System.IO.File.Exists(backupFileName))
                {
                    indexStr = " (" + ++index + ")";
                    backupFileName = Config.Instance.InvalidProfilesDirectory.FullName + @"\" + strippedName + indexStr + invalidProfile.Extension;
                }
                Config.Instance.LogWarning("Moving invalid profile " + invalidProfile.FullName + " to " + backupFileName);
                invalidProfile.MoveTo(backupFileName);
            }
            catch (Exception ex)
            {
                Config.Instance.LogWarning("Trying to back up the invalid profile " + invalidProfile.FullName + " the following Excecption occured: " + ex.ToString());
            }
        }

        /// <summary>
        /// The watcher's events and the clients' updates run on different threads, so the maps
        /// are read and changed under their own lock.
        /// </summary>
        private void AddAccountProfileInfo(LocalAccountProfile profile)
        {
            lock (m_accountProfileInfos)
            {
                // The indexer replaces any entry already held for the same account name.
                m_accountProfileInfos[profile.AccountName] = profile;
            }
        }

        private bool RemoveAccountProfileInfo(string accountName)
        {
            lock (m_accountProfileInfos)
            {
                return m_accountProfileInfos.Remove(accountName);
            }
        }

        /// <summary>
        /// Each account keeps one list, and an account seen for the first time gets a new list
        /// holding this entry. List.Contains uses the Equals override below, so an entry equal by
        /// that test is not added twice.
        /// </summary>
        private void AddProviderProfileInfo(LocalProviderProfile profile)
        {
            List<LocalProviderProfile> provs = null;
            lock (m_providerProfileInfos)
            {
                if (!m_providerProfileInfos.TryGetValue(profile.AccountName, out provs))
                {
                    m_providerProfileInfos.Add(profile.AccountName, new List<LocalProviderProfile> { profile });
                }
                else
                {
                    if (!provs.Contains(profile)) provs.Add(profile);
                }
            }
        }

        /// <summary>
        /// Removes only the first entry with the given GUID; the account's list stays in the map
        /// even when it becomes empty.
        /// </summary>
        private bool RemoveProviderProfileInfo(string accountName, Guid providerGuid)
        {
            List<LocalProviderProfile> profileInfos = null;
            lock (m_providerProfileInfos)
            {
                if (m_providerProfileInfos.TryGetValue(accountName, out profileInfos))
                {
                    for (int i = 0; i < profileInfos.Count; i++)
                    {
                        if (profileInfos[i].Guid == providerGuid)
                        {
                            profileInfos.RemoveAt(i);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private bool IsValidAccountProfileFormat(FileInfo profile)
        {
            string accountName;
            return IsValidAccountProfileFormat(profile, out accountName);
        }

        /// <summary>
        /// accountName is set before the extension check, so it holds the stripped name even when
        /// false is returned. The extension comparison is case-sensitive, so only ".xml" qualifies,
        /// and the rest is left to PpConverter.IsValidUsernameFormat.
        /// </summary>
        private bool IsValidAccountProfileFormat(FileInfo profile, out string accountName)
        {
            accountName = Tools.RemoveFileExtension(profile);

            if (profile.Extension != ".xml")
                return false;

            return PpConverter.IsValidUsernameFormat(accountName);
        }

        private bool IsValidProviderProfileFormat(FileInfo profile)
        {
            string accountName;
            Guid providerGuid;
            return IsValidProviderProfileFormat(profile, out accountName, out providerGuid);
        }



        /// <summary>
        /// The file name without extension must have the form "&lt;account&gt;_&lt;guid&gt;".
        /// accountName and providerGuid start empty and may be partly filled when a later check
        /// fails.
        /// </summary>
        private bool IsValidProviderProfileFormat(FileInfo profile, out string accountName, out Guid providerGuid)
        {
            accountName = "";
            providerGuid = Guid.Empty;

            if (profile.Extension != ".xml")
                return false;

            string fileName = Tools.RemoveFileExtension(profile);
            int guidStringLength = Guid.Empty.ToString().Length;
            int minUsernameLength = 8;
            int maxUsernameLength = 16;
            int seperationLength = "_".Length;

            // With a 36-character GUID string and one separator, the length must lie between
            // 8+1+36 = 45 and 16+1+36 = 53; an 8-character account name gives exactly 45.
            if (fileName.Length < minUsernameLength + seperationLength + guidStringLength ||
                fileName.Length > maxUsernameLength + seperationLength + guidStringLength)
            {
                return false;// not a valid file name
            }

            // The name must split on '_' into exactly two parts, so an account name containing '_'
            // is rejected, and the second part must parse as a GUID.
            string[] splitted = fileName.Split(new char[] { '_' });

            if (splitted.Length != 2)
            {
                return false;
            }

            accountName = splitted[0];
            string guidString = splitted[1];
            try
            {
                providerGuid = new Guid(guidString);
            }
            catch (FormatException)
            {
                return false;
            }

            if (!PpConverter.IsValidUsernameFormat(accountName))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        private string CreateProviderProfileFormat(string accountName, Guid guid)
        {
            // Produces the same "<account>_<guid>" form that IsValidProviderProfileFormat parses;
            // Guid.ToString() gives the 36-character hyphenated form.
            return accountName + "_" + guid.ToString();
        }

        private string CreateProviderProfileFileName(string accountName, Guid guid)
        {
            return Config.Instance.ProfilesDirectory.FullName + @"\" + CreateProviderProfileFormat(accountName, guid) + ".xml";
        }

        /// <summary>
        /// Account files are "&lt;account&gt;.xml" directly in the profiles directory, the form
        /// IsValidAccountProfileFormat accepts.
        /// </summary>
        private string CreateAccountProfileFileName(string accountName)
        {
            return Config.Instance.ProfilesDirectory.FullName + @"\" + accountName + ".xml";
        }

        /// <summary>
        /// File entry for an account profile, which adds to the base info the time of the service's
        /// last write. The constructors without a time use DateTime.MinValue until an update stores
        /// the file's write time.
        /// </summary>
        private class LocalAccountProfile : LocalProfileInfo
        {
            public LocalAccountProfile(ProfileInfo profileInfo, String fullPath)
                : this(profileInfo.AccountName, fullPath, DateTime.MinValue)
            {
            }

            public LocalAccountProfile(String accountName, String fullPath)
                : this(accountName, fullPath, DateTime.MinValue)
            {
            }

            public LocalAccountProfile(ProfileInfo profileInfo, String fullPath, DateTime lastUpdate)
                : this(profileInfo.AccountName, fullPath, lastUpdate)
            {
            }

            public LocalAccountProfile(String accountName, String fullPath, DateTime lastUpdate)
                : base(accountName, fullPath)
            {
                m_lastUpdateByService = lastUpdate;
            }


            /// <summary>
            /// Gives the DateTime of the last update made by the service.
            /// </summary>
            public DateTime LastUpdateByService
            {
                get
                {
                    return m_lastUpdateByService;
                }
                set
                {
                    m_lastUpdateByService = value;
                }
            }
            private DateTime m_lastUpdateByService;

            /// <summary>
            /// Two entries are equal when their runtime type names match, the base info is equal
            /// and the stored times match; a string argument is compared with the account name
            /// instead. A null argument throws inside the try and yields false, as does any other
            /// type.
            /// </summary>
            public override bool Equals(object obj)
            {
                try
                {
                    if (obj.GetType().Name == this.GetType().Name)
                    {
                        LocalAccountProfile info = (LocalAccountProfile)obj;
                        return base.Equals(obj as LocalProfileInfo) && this.LastUpdateByService == info.LastUpdateByService;
                    }
                    else if (obj.GetType().Name == this.AccountName.GetType().Name)
                    {
                        return this.AccountName == (string)obj;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                return false;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        /// <summary>
        /// Provider counterpart of LocalAccountProfile; the provider GUID is passed to the base
        /// class.
        /// </summary>
        private class LocalProviderProfile : LocalProviderProfileInfo
        {
            public LocalProviderProfile(ProfileInfo profileInfo, String fullPath, Guid guid)
                : this(profileInfo.AccountName, fullPath, guid, DateTime.MinValue)
            {
            }

            public LocalProviderProfile(String accountName, String fullPath, Guid guid)
                : this(accountName, fullPath, guid, DateTime.MinValue)
            {
            }

            public LocalProviderProfile(ProfileInfo profileInfo, String fullPath, Guid guid, DateTime lastUpdate)
                : this(profileInfo.AccountName, fullPath, guid, lastUpdate)
            {
            }

            public LocalProviderProfile(String accountName, String fullPath, Guid guid, DateTime lastUpdate)
                : base(accountName, fullPath, guid)
            {
                m_lastUpdateByService = lastUpdate;
            }


            /// <summary>
            /// Gives the DateTime of the last update made by the service.
            /// </summary>
            public DateTime LastUpdateByService
            {
                get
                {
                    return m_lastUpdateByService;
                }
                set
                {
                    m_lastUpdateByService = value;
                }
            }
            private DateTime m_lastUpdateByService;

            /// <summary>
            /// Same rules as LocalAccountProfile.Equals, using the base provider info's equality
            /// together with the stored time.
            /// </summary>
            public override bool Equals(object obj)
            {
                try
                {
                    if (obj.GetType().Name == this.GetType().Name)
                    {
                        LocalProviderProfile info = (LocalProviderProfile)obj;
                        return base.Equals(obj as LocalProviderProfileInfo) && this.LastUpdateByService == info.LastUpdateByService;
                    }
                    else if (obj.GetType().Name == this.AccountName.GetType().Name)
                    {
                        return this.AccountName == (string)obj;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                return false;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }
    }
}
