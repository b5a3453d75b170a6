using System;
using System.Collections.Generic;
using System.Timers;
using System.Threading;
using System.Collections;
using System.Xml;
using System.IO;
using PortablePersonality.TransmissionAPI;
using PortablePersonality.Protocol;
using PortablePersonality.TransmissionAPI.TransmissionComponent;
using System.Diagnostics;

namespace PortablePersonality.Service
{
    /// <summary>
    /// Single instance holding all connected clients, their sync state and their event
    /// registrations. The collections are not locked anywhere in this class.
    /// </summary>
    public class Controller
    {

        /// <summary>
        /// Holds all available connections (Client). A Client knows its device.
        /// Note: This dictionary is more useful than a generic list. The receiving of data, connect and disconnect events all work with a device.
        /// Without the device, finding the corrisponding Client in this dictionary isn't possible. With device as string as key that
        /// could be done. However, what if two persons have the same name? To avoid this and to have only one container holding
        /// the clients a unique ID (int) is stored in Device as is in Client. So, no need to query all Clients in this dictionary
        /// for their possiblly corrisponding device. A unique ID is much fasten.
        /// </summary>
        /// <remarks>
        /// <list type="table">
        ///  <item><term>Key</term><description>Uniquie ID as </description></item>
        /// </list>
        /// </remarks>
        private Dictionary<int, Client> m_dictAvailableClients;

        /// <summary>
        /// Hols every account name and the corrisponding clients that offer a profile for this account name.
        /// </summary>
        /// <remarks>
        /// <list type="table">
        ///  <item>Key</item><description>Account name as string, which must be unique</description>
        ///  <item>Value</item><description>All clients who offer a profile for this particular account name.</description>
        /// </list>
        /// </remarks>
        private Dictionary<string, List<Client>> m_dictAccountNames;

        /// <summary>
        /// Holds account names in its string keys, which correspont to client resgister for events regarding a profile for this account.
        /// </summary>
        /// <remarks>
        /// <list type="table">
        ///  <item>Key</item><description>Account name as string, which must be unique</description>
        ///  <item>Value</item><description>List of clients that are registered for profile events of a particular account name as key. 
        ///  This specific client will recieve an update of that profile. </description>
        /// </list>
        /// </remarks>
        private Dictionary<string, List<Client>> m_dictEventListener_ProfileUpdated_Specific;
        private Dictionary<string, List<Client>> m_dictEventListener_ProfileDistributed_Specific;
        private Dictionary<string, List<Client>> m_dictEventListener_Synchronized_Specific;

        /// <summary>
        /// Contains all client which are registered to receive update events of a profile, independet from a specific account name.
        /// </summary>
        private List<Client> m_listEventListener_ProfileUpdated_All;
        private List<Client> m_listEventListener_ProfileDistributed_All;
        private List<Client> m_listEventListener_Synchronized_All;
        private Dictionary<int, SyncSessionMetaData> m_dictSyncSession;
        /// <summary>
        /// Per-client flag that works together with the role in m_dictConnectionRoles. The pair
        /// tells which half of the two-way synchronization is running. (INITIATOR, false) means the
        /// local service opened and is requesting. (ACCEPTOR, true) means local requests are done
        /// and the peer is now served. (ACCEPTOR, false) means the peer opened and local serves.
        /// (INITIATOR, true) means local requests in the second half. (NONE, false) means idle or
        /// finished.
        /// </summary>
        private Dictionary<int, bool> m_dictWhoSwitchedRoles;
        enum ConnectionRole
        {
            INITIATOR = 0,
            ACCEPTOR = 1,
            NONE = 2
        }
        /// <summary>
        /// Example when the local side opens: Callback_ClientAvailable sets (INITIATOR, false) and
        /// sends REQ_PROFILE_INFO. Once the requested profiles have arrived, SEND_DONE is sent and
        /// the state becomes (ACCEPTOR, true). The peer's own requests are then answered, and its
        /// SEND_DONE resets the state to (NONE, false) and finishes the session. Entries exist from
        /// CreateNewClient until RemoveClient; the indexer reads in the command handlers throw
        /// KeyNotFoundException for an ID that is not present.
        /// </summary>
        private Dictionary<int, ConnectionRole> m_dictConnectionRoles;

        private static Controller m_instance = null;

        private Controller()
        {
            m_dictAvailableClients = new Dictionary<int, Client>();
            m_dictAccountNames = new Dictionary<string, List<Client>>();

            m_dictEventListener_ProfileUpdated_Specific = new Dictionary<string, List<Client>>();
            m_dictEventListener_ProfileDistributed_Specific = new Dictionary<string, List<Client>>();
            m_dictEventListener_Synchronized_Specific = new Dictionary<string, List<Client>>();

            m_dictWhoSwitchedRoles = new Dictionary<int, bool>();
            m_dictConnectionRoles = new Dictionary<int, ConnectionRole>();
            m_dictSyncSession = new Dictionary<int, SyncSessionMetaData>();

            m_listEventListener_ProfileUpdated_All = new List<Client>();
            m_listEventListener_ProfileDistributed_All = new List<Client>();
            m_listEventListener_Synchronized_All = new List<Client>();

            // add listener for profile updates
            OnProfileDistributed += new ProfileHandler(Callback_OnProfileDistributed);
            // Subscribing in the constructor puts these handlers ahead of any external subscriber,
            // because multicast delegates run in subscription order.
            OnProfileReceived += new ProfileHandler(Callback_OnProfileReceived);
            OnSynchronized += new SynchronizationHandler(Callback_OnSynchronized);
        }

        public static Controller Instance
        {
            get
            {
                // The instance is created on first access; the constructor is private.
                if (m_instance == null)
                    m_instance = new Controller();

                return m_instance;
            }
        }

        #region Callback to external events

        private int SendCmd(Client clientTo, Stream commandStream, PpCommand commandType)
        {
            int sentBytes = clientTo.SendData(commandStream);

            if (OnCommandSent != null)
                OnCommandSent(this, commandType, clientTo);

            return sentBytes;
        }
        
        private Client CreateNewClient(Device device)
        {
            // IDs come from m_clientCount, so the first client gets 1. The three Adds keep the
            // dictionaries in step, and RemoveClient clears all three.
            Client client = new Client(Interlocked.Increment(ref m_clientCount), device);
            client.OnCommandSent += new CommandSentHandler(Callback_CommandSent);
            m_dictAvailableClients.Add(client.ID, client);
            m_dictWhoSwitchedRoles.Add(client.ID, false);
            m_dictConnectionRoles.Add(client.ID, ConnectionRole.NONE);
            return client;
        }

        private void RemoveClient(Client client)
        {
            m_dictAvailableClients.Remove(client.ID);
            m_dictWhoSwitchedRoles.Remove(client.ID);
            m_dictConnectionRoles.Remove(client.ID);

            // remove account names that are coherent with this client
            List<string> listRemovableKeys = new List<string>();
            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws InvalidOperationException. Changing the value list is
            // allowed, since it is not the collection being enumerated.
            foreach (KeyValuePair<string, List<Client>> keyValue in m_dictAccountNames)
            {
                if (keyValue.Value.Contains(client))
                    keyValue.Value.Remove(client);

                if (keyValue.Value.Count == 0)
                    listRemovableKeys.Add(keyValue.Key);
            }

            foreach (string key in listRemovableKeys)
                m_dictAccountNames.Remove(key);

            // remove profile, which were send to this client during sync and are held
            // in memory (probabbly because client doesn't exist)
            SyncSessionMetaData sessionData = null;            
            // This must run after the account-name cleanup above. Once this client is gone from
            // m_dictAccountNames, a missing key means no remaining client offers that account, and
            // only then is its memory profile dropped.
            if (m_dictSyncSession.TryGetValue(client.ID, out sessionData))
            {
                List<Client> clients = null;
                foreach (string accountName in sessionData.ReceivedProfiles)
                {
                    if (m_dictAccountNames.TryGetValue(accountName, out clients) == false)
                    {
                        ProfileManager.Instance.RemoveAccountMemoryProfile(accountName);
                    }
                }
                // the session ends with the client
                m_dictSyncSession.Remove(client.ID);
            }

            // remove the client from the event listeners, so no event is sent to a gone client
            m_listEventListener_ProfileUpdated_All.Remove(client);
            m_listEventListener_ProfileDistributed_All.Remove(client);
            m_listEventListener_Synchronized_All.Remove(client);
            // Account keys whose list becomes empty here stay in the specific dictionaries.
            // Sending to them then finds no listener.
            foreach (List<Client> listClients in m_dictEventListener_ProfileUpdated_Specific.Values)
                listClients.Remove(client);
            foreach (List<Client> listClients in m_dictEventListener_ProfileDistributed_Specific.Values)
                listClients.Remove(client);
            foreach (List<Client> listClients in m_dictEventListener_Synchronized_Specific.Values)
                listClients.Remove(client);
        }

