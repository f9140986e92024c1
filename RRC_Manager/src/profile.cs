/*
 * Holds three COM port name strings, each empty until set.
 */
namespace _RRC_Manager
{
    
    public class Profile
    {
        public string ComPort0 = string.Empty;
        public string ComPort1 = string.Empty;
        public string ComPort2 = string.Empty;

    }
}
