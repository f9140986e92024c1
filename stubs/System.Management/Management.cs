// Stand-in for WMI's System.Management, a Windows service: under Mono,
// ManagementObjectSearcher.Get() throws NotImplementedException. It holds only what ComEnumerator
// calls, and answers its query, "Select * from Win32_PnPEntity", with the serial ports of the
// FabulaTech.SPR stand-in as Windows lists them: each virtual port made by FabulaTech and named
// "... (COMn)", each physical port as "Communications Port (COMn)".
using System.Collections.Generic;
using FabulaTech.SPR;

namespace System.Management
{
    public class PropertyData
    {
        public object Value;
    }

    public class PropertyDataCollection : Dictionary<string, PropertyData>
    {
    }

    public class ManagementObject
    {
        public PropertyDataCollection Properties = new PropertyDataCollection();

        public ManagementObject(string manufacturer, string name)
        {
            Properties["Manufacturer"] = new PropertyData { Value = manufacturer };
            Properties["Name"] = new PropertyData { Value = name };
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public void Dispose()
        {
        }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection ports = new ManagementObjectCollection();
            FTSPRControl control = new FTSPRControl();
            for (UInt32 i = 0, count = control.EnumVirtual(); i < count; i++)
            {
                ports.Add(new ManagementObject("FabulaTech", "Virtual Serial Port (COM" + control.GetVirtual(i) + ")"));
            }
            for (UInt32 i = 0, count = control.EnumPhysical(); i < count; i++)
            {
                ports.Add(new ManagementObject("(Standard port types)", "Communications Port (COM" + control.GetPhysical(i) + ")"));
            }
            return ports;
        }
    }
}
