/*
 * Formats the physical address of the first non-loopback interface with a six-byte address as
 * dash-separated uppercase hex. Interfaces that are up come first, and the result is an empty
 * string when no interface qualifies.
 */
using System.Linq;
using System.Net.NetworkInformation;

namespace Cyrera.Core
{
    public class MacAddressHelper
    {
        /// <summary>
        /// 本机网卡的物理地址，如 00-1A-2B-3C-4D-5E
        /// </summary>
        public static string GetMacByIpConfig()
        {
            var card = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback && x.GetPhysicalAddress().GetAddressBytes().Length == 6)
                .OrderByDescending(x => x.OperationalStatus == OperationalStatus.Up)
                .FirstOrDefault();
            if (card == null)
                return "";
            return string.Join("-", card.GetPhysicalAddress().GetAddressBytes().Select(x => x.ToString("X2")));
        }
    }
}
