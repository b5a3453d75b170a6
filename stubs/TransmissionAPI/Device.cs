// Stand-in for the device transmission components, the transport by which the service and its
// desktop or tablet clients find each other and connect. It carries the same calls over loopback
// TCP.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using PortablePersonality.TransmissionAPI.TransmissionComponent;

namespace PortablePersonality.TransmissionAPI
{
    /// <summary>
    /// One peer reached through the transport: here, one accepted TCP connection.
    /// </summary>
    public class Device
    {
        #region Fields
        private Guid m_guid;
        private string m_name = null;
        private string m_address = null;
        private ConnectionMode m_connectionMode;
        private TcpClient m_client = null;
        private NetworkStream m_stream = null;
        /// <summary>
        /// Keeps whole streams from interleaving when several threads send at once.
        /// </summary>
        private object m_sendLock = new object();
        /// <summary>
        /// 1 once the connection is closed, from either side.
        /// </summary>
        private int m_closed = 0;
        #endregion Fields

        #region Constructor
        internal Device(TcpClient client, ConnectionMode connectionMode)
        {
            m_guid = Guid.NewGuid();
            m_name = client.Client.RemoteEndPoint.ToString();
            m_address = m_name;
            m_connectionMode = connectionMode;
            m_client = client;
            m_stream = client.GetStream();
        }
        #endregion Constructor

        #region Properties
        public string DeviceName
        {
            get { return m_name; }
        }

        public string DeviceAddress
        {
            get { return m_address; }
        }

        public Guid GUID
        {
            get { return m_guid; }
        }

        public ConnectionMode ConnectionMode
        {
            get { return m_connectionMode; }
        }

        public bool IsConnected
        {
            get { return m_closed == 0; }
        }

        /// <summary>
        /// Read by the transport's reader thread for this device.
        /// </summary>
        internal NetworkStream Stream
        {
            get { return m_stream; }
        }
        #endregion Properties

        #region Public methods
        /// <summary>
        /// Writes the whole stream from its start, so one stream can be sent to several devices.
        /// Returns the number of bytes written, or 0 when not connected or when the write fails;
        /// a failed write closes the connection.
        /// </summary>
        public int SendData(Stream data)
        {
            if (!IsConnected)
                return 0;

            lock (m_sendLock)
            {
                try
                {
                    data.Position = 0;
                    byte[] buffer = new byte[4096];
                    int written = 0;
                    int count;
                    while ((count = data.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        m_stream.Write(buffer, 0, count);
                        written += count;
                    }
                    return written;
                }
                catch (IOException)
                {
                    Close();
                    return 0;
                }
                catch (ObjectDisposedException)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Closes the connection and returns at once; the transport then raises the disconnect
        /// events from the device's reader thread.
        /// </summary>
        public void Disconnect()
        {
            Close();
        }

        public override string ToString()
        {
            return m_name + " {" + m_guid.ToString() + "}";
        }
        #endregion Public methods

        #region Internal methods
        /// <summary>
        /// Closes the socket once. The shutdown wakes a reader blocked on the socket.
        /// </summary>
        internal void Close()
        {
            if (Interlocked.Exchange(ref m_closed, 1) == 1)
                return;

            try
            {
                m_client.Client.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
                // already reset by the peer
            }
            m_client.Close();
        }
        #endregion Internal methods
    }
}
