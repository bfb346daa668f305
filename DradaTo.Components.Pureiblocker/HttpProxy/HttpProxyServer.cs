using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Runtime.Remoting;

namespace DradaTo.Components.Pureiblocker.HttpProxy {
    /// <summary>
    /// Accepts TCP connections and creates one HttpProxyClient for each. Clients remove themselves
    /// through the RemoveClient callback, on their own threads, so the list is synchronized.
    /// </summary>
    public class HttpProxyServer : IDisposable {

        private bool m_bDisposed;

        protected int m_iPort;
        protected int m_iMaxQueueLength;
        protected ArrayList m_listClients;
        protected IPAddress m_ipAddress;
        protected Socket m_sockListener;

        // Properties
        public int Port {
            get { return m_iPort; }
            set { m_iPort = value; }
        }

        public IPAddress Address {
            get { return m_ipAddress; }
            set { m_ipAddress = value; }
        }

        public int MaxQueue {
            get { return m_iMaxQueueLength; }
            set { m_iMaxQueueLength = value; }
        }

        public bool IsListening {
            get {
                if (m_sockListener == null) {
                    return false;
                }
                return true;
            }
        }

        public int Connections {
            get { return m_listClients.Count; }
        }

        protected ArrayList Clients {
            get { return m_listClients;	}
        }

        // Constructor
        public HttpProxyServer(int iPort, IPAddress ipAddress) {

            m_iPort = iPort;
            m_iMaxQueueLength = 256;
            m_bDisposed = false;
            m_ipAddress = ipAddress;
            m_listClients = ArrayList.Synchronized(new ArrayList());
        }

        /// <summary>
        /// Re-arms BeginAccept on its own listener after every connection, even if handling it
        /// failed. If re-arming fails, for example because the socket was closed by Stop, the whole
        /// server is disposed, unless Restart has started a new listener in its place.
        /// </summary>
        protected virtual void OnAccept(IAsyncResult asyncResult) {

            Socket sockListener = (Socket)asyncResult.AsyncState;
            try {
                Socket sockIncoming = sockListener.EndAccept(asyncResult);
                if (sockIncoming != null) {
                    HttpProxyClient client = new HttpProxyClient(sockIncoming, new HttpProxyClient.CleanUpDelegate(RemoveClient));
                    AddClient(client);
                    // The client is added before it starts, so a failing handshake that cleans up
                    // at once still finds itself in the list to remove.
                    client.StartHandshake();
                }
            }
            catch {}

            try {
               sockListener.BeginAccept(new AsyncCallback(OnAccept), sockListener);
            }
            catch {
                lock (this) {
                    if (m_sockListener == null || m_sockListener == sockListener) {
                        Dispose();
                    }
                }
            }
        }

        // Methods
        public void Start() {

            // Binding fails if the port is in use. The exception reaches the caller. A server
            // started again after Stop can be disposed again.
            lock (this) {
                m_bDisposed = false;
                m_sockListener = new Socket(Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                m_sockListener.Bind(new IPEndPoint (Address, Port));
                m_sockListener.Listen(m_iMaxQueueLength);
                m_sockListener.BeginAccept(new AsyncCallback(OnAccept), m_sockListener);
            }
        }

        public void Stop() {

            lock (this) {
                if (m_sockListener == null) {
                    return;
                }
                // Closing the listener makes the pending accept complete. OnAccept then fails to
                // re-arm and calls Dispose.
                m_sockListener.Close();
                m_sockListener = null;
            }
        }

        public void Restart() {

            Stop();
            Start();
        }

        protected void AddClient(HttpProxyClient client) {

            if (!Clients.Contains(client)) {
                Clients.Add(client);
            }
        }

        protected void RemoveClient(HttpProxyClient client) {

            Clients.Remove(client);
        }

        public void Dispose() {

            if (m_bDisposed) {
                return;
            }

            try {
                m_sockListener.Shutdown(SocketShutdown.Both);
            }
            catch {}
            if (m_sockListener != null) {
                m_sockListener.Close();
            }

            // This loop ends only because each client's Dispose removes it from the list through
            // the cleanup callback. The list is held meanwhile, so no other client leaves it between
            // the count and the first entry.
            lock (Clients.SyncRoot) {
                while (Clients.Count > 0) {
                    ((HttpProxyClient)Clients[0]).Dispose();
                }
            }
            m_bDisposed = true;
        }
    }
}
