// Stand-in for Auth0.AuthenticationApi.AuthenticationApiClient: GetUserInfoAsync asks the backend stand-in's /userinfo for the user of an access token from its data file.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Auth0.AuthenticationApi.Models;
using Auth0.Core.Exceptions;
using Newtonsoft.Json;

namespace Auth0.AuthenticationApi
{
    /// <summary>
    /// Reaches the sign-in service as <c>{ECHO_BACKEND_URL}/{domain}/userinfo</c> (the BackendServer stand-in, whose data
    /// file holds the users and their fixed access tokens). An unknown token throws ApiException.
    /// </summary>
    public class AuthenticationApiClient
    {
        private static readonly HttpClient _http = new HttpClient();

        private readonly string _domain;

        public AuthenticationApiClient(string domain)
        {
            _domain = domain;
        }

        public async Task<UserInfo> GetUserInfoAsync(string accessToken)
        {
            string server = Environment.GetEnvironmentVariable("ECHO_BACKEND_URL");
            if (string.IsNullOrEmpty(server))
            {
                throw new HttpRequestException($"The sign-in service of {_domain} cannot be reached: no backend stand-in is running (ECHO_BACKEND_URL is not set).");
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, $"{server.TrimEnd('/')}/{Uri.EscapeDataString(_domain ?? string.Empty)}/userinfo");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken ?? string.Empty);
            using HttpResponseMessage response = await _http.SendAsync(request).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new ApiException($"{(int)response.StatusCode} {response.ReasonPhrase}: {body}");
            }

            return JsonConvert.DeserializeObject<UserInfo>(body);
        }
    }
}
