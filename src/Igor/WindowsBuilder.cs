using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Igor
{
    /// <summary>
    /// The Windows desktop target; of it, only the machine's address is used by other targets.
    /// </summary>
    class WindowsBuilder
    {
        /// <summary>
        /// This machine's IPv4 address on its first working network interface, or the loopback
        /// address when it has none.
        /// </summary>
        public static string GetLocalIP()
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork) return address.Address.ToString();
                }
            }
            return IPAddress.Loopback.ToString();
        }
    }
}
