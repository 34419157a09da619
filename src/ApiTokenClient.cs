/*
 * Fetches an access token from a configured SSO token endpoint and keeps it in a process-wide
 * cache. GetToken reads the endpoint URL and four form fields through GetApolloValue, posts them
 * as a form, and turns the JSON reply into an Authorization header value. ApiClientResponse is the
 * shape of that reply.
 */
using Newtonsoft.Json;
using RALVAVEX.Interceptor.Client.Extensions;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace RALVAVEX.Root.Http.Base
{

    public class ApiTokenClient
    {
        /// <summary>
        /// Static, so one token is shared by every caller in the process.
        /// </summary>
        private static TimerCache<string> _tokenCache = new TimerCache<string>();

        public static string GetToken()
        {
            // A token is reused for 3200 seconds after it was fetched; the five config values are
            // read and the request is sent only when it is refreshed.
            return _tokenCache.Get(3200, () =>
            {
                var url = GetApolloValue("SSOApi:AuthUrl", "SSOApiClient");

                var pairs = new Dictionary<string, string>
                {
                    { "Client_Id", GetApolloValue("SSOApi:Client_Id", "SSOApiClient")},
                    { "Client_Secret", GetApolloValue("SSOApi:Client_Secret", "SSOApiClient")},
                    { "Grant_Type", GetApolloValue("SSOApi:Grant_Type", "SSOApiClient")},
                    {"Scope", GetApolloValue("SSOApi:Scope", "SSOApiClient")}
                };

                try
                {
                    using (var httpClient = new HttpClient())
                    {
                        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        var content = new FormUrlEncodedContent(pairs);
                        // Blocks on the async calls so GetToken stays synchronous; /connect/token
                        // is appended to the configured base URL.
                        var response = httpClient.PostAsync(url + "/connect/token", content).GetAwaiter().GetResult();
                        response.EnsureSuccessStatusCode();
                        var jsonStr = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        var tokenResponse = JsonConvert.DeserializeObject<ApiClientResponse>(jsonStr);
                        // Json.NET matches token_type and access_token case-insensitively, so a
                        // reply with Bearer and abc gives "Bearer abc".
                        return $"{tokenResponse.Token_type} {tokenResponse.Access_token}";
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a non-success status or a null deserialized response, is
                    // wrapped in this message with the original as the inner exception, and nothing is cached.
                    throw new Exception("获取sso api token 异常", ex);
                }
            });
        }

        private static string GetApolloValue(string key, string namespaceName = "SSOApiClient")
        {
            return RALVAVEXSdkExtensions.GetApolloConfigFromNS(namespaceName, key, string.Empty);
        }


        public class ApiClientResponse
        {
            public string Access_token { get; set; }

            public string Token_type { get; set; }
        }
    }
}
