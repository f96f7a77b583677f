using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RCONPlugin
{
    public class AMPAPI
    {
        private static readonly JsonSerializer json = new JsonSerializer();
        /// <summary>
        /// One HttpClient is shared by every AMPAPI instance. Each constructor clears and re-adds
        /// its default headers, which changes them for all instances.
        /// </summary>
        private static readonly HttpClient apiClient = new HttpClient();

        public AMPAPI(Uri RemoteUri)
        {
            BaseURI = RemoteUri;
            Core = new API_Core(this);

            // Instantiate the AMP API request object.
            apiClient.DefaultRequestHeaders.Clear();
            apiClient.DefaultRequestHeaders.Add("Accept", "application/json");
            apiClient.DefaultRequestHeaders.Add("User-Agent", "CCL/AMPAPI");
        }

        // Property used to hold the remote URI base
        public Uri BaseURI { get; private set; }

        /// <summary>
        /// Stores the login token from AMP
        /// </summary>
        public string LoginToken { get; set; }

        /// <summary>
        /// Makes a standard web request and returns the JSON object returned by AMP
        /// </summary>
        /// <param name="Module">The module to send the request to</param>
        /// <param name="Method">The method of the module to invoke</param>
        /// <param name="Parameters">The parameters to send to the method</param>
        /// <returns>A JToken parsed from the returned data</returns>
        private async Task<JObject> GetResponseDynamic(string Module, string Method, object Parameters = null)
        {
            Uri requestUrl = new Uri(BaseURI, $"API/{Module}/{Method}");
            JObject requestParameters = Parameters == null ? new JObject() : JObject.FromObject(Parameters);
            // The session id comes from AmpSession.Current, not from LoginToken, and is an empty
            // string when there is none.
            requestParameters.Add("SESSIONID", AmpSession.Current?.RemoteAuthToken?.ToString() ?? string.Empty);
            try
            {
                // The status code is not checked, so whatever body comes back is parsed as a JSON
                // object. StringContent sends it as UTF-8 text/plain.
                using (HttpResponseMessage response = await apiClient.PostAsync(requestUrl, new StringContent(requestParameters.ToString())).ConfigureAwait(false))
                using (Stream responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (StreamReader sReader = new StreamReader(responseStream))
                using (JsonTextReader jReader = new JsonTextReader(sReader))
                    return json.Deserialize<JObject>(jReader);
            }
            catch (HttpRequestException reqEx)
            {
                Utilities.DefaultLogger.Error($"Failure communicating with {BaseURI} - check that the host is available and reachable.");
                Utilities.DefaultLogger.WriteExceptionDebug(reqEx);
                throw;
            }
            catch (Exception ex)
            {
                Utilities.DefaultLogger.Error($"Failure parsing API response for {Module}.{Method}");
                Utilities.DefaultLogger.WriteException(ex);
                throw;
            }
        }

        /// <summary>
        /// Stores the <see cref="AMPAPI.API_Core"/>
        /// </summary>
        public API_Core Core { get; private set; }

        /// <summary>
        /// Handler object for the Core API 
        /// </summary>
        public class API_Core
        {
            private readonly AMPAPI remote;

            internal API_Core(AMPAPI remote)
            {
                this.remote = remote;
            }

            /// <summary>
            /// Perform a login.
            /// </summary>
            /// <param name="username">The username of the user to login</param>
            /// <param name="password">The password of the user to login</param>
            /// <param name="token">The login token (for 2FA)</param>
            /// <param name="rememberMe">Whether to remember this session for the next log in</param>
            /// <returns>JObject from AMP</returns>
            public async Task<JToken> Login(string username, string password, string token, bool rememberMe)
            {
                // The anonymous type's property names become the JSON keys username, password,
                // token and rememberMe.
                return await remote.GetResponseDynamic("Core", "Login", new { username, password, token, rememberMe });
            }

            /// <summary>
            /// Send an RCON (console) message directly to the server
            /// </summary>
            /// <param name="message">The message to send to AMP and the server</param>
            /// <returns>JObject from AMP</returns>
            public async Task<JToken> SendConsoleMessage(string message)
            {
                return await remote.GetResponseDynamic("Core", "SendConsoleMessage", new { ConsoleMessage = message });
            }
        }
    }
}
