/*
 * Trades an upload grant token for an upload token: the grant is POSTed as JSON
 * {"uploadGrantToken": ...} to the service's uploadtoken endpoint, and the reply's uploadToken
 * property is returned.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telemetry.Communication
{
    public class CisClient
    {
        private readonly string _serviceAddress;
        private readonly IWebProxy _proxy;
        private readonly bool _useDefaultCredentials;

        public CisClient(string serviceAddress, IWebProxy proxy, bool useDefaultCredentials)
        {
            // A null address falls back to the configured CisAddress, read when the client is
            // built.
            _serviceAddress = serviceAddress ?? Configuration.Current.CisAddress;
            _proxy = proxy;
            _useDefaultCredentials = useDefaultCredentials;
        }

        public async Task<string> GetUploadTokenAsync(string uploadGrantToken)
        {
            using (var client = new WebClient { UseDefaultCredentials = _useDefaultCredentials })
            {
                if (_proxy != null)
                {
                    client.Proxy = _proxy;
                }
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                string request = JsonConvert.SerializeObject(new { uploadGrantToken });
                string response = await client.UploadStringTaskAsync(new Uri(new Uri(_serviceAddress), "uploadtoken"), request);
                return (string)JObject.Parse(response)["uploadToken"];
            }
        }
    }
}
