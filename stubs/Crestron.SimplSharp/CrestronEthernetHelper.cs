// Stand-in for the control system's Ethernet API (SimplSharp), not the real library: only the
// member that src/License calls. The MAC address is that of this machine's first network
// interface that isn't the loopback, one that is up taken first.
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET { GET_MAC_ADDRESS }

        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, int adapter)
        {
            NetworkInterface? nic = NetworkInterface.GetAllNetworkInterfaces().OrderBy(n => n.OperationalStatus != OperationalStatus.Up)
                .FirstOrDefault(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length == 6);
            if (nic == null)
                return string.Empty;
            return string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
        }
    }
}
