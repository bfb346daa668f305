/*
 * Handles one accepted browser socket: StartHandshake reads the request header on a background
 * thread, and the verification callback then either connects to the site or sends a block page. An
 * allowed connection gets two asynchronous relays, one per direction. Any closed side or error
 * ends in Dispose. The host, port, CONNECT flag and rewritten request bytes are fields, filled by
 * the reading thread and then used by the callback.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DradaTo.Components.Pureiblocker.HttpProxy {
    /// <summary>
    /// Serves one browser connection: reads its request, has the domain verified, then either
    /// relays the request to the site and the answer back, or answers with the block page. A
    /// CONNECT request (HTTPS) is answered "200 Connection established" and relayed both ways.
    /// </summary>
    public class HttpProxyClient : IDisposable {

        public delegate void CleanUpDelegate(HttpProxyClient client);

        private const int m_ciBUFFER_SIZE = 16384;
        /// <summary>
        /// The whole request header, up to its blank line, must arrive within this many bytes; the
        /// buffer is never grown.
        /// </summary>
        private const int m_ciMAX_HEADER = 65536;

        private Socket m_sockClient;
        private Socket m_sockRemote;
        private CleanUpDelegate m_delegateCleanUp;

        private bool m_bConnect;
        private string m_sHost;
        private int m_iPort;
        private byte[] m_abRequest;

        public HttpProxyClient(Socket sockClient, CleanUpDelegate delegateCleanUp) {
            m_sockClient = sockClient;
            m_delegateCleanUp = delegateCleanUp;
        }

        /// <summary>
        /// Reads the request on a thread of its own and returns at once.
        /// </summary>
        public void StartHandshake() {
            Thread thread = new Thread(new ThreadStart(ReadQuery));
            thread.IsBackground = true;
            thread.Start();
        }

        private void ReadQuery() {
            try {
                byte[] abBuffer = new byte[m_ciMAX_HEADER];
                int iRead = 0;
                int iHeaderEnd = -1;
                while (iHeaderEnd < 0) {
                    int iCount = m_sockClient.Receive(abBuffer, iRead, abBuffer.Length - iRead, SocketFlags.None);
                    if (iCount <= 0) {
                        Dispose();
                        return;
                    }
                    iRead += iCount;
                    // The buffer read so far is decoded again after each read, so the blank line
                    // is found even when its four bytes arrive in two reads; iHeaderEnd is the
                    // offset of its first CR.
                    iHeaderEnd = Encoding.ASCII.GetString(abBuffer, 0, iRead).IndexOf("\r\n\r\n");
                }

                string[] asLines = Encoding.ASCII.GetString(abBuffer, 0, iHeaderEnd).Split(new string[] { "\r\n" }, StringSplitOptions.None);
                string[] asRequest = asLines[0].Split(' ');
                string sUrl = asRequest[1];
                StringBuilder sbRequest = new StringBuilder();

                m_bConnect = asRequest[0].ToUpper() == "CONNECT";
                if (m_bConnect) {
                    int iColon = sUrl.LastIndexOf(':');
                    // For "CONNECT example.org:443 HTTP/1.1" the host is example.org and the port
                    // 443; sbRequest stays empty.
                    m_sHost = sUrl.Substring(0, iColon).ToLower();
                    m_iPort = int.Parse(sUrl.Substring(iColon + 1));
                } else {
                    // The site is sent its own form of the request: the path alone, one request
                    // per connection.
                    Uri uri = new Uri(sUrl);
                    m_sHost = uri.Host;
                    m_iPort = uri.Port;
                    // For the example above this sends "GET /a?b HTTP/1.1" to example.org, port
                    // 80.
                    sbRequest.Append(asRequest[0] + " " + uri.PathAndQuery + " " + asRequest[2] + "\r\n");
                    for (int i = 1; i < asLines.Length; i++) {
                        string sHeader = asLines[i].ToLower();
                        // Connection headers are dropped because the line appended below forces
                        // one request per connection; every other header passes unchanged.
                        if (!sHeader.StartsWith("proxy-connection:") && !sHeader.StartsWith("connection:") && !sHeader.StartsWith("keep-alive:")) {
                            sbRequest.Append(asLines[i] + "\r\n");
                        }
                    }
                    sbRequest.Append("Connection: close\r\n\r\n");
                }

                // Whatever followed the header (a request body, or the start of a tunnel) is sent on.
                byte[] abHeader = Encoding.ASCII.GetBytes(sbRequest.ToString());
                // Bytes read past the blank line, the header and its four terminating bytes left
                // out. For CONNECT, m_abRequest holds only these, possibly none.
                int iRest = iRead - iHeaderEnd - 4;
                m_abRequest = new byte[abHeader.Length + iRest];
                abHeader.CopyTo(m_abRequest, 0);
                Array.Copy(abBuffer, iHeaderEnd + 4, m_abRequest, abHeader.Length, iRest);

                // The answer arrives in OnVerified, possibly on another thread.
                new HttpDomainVerification().BeginVerify(m_sHost, sUrl, new HttpDomainVerification.HttpDomainVerificationDelgate(OnVerified));
            } catch {
                Dispose();
            }
        }

        private void OnVerified(int iStatus) {
            try {
                // Only status 2 connects to the site; every other status gets the block page made
                // for it.
                if (iStatus == 2) {
                    m_sockRemote = new TcpClient(m_sHost, m_iPort).Client;
                    if (m_bConnect) {
                        // The tunnel answer is sent only after the site connection succeeds; if
                        // TcpClient throws, the catch closes the browser's socket unanswered.
                        m_sockClient.Send(Encoding.ASCII.GetBytes("HTTP/1.0 200 Connection established\r\n\r\n"));
                    }
                    // Bytes that came with the header reach the site before relaying starts, so
                    // nothing the browser already sent is lost.
                    if (m_abRequest.Length > 0) {
                        m_sockRemote.Send(m_abRequest);
                    }
                    Relay(m_sockClient, m_sockRemote);
                    Relay(m_sockRemote, m_sockClient);
                } else {
                    byte[] abPage = HttpDomainVerification.GetBlockResponse(iStatus, m_sHost);
                    // CONNECT is refused with 403, a plain request receives the page as 200 OK;
                    // Content-Length is the page's byte count.
                    string sHeader = (m_bConnect ? "HTTP/1.0 403 Forbidden" : "HTTP/1.0 200 OK") + "\r\nContent-Type: text/html\r\nContent-Length: " + abPage.Length + "\r\nConnection: close\r\n\r\n";
                    m_sockClient.Send(Encoding.ASCII.GetBytes(sHeader));
                    m_sockClient.Send(abPage);
                    Dispose();
                }
            } catch {
                Dispose();
            }
        }

        /// <summary>
        /// Copies everything that arrives on one socket to the other until either side closes.
        /// </summary>
        private void Relay(Socket sockFrom, Socket sockTo) {
            byte[] abBuffer = new byte[m_ciBUFFER_SIZE];
            AsyncCallback callback = null;
            // The callback names itself to post the next receive after each forward, so each
            // direction keeps one receive pending.
            callback = delegate(IAsyncResult asyncResult) {
                try {
                    int iCount = sockFrom.EndReceive(asyncResult);
                    // Zero bytes means that side closed; Dispose closes both sockets, so the other
                    // direction's pending receive ends in its catch and calls Dispose again.
                    if (iCount <= 0) {
                        Dispose();
                        return;
                    }
                    sockTo.Send(abBuffer, iCount, SocketFlags.None);
                    sockFrom.BeginReceive(abBuffer, 0, abBuffer.Length, SocketFlags.None, callback, null);
                } catch {
                    Dispose();
                }
            };
            sockFrom.BeginReceive(abBuffer, 0, abBuffer.Length, SocketFlags.None, callback, null);
        }

        /// <summary>
        /// Closes both sockets and hands the client to the cleanup delegate, on every call.
        /// </summary>
        public void Dispose() {
            // The lock stops two finishing relays closing the sockets together; m_sockRemote is
            // null when the site was never reached.
            lock (this) {
                if (m_sockClient != null) {
                    m_sockClient.Close();
                }
                if (m_sockRemote != null) {
                    m_sockRemote.Close();
                }
            }
            if (m_delegateCleanUp != null) {
                m_delegateCleanUp(this);
            }
        }
    }
}
