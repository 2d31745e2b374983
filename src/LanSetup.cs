using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace _dormeNo
{
    internal static class LanSetup
    {
        /// <summary>
        /// The address another device on the LAN opens. An interface with a gateway is preferred;
        /// with no usable IPv4 address the localhost address is given.
        /// </summary>
        public static string GetLanAddress(int port)
        {
            string fallback = null;
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    IPInterfaceProperties props = ni.GetIPProperties();
                    foreach (UnicastIPAddressInformation ua in props.UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ua.Address)) continue;
                        if (props.GatewayAddresses.Count > 0) return "http://" + ua.Address + ":" + port + "/";
                        if (fallback == null) fallback = "http://" + ua.Address + ":" + port + "/";
                    }
                }
            }
            catch { }
            return fallback ?? "http://localhost:" + port + "/";
        }
    }
}
