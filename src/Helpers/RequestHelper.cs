/*
 * Sends HTTP POST requests through RestSharp. GetToken exchanges client credentials for an access
 * token from a token endpoint, and NewRequestAsync posts an object as JSON with that token as the
 * Authorization header.
 */
using BitacoraHelper.Models;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using RestSharp;

namespace BitacoraHelper.Helpers
{
    public static class RequestHelper
    {
        
        /// <summary>
        /// A new RestClient is made for each call to path. The token is sent as it is, so it must
        /// include its scheme, which GetToken provides when prefixtokentype is set.
        /// </summary>
        public static async Task<IRestResponse> NewRequestAsync(string path, string token, object data)
        {
            var client = new RestClient(path);
            var request = CreateRestRequest(data, token);
            return await client.ExecuteAsync(request);
        }

        private static RestRequest CreateRestRequest(object data = null, string token = null)
        {
            var request = new RestRequest(Method.POST)
            {
                RequestFormat = DataFormat.Json
            };

            request.AddHeader("Content-Type", "application/json");
            request.Parameters.Clear();

            // For a RequestBody parameter, the parameter name serves as the body's content type,
            // and a null data sends no body.
            if (data != null)
                request.AddParameter("application/json", JsonConvert.SerializeObject(data), ParameterType.RequestBody);

            if (!string.IsNullOrEmpty(token))
            {
                request.AddParameter("Authorization", token, ParameterType.HttpHeader);
            }
            return request;
        }

        

        #region Token
        /// <summary>
        /// Returns an empty string when client_id or client_secret is empty, when the call fails,
        /// or when the body deserializes to null. For token_type "Bearer" and access_token "abc",
        /// prefixtokentype true gives "Bearer abc" and false gives "abc".
        /// </summary>
        public static string GetToken(TokenRequest tokenRequest, string path, bool prefixtokentype = false)
        {
            string bearerToken = "";
            if (!string.IsNullOrEmpty(tokenRequest.client_id) && !string.IsNullOrEmpty(tokenRequest.client_secret))
            {
                var client = new RestClient(path);

                var request = new RestRequest(Method.POST)
                {
                    RequestFormat = DataFormat.Json
                };
                request.AddHeader("content-type", "application/x-www-form-urlencoded");
                request.Parameters.Clear();
                // Each value is URL-encoded, so characters such as +, = and & in a secret reach the
                // token server as they are.
                request.AddParameter("application/x-www-form-urlencoded", $"client_id={WebUtility.UrlEncode(tokenRequest.client_id)}&scope={WebUtility.UrlEncode(tokenRequest.scope)}&grant_type={WebUtility.UrlEncode(tokenRequest.grant_type)}&client_secret={WebUtility.UrlEncode(tokenRequest.client_secret)}", ParameterType.RequestBody);
                // This call is synchronous, unlike NewRequestAsync, so the calling thread waits
                // for the token server.
                var response = client.Execute(request);
                if (response.IsSuccessful)
                {
                    TokenResponse OTokenResponse = JsonConvert.DeserializeObject<TokenResponse>(response.Content);
                    if (OTokenResponse != null)
                        if (prefixtokentype)
                            bearerToken = string.Join(" ", OTokenResponse.token_type, OTokenResponse.access_token);
                        else
                            bearerToken = OTokenResponse.access_token;

                }
            }
            return bearerToken;
        }
        #endregion
    }
}
