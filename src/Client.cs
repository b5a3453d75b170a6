using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Runtime.CompilerServices;
using PortablePersonality.Protocol;
using PortablePersonality.TransmissionAPI;

namespace PortablePersonality.Service
{
    /// <summary>
    /// Describes a P2 desktop tool (P2Client.exe) that is connected to or may get connected to a P2 service.
    /// 
    /// Public interface is thread-safe (except inherited .NET Object public interface)
    /// </summary>
    public class Client
    {
        /// <summary>
        /// Used by ProcessProfilingSessionCommand to check that a command belongs to this client.
        /// </summary>
        private int m_id;

        #region Events
        public event CommandSentHandler OnCommandSent;
        #endregion Events

        #region not thread-safe
        /// <summary>
        /// Set once in the constructor and then only read.
        /// </summary>
        private Device m_device = null;
        private ClientInfo m_clientInfo = null;
        #endregion not thread-safe

        #region thread-safe
        private ClientCommandDecoder m_commandQ = null;
        protected Queue<String> m_errorQ = null;
        private ClientProfileCreator m_profileCreator = null;
        #endregion thread-safe

        #region Constructor
        /// <summary>
        /// Leaves every field null. Callers must set the queues and the device before using any
        /// member.
        /// </summary>
        protected Client() { }

        public Client(int id, Device device)
        {
            m_id = id;
            m_commandQ = new ClientCommandDecoder();
            m_errorQ = new Queue<String>();
            m_profileCreator = new ClientProfileCreator(this);

            m_device = device;
            // Reads the device name and GUID, so a null device throws here.
            m_clientInfo = new ClientInfo(m_device.DeviceName, m_device.GUID);
        }
        #endregion Constructor

        #region Properties
        public int ID
        {
            get { return m_id; }
        }

        public ClientInfo ClientInfo
        {
            get { return m_clientInfo; }
        }

        public int ErrorCount
        {
            get { return m_errorQ.Count; }
        }

        public string[] Errors
        {
            // Returns null, not an empty array, when the queue is empty. Callers must check
            // ErrorCount first or handle null.
            get { lock (m_errorQ) return (m_errorQ.Count == 0) ? null : m_errorQ.ToArray(); }
        }

        public Device Device
        {
            get { return m_device; }
        }

        private ClientProfileCreator ClientProfileCreator
        {
            get { return m_profileCreator; }
        }

        private ClientCommandDecoder ClientCommandDecoder
        {
            get { return m_commandQ; }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Processes a command and update the client profile.
        /// 
        /// Removes the newly created complete <code>ClientProfile</code> from the <code>Profiler</code> and
        /// onto its derived <code>Profile</code> which contains the
        /// whole processing result of all previously processed command sequences.
        /// </summary>
        /// <param name="command"><code>Command</code> that is to be processed.</param>
        public bool ProcessProfilingSessionCommand(Client clientFrom, Command command)
        {
            // Rejects commands whose sender ID differs from this instance, so one client's
            // commands cannot update another client's profile.
            if (clientFrom.ID != this.ID)
                throw new PpException("Can only process P2 Commands that were received from the P2 Client represented by this Client instance");
            return (ClientProfileCreator.ProcessCommand(clientFrom, command));
        }

        /// <summary>
        /// Writes raw data (<code>byte[]</code>) which is received from the client into an internal
        /// queue, which is handled by a seperate parse/worker thread.
        /// </summary>
        /// <param name="data">Raw bytes that were received from a  client</param>
        /// <returns>Number of bytes that were written. Should be equal to data.Length</returns>
        public int AddRawData(byte[] data)
        {
            return ClientCommandDecoder.AddRawData(data);
        }

        /// <summary>
        /// Appends part of the byte array to the stream
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <returns>Number of bytes that were written. Should be equal to length parameter.</returns>
        public int AddRawData(byte[] data, int offset, int length)
        {
            return ClientCommandDecoder.AddRawData(data, offset, length);
        }
        
        /// <summary>
        /// Returns next command from command queue and
        /// removes it from the command queue.
        /// </summary>
        /// <returns><code>Command</code> or <code>null</code></returns>
        public Command GetNextCommand()
        {
            return m_commandQ.GetNextCommand();
        }

        /// <summary>
        /// Sends all errors that are logged in this client for a client to 
        /// the a thread-safe error queue
        /// </summary>
        public void SendErrors()
        {
            // Drains the queued errors and warnings into one SEND_MSG, with entries joined by
            // newlines.
            try
            {
                // Abort if no error is in Q
                if (ErrorCount > 0)
                {
                    // Create a string from all Errors in Queue and CLEAR ERROR Q, in one step so
                    // that no error added meanwhile is cleared unsent
                    string errorMsg;
                    lock (m_errorQ)
                    {
                        errorMsg = String.Join("\n", Errors);
                        m_errorQ.Clear();
                    }

                    // Send error message string back to client
                    Config.Instance.Log("Send errors to " + this.ToString() + ": " + errorMsg);

                    // Encode and send command SendMsg with payload errorMsg   
                    Stream data = null;
                    CommandEncoder.Enc_SEND_MSG(ref data, errorMsg);

                    SendData(data);

                    // The event is raised only after SendData returns, and only when subscribers
                    // exist.
                    if (OnCommandSent != null)
                    {
                        OnCommandSent(this, PpCommand.SEND_MSG, this);
                    }
                }
            }
            catch (Exception ex)
            {
                Config.Instance.LogError("Exception caught when closing connection with dekstop client " + this.ToString() + " : " + ex.Message);
            }
        }

        /// <summary>
        /// Send data to client available/connected through this device
        /// </summary>
        /// <param name="data">Data to be sent</param>
        public int SendData(Stream data)
        {
            // With no device, nothing is sent and 0 is returned.
            if (Device != null)
                return Device.SendData(data);
            return 0;
        }
        

        /// <summary>
        /// Closes any open connections and terminates
        /// any running threads.
        /// </summary>
        public void Disconnect()
        {
            // Unlike SendData, there is no null check on Device.
            Device.Disconnect();
        }

        /// <summary>
        /// Adds an error message to the internal error queue
        /// </summary>
        /// <param name="errorMsg">Message to be queued</param>
        public void AddError(string errorMsg)
        {
            // The "Error: " and "Warning: " prefixes let the receiver tell the two kinds apart
            // within the single combined message.
            lock (m_errorQ)
                m_errorQ.Enqueue("Error: " + errorMsg);
        }

        public void AddError(string[] errorMsg)
        {
            // A null array throws NullReferenceException before anything is queued.
            lock (m_errorQ)
                foreach (string s in errorMsg)
                    m_errorQ.Enqueue("Error: " + s);
        }

        /// <summary>
        /// Adds a warning message to the internal error queue
        /// </summary>
        /// <param name="warningMsg">Message to be queued</param>
        public void AddWarning(string warningMsg)
        {
            lock (m_errorQ)
                m_errorQ.Enqueue("Warning: " + warningMsg);
        }

        public void AddWarning(string[] warningMsg)
        {
            lock (m_errorQ)
                foreach (string s in warningMsg)
                    m_errorQ.Enqueue("Warning: " + s);
        }

        #endregion Methods

        #region Object public interface override

        public override String ToString()
        {
            // Throws if Device is null, because the name and address are read from it.
            return Device.DeviceName + " (ID: " + ID + ", Address: " + Device.DeviceAddress + ")";
        }
        #endregion Object class public interface override
    }
}
