/*
 * Authentication states, including a pending device-code login and an error state.
 */
namespace Echo.Auth
{
    public enum LoginState
    {
        stateLoggedOut,
        stateNeedDeviceCodeLogin,
        stateLoggedIn,
        stateError,
        stateInitiation
    }
}
