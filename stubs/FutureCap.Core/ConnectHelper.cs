// Stand-in for the core library: the HTTP handler for the server connection.
using System.Net;
using System.Net.Http;
using FutureCap.AppSettings;

namespace FutureCap.Helpers
{
    public static class ConnectHelper
    {
        public static HttpClientHandler CreateHttpClientHandler(Settings settings)
        {
            var proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = CredentialCache.DefaultCredentials;
            return new HttpClientHandler { UseProxy = true, Proxy = proxy };
        }
    }
}
