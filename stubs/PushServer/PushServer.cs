// Stand-in for the push web service Mp.asmx, which talks to phones and cannot be had here. It
// answers each SOAP SendPushMsgMulti request and records every notification in it, one line
// each (UserID, Type, Token, Message, tab-separated), to a file and to its output.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace PushServer
{
    public class PushServer : IDisposable
    {
        const string Response = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><SendPushMsgMultiResponse xmlns=\"http://tempuri.org/\" /></soap:Body></soap:Envelope>";
        readonly HttpListener listener = new HttpListener();
        readonly string recordFile;
        readonly object sync = new object();

        /// <summary>
        /// url is the PushURL setting; its scheme, host and port are listened on.
        /// </summary>
        public PushServer(string url, string recordFile)
        {
            Uri uri = new Uri(url);
            listener.Prefixes.Add(uri.Scheme + "://" + uri.Host + ":" + uri.Port + "/");
            this.recordFile = recordFile;
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    XmlDocument request = new XmlDocument();
                    request.Load(context.Request.InputStream);
                    foreach (XmlElement notification in request.GetElementsByTagName("doNotification", "http://tempuri.org/"))
                    {
                        Record(string.Join("\t", Field(notification, "UserID"), Field(notification, "Type"), Field(notification, "Token"), Field(notification, "Message")));
                    }
                    Answer(context, 200, Response);
                }
                catch (Exception ex)
                {
                    Answer(context, 500, ex.Message);
                }
            }
        }

        static string Field(XmlElement notification, string name)
        {
            XmlNodeList nodes = notification.GetElementsByTagName(name, "http://tempuri.org/");
            return nodes.Count == 0 ? "" : nodes[0].InnerText.Replace("\r", "\\r").Replace("\n", "\\n");
        }

        void Record(string line)
        {
            lock (sync)
            {
                File.AppendAllText(recordFile, line + Environment.NewLine);
                Console.WriteLine(line);
            }
        }

        static void Answer(HttpListenerContext context, int status, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// PushServer.exe &lt;PushURL&gt; &lt;record file&gt;: serves until killed.
        /// </summary>
        static void Main(string[] args)
        {
            PushServer server = new PushServer(args[0], args[1]);
            server.Start();
            Console.WriteLine("Push stand-in listening on " + args[0] + ", recording to " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
