// Stand-in for Auth0.AuthenticationApi.AuthenticationApiClient: the device flow (/oauth/device/code, /oauth/token) and /userinfo, asked of the backend stand-in, whose data file holds the users.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Auth0.AuthenticationApi.Models;
using Auth0.Core.Exceptions;
using Newtonsoft.Json;

namespace Auth0.AuthenticationApi
{
    /// <summary>
    /// Reaches the sign-in service as <c>{ECHO_BACKEND_URL}/{domain}/...</c> (the BackendServer stand-in, whose data
    /// file holds the users and their fixed access tokens). An error answer throws ApiException (ErrorApiException
    /// with the OAuth error when the answer carries one).
    /// </summary>
    public class AuthenticationApiClient
    {
        private static readonly HttpClient _http = new HttpClient();

        private readonly string _domain;

        public AuthenticationApiClient(string domain)
        {
            _domain = domain;
        }

        public Task<DeviceCodeResponse> StartDeviceFlowAsync(DeviceCodeRequest request)
        {
            var form = new Dictionary<string, string> { ["client_id"] = request.ClientId, ["scope"] = request.Scope ?? string.Empty };
            if (!string.IsNullOrEmpty(request.Audience))
            {
                form["audience"] = request.Audience;
            }

            return PostFormAsync<DeviceCodeResponse>("oauth/device/code", form);
        }

        public Task<AccessTokenResponse> GetTokenAsync(DeviceCodeTokenRequest request)
        {
            return PostFormAsync<AccessTokenResponse>("oauth/token", new Dictionary<string, string>
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                ["device_code"] = request.DeviceCode,
                ["client_id"] = request.ClientId
            });
        }

        public async Task<UserInfo> GetUserInfoAsync(string accessToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Url("userinfo"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken ?? string.Empty);
            return await SendAsync<UserInfo>(request).ConfigureAwait(false);
        }

        private async Task<T> PostFormAsync<T>(string path, Dictionary<string, string> form)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Url(path)) { Content = new FormUrlEncodedContent(form) };
            return await SendAsync<T>(request).ConfigureAwait(false);
        }

        private async Task<T> SendAsync<T>(HttpRequestMessage request)
        {
            using HttpResponseMessage response = await _http.SendAsync(request).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                ApiError error = null;
                try
                {
                    error = JsonConvert.DeserializeObject<ApiError>(body);
                }
                catch (JsonException)
                {
                }

                if (error?.Error != null)
                {
                    throw new ErrorApiException(response.StatusCode, error);
                }

                throw new ApiException($"{(int)response.StatusCode} {response.ReasonPhrase}: {body}");
            }

            return JsonConvert.DeserializeObject<T>(body);
        }

        private string Url(string path)
        {
            string server = Environment.GetEnvironmentVariable("ECHO_BACKEND_URL");
            if (string.IsNullOrEmpty(server))
            {
                throw new HttpRequestException($"The sign-in service of {_domain} cannot be reached: no backend stand-in is running (ECHO_BACKEND_URL is not set).");
            }

            return $"{server.TrimEnd('/')}/{Uri.EscapeDataString(_domain ?? string.Empty)}/{path}";
        }
    }
}
