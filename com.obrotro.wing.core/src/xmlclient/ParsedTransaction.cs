using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using com.obrotro.authentication;
using com.obrotro.authentication.tokens;
using com.obrotro.wing.config;
using com.obrotro.wing.core.xmlclient.types;
using com.obrotro.wing.types;
using com.obrotro.xml.rt;
using Obrotro.DeliveryServices.WingImpl.Adaptors;

namespace com.obrotro.wing.core.xmlclient
{
    /// <summary>
    /// A transaction with an XML service: its request is marshalled by the protocol's marshaller and posted over HTTP,
    /// and the answer's messages are read back.
    /// </summary>
    public abstract class ParsedTransaction
    {
        protected readonly IOConfig ioConfig;
        private readonly string transport;
        private readonly int obrotroServerTcpPort;
        private readonly string path;
        private readonly string integratedPath;
        private readonly string proxyServer;
        private readonly int proxyServerTcpPort;
        private readonly string serviceUrl;

        /// <param name="ioConfig">how the service is reached</param>
        /// <param name="transport">HTTP, HTTPS, or SSL (through the SSL relay at the proxy server and port)</param>
        /// <param name="obrotroServer">the XML service's host</param>
        /// <param name="obrotroServerTcpPort">the XML service's port</param>
        /// <param name="path">the path requests are posted to</param>
        /// <param name="integratedPath">the path requests authenticated by the connection (integrated) are posted to</param>
        /// <param name="proxyServer">the SSL relay's host</param>
        /// <param name="proxyServerTcpPort">the SSL relay's port</param>
        /// <param name="scopeGuid">the XML service's scope</param>
        /// <param name="serviceUrl">the service's URL, which when given replaces the host, port and path</param>
        /// <param name="xmlValidationEnabled">whether responses are to be validated: not supported (see README)</param>
        /// <param name="xmlValidationSecret">the validation secret</param>
        protected ParsedTransaction(IOConfig ioConfig, string transport, string obrotroServer, int obrotroServerTcpPort, string path,
                                    string integratedPath, string proxyServer, int proxyServerTcpPort, string scopeGuid, string serviceUrl,
                                    bool xmlValidationEnabled, string xmlValidationSecret)
        {
            // Thrown at construction, so the setting is never silently ignored.
            if (xmlValidationEnabled)
            {
                throw new NotSupportedException("Validation of XML service responses is not supported");
            }
            // A null config means the defaults, a 30-second timeout among them.
            this.ioConfig = ioConfig ?? new IOConfig();
            this.transport = transport;
            this.obrotroServerTcpPort = obrotroServerTcpPort;
            this.path = path;
            this.integratedPath = integratedPath;
            this.proxyServer = proxyServer;
            this.proxyServerTcpPort = proxyServerTcpPort;
            this.serviceUrl = serviceUrl;
            ObrotroServer = obrotroServer;
            ScopeGuid = scopeGuid;
        }

        /// <summary>
        /// Without a separate integrated path, integrated requests go to the same path.
        /// </summary>
        protected ParsedTransaction(IOConfig ioConfig, string transport, string obrotroServer, int obrotroServerTcpPort, string path,
                                    string proxyServer, int proxyServerTcpPort, string scopeGuid, string serviceUrl,
                                    bool xmlValidationEnabled, string xmlValidationSecret)
            : this(ioConfig, transport, obrotroServer, obrotroServerTcpPort, path, path, proxyServer, proxyServerTcpPort, scopeGuid,
                   serviceUrl, xmlValidationEnabled, xmlValidationSecret)
        {
        }

        /// <summary>The XML service's host.</summary>
        public string ObrotroServer { get; private set; }

        /// <summary>The XML service's scope.</summary>
        public string ScopeGuid { get; private set; }

        /// <summary>Whether the XML service is a cloud connector.</summary>
        public bool IsCloudServer { get; set; }

        /// <summary>Runs the transaction: sends its request and reads the answer into the transaction.</summary>
        public void transact()
        {
            WingTraceHelper.Tracer.WriteVerbose("{0} with {1}", GetType().Name, ObrotroServer);
            TransactImpl();
        }

        /// <summary>Runs the transaction asynchronously.</summary>
        public Task transactAsync()
        {
            WingTraceHelper.Tracer.WriteVerbose("{0} with {1}", GetType().Name, ObrotroServer);
            return TransactImplAsync();
        }

        public abstract void TransactImpl();

        public virtual Task TransactImplAsync()
        {
            // The default async form runs the synchronous one on a pool thread. Override it to
            // make the I/O itself asynchronous.
            return Task.Run(() => TransactImpl());
        }

        protected abstract XmlMarshall getProtocolMarshaller();

        protected virtual XmlMessage[] sendAndReceiveXmlMessage(XmlMessage request)
        {
            return sendAndReceiveXmlMessage(request, null);
        }

