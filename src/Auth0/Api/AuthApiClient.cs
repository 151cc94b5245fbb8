using System.Threading.Tasks;
using Auth0.AuthenticationApi;
using Auth0.AuthenticationApi.Models;
using Auth0.Core.Exceptions;
using UnityEngine;

namespace Auth0.Api
{
    /// <summary>
    /// The device authorization flow of an Auth0 domain: the device asks for a code, the user signs in with it
    /// elsewhere, and the device polls for the tokens in the meantime.
    /// </summary>
    public class AuthApiClient
    {
        private const string AUTHORIZATION_PENDING = "authorization_pending";
        private const string SLOW_DOWN = "slow_down";
        private const int SLOW_DOWN_SECONDS = 5;

        private readonly AuthenticationApiClient _client;

        public AuthApiClient(string domain)
        {
            _client = new AuthenticationApiClient(domain);
        }

        public Task<DeviceCodeResponse> StartDeviceFlowAsync(DeviceCodeRequest request)
        {
            return _client.StartDeviceFlowAsync(request);
        }

        /// <summary>
        /// Polls every <paramref name="interval"/> seconds until the user has signed in with the device code,
        /// and returns the tokens. Any other answer than "pending" or "slow down" throws.
        /// </summary>
        public async Task<AccessTokenResponse> ExchangeDeviceCodeAsync(string clientId, string deviceCode, int interval)
        {
            var request = new DeviceCodeTokenRequest
            {
                ClientId = clientId,
                DeviceCode = deviceCode
            };

            while (true)
            {
                await Awaitable.WaitForSecondsAsync(interval);

                try
                {
                    return await _client.GetTokenAsync(request);
                }
                catch (ErrorApiException e) when (e.ApiError.Error == AUTHORIZATION_PENDING || e.ApiError.Error == SLOW_DOWN)
                {
                    if (e.ApiError.Error == SLOW_DOWN)
                    {
                        interval += SLOW_DOWN_SECONDS;
                    }
                }
            }
        }
    }
}
