// Stand-in, not the real peers: the Red server's RedService endpoint (HandShake) and a client's
// LormefenBack endpoint (NotifyMessage) cannot be had here. It listens with HttpListener on one
// prefix, records each SOAP 1.1 call (the host it was addressed by, the operation and its
// arguments) and answers with that operation's empty response. Tests and the example use it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace RedDir.Stubs
{
    public class SoapCall
    {
        public string Host { get; set; }
        public string Operation { get; set; }
        public Dictionary<string, string> Arguments { get; set; }
    }

    public class SoapStandIn : IDisposable
    {
        private static readonly XNamespace SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly HttpListener _listener = new HttpListener();

        public ConcurrentQueue<SoapCall> Calls { get; } = new ConcurrentQueue<SoapCall>();

        /// <summary>
        /// Starts listening on iPrefix, e.g. "http://+:8733/RedService/".
        /// </summary>
        public SoapStandIn(string iPrefix)
        {
            _listener.Prefixes.Add(iPrefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext aContext;
                try
                {
                    aContext = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var aOperation = XDocument.Load(aContext.Request.InputStream).Descendants(SoapNs + "Body").Elements().First();
                Calls.Enqueue(new SoapCall
                {
                    Host = aContext.Request.Url.Host,
                    Operation = aOperation.Name.LocalName,
                    Arguments = aOperation.Elements().ToDictionary(aArg => aArg.Name.LocalName, aArg => aArg.Value)
                });
                var aReply = new XElement(SoapNs + "Envelope", new XElement(SoapNs + "Body",
                    new XElement(aOperation.Name.Namespace + (aOperation.Name.LocalName + "Response"))));
                var aBytes = Encoding.UTF8.GetBytes(aReply.ToString(SaveOptions.DisableFormatting));
                aContext.Response.ContentType = "text/xml; charset=utf-8";
                aContext.Response.OutputStream.Write(aBytes, 0, aBytes.Length);
                aContext.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
