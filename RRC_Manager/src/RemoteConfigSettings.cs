/*
 * Constants for the configuration message that NetwrkConfig builds: four header bytes, then
 * key=value pairs separated by '|'.
 */
using System.Net.NetworkInformation;

namespace _RRC_Manager
{
    public class RemoteConfigSettings
    {
        /// <summary>
        /// These bytes are written in this order as the first four bytes of the message.
        /// </summary>
        public const int MAGIC_NR_1 = 0xA1;
        public const int MAGIC_NR_2 = 0xB2;
        public const int MAGIC_NR_3 = 0xC3;
        public const int MAGIC_NR_4 = 0xD4;

        /// <summary>
        /// The Config message uses Cmd, Dev, Ser, IP, NM, GW, DNS and DHCP.
        /// </summary>
        public const string DISCOVERY_KEY_CMD           = "Cmd";
        public const string DISCOVERY_KEY_DEVICE        = "Dev";
        public const string DISCOVERY_KEY_VERSION       = "Ver";
        public const string DISCOVERY_KEY_SERIAL        = "Ser";
        public const string DISCOVERY_KEY_WEBPORT       = "WP";
        public const string DISCOVERY_KEY_TYPE          = "Typ";
        public const string DISCOVERY_KEY_IP            = "IP";
        public const string DISCOVERY_KEY_GATEWAY       = "GW";
        public const string DISCOVERY_KEY_NETMASK       = "NM";
        public const string DISCOVERY_KEY_DNS           = "DNS";
        public const string DISCOVERY_KEY_DHCP          = "DHCP";
    }
}
