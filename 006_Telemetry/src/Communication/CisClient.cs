using System;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telemetry.Communication
{
    /// <summary>
    /// A client of the CIS token service.
    /// </summary>
    public class CisClient
    {
        private readonly string serviceAddress;
        private readonly IWebProxy proxy;
        private readonly bool useDefaultCredentials;

        /// <param name="serviceAddress">the service's address; null for the configured one</param>
        /// <param name="proxy">the proxy to reach it through; null for the system's</param>
        /// <param name="useDefaultCredentials">whether to authenticate as the service's account</param>
        public CisClient(string serviceAddress, IWebProxy proxy, bool useDefaultCredentials)
        {
            this.serviceAddress = serviceAddress ?? Configuration.Current.CisAddress;
            this.proxy = proxy;
            this.useDefaultCredentials = useDefaultCredentials;
        }

        /// <summary>Exchanges an upload grant for a new upload token.</summary>
        /// <exception cref="WebException">when the service refuses the grant or cannot be reached</exception>
        public async Task<string> GetUploadTokenAsync(string uploadGrantToken)
        {
            using (var client = new WebClient { UseDefaultCredentials = useDefaultCredentials })
            {
                if (proxy != null)
                {
                    client.Proxy = proxy;
                }
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                string request = JsonConvert.SerializeObject(new { uploadGrantToken });
                string response = await client.UploadStringTaskAsync(new Uri(new Uri(serviceAddress), "uploadtoken"), request);
                return (string)JObject.Parse(response)["uploadToken"];
            }
        }
    }
}
