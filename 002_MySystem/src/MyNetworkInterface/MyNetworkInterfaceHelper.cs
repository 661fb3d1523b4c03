/*
 * Finds network interfaces that are up and have actually carried traffic, then reduces them to
 * their IPv4 addresses. GetAvailableInterface applies the filter. GetAvailableIPAddress narrows
 * the result to wireless and Ethernet adapters and collects their addresses, and the last two
 * methods only reshape that list into an array or into strings. Null passes through the whole
 * chain to mean that no interface qualified, while an empty list means interfaces qualified but
 * none gave an IPv4 address.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace MyNetworkInterface
{
    public class MyNetworkInterfaceHelper
    {
        public static bool IsNetworkAvailable()
        {
            // GetIsNetworkAvailable is checked first, so the interface scan is skipped when the
            // system reports no connection at all.
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface ni in interfaces)
                {
                    if (ni.OperationalStatus == OperationalStatus.Up &&
                            ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                            ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        // this is Network Interface crad which state is up
                        IPv4InterfaceStatistics statistics
                            = ni.GetIPv4Statistics();
                        // Being up is not enough: an interface counts only once it has both
                        // received and sent IPv4 bytes, which excludes adapters that are enabled
                        // but unused.
                        if (statistics.BytesReceived > 0 &&
                            statistics.BytesSent > 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public static List<NetworkInterface> GetAvailableInterface()
        {
            // The list stays null until the first match, so callers get null rather than an empty
            // list when nothing qualifies.
            List<NetworkInterface> listInterface = null;

            if (NetworkInterface.GetIsNetworkAvailable())
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface ni in interfaces)
                {
                    if (ni.OperationalStatus == OperationalStatus.Up &&
                            ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                            ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        // this is Network Interface crad which state is up
                        IPv4InterfaceStatistics statistics
                            = ni.GetIPv4Statistics();
                        if (statistics.BytesReceived > 0 &&
                            statistics.BytesSent > 0)
                        {
                            if (listInterface == null)
                                listInterface = new List<NetworkInterface>();

                            listInterface.Add(ni);
                        }
                    }
                }
            }

            return listInterface;
        }

        public static List<IPAddress> GetAvailableIPAddress()
        {
            List<NetworkInterface> interfaces = GetAvailableInterface();
            if (interfaces == null)
                return null;

            List<IPAddress> ipAddress = new List<IPAddress>();

            foreach (NetworkInterface ni in interfaces)
            {
                // Only Wi-Fi and Ethernet adapters contribute addresses; other types that passed
                // the traffic filter are dropped here.
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                    ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    // Each adapter name and each kept address is also echoed to the console.
                    Console.WriteLine(ni.Name);
                    foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        // InterNetwork keeps IPv4 only; IPv6 unicast addresses on the same adapter
                        // are ignored.
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            Console.WriteLine(ip.Address.ToString());
                            ipAddress.Add(ip.Address);
                        }
                    }
                }
            }

            return ipAddress;
        }

        public static IPAddress[] GetAvailableIPAddressAry()
        {
            List<IPAddress> ipList = GetAvailableIPAddress();

            // Null is passed on unchanged instead of becoming an empty array.
            if (ipList == null)
                return null;

            return ipList.ToArray();
        }


        public static List<string> GetAvailableIP()
        {
            List<IPAddress> ipList = GetAvailableIPAddress();

            if (ipList == null)
                return null;

            List<string> ipStrList = new List<string>();

            foreach (IPAddress ip in ipList)
            {
                ipStrList.Add(ip.ToString());
            }

            return ipStrList;
        }
    }
}