        /// <summary>
        /// Adds the client to each offered account once. Accounts are only dropped for this client
        /// in RemoveClient.
        /// </summary>
        private void UpdateAccountInfo(Client client, ProfileInfo[] arrProfileInfo)
        {
            List<Client> clients = null;
            foreach (ProfileInfo profileInfo in arrProfileInfo)
            {
                if (m_dictAccountNames.TryGetValue(profileInfo.AccountName, out clients))
                {
                    if (clients.Contains(client) == false)
                    {
                        clients.Add(client);
                    }
                }
                else
                {
                    List<Client> clientsWithProfile = new List<Client>();
                    clientsWithProfile.Add(client);
                    m_dictAccountNames.Add(profileInfo.AccountName, clientsWithProfile);
                }
            }
        }

        /// <summary>
        /// Tries to fetche clients with a given account name.
        /// </summary>
        /// <param name="accountname">account name to find clients for</param>
        /// <param name="clients">the found clients, null else</param>
        /// <returns>true, if there are clients for account name, false else</returns>
        private bool TryGetClients(string accountname, out Client[] clients)
        {
            List<Client> getClients = null;
            if (m_dictAccountNames.TryGetValue(accountname, out getClients))
            {
                // ToArray returns a copy, so later changes to the account's list do not affect the
                // caller.
                if (null == (clients = getClients.ToArray())) return false;
                return true;
            }
            clients = null;
            return false;
        }

        private bool TryGetClient(int id, out Client client)
        {
            return m_dictAvailableClients.TryGetValue(id, out client);
        }

        private bool TryGetClient(Device device, out Client client)
        {
            client = null;
            foreach (Client getClient in m_dictAvailableClients.Values)
            {
                // check device, not device.Name, due to it's a non serializable pointer
                if (getClient.Device.Equals(device))
                {
                    client = getClient;
                    return true;
                }
            }
            return false;
        }

        private bool TryGetClient(Guid clientGuid, out Client client)
        {
            client = null;
            foreach (Client getClient in m_dictAvailableClients.Values)
            {
                // The first client in enumeration order with a matching GUID wins. GUIDs are set
                // by peers through SEND_CLEAN_PROFILE.
                if (0 == getClient.ClientInfo.GUID.CompareTo(clientGuid))
                {
                    client = getClient;
                    return true;
                }
            }
            return false;
        }

        private void DisconnectClient(int id)
        {
            DisconnectClient(id, false);
        }

        /// <summary>
        /// An unknown ID is ignored. A connected client is only asked to disconnect and stays
        /// registered until Callback_ClientUnavailable removes it. A client that is no longer
        /// connected is removed at once.
        /// </summary>
        private void DisconnectClient(int id, bool sendErrors)
        {
            Client client = null;
            if (TryGetClient(id, out client) == false)
                return;

            if (client.Device.IsConnected)
            {
                if (sendErrors == true)
                {
                    // important to send *errors* even if no actual data is in queue,
                    // because otherwise a disconnect would be send.
                    client.SendErrors();
                }

                Config.Instance.Log("Remove Client " + client.ToString());

                // send disconnect and wait for FIN_ACK
                client.Disconnect();
            }
            else
            {
                // remove the device from the pool
                RemoveClient(client);
            }
        }

        /// <summary>
        /// Bits of eventTypes: 1 = profile updated, 2 = profile distributed, 4 = synchronized.
        /// Example: 5 registers updated and synchronized. For each selected type, the client ends
        /// up in the per-account lists and not in the all-accounts list, so it never gets the same
        /// event twice from both.
        /// </summary>
        private void RegisterClientToEvents(Client client, int eventTypes, string[] accountNames)
        {
            Config.Instance.LogInfo("Register Client " + client.ToString() + " to events from accounts \"" + string.Join("; ", accountNames) + "\"");
            List<Client> listClients = null;
            foreach (string requestedAccountName in accountNames)
            {
                if ((eventTypes & 1) != 0)
                {
                    if (m_dictEventListener_ProfileUpdated_Specific.TryGetValue(requestedAccountName, out listClients))
                    {
                        if (listClients.Contains(client) == false)
                            listClients.Add(client);
                    }
                    else
                    {
                        m_dictEventListener_ProfileUpdated_Specific[requestedAccountName] = new List<Client>(new Client[] { client });
                    }

                    // remove listener where all register took place at once
                    m_listEventListener_ProfileUpdated_All.Remove(client);
                }

                if ((eventTypes & 2) != 0)
                {
                    if (m_dictEventListener_ProfileDistributed_Specific.TryGetValue(requestedAccountName, out listClients))
                    {
                        if (listClients.Contains(client) == false)
                            listClients.Add(client);
                    }
                    else
                    {
                        m_dictEventListener_ProfileDistributed_Specific[requestedAccountName] = new List<Client>(new Client[] { client });
                    }

                    // remove listener where all register took place at once
                    m_listEventListener_ProfileDistributed_All.Remove(client);
                }

                if ((eventTypes & 4) != 0)
                {
                    if (m_dictEventListener_Synchronized_Specific.TryGetValue(requestedAccountName, out listClients))
                    {
                        if (listClients.Contains(client) == false)
                            listClients.Add(client);
                    }
                    else
                    {
                        m_dictEventListener_Synchronized_Specific[requestedAccountName] = new List<Client>(new Client[] { client });
                    }

                    // remove listener where all register took place at once
                    m_listEventListener_Synchronized_All.Remove(client);
                }
            }
        }

        /// <summary>
        /// If the client is already in the all-accounts list for a type, nothing changes for that
        /// type. Otherwise it is removed from every per-account list of that type, and accounts
        /// left with no listener are dropped.
        /// </summary>
        private void RegisterClientToEvents(Client client, int eventTypes)
        {
            Config.Instance.LogInfo("Register Client " + client.ToString() + " to events from ALL accounts");
            if ((eventTypes & 1) != 0)
            {
                if (m_listEventListener_ProfileUpdated_All.Contains(client) == false)
                {
                    m_listEventListener_ProfileUpdated_All.Add(client);

                    // No need to register to all, if you register to all.
                    List<string> listRemovableKeys = new List<string>();
                    foreach (KeyValuePair<string, List<Client>> keyValue in m_dictEventListener_ProfileUpdated_Specific)
                    {
                        // remove this client from the client list
                        keyValue.Value.Remove(client);

                        // if the client list holds no other clients,
                        // remove this account name from the list
                        if (keyValue.Value.Count == 0)
                            listRemovableKeys.Add(keyValue.Key);
                    }
                    foreach (string key in listRemovableKeys)
                        m_dictEventListener_ProfileUpdated_Specific.Remove(key);
                }
            }

            if ((eventTypes & 2) != 0)
            {
                if (m_listEventListener_ProfileDistributed_All.Contains(client) == false)
                {
                    m_listEventListener_ProfileDistributed_All.Add(client);

                    // No need to register to all, if you register to all.
                    List<string> listRemovableKeys = new List<string>();
                    foreach (KeyValuePair<string, List<Client>> keyValue in m_dictEventListener_ProfileDistributed_Specific)
                    {
                        // remove this client from the client list
                        keyValue.Value.Remove(client);

                        // if the client list holds no other clients,
                        // remove this account name from the list
                        if (keyValue.Value.Count == 0)
                            listRemovableKeys.Add(keyValue.Key);
                    }
                    foreach (string key in listRemovableKeys)
                        m_dictEventListener_ProfileDistributed_Specific.Remove(key);
                }
            }

            if ((eventTypes & 4) != 0)
            {
                if (m_listEventListener_Synchronized_All.Contains(client) == false)
                {
                    m_listEventListener_Synchronized_All.Add(client);

                    // No need to register to all, if you register to all.
                    List<string> listRemovableKeys = new List<string>();
                    foreach (KeyValuePair<string, List<Client>> keyValue in m_dictEventListener_Synchronized_Specific)
                    {
                        // remove this client from the client list
                        keyValue.Value.Remove(client);

                        // if the client list holds no other clients,
                        // remove this account name from the list
                        if (keyValue.Value.Count == 0)
                            listRemovableKeys.Add(keyValue.Key);
                    }
                    foreach (string key in listRemovableKeys)
                        m_dictEventListener_Synchronized_Specific.Remove(key);
                }
            }
        }

