// Stand-in for the FE2 alarm server, which cannot be had here: answers, on a URL of this machine,
// the calls the FE2 OPC service makes, each only with the shared secret as its Authorization.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace FE2
{
    public class Fe2Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string secret;
        private readonly string unitsXml;
        private readonly TextWriter output;

        /// <param name="unitsFile">one unit a line: its code, a semicolon, its name</param>
        public Fe2Server(string url, string secret, string unitsFile, TextWriter output)
        {
            listener.Prefixes.Add(url.TrimEnd('/') + "/");
            this.secret = secret;
            this.output = output;
            unitsXml = new XElement("units", File.ReadAllLines(unitsFile)
                .Where(line => line.Contains(";"))
                .Select(line => line.Split(new[] { ';' }, 2))
                .Select(unit => new XElement("unit",
                    new XElement("name", unit[1].Trim()),
                    new XElement("code", unit[0].Trim())))).ToString();
        }

        /// <summary>
        /// Answers /rest/status with 206 instead of 200
        /// </summary>
        public bool GaeOffline { get; set; }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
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
                Answer(context.Request, context.Response);
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string body = "";
            if (request.Headers["Authorization"] != secret)
            {
                response.StatusCode = 401;
            }
            else
            {
                switch (request.HttpMethod + " " + request.Url.AbsolutePath)
                {
                    case "GET /rest/status":
                        response.StatusCode = GaeOffline ? 206 : 200;
                        break;
                    case "GET /rest/external/bis/units":
                        body = unitsXml;
                        break;
                    case "GET /rest/external/bis/restarted":
                        output.WriteLine("FE2: the OPC service signalled a restart");
                        break;
                    case "POST /rest/external/bis/alarm":
                        using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                        {
                            output.WriteLine("FE2: command posted: " + reader.ReadToEnd());
                        }
                        break;
                    default:
                        response.StatusCode = 404;
                        break;
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
