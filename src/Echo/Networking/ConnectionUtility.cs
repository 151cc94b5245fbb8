using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Echo.Networking
{
    /// <summary>
    /// A session id is the guide's local IPv4 address written as twelve digits, three per part
    /// (192.168.1.20 is 192168001020), so that explores in the same network can reach the guide's server with it.
    /// </summary>
    public static class ConnectionUtility
    {
        private const int DIGITS_PER_PART = 3;

        /// <summary>
        /// The local IPv4 address a session id stands for, or an empty string when the id stands for none.
        /// </summary>
        public static string GetLocalIpAddressFromSessionId(string sessionId)
        {
            if (sessionId == null || sessionId.Length != 4 * DIGITS_PER_PART || !sessionId.All(char.IsDigit))
            {
                return string.Empty;
            }

            var parts = new string[4];
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = int.Parse(sessionId.Substring(i * DIGITS_PER_PART, DIGITS_PER_PART)).ToString();
            }

            return string.Join(".", parts);
        }

        /// <summary>
        /// The session id of this machine: its first local IPv4 address that is not the loopback address.
        /// </summary>
        public static string GetSessionIdForLocalIpAddress()
        {
            IPAddress address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up)
                .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
                .Select(unicast => unicast.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)) ?? IPAddress.Loopback;

            return string.Concat(address.GetAddressBytes().Select(part => part.ToString("D3")));
        }
    }
}