        /// <summary>
        /// Memory profiles received in this session are dropped only when this client is the sole
        /// one offering the account. If another client still offers it, the profile is kept. The
        /// session entry itself stays until RemoveClient.
        /// </summary>
        private void FinishSynchronizationSession(Client client)
        {
            SyncSessionMetaData sessionData = null;
            if (m_dictSyncSession.TryGetValue(client.ID, out sessionData))
            {
                if (sessionData.HaveExchangedProfiles == true)
                {
                    // have exchanged their profiles to clean up memory profiles!
                    // This service store child profiles in memory in case, that all child normal profiles are dirty.
                    // Up to now an event is not used to handle this.
                    {
                        List<Client> clients = null;
                        foreach (string accountName in sessionData.ReceivedProfiles)
                        {
                            if (m_dictAccountNames.TryGetValue(accountName, out clients) == true)
                            {
                                if (clients.Count == 1 && clients[0] == client)
                                {
                                    ProfileManager.Instance.RemoveAccountMemoryProfile(accountName);
                                }
                            }
                        }
                    }

                    // notify listeners
                    if (OnSynchronized != null)
                        OnSynchronized(this, sessionData, client);
                }
            }
        }

        public void Callback_CommandSent(object sender, PpCommand cmdType, Client clientTo)
        {
            // forward the notification of a sent command to the listeners of this controller
            if (OnCommandSent != null)
                OnCommandSent(this, cmdType, clientTo);
        }

        #region callback, when transmission class has incoming data 
        /// <summary>
        /// This callback is called when transmission class has incoming data.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Even when a data stream deliveres not enough for one command byte[], the parser for command bytes[]
        /// must store/buffer that data and wait for further data from this device.
        /// For that reason, a local byte[] list for each client is created. When a new command bytes[] array 
        /// is incoming, this local client array has to be determient.
        /// </para>
        /// <para>
        /// Event raised when service has incomming data. Queries associated client and start RecvCmd(client) for parsing the incomming data.
        /// </para>
        /// </remarks>
        /// <param name="device"></param>
        public void Callback_RecvDataFromClient(object sender, Device device, Stream dataStream, int dataSize)
        {
            // add the received data to the raw buffer
            Client client = null;
            byte[] byteRawData = new byte[dataSize];
            dataStream.Read(byteRawData, 0, dataSize);

            // try to get a client for its  device, else create a new one
            // It will prevent overwriting other client's data if user deletes a client and creates a new one
            if (TryGetClient(device, out client) == false)
                client = CreateNewClient(device);

            try
            {
                // add raw data - throws exception when package can't parsed (protocol error from peer)
                if (0 < client.AddRawData(byteRawData, 0, dataSize))
                    RecvCmd(client);
            }
            catch (PpCommandParserException ex)
            {
                // add error and start shutdown
                client.AddError(ex.Message);
                // Passing true flushes the recorded error to the peer before the disconnect.
                DisconnectClient(client.ID, true);
            }
        }
        #endregion
        #region callback, when a new client is available for connection (bluetooth and tape connects transparently
        /// <summary>
        /// The session entry is created before any command is sent, because later REQ_PROFILE and
        /// SEND_PROFILE handling requires it. The role is also set before REQ_PROFILE_INFO goes
        /// out, so the reply is handled as the first half.
        /// </summary>
        public void Callback_ClientAvailable(object sender, Device device)
        {
            Client newClient = CreateNewClient(device);
            m_dictSyncSession[newClient.ID] = new SyncSessionMetaData(newClient);

            Config.Instance.LogInfo("New Client available " + newClient.ToString());

            // send synchronzation request
            if (device.ConnectionMode == ConnectionMode.BUILD_CONNECTION_VIEW_OTHER || device.ConnectionMode == ConnectionMode.BUILD_CONNECTION)
            {
                m_dictConnectionRoles[newClient.ID] = ConnectionRole.INITIATOR;

                SendCmd_ReqProfileInfo(newClient);
            }
            else if (device.ConnectionMode == ConnectionMode.VIEW_ONLY)
            {
                m_dictConnectionRoles[newClient.ID] = ConnectionRole.ACCEPTOR;
                // do nothing, because the remote host is oblizing to start synchronzation
            }
            else
            {
                m_dictConnectionRoles[newClient.ID] = ConnectionRole.NONE;
                // local host is on a different network than remote host
            }           

        }
        #endregion
        #region callback, when a client is not longer available (not longer possible to perform a send or a receive operation)
        /// <summary>
        /// This callback is invoked when client cannot be reached anymore (is not available)
        /// </summary>
        /// <param name="device"></param>
        public void Callback_ClientUnavailable(object sender, Device device)
        {
            // it could happen, that device doesn't make up a Client, because Client is created in Callback_ClientAvailable 
            // not Callback_NewConnection
            Client client = null;
            if(TryGetClient(device, out client))
            {
                Config.Instance.LogInfo("Client unavailable " + client.ToString());
                // Order matters here. RemoveClient clears this client from m_dictAccountNames and
                // then deletes the session. Finishing first lets the sole-client check and the
                // synchronized event still see both.
                FinishSynchronizationSession(client);
                RemoveClient(client);
            }
        }
        #endregion
        #region callback, when a client is connected 
        public void Callback_ClientConnected(object sender, Device device)
        {
            Config.Instance.LogInfo("Client connected" + device.ToString());
        }
        #endregion
        #region callback, when a client is disconnected
        public void Callback_ClientDisconnected(object sender, Device device)
        {
            Config.Instance.LogInfo("Client disconnected: " + device.ToString());
        }

        public void Callback_ProfileChanged(object sender, ClientInfo clientWhoUpdated, IProfileInfo profileInfo, IMemoryProfile profile)
        {
            // The casts require the concrete ProfileInfo and MemoryProfile types. Any other
            // implementation throws InvalidCastException here.
            SendCmd_Event_ProfileUpdated(clientWhoUpdated, (ProfileInfo)profileInfo, (MemoryProfile)profile);
        }
        #endregion        
        #region callback, when a profile was send successfully to a client
        /// <summary>
        /// Invoked when a profile was sucessfully send to a client 
        /// </summary>
        /// <param name="profileInfo"></param>
        /// <param name="clientTo"></param>
        public void Callback_OnProfileDistributed(object sender, IProfileInfo profileInfo, Client clientTo)
        {
            // notify all clients which are registered for a distribution with this name associated
            SendCmd_Event_ProfileDistributed(profileInfo, clientTo);

            // create a record in session meta data
            SyncSessionMetaData sessionData = null;
            if (m_dictSyncSession.TryGetValue(clientTo.ID, out sessionData))
            {
                sessionData.AddSentProfile(profileInfo.AccountName);
            }
        }
        #endregion        
        #region callback, when a profile is received
        /// <summary>
        /// Invoked when a profile is received (reqprofile)
        /// </summary>
        /// <param name="profileInfo"></param>
        /// <param name="clientFrom"></param>
        public void Callback_OnProfileReceived(object sender, IProfileInfo profileInfo, Client clientFrom)
        {
            // create a record in session meta data
            SyncSessionMetaData sessionData = null;
            // RecvCmd_SendProfile has already recorded this account as received before raising the
            // event.
            if (m_dictSyncSession.TryGetValue(clientFrom.ID, out sessionData))
            {
                sessionData.AddReceivedProfile(profileInfo.AccountName);
            }
        }
        #endregion

        public void Callback_OnSynchronized(object sender, SyncSessionMetaData sessionData, Client clientWith)
        {
            // FinishSynchronizationSession raises the event only after an exchange. This check
            // also covers other code that raises it.
            if (sessionData.HaveExchangedProfiles)
            {
                SendCmd_Event_Synchronized(clientWith, sessionData);
            }
        }
        #endregion

