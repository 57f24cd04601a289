using NetConnectors.Helpers;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace NetConnectors
{
    /// <summary>
    /// A static class that provides the app ID
    /// </summary>
    internal static class ConnectorApplication
    {
        /// <summary>
        /// This method returns connector application ID, built from the current process Id and the host address
        /// </summary>
        internal static string GetApplicationID()
        {
            return $"{Process.GetCurrentProcess().Id}@{GetHostAddress()}";
        }

        /// <summary>
        /// Get connector app host IP address
        /// </summary>
        internal static string GetHostAddress()
        {
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());

            // IPv4 addresses are preferred, and the first address of any family is used only when
            // the host has no IPv4 address.
            var resIP = host.AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
            
            resIP = resIP ?? host.AddressList.FirstOrDefault();
            
            // A host whose DNS entry has no addresses gives null here instead of throwing.
            if(resIP == null)
            {
                return null;
            }

            return resIP.ToString();
        }
    }
}
