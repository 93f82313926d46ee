/*
 * Picks the machine's default network interface and reads its first IPv4 address and IPv4 gateway.
 * GetDefaultInterface takes the first interface, in the order the system lists them, that is up,
 * not loopback, and has both a gateway and a unicast address. The two lookups accept its result
 * directly and return null when it is null.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace TuyaSmart.Util
{
    public static class NetworkInterfaces
    {
        public static NetworkInterface GetDefaultInterface()
        {
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var ni in networkInterfaces)
            {
                // Interfaces that are down, testing, or in any other non-Up state are skipped.
                if (ni.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                var ippr = ni.GetIPProperties();
                if (ippr == null)
                    continue;

                var gwAddressInfo = ippr.GatewayAddresses;
                // A gateway of any address family qualifies here, so the chosen interface may
                // still have no IPv4 gateway.
                if (gwAddressInfo == null || gwAddressInfo.Count == 0)
                    continue;

                var unicastAddressInfo = ippr.UnicastAddresses;
                if (unicastAddressInfo == null || unicastAddressInfo.Count == 0)
                    continue;

                return ni;
            }

            // Null when no interface meets every condition.
            return null;
        }

        /// <summary>
        /// Returns the first non-transient IPv4 address (only Windows tells which addresses are
        /// transient). Returns null for a null interface or when there is no such address.
        /// </summary>
        public static IPAddress GetDefaultIPV4Address(NetworkInterface intf)
        {
            if (intf == null)
                return null;
            var ippr = intf.GetIPProperties();
            foreach (var unicastAddressInfo in ippr.UnicastAddresses)
            {
                if (unicastAddressInfo.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;
                if (OperatingSystem.IsWindows() && unicastAddressInfo.IsTransient)
                    continue;

                return unicastAddressInfo.Address;
            }

            return null;
        }

        public static IPAddress GetDefaultIPV4Gateway(NetworkInterface intf)
        {
            if (intf == null)
                return null;
            var ippr = intf.GetIPProperties();
            foreach (var gatewayAddressInfo in ippr.GatewayAddresses)
            {
                // IPv6 gateways are skipped; the first IPv4 gateway listed wins, and null means
                // the interface has none.
                if (gatewayAddressInfo.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;

                return gatewayAddressInfo.Address;
            }
            return null;
        }
    }
}