        #region Command Sender
        #region Recv Commands
        /// <summary>
        /// If client has a new command available (which is clear in queue of available commands), messages are dispatched to 
        /// corrisponding handler by detecting the command type.
        /// </summary>
        /// <remarks>
        /// Not thread-safe
        /// </remarks>
        /// <param name="clientFrom"></param>
        private void RecvCmd(Client clientFrom)
        {
            // Drains every command the client has queued. OnCommandReceived fires before dispatch,
            // even for commands that then fail.
            Command cmd = null;

            while (null != (cmd = clientFrom.GetNextCommand()))
            {
                try
                {
                    if (OnCommandReceived != null)
                        OnCommandReceived(this, cmd, clientFrom);

                    switch (cmd.CommandType)
                    {
                        // these commands are processed by the profiling session of the client
                        case PpCommand.SEND_INITSESSION:
                        case PpCommand.SEND_LIST:
                        case PpCommand.SEND_ITEM:
                        case PpCommand.SEND_INFO:
                        case PpCommand.SEND_SESSION_END:
                            if (clientFrom.ProcessProfilingSessionCommand(clientFrom, cmd) == false)
                                throw new Exception("Cannot process " + PpConverter.PpCommand2String(cmd.CommandType) + " command. Reason unknown");
                            break;

                        case PpCommand.REQ_PROFILE:
                            RecvCmd_ReqProfile(clientFrom, cmd);
                            break;

                        case PpCommand.REQ_PROFILE_INFO:
                            RecvCmd_ReqProfileInfo(clientFrom, cmd);
                            break;

                        case PpCommand.SEND_PROFILE:
                            RecvCmd_SendProfile(clientFrom, cmd);
                            break;

                        case PpCommand.SEND_PROFILE_INFO:
                            RecvCmd_SendProfileInfo(clientFrom, cmd);
                            break;

                        case PpCommand.SEND_REGISTER_PROFILE_LISTENER:
                            RecvCmd_SendRegProfileListener(clientFrom, cmd);
                            break;

                        case PpCommand.SEND_URI:
                            RecvCmd_SendUri(clientFrom, cmd);
                            break;

                        case PpCommand.SEND_SERVICE_URI:
                            RecvCmd_SendServiceUri(clientFrom, cmd);
                            break;

                        case PpCommand.SEND_MSG:
                            RecvCmd_SendMsg(clientFrom, cmd);
                            break;

                        case PpCommand.SEND_DONE:
                            RecvCmd_SendDone(clientFrom, cmd);
                            break;

                        case PpCommand.REQ_CLIENT_INFO:
                            RecvCmd_ReqClientInfo(clientFrom, cmd);
                            break;

                        case PpCommand.SEND_CLIENT_INFO:
                            RecvCmd_SendClientInfo(clientFrom, cmd);
                            break;

                        case PpCommand.SEND_RELAY:
                            RecvCmd_SendRelay(clientFrom, cmd);
                            break;

                        case PpCommand.SEND_CLEAN_PROFILE:
                            RecvCmd_SendCleanProfile(clientFrom, cmd);
                            break;

                        case PpCommand.REQ_CLEAN_PROFILE:
                            RecvCmd_ReqCleanProfile(clientFrom, cmd);
                            break;

                        // An unknown command type throws an exception without a message. It is
                        // reported through the generic error text below.
                        default:
                            throw new Exception();
                    }
                }
                catch (XmlException ex)
                {
                string strWarning = ex.Message;
                    clientFrom.AddWarning(strWarning);
                    DisconnectClient(clientFrom.ID, true);
                    return;
                }
                catch (Exception ex)
                {
                    string strError = ex.Message;
                    clientFrom.AddError("An Internal error occured when processing " + PpConverter.PpCommand2String(cmd.CommandType) + " command. : " + strError);

                    // don't disconnect here, because an internal commuication error could be happend
                }

            }
        }

        #region To each command message type: Request, Responce and Notify/Distribute
        private void RecvCmd_SendProfileInfo(Client client, Command cmd)
        {
            // A peer may send profile info without being asked, for example when the connection
            // mode gave role NONE. That case is treated as the local second half (INITIATOR,
            // true), so completing it finishes the session instead of handing over.
            if (m_dictConnectionRoles[client.ID] == ConnectionRole.NONE)
            {
                m_dictConnectionRoles[client.ID] = ConnectionRole.INITIATOR;
                m_dictWhoSwitchedRoles[client.ID] = true;   // client mustn't wait due to this service is the leader in currrent process
            }

            DirtyProfileInfo[] profileInfo = (DirtyProfileInfo[])cmd.Args[0];

            // update m_dictAccountNames
            UpdateAccountInfo(client, profileInfo);

            // build up stack with pending profiles which were requested
            Stack<IDirtyProfileInfo> stackRequestProfiles = new Stack<IDirtyProfileInfo>();

            // when account profile didn't already exist in this profiling system, it's not possible to request it
            // Instead, a default (dirty) profile is created and send as SEND_PROFILE
            DirtyMemoryProfile profileWithAccountName = null;

            // create a request, which holds all profiles the service doesn't know
            foreach (DirtyProfileInfo dpi in profileInfo)
            {
                // evaluate profiles where at least *one* source is missing
                if (ProfileManager.Instance.TryGetAccountMemoryProfile(dpi.AccountName,out profileWithAccountName))
                {
                    // Only sources that the local profile holds in a strictly newer version are
                    // dropped; equal versions and unknown GUIDs stay requested. Example: the peer
                    // offers source A v3. A local A v5 drops it, while a local A v3 keeps it
                    // requested. For an account unknown locally, every offered source is
                    // requested.
                    List<ProfileSource> sources = new List<ProfileSource>(dpi.Sources);
                    for(int i=0; i<sources.Count; i++)
                    {
                        int indexFoundSource = Array.FindIndex(profileWithAccountName.Sources, source => source.Guid == sources[i].Guid);
                        if (indexFoundSource >= 0)
                        {
                            if (profileWithAccountName.Sources[indexFoundSource].Version > sources[i].Version)
                            {
                                // remove sources when local profile contain a more recent profile version
                                sources.RemoveAt(i--);
                            }
                        }
                    }
                    // This overwrites the Sources of the received DirtyProfileInfo, so the pushed
                    // request carries only the filtered sources. UpdateAccountInfo above has
                    // already seen the unfiltered info.
                    dpi.Sources = sources.ToArray(); 
                }
                // at least *one* profile source must exist to request a profile
                if (dpi.Sources.Length > 0)
                {
                    stackRequestProfiles.Push(dpi);
                }
            }

            // ask for requested profiles
            if (stackRequestProfiles.Count > 0)
            {
                // Stack.ToArray returns items in pop order, so requests go out in reverse of the
                // received order.
                SendCmd_ReqProfile(client, stackRequestProfiles.ToArray());
            }
            // if no requests to this service were send, notify peer
            else
            {
                // remote host is INITIATOR
                if (m_dictWhoSwitchedRoles[client.ID] == false)
                {
                    // check, whether this client is the ACCEPTOR of this service
                    if (m_dictConnectionRoles[client.ID] == ConnectionRole.INITIATOR)
                    {
                        // Local service got **sync request**
                        // Local service is the ACCEPTOR of this connection
                        m_dictConnectionRoles[client.ID] = ConnectionRole.ACCEPTOR;
                        m_dictWhoSwitchedRoles[client.ID] = true;  // remote host is ACCEPTOR

                        // send that synchronization process is done
                        SendCmd_SendDone(client);
                    }
                    // Local service INITIATE *and* results NO profiles from REMOTE host. Service hasn't REMOTE host anything.
                    // But remote host WANTS something from service, because service is INITIATOR and didnt known what remote host
                    // needs.
                    else if(m_dictConnectionRoles[client.ID] == ConnectionRole.ACCEPTOR)
                    {
                        // sync request and send profiles
                        // no action must be performed because:
                        // When remote host know that local service submited an empty profile info package to it,
                        // the request part of the whole synchronization process must be ended.
                        // So, SEND_DONE command will be send by service
                    }
                }
                // remote host is ACCEPTOR
                else
                {
                    // local service INITIATED and remoted host CONFIRMED it, meaning remote host doesn't
                    // have needed data currently
                    if (m_dictConnectionRoles[client.ID] == ConnectionRole.INITIATOR)
                    {
                        // local service is INITITATOR and acts as ACCEPTOR
                        m_dictConnectionRoles[client.ID] = ConnectionRole.NONE;
                        m_dictWhoSwitchedRoles[client.ID] = false;  // Service don't switched roles!
                        SendCmd_SendDone(client);

                        FinishSynchronizationSession(client);
                    }
                    // remote host WANTED something from local service, but local service hasn't something local service
                    // must hold and must not hold something from remote host.
                    // So, client waits for SEND_DONE from remote host
                    else if (m_dictConnectionRoles[client.ID] == ConnectionRole.ACCEPTOR)
                    {
                        // do nothing
                        // Reason:
                        // This service is responspoble for sending SEND_DONE when it's INITIATOR and has requested
                        // profiles currently
                        // When remote device is INITIATOR and has send his/her requested profiles, it must be marked if
                        // this service is ACCEPTOR, which should never be. So, remote client must act the command
                        // SEND_DONE because remote client is INITIATOR
                    }
                }
            }
        }

