// Stand-in for the device transmission components, the transport by which the service and its
// desktop or tablet clients find each other and connect. It carries the same calls over loopback
// TCP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PortablePersonality.TransmissionAPI.TransmissionComponent;

namespace PortablePersonality.TransmissionAPI
{
    public delegate void DeviceHandler(object sender, Device device);
    public delegate void DataReceivedHandler(object sender, Device device, Stream dataStream, int dataSize);

    /// <summary>
    /// Entry point of the transport. Listens on the loopback address, on the port named by the
    /// environment variable P2_TRANSPORT_PORT (47800 when unset); every accepted connection
    /// is one Device.
    /// 
    /// All events are raised one at a time, under one lock, from the transport's own threads.
    /// </summary>
    public class TransportApi
    {
        #region Constants
        private const int DefaultPort = 47800;
        private const string PortVariable = "P2_TRANSPORT_PORT";
        private const int ReadBufferSize = 8192;
        #endregion Constants

        #region Events
        public event DeviceHandler OnDeviceAvailable;
        public event DeviceHandler OnDeviceUnavailable;
        public event DeviceHandler OnDeviceConnected;
        public event DeviceHandler OnDeviceDisconnected;
        public event DataReceivedHandler OnDataReceived;
        #endregion Events

        #region Fields
        private static readonly TransportApi s_instance = new TransportApi();

        /// <summary>
        /// Held while an event is raised, so handlers never run at the same time.
        /// </summary>
        private object m_eventLock = new object();
        /// <summary>
        /// Guards the listener, the execution mode and the device list. Never held while an
        /// event is raised.
        /// </summary>
        private object m_stateLock = new object();

        private TcpListener m_listener = null;
        private ExecutionMode m_executionMode = ExecutionMode.LISTENING_ONLY;
        private List<Device> m_devices = new List<Device>();
        #endregion Fields

        #region Constructor
        private TransportApi() { }
        #endregion Constructor

        #region Properties
        public static TransportApi Instance
        {
            get { return s_instance; }
        }
        #endregion Properties

        #region Public methods
        /// <summary>
        /// Takes the folder of the transmission components; the loopback transport needs
        /// nothing from it.
        /// </summary>
        public void Init(DirectoryInfo componentsDir)
        {
        }

        /// <summary>
        /// Starts listening and accepting connections on a background thread.
        /// </summary>
        public void Start(ExecutionMode mode)
        {
            string portValue = Environment.GetEnvironmentVariable(PortVariable);
            int port = String.IsNullOrEmpty(portValue) ? DefaultPort : Int32.Parse(portValue);

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();

            lock (m_stateLock)
            {
                m_executionMode = mode;
                m_listener = listener;
            }

            Thread acceptThread = new Thread(AcceptLoop);
            acceptThread.IsBackground = true;
            acceptThread.Start(listener);
        }

        /// <summary>
        /// Stops the listener and closes every connection. Returns without waiting for the
        /// disconnect events, which the reader threads raise.
        /// </summary>
        public void Stop()
        {
            TcpListener listener;
            Device[] devices;
            lock (m_stateLock)
            {
                listener = m_listener;
                m_listener = null;
                devices = m_devices.ToArray();
            }

            if (listener != null)
                listener.Stop();
            foreach (Device device in devices)
                device.Close();
        }
        #endregion Public methods

        #region Threads
        private void AcceptLoop(object state)
        {
            TcpListener listener = (TcpListener)state;
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (InvalidOperationException)
                {
                    return;
                }

                Device device;
                lock (m_stateLock)
                {
                    // Stop ran while this connection was accepted.
                    if (m_listener != listener)
                    {
                        client.Close();
                        return;
                    }
                    ConnectionMode connectionMode = m_executionMode == ExecutionMode.LISTENING_AND_DISCOVERING ?
                        ConnectionMode.BUILD_CONNECTION : ConnectionMode.VIEW_ONLY;
                    device = new Device(client, connectionMode);
                    m_devices.Add(device);
                }

                lock (m_eventLock)
                {
                    RaiseDeviceEvent(OnDeviceConnected, device);
                    RaiseDeviceEvent(OnDeviceAvailable, device);
                }

                Thread readThread = new Thread(ReadLoop);
                readThread.IsBackground = true;
                readThread.Start(device);
            }
        }

        /// <summary>
        /// Raises OnDataReceived for every read, then the disconnect events once the connection
        /// is closed from either side.
        /// </summary>
        private void ReadLoop(object state)
        {
            Device device = (Device)state;
            byte[] buffer = new byte[ReadBufferSize];
            while (true)
            {
                int count;
                try
                {
                    count = device.Stream.Read(buffer, 0, buffer.Length);
                }
                catch (IOException)
                {
                    count = 0;
                }
                catch (ObjectDisposedException)
                {
                    count = 0;
                }
                if (count == 0)
                    break;

                byte[] data = new byte[count];
                Array.Copy(buffer, data, count);
                lock (m_eventLock)
                {
                    DataReceivedHandler handler = OnDataReceived;
                    if (handler != null)
                        handler(this, device, new MemoryStream(data), count);
                }
            }

            device.Close();
            lock (m_stateLock)
            {
                m_devices.Remove(device);
            }
            lock (m_eventLock)
            {
                RaiseDeviceEvent(OnDeviceDisconnected, device);
                RaiseDeviceEvent(OnDeviceUnavailable, device);
            }
        }
        #endregion Threads

        #region Private methods
        private void RaiseDeviceEvent(DeviceHandler handler, Device device)
        {
            if (handler != null)
                handler(this, device);
        }
        #endregion Private methods
    }
}