        /// <summary>Posts the request and returns the answer's messages, followed by a null.</summary>
        protected XmlMessage[] sendAndReceiveXmlMessage(XmlMessage request, AccessToken accessToken)
        {
            byte[] body;
            // The body is built before any connection is made, so a marshalling error reaches the
            // caller as thrown, not as SourceIOException.
            HttpWebRequest http = CreateRequest(request, accessToken, out body);
            try
            {
                using (Stream stream = http.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                // Disposing the response also closes its stream.
                using (WebResponse response = http.GetResponse())
                {
                    return ReadResponse(response);
                }
            }
            catch (WebException e)
            {
                if (e.Response != null)
                {
                    // Closing the error response releases its connection.
                    e.Response.Close();
                }
                // Network failures and error statuses (GetResponse throws WebException for these)
                // become SourceIOException naming the URL.
                throw new SourceIOException("The XML service at " + http.RequestUri + " failed: " + e.Message, e);
            }
        }

        /// <summary>Posts the request and returns the answer's messages, followed by a null.</summary>
        protected async Task<XmlMessage[]> sendAndReceiveXmlMessageAsync(XmlMessage request, AccessToken accessToken)
        {
            byte[] body;
            HttpWebRequest http = CreateRequest(request, accessToken, out body);
            try
            {
                // The request's Timeout holds for synchronous requests only: this one is aborted when the time is up.
                using (var timeout = new CancellationTokenSource(ioConfig.RequestTimeout))
                using (timeout.Token.Register(http.Abort))
                {
                    // The timeout runs from the token source's creation, so it covers writing the
                    // body and getting the response. The registration is disposed before the
                    // source, so Abort cannot fire after the request is done.
                    using (Stream stream = await http.GetRequestStreamAsync())
                    {
                        await stream.WriteAsync(body, 0, body.Length);
                    }
                    using (WebResponse response = await http.GetResponseAsync())
                    {
                        return ReadResponse(response);
                    }
                }
            }
            catch (WebException e)
            {
                // A request aborted at the timeout also arrives here as a WebException.
                if (e.Response != null)
                {
                    e.Response.Close();
                }
                throw new SourceIOException("The XML service at " + http.RequestUri + " failed: " + e.Message, e);
            }
        }

        /// <summary>Throws the error the response describes.</summary>
        protected void handleResponseError(XmlMessage response)
        {
            ErrorResponsePacket.handleError(createErrorInfoFromResponse(response));
        }

        /// <summary>Throws the error the response describes, naming the user and the resource it was for.</summary>
        protected void handleResponseError(XmlMessage response, AccountIdentity identity, string targetName)
        {
            XmlServiceErrorInfo info = createErrorInfoFromResponse(response);
            // Properties is replaced, not merged, so anything createErrorInfoFromResponse put
            // there is lost.
            info.Properties = new System.Collections.Generic.Dictionary<string, object> { { "User", identity }, { "TargetName", targetName } };
            ErrorResponsePacket.handleError(info);
        }

        protected virtual XmlServiceErrorInfo createErrorInfoFromResponse(XmlMessage response)
        {
            // ErrorId is read by reflection and is null when the message has no such string field.
            return new XmlServiceErrorInfo { ErrorId = response.getObjectField("ErrorId") as string, Server = ObrotroServer };
        }

        private HttpWebRequest CreateRequest(XmlMessage request, AccessToken accessToken, out byte[] body)
        {
            // Integrated only when the token supports it and asks for it. Then the process's
            // Windows credentials are sent and the integrated path is used.
            bool integrated = accessToken is SupportsIntegrated && ((SupportsIntegrated)accessToken).UseIntegrated;
            var http = (HttpWebRequest)WebRequest.Create(ServiceUri(integrated));
            http.Method = "POST";
            http.ContentType = "text/xml";
            // In milliseconds: the 30-second default gives 30000. The timeout must fit in an int,
            // about 24.8 days.
            http.Timeout = (int)ioConfig.RequestTimeout.TotalMilliseconds;
            http.UseDefaultCredentials = integrated;
            // UTF-8 bytes, as the declaration marshall writes.
            body = Encoding.UTF8.GetBytes(getProtocolMarshaller().marshall(request));
            return http;
        }

        private Uri ServiceUri(bool integrated)
        {
            // A service URL overrides transport, host, port and both paths.
            if (!string.IsNullOrEmpty(serviceUrl))
            {
                return new Uri(serviceUrl);
            }
            string requestPath = integrated ? integratedPath : path;
            // The transport is compared with the enum value's string form.
            if (transport == XMLServiceTransport.SSL_RELAY.ToString())
            {
                // Through the SSL relay: HTTPS to the relay's host and port, so the XML service's
                // own host and port go unused.
                return new UriBuilder(Uri.UriSchemeHttps, proxyServer, proxyServerTcpPort, requestPath).Uri;
            }
            // Any transport other than SSL_RELAY and HTTPS falls back to plain HTTP.
            string scheme = transport == XMLServiceTransport.HTTPS.ToString() ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
            return new UriBuilder(scheme, ObrotroServer, obrotroServerTcpPort, requestPath).Uri;
        }

        private XmlMessage[] ReadResponse(WebResponse response)
        {
            // Read as UTF-8 whatever the response's content type says.
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                try
                {
                    return getProtocolMarshaller().unmarshall(reader.ReadToEnd());
                }
                catch (XmlException e)
                {
                    WingTraceHelper.Tracer.WriteWarning("Response from {0} is not understood: {1}", ObrotroServer, e.Message);
                    // Any unreadable answer, an unknown root or message included, becomes this
                    // WireException. The details go only to the warning trace.
                    throw new WireException("BadCharlotteSyntax");
                }
            }
        }
    }

    /// <summary>
    /// How XML services are reached.
    /// </summary>
    public class IOConfig
    {
        public IOConfig()
        {
            RequestTimeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>How long a request may take.</summary>
        public TimeSpan RequestTimeout { get; set; }
    }
}