        private void RecvCmd_SendProfile(Client client, Command cmd)
        {
            try
            {
                // all requested profiles are an session scope, which further purpose is described in class "SyncSessionMetaData"  
                SyncSessionMetaData sessionData = null;
                // Clients created from incoming data have no session entry. The PpException is
                // caught below and recorded as a client error.
                if (false == m_dictSyncSession.TryGetValue(client.ID, out sessionData))
                {
                    throw new PpException("SyncSessionMetaData has not been properly intialized");
                }

                // protocol
                if (Tools.SupportsInterface(cmd.Args[0],"IMemoryProfile"))
                {
                    IMemoryProfile profile = (IMemoryProfile)cmd.Args[0];

                    // merge profile from remote host with an existing profile of THIS service instance
                    // merge profile also raise update events
                    List<string> profileNames = new List<string>();
                    
                    // On failure, profileNames holds the error texts joined into the warning.
                    if (ProfileManager.Instance.UpdateAccountProfile(profile, client.ClientInfo,ref profileNames) == false)
                    {
                        sessionData.UnavailableProfiles.Add(profile.AccountName);
                        string strWarning = "Update the account profile \"" + profile.AccountName + "\" failed. Errors: \n" + String.Join(".\n", profileNames.ToArray());
                        Config.Instance.LogWarning(strWarning);
                    }
                    else
                    {
                        sessionData.AddReceivedProfile(profile.AccountName);
                        if (null != OnProfileReceived)
                            OnProfileReceived(this, new ProfileInfo(profile.AccountName), client);
                    }
                }
                // if a profile is not available, then it's a NULL profile!
                else
                {
                    IProviderProfile nullProfile = (IProviderProfile)cmd.Args[0];

                    // remember that we have to clear all account profiles currently stored in service memory
                    // clearing is done after sync
                    sessionData.UnavailableProfiles.Add(nullProfile.AccountName);
                }


                //
                // Has remote host pending requests?
                //                
                // if remote host has no pending request, profiling session can be finished
                if (sessionData.HaveAllRequestedProfilesArrived)
                {
                    // local service is INITIATOR and remote host (ACCEPTOR) is already finish
                    // local service can finish now!
                    if (m_dictWhoSwitchedRoles[client.ID] == false)
                    {
                        // local service INITIATOR
                        if (m_dictConnectionRoles[client.ID] == ConnectionRole.INITIATOR)
                        {
                            // local service is originally the INITIATOR of this connection and act now as ACCEPTOR
                            m_dictConnectionRoles[client.ID] = ConnectionRole.ACCEPTOR;
                            m_dictWhoSwitchedRoles[client.ID] = true;  // remote host is ACCEPTOR
                            SendCmd_SendDone(client);
                        }
                        // remote host wants *and* send their profiles, local service didn't waiting for that
                        // Neither this state should never happen, because:
                        // Local service is ACCEPTOR, it wants NO profiles from remote host and remote host sent correctly NO requested profiles
                        else if(m_dictConnectionRoles[client.ID] == ConnectionRole.ACCEPTOR)
                        {
                            // This state is not reachable in the flow above. It is logged and
                            // asserted, and no SEND_DONE is sent, so the session state stays
                            // unchanged.
                            string strError = "Service has ConnectionRole ACCEPTOR, but should be INITIATOR";
                            Config.Instance.LogError(strError);
                            Trace.Assert(false,strError);
                        }
                        else
                        {
                            string strError = "Service has ConnectionRole NONE, but should be INITIATOR";
                            Config.Instance.LogError(strError);
                            Trace.Assert(false,strError);
                        }
                    }
                    else   // remote host is INITIATOR and waits for COMPLETE requested profiles
                    {
                        // local service is INITIATOR and have send all profiles remote host requested
                        if (m_dictConnectionRoles[client.ID] == ConnectionRole.INITIATOR)
                        {
                            m_dictConnectionRoles[client.ID] = ConnectionRole.NONE;
                            m_dictWhoSwitchedRoles[client.ID] = false;  // service NOT switched roles

                            // notify remote host that all requested profiles are send!
                            SendCmd_SendDone(client);

                            FinishSynchronizationSession(client);
                        }
                        // remote host wants COMPLETE requested profiles from local service. But service has requested profiles from that remote host
                        else if (m_dictConnectionRoles[client.ID] == ConnectionRole.ACCEPTOR)
                        {
                            string strError = "Service has ConnectionRole ACCEPTOR, but should be INITIATOR";
                            Config.Instance.LogError(strError);
                            Trace.Assert(false,strError);
                        }
                        // remote device wants COMPLETE requested profiles from THIS service
                        // BUT remote device didn't request profiles from service (didn't have pending request)
                        // this is also an error which shouldn't happend
                        else
                        {
                            string strError = "Service has ConnectionRole NONE, but should be INITIATOR";
                            Config.Instance.LogError(strError);
                            Trace.Assert(false, strError);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // No disconnect and no role change here, so the sync state stays where it was when
                // the failure occurred.
                client.AddError("SEND_PROFILE command could not be processed due to an internal error: " + ex.Message);
            }
        }

        private void RecvCmd_ReqProfile(Client client, Command cmd)
        {
            try
            {
                DirtyProfileInfo[] arrRequestedProfilesFrom = (DirtyProfileInfo[])cmd.Args[0];

                // answer requests coming in from remote client with profiles belonging to this service instance
                Stack<IMemoryProfile> stackGivenProfiles = new Stack<IMemoryProfile>();
                // holds unavailable profile names, those the service cannot give to remote host
                Stack<string> stackUnavailableProfileNames = new Stack<string>();


                // Send local profiles which are requested by remote client
                DirtyMemoryProfile profileFrom = null;
                // An account unknown locally is answered as unavailable. A known account with no
                // requested sources is sent whole. Otherwise the profile may be cut down to the
                // matching sources below.
                foreach (DirtyProfileInfo profileInfoFrom in arrRequestedProfilesFrom)
                {
                    // Account profile doesn't exist
                    if (ProfileManager.Instance.TryGetAccountMemoryProfile(profileInfoFrom.AccountName, out profileFrom) == false)
                    {
                        stackUnavailableProfileNames.Push(profileInfoFrom.AccountName);
                    }
                    // Account profile *exists*, then *optional* a source profile must exist
                    else  
                    {
                        // remote host wants *complete* profile but service send a *partilly* profile
                        if (profileInfoFrom.Sources.Length > 0)
                        {
                            // GUID's are all the sources
                            XmlDocument tempXmlDoc = (XmlDocument)profileFrom.Xml.Clone();                            
                            Guid[] profileGuids = new Guid[profileFrom.Sources.Length];
                            Guid[] profileSourceGuids = new Guid[profileInfoFrom.Sources.Length];
                            for (int i = 0; i < profileFrom.Sources.Length; i++)
                            {
                                profileGuids[i] = profileFrom.Sources[i].Guid;
                            }
                            for (int i = 0; i < profileInfoFrom.Sources.Length; i++)
                            {
                                profileSourceGuids[i] = profileInfoFrom.Sources[i].Guid;
                            }
                            // detect difference (all guids which dont exist)
                            Guid[] arrRelativeComplement =
                                Tools.BuildRelativeComplement<Guid>(profileGuids, profileSourceGuids);

                            // given *complete* profile doesn't have all those profile sources
                            if (arrRelativeComplement.Length > 0)
                            {
                                // remove sources from this temp profile from remote host
                                ProfileSource[] sourcesRemoved = XmlTools.RemoveSources(ref tempXmlDoc, arrRelativeComplement);

                                // sending a profile which hold 0 sources upset the server API and client
                                // then, just "forget" the profile - continue with the next profile
                                // NOTE: Empty account profiles are not valid (unlike source profiles which are completly empty!)
                                if (sourcesRemoved.Length == 0)
                                {
                                    stackUnavailableProfileNames.Push(profileFrom.AccountName);
                                    continue;
                                }
                                    
                                
                                // store sources in requested profile        
                                profileFrom = new DirtyMemoryProfile(profileFrom.AccountName, tempXmlDoc, sourcesRemoved);
                                
                            }
                        }

                        // No requested sources found or no no
                        stackGivenProfiles.Push(profileFrom);
                    }
                }

                // send profiles which exists on this service instance
                foreach (IMemoryProfile profile in stackGivenProfiles)
                {
                    // set profileInfo - otherwise the client couldn't merge the profile
                    if (SendCmd_SendProfile(client, profile) > 0)
                    {
                        // notify profile listeners that local profile was distributed
                        if (OnProfileDistributed != null)
                            OnProfileDistributed(this, profile, client);
                    }
                }

                // send unavailable profiles
                // if service doesnt have an requested profile, it must send a profile with no sources!
                foreach (string unavailableProfileName in stackUnavailableProfileNames)
                {
                    // Answers that a profile is unavailable are not recorded in the session.
                    SendCmd_SendProfile(client, unavailableProfileName);
                }
            }
            catch (Exception ex)
            {
                client.AddError("REQ_PROFILE command could not be processed due to an internal error: " + ex.Message);
            }
        }

        private void RecvCmd_ReqProfileInfo(Client client, Command cmd)
        {
            try
            {
                // build a stack with  profileinfo data
                Stack<IDirtyProfileInfo> stackProfileInfos = new Stack<IDirtyProfileInfo>();

                // cmd my filter which profiles should be returned (account infos)
                string[] profileNames = (string[])cmd.Args[0];
                // An empty name array asks for every account profile. Names unknown locally are
                // skipped silently.
                if (profileNames.Length > 0)
                {
                    DirtyMemoryProfile profile = null;

                    // try getting GUID's from requested account infos and add them to stack
                    foreach (string name in profileNames)
                    {
                        // only add profile information when service knows about this profile (= AccountName)
                        if (ProfileManager.Instance.TryGetAccountMemoryProfile(name, out profile) == false)
                            continue;

                        stackProfileInfos.Push(new DirtyProfileInfo(
                                 profile.AccountName, profile.Sources));
                        
                    }
                }
                // return all available account profiles
                else
                {
                    DirtyMemoryProfile[] availableAccountProfiles = ProfileManager.Instance.MemoryAccountProfiles;
                    foreach(DirtyMemoryProfile memProfile in availableAccountProfiles)
                    {
                        stackProfileInfos.Push(new DirtyProfileInfo(
                                 memProfile.AccountName, memProfile.Sources));
                    }
                }

                // return request data to client
                SendCmd_SendProfileInfo(client, stackProfileInfos.ToArray());
            }
            catch (Exception ex)
            {
                client.AddError("REQ_PROFILE_INFO command could not be processed due to an internal error: " + ex.Message);
            }
        }
        #region Events: Register for profiling system events
        private void RecvCmd_SendRegProfileListener(Client client, Command cmd)
        {
            try
            {
                // Args[0] is the event bit mask and Args[1] the account names. An empty name array
                // selects the all-accounts registration.
                int eventTypes = (int)cmd.Args[0];
                string[] accountNames = (string[])cmd.Args[1];

                // when profile names aren't filled, do a register for *all* profiles
                if (accountNames.Length > 0)
                {
                    RegisterClientToEvents(client, eventTypes, accountNames);
                }
                else
                {
                    RegisterClientToEvents(client, eventTypes);
                }
            }
            catch (Exception ex)
            {
                client.AddError("SEND_REG_PROFILE_EVENT command could not be processed due to an internal error: " + ex.Message);
            }
        }
        #endregion
        #region Messaging
        private void RecvCmd_SendUri(Client client, Command cmd)
        {
            try
            {
                // parse message and uri from cmd
                string uri = (string)cmd.Args[0];
                string msg = (string)cmd.Args[1];

                // log messages
                Config.Instance.Log("Received Uri \"" + msg + "\" from Client " + client.ToString() + ": " + uri);
            }
            catch (Exception ex)
            {
                client.AddError("SEND_URI command could not be processed due to an internal error: " + ex.Message);
            }
        }

        private void RecvCmd_SendServiceUri(Client client, Command cmd)
        {
            try
            {
                // parse message and uri from cmd
                string uri = (string)cmd.Args[0];
                Uri serviceUri = (Uri)cmd.Args[3];

                // log messages
                Config.Instance.Log("Received Service Uri \"" + uri + "\" from Client " + client.ToString() + ": " + serviceUri);
            }
            catch (Exception ex)
            {
                client.AddError("SEND_SERVICE_URI command could not be processed due to an internal error: " + ex.Message);
            }
        }

        private void RecvCmd_SendMsg(Client client, Command cmd)
        {
            try
            {
                // parse message and uri from cmd
                string msg = (string)cmd.Args[0];

                // log messages
                Config.Instance.Log("Received Message from Client " + client.ToString() + ": " + msg);
            }
            catch (Exception ex)
            {
                client.AddError("SEND_MSG command could not be processed due to an internal error: " + ex.Message);
            }
        }
        #endregion
        /// <summary>
        /// SEND_DONE is only acted on by the side that is ACCEPTOR, since only the ACCEPTOR sends
        /// it. With (ACCEPTOR, false) the peer has finished its half, so the local service takes
        /// over as requester. With (ACCEPTOR, true) both halves are done and the session is
        /// finished. Any INITIATOR or NONE state leaves the state unchanged.
        /// </summary>
        private void RecvCmd_SendDone(Client client, Command cmd)
        {
            // remote host was INITIATOR and send SEND_PROFILE_INFO command
            if (m_dictWhoSwitchedRoles[client.ID] == false)
            {
                // local service was INITIATOR
                if (m_dictConnectionRoles[client.ID] == ConnectionRole.INITIATOR)
                {
                    // do nothing
                    // ACCEPTOR must send SEND_DONE, no one else!
                }
                // local service was ACCEPTOR and remote host INITIATOR - OK (no error)
                else if (m_dictConnectionRoles[client.ID] == ConnectionRole.ACCEPTOR)
                {
                    // remote host wants profiles, therefore an request is send
                    m_dictConnectionRoles[client.ID] = ConnectionRole.INITIATOR;
                    // Set before SendCmd_ReqProfileInfo so that the peer's SEND_PROFILE_INFO reply
                    // is handled as the second half. When that half completes, it ends in (NONE,
                    // false) instead of sending SEND_DONE back again.
                    m_dictWhoSwitchedRoles[client.ID] = true; // remote host is ACCEPTOR
                    SendCmd_ReqProfileInfo(client);
                }
            }
            // remote host was ACCEPTOR and send SEND_PROFILE_INFO command
            else
            {
                // local service was ACCEPTOR
                if (m_dictConnectionRoles[client.ID] == ConnectionRole.ACCEPTOR)
                {
                    // when client sended all requested profiles and the remote host is already done too, abortion this ececution context for
                    // this client
                    m_dictConnectionRoles[client.ID] = ConnectionRole.NONE;
                    m_dictWhoSwitchedRoles[client.ID] = false;

                    FinishSynchronizationSession(client);
                }
                // local service was INITIATOR
                else if (m_dictConnectionRoles[client.ID] == ConnectionRole.INITIATOR)
                {
                    // do nothing
                }
            }
        }
        
        #region Client Info - not used, maybe it is to the futur when profiling appications are on devices like touch phones

        /// <summary>
        /// Sends one SEND_CLIENT_INFO per account, even when no client and not the service holds
        /// it; in that case an empty array is sent. The service appears as a pseudo-client for
        /// accounts it holds as memory profiles.
        /// </summary>
        private void RecvCmd_ReqClientInfo(Client client, Command cmd)
        {
            string[] accountNames = (string[])cmd.Args[0];

            // if no specific profile requested for client info,
            // return client info for *all* client holding a corrisponding account name
            ClientInfo[] clientInfo = null;
            Stack<ClientInfo> clientInfoStack = new Stack<ClientInfo>();
            ClientInfo servicePseudoClient = new ClientInfo(Config.ServiceFriendlyName, Config.Instance.ServiceGuid);
            if (accountNames.Length > 0)
            {
                Client[] clients = null;

                // send account names with associated clients to peer
                foreach (string accountName in accountNames)
                {
                    // client info data for every client
                    if (TryGetClients(accountName, out clients))
                    {
                        foreach (Client pseudoClient in clients)
                            clientInfoStack.Push(pseudoClient.ClientInfo);
                    }

                    // client info data for the service itself, when service has a profile with this account name
                    DirtyMemoryProfile profile = null;
                    if (ProfileManager.Instance.TryGetAccountMemoryProfile(accountName, out profile) == true)
                    {
                        clientInfoStack.Push(servicePseudoClient);
                        profile = null;
                    }
                    clientInfo = clientInfoStack.ToArray();
                    SendCmd_SendClientInfo(client, accountName, clientInfo);
                    // The stack is reused, so it must be emptied before the next account.
                    clientInfoStack.Clear();
                }
            }
            // no specific profile requested => send *all* ClientInfo data hold by the service
            else
            {
                // maybe there are no clients connected, but the service itself has profile names
                if (m_dictAccountNames.Count == 0)
                {
                    // send service profile names with according client information of this service itself
                    foreach (LocalProfileInfo profileInfo in ProfileManager.Instance.AccountProfiles)
                    {
                        SendCmd_SendClientInfo(client, profileInfo.AccountName, servicePseudoClient);
                    }
                }
                else
                {

                    foreach (KeyValuePair<string, List<Client>> keyValue in m_dictAccountNames)
                    {
                        // add pseudo client's (= ClientInfo struct)
                        foreach (Client pseudoClient in keyValue.Value)
                            clientInfoStack.Push(pseudoClient.ClientInfo);

                        // add to service's client info which the service provide for this particular account
                        DirtyMemoryProfile profile = null;
                        if (ProfileManager.Instance.TryGetAccountMemoryProfile(keyValue.Key, out profile) == true)
                        {
                            clientInfoStack.Push(servicePseudoClient);
                            profile = null;
                        }

                        // convert to array for exchnage container for all clients conaining an profile with this account name.
                        clientInfo = clientInfoStack.ToArray();

                        // send the pseudo clients to client
                        SendCmd_SendClientInfo(client, keyValue.Key, clientInfo);

                        // free work area
                        clientInfoStack.Clear();
                    }
                }
            }
        }

        private void RecvCmd_SendClientInfo(Client client, Command cmd)
        {
            // client info is ever sent by the client
        }
        #endregion Client Info
        #region Relay
        /// <summary>
        /// Args[0] is the target client's GUID and Args[1] a complete encoded command, which is
        /// forwarded unchanged. An unknown GUID drops the relay silently. The command type is
        /// decoded only for the OnCommandSent notification.
        /// </summary>
        private void RecvCmd_SendRelay(Client clientFrom, Command cmd)
        {
            Guid clientGuid = (Guid)cmd.Args[0];
            byte[] data = (byte[])cmd.Args[1];

            Client clientTo = null;
            if (TryGetClient(clientGuid, out clientTo))
            {
                PpCommand ppCmd = CommandDecoder.RetrieveCommandType(data);
                MemoryStream relayStream = new MemoryStream(data);
                SendCmd(clientTo, relayStream, ppCmd);
            }
        }
        #endregion Relay
        #region Clean Profile
        private void RecvCmd_ReqCleanProfile(Client client, Command cmd)
        {
            string[] profileNames = (string[])cmd.Args[0];

            // when profile names aren't filled, use *all* profiles
            if (profileNames.Length == 0)
            {
                profileNames = new string[ProfileManager.Instance.AccountProfiles.Length];

                for (int i = 0; i < ProfileManager.Instance.AccountProfiles.Length; i++)
                {
                    profileNames[i] = ProfileManager.Instance.AccountProfiles[i].AccountName;
                }
            }

            XmlDocument xmlProfile = null;
            DirtyMemoryProfile profile = null;
            Stream xmlStream = null;
            foreach (string profileName in profileNames)
            {
                if (ProfileManager.Instance.TryGetAccountMemoryProfile(profileName, out profile))
                {
                    // Cloned so that cleaning never changes the stored profile. Profiles that
                    // cannot be cleaned are skipped without notice.
                    if (true == ProfileMerger.CreateCleanProfile((XmlDocument)profile.Xml.Clone(), out xmlProfile))
                    {
                        CommandEncoder.Enc_SEND_CLEAN_PROFILE(ref xmlStream, new MemoryProfile(profileName, xmlProfile));
                        SendCmd(client, xmlStream, PpCommand.SEND_CLEAN_PROFILE);
                    }
                }
            }
        }

        private void RecvCmd_SendCleanProfile(Client client, Command cmd)
        {
            Guid clientGuid = (Guid)cmd.Args[0];
            // Overwrites the client's GUID with the one sent by the peer. Relays addressed to that
            // GUID then reach this client.
            client.ClientInfo.GUID = clientGuid;
            string profileName = (string)cmd.Args[1];
            Stream documentStream = (Stream)cmd.Args[2];
            MemoryProfile profile = new MemoryProfile(profileName, documentStream);
        }
        #endregion
        #endregion
        #endregion

        #region Command Senders

        private int SendCmd_SendClientInfo(Client clientTo, string accountName)
        {
            return SendCmd_SendClientInfo(clientTo, accountName, new ClientInfo[] { });
        }

        private int SendCmd_SendClientInfo(Client clientTo, string accountName, ClientInfo clientInfo)
        {
            return SendCmd_SendClientInfo(clientTo, accountName, new ClientInfo[] { clientInfo } );
        }

        private int SendCmd_SendClientInfo(Client clientTo, string accountName, ClientInfo[] clientInfo)
        {
            Stream sendCmdStream = null;
            CommandEncoder.Enc_SEND_CLIENT_INFO(ref sendCmdStream, accountName, clientInfo);            
            return SendCmd(clientTo, sendCmdStream, PpCommand.SEND_CLIENT_INFO);
        }

        private int SendCmd_ReqProfileInfo(Client clientTo)
        {
            // Permission-only commands
            Stream sendCmdStream = null;
            CommandEncoder.Enc_REQ_PROFILE_INFO(ref sendCmdStream);
            return SendCmd(clientTo, sendCmdStream, PpCommand.REQ_PROFILE_INFO);
        }

        private int SendCmd_SendProfileInfo(Client clientTo)
        {
            return SendCmd_SendProfileInfo(clientTo, new DirtyProfileInfo[0]);
        }

        private int SendCmd_SendProfileInfo(Client clientTo, IDirtyProfileInfo profileInfo)
        {
            return SendCmd_SendProfileInfo(clientTo, new IDirtyProfileInfo[] { profileInfo });
        }

        private int SendCmd_SendProfileInfo(Client clientTo, IDirtyProfileInfo[] profileInfo)
        {
            Stream sendCmdStream = null;
            CommandEncoder.Enc_SEND_PROFILE_INFO(ref sendCmdStream, profileInfo);
            return SendCmd(clientTo, sendCmdStream, PpCommand.SEND_PROFILE_INFO);
        }

        /// <summary>
        /// Sends a SEND_PROFILE command to client
        /// </summary>
        /// <remarks>
        /// <para>
        /// A client can have multiple profile interprets at once (meaning 2x normal, 1x parent etc...)
        /// Due to a profile with only an account name isn't really desibel, it's also possible to have
        /// more than one profile with only an account name. For this meaning this function returns
        /// send bytes always, due to it always succesfully build up a protocol conform command.
        /// </para>
        /// </remarks>
        /// <param name="clientTo"></param>
        /// <param name="profile"></param>
        /// <returns></returns>
        private int SendCmd_SendProfile(Client clientTo, IMemoryProfile profile)
        {
            // all requested profiles are an session scope, which further purpose is described in class "SyncSessionMetaData"  
            SyncSessionMetaData sessionData = null;
            // The account is recorded as sent before encoding, so it stays recorded even if the
            // send itself fails.
            if (false == m_dictSyncSession.TryGetValue(clientTo.ID, out sessionData))
            {
                throw new PpException("SyncSessionMetaData has not been properly initialiyed");
            }
            sessionData.AddSentProfile(profile.AccountName);

            Stream sendCmdStream = null;
            CommandEncoder.Enc_SEND_PROFILE(ref sendCmdStream, profile);
            return SendCmd(clientTo, sendCmdStream, PpCommand.SEND_PROFILE);
        }

        /// <summary>
        /// Sends a SEND_PROFILE command to client
        /// </summary>
        /// <remarks>
        /// <para>
        /// A client can have multiple profile interprets at once (meaning 2x normal, 1x parent etc...)
        /// Due to a profile with only an account name isn't really desibel, it's also possible to have
        /// more than one profile with only an account name. For this meaning this function returns
        /// send bytes always, due to it always succesfully build up a protocol conform command.
        /// </para>
        /// </remarks>
        /// <param name="clientTo"></param>
        /// <param name="unavailableProfile"></param>
        /// <returns></returns>
        private int SendCmd_SendProfile(Client clientTo, string unavailableProfile)
        {
            Stream sendCmdStream = null;
            // Needs no session entry and records nothing in it.
            CommandEncoder.Enc_SEND_PROFILE(ref sendCmdStream, unavailableProfile);
            return SendCmd(clientTo, sendCmdStream, PpCommand.SEND_PROFILE);

        }
        /// <summary>
        /// Sends a SEND_DONE command to client
        /// </summary>
        private int SendCmd_SendDone(Client clientTo)
        {
            // Permission-only commands
            Stream sendCmdStream = null;
            CommandEncoder.Enc_SEND_DONE(ref sendCmdStream);
            return SendCmd(clientTo, sendCmdStream, PpCommand.SEND_DONE);
        }



        /// <summary>
        /// Sends a REQ_PROFILE command to client
        /// </summary>
        /// <param name="clientTo"></param>
        /// <param name="profile"></param>
        private int SendCmd_ReqProfile(Client clientTo, IDirtyProfileInfo profile)
        {
            return SendCmd_ReqProfile(clientTo, new IDirtyProfileInfo[] { profile });
        }

        /// <summary>
        /// Sends a REQ_PROFILE command to client
        /// </summary>
        /// <param name="clientTo"></param>
        /// <param name="profiles"></param>
        private int SendCmd_ReqProfile(Client clientTo, IDirtyProfileInfo[] profiles)
        {
            // all requested profiles are an session scope, which further purpose is described in class "SyncSessionMetaData"  
            SyncSessionMetaData sessionData = null;
            if (false == m_dictSyncSession.TryGetValue(clientTo.ID, out sessionData))
            {
                throw new PpException("SyncSessionMetaData has not been properly initialiyed");
            }
            // Recorded before sending, so the expected set is in place when the first SEND_PROFILE
            // reply arrives and HaveAllRequestedProfilesArrived is evaluated.
            sessionData.AddRequestedProfile(profiles);

            // build command and initialize send buffer
                Stream sendCmdStream = null;
            CommandEncoder.Enc_REQ_PROFILE(ref sendCmdStream, profiles);
            return SendCmd(clientTo, sendCmdStream, PpCommand.REQ_PROFILE);
        }
        #endregion

        #region Event Sender        
        /// <summary>
        /// Should be called when local profiling application was updated from inside and immediattly external 
        /// apps should be notifed
        /// </summary>
        /// <param name="profileInfo"></param>
        private void SendCmd_Event_ProfileUpdated(ClientInfo clientWhoUpdated, ProfileInfo profileInfo, MemoryProfile profile)
        {
            // when a shaddow update was performed
            if (clientWhoUpdated == null)
                return;

            // find every client, which are registerd for a profileInfo update with account name
            List<Client> listClients = null;
            Stream cmdStream = null;
            if (m_dictEventListener_ProfileUpdated_Specific.TryGetValue(profileInfo.AccountName, out listClients))
            {
                foreach (Client eventListener in listClients)
                {
                    // The command is encoded again for every listener instead of sharing one
                    // stream between sends.
                    CommandEncoder.Enc_SEND_EVENT_PROFILE_UPDATED(ref cmdStream, profileInfo, clientWhoUpdated, profile);
                    SendCmd(eventListener, cmdStream, PpCommand.SEND_EVENT_PROFILE_UPDATED);
                }
            }
            // Registration keeps a client in either the per-account list or this list for a type,
            // never both, so each listener gets one event per update.
            foreach (Client listener in m_listEventListener_ProfileUpdated_All)
            {
                CommandEncoder.Enc_SEND_EVENT_PROFILE_UPDATED(ref cmdStream, profileInfo, clientWhoUpdated, profile);
                SendCmd(listener, cmdStream, PpCommand.SEND_EVENT_PROFILE_UPDATED);
            }
        }


        private void SendCmd_Event_ProfileDistributed(IProfileInfo profileInfo, Client clientTo)
        {
            // find every client, which are registerd for a profileInfo update with account name
            List<Client> listClients = null;
            Stream cmdStream = null;
            if (m_dictEventListener_ProfileDistributed_Specific.TryGetValue(profileInfo.AccountName, out listClients))
            {
                foreach (Client eventListener in listClients)
                {

                    CommandEncoder.Enc_SEND_EVENT_PROFILE_DISTRIBUTED(ref cmdStream, clientTo.ClientInfo, profileInfo);
                    SendCmd(eventListener, cmdStream, PpCommand.SEND_EVENT_PROFILE_DISTRIBUTED);
                }
            }
            foreach (Client listener in m_listEventListener_ProfileDistributed_All)
            {
                CommandEncoder.Enc_SEND_EVENT_PROFILE_DISTRIBUTED(ref cmdStream, clientTo.ClientInfo, profileInfo);
                SendCmd(listener, cmdStream, PpCommand.SEND_EVENT_PROFILE_DISTRIBUTED);
            }
        }

        /// <summary>
        /// Notifies the registered listeners that a synchronization with a client was finished.
        /// </summary>
        /// <param name="clientWith"></param>
        /// <param name="sessionData"></param>
        /// <returns>sent bytes</returns>
        private int SendCmd_Event_Synchronized(Client clientWith, SyncSessionMetaData sessionData)
        {
            Stream cmdStream = null;
            int sentBytes = 0;
            // Encoded once. The same stream object is passed to every listener below.
            CommandEncoder.Enc_SEND_EVENT_SYNCHRONIZED(ref cmdStream, clientWith.ClientInfo,
                sessionData.ReceivedProfiles.ToArray(), sessionData.SentProfiles.ToArray());

            // find every client, which are registerd for a profileInfo update with account name
            // added and sent profile names have each to be only once send
            string[] allAccountNames = Tools.Union<string>(
                sessionData.ReceivedProfiles.ToArray(),
                sessionData.SentProfiles.ToArray());
            List<Client> listClients = null;
            foreach (string accountName in allAccountNames)
            {
                if (m_dictEventListener_Synchronized_Specific.TryGetValue(accountName, out listClients))
                {
                    // inform *all* clients, which have the coherent account name
                    foreach (Client eventListener in listClients)
                    {                        
                        // The result is the sum of the bytes sent to all listeners. It is 0 when
                        // no one is registered.
                        sentBytes += SendCmd(eventListener, cmdStream, PpCommand.SEND_EVENT_SYNCHRONIZED);
                    }
                }                
            }

            // inform listeners independent from profile name
            foreach (Client listener in m_listEventListener_Synchronized_All)
            {
                sentBytes += SendCmd(listener, cmdStream, PpCommand.SEND_EVENT_SYNCHRONIZED);
            }

            return sentBytes;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Incremented only through Interlocked.Increment. Past int.MaxValue it wraps to
        /// int.MinValue.
        /// </summary>
        private int m_clientCount = 0;
        private Client[] Clients
        {
            get
            {
                // A snapshot copy; later changes to the dictionary do not affect it.
                Client[] clientArray = new Client[m_dictAvailableClients.Count];
                m_dictAvailableClients.Values.CopyTo(clientArray, 0);
                return clientArray;
            }
        }
        private string AvailableClients
        {
            get
            {
                string str = m_dictAvailableClients.Count + " active Clients: ";
                foreach (KeyValuePair<int, Client> keyvalue in m_dictAvailableClients)
                {
                    if (keyvalue.Value != null)
                        str += "Client " + keyvalue.Value.ToString() + "; ";
                }
                return str;
            }
        }

        private bool IsClientAvailable
        {
            get { return m_dictAvailableClients.Count > 0; }
        }
        private int AvailableClientsCount
        {
            get { return m_dictAvailableClients.Count; }
        }

        public event ProfileHandler OnProfileDistributed;
        public event ProfileHandler OnProfileReceived;
        public event CommandReceivedHandler OnCommandReceived;
        public event CommandSentHandler OnCommandSent;
        public event SynchronizationHandler OnSynchronized;
        #endregion


    }


}

    #endregion
