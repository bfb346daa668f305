// Stand-in for the update host updates.contentfilter.example, which can't be had here: serves
// update.xml and the update files from a folder, for GET and HEAD. The updater reaches it as its
// HTTP proxy (http_proxy=http://127.0.0.1:PORT), so requests arrive with the host's full URL;
// only the path is used.
// Usage: UpdateHost.exe PORT FOLDER
using System;
using System.IO;
using System.Net;

namespace StandIns {
    public class UpdateHost {
        private HttpListener m_listener;
        private string m_sFolder;

        public UpdateHost(int iPort, string sFolder) {
            m_sFolder = sFolder;
            m_listener = new HttpListener();
            m_listener.Prefixes.Add("http://*:" + iPort + "/");
        }

        public void Start() {
            m_listener.Start();
            m_listener.BeginGetContext(OnRequest, null);
        }

        public void Stop() {
            m_listener.Close();
        }

        private void OnRequest(IAsyncResult asyncResult) {
            HttpListenerContext context;
            try {
                context = m_listener.EndGetContext(asyncResult);
                m_listener.BeginGetContext(OnRequest, null);
            } catch {
                return;
            }
            string sFile = Path.Combine(m_sFolder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url);
            try {
                if (!File.Exists(sFile)) {
                    context.Response.StatusCode = 404;
                } else {
                    byte[] abFile = File.ReadAllBytes(sFile);
                    context.Response.ContentLength64 = abFile.Length;
                    if (context.Request.HttpMethod != "HEAD") {
                        context.Response.OutputStream.Write(abFile, 0, abFile.Length);
                    }
                }
            } catch { }
            context.Response.Close();
        }

        public static void Main(string[] args) {
            UpdateHost host = new UpdateHost(int.Parse(args[0]), args[1]);
            host.Start();
            Console.WriteLine("Update host serving " + args[1] + " on port " + args[0]);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
