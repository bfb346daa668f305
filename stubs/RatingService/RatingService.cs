// Stand-in for the rating service, which can't be had here: a SOAP endpoint for VerifyHost on
// this machine that answers from a ratings file. Each line of the file is "host rating" (2
// allowed, -2 banned, -3 ambiguous); a host that is not listed is pending (0). The file is read
// for every request, so it may be edited while the service runs.
// Usage: RatingService.exe PORT RATINGS-FILE
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace StandIns {
    public class RatingService {
        private const string m_csNAMESPACE = "http://verify.contentfilter.example";

        private HttpListener m_listener;
        private string m_sRatingsFile;

        public RatingService(int iPort, string sRatingsFile) {
            m_sRatingsFile = sRatingsFile;
            m_listener = new HttpListener();
            m_listener.Prefixes.Add("http://127.0.0.1:" + iPort + "/");
        }

        public void Start() {
            m_listener.Start();
            m_listener.BeginGetContext(OnRequest, null);
        }

        public void Stop() {
            m_listener.Close();
        }

        public int Rate(string sHost) {
            foreach (string sLine in File.ReadAllLines(m_sRatingsFile)) {
                string[] asFields = sLine.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (asFields.Length == 2 && string.Equals(asFields[0], sHost, StringComparison.OrdinalIgnoreCase)) {
                    return int.Parse(asFields[1]);
                }
            }
            return 0;
        }

        private void OnRequest(IAsyncResult asyncResult) {
            HttpListenerContext context;
            try {
                context = m_listener.EndGetContext(asyncResult);
                m_listener.BeginGetContext(OnRequest, null);
            } catch {
                return;
            }
            try {
                XmlDocument xmlRequest = new XmlDocument();
                xmlRequest.Load(context.Request.InputStream);
                XmlNamespaceManager namespaces = new XmlNamespaceManager(xmlRequest.NameTable);
                namespaces.AddNamespace("v", m_csNAMESPACE);
                XmlNode nodeHost = xmlRequest.SelectSingleNode("//v:VerifyHost/v:sHost", namespaces);
                int iRating = Rate(nodeHost.InnerText);
                Console.WriteLine(nodeHost.InnerText + " " + iRating);

                string sResponse = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                    + "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                    + "<VerifyHostResponse xmlns=\"" + m_csNAMESPACE + "\"><VerifyHostResult>" + iRating + "</VerifyHostResult></VerifyHostResponse>"
                    + "</soap:Body></soap:Envelope>";
                byte[] abResponse = Encoding.UTF8.GetBytes(sResponse);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = abResponse.Length;
                context.Response.OutputStream.Write(abResponse, 0, abResponse.Length);
            } catch (Exception e) {
                Console.WriteLine(e.Message);
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }

        public static void Main(string[] args) {
            RatingService service = new RatingService(int.Parse(args[0]), args[1]);
            service.Start();
            Console.WriteLine("Rating service listening on 127.0.0.1:" + args[0]);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
