// Stand-in for FabulaTech.SPR, the API of the FabulaTech Serial Port Redirector driver, which is
// not on these machines. It keeps the driver's table in the text file that FTSPR_STUB_FILE names
// (unset: ftspr.txt in the temp folder), so that every control and every run see the same ports:
//   driver 1                     the driver is enabled (0: disabled)
//   physical 3                   a physical port's number
//   virtual 7 1 0 TcpPort=5000;  a virtual port: number, enabled flag, id of the process that has
//                                it open (0: none), then its settings
// NumberOfPorts is the licence's port count: 0, as an unlicensed driver answers. A change that the
// file cannot take is refused with an FTSPRException, as the driver refuses one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace FabulaTech.SPR
{
    public enum FTSPRProtocol
    {
        UDP
    }

    public enum FTSPRDataBits
    {
        DataBits_8
    }

    public enum FTSPRParity
    {
        Parity_No
    }

    public enum FTSPRStopBits
    {
        StopBits_1
    }

    public enum FTSPRFlowControl
    {
        FlowControl_None
    }

    public class FTSPRException : Exception
    {
        public FTSPRException(string message) : base(message)
        {
        }

        public string ErrorMessage
        {
            get { return Message; }
        }
    }

    public class FTSPRPort
    {
        public UInt32 PortNo;
        public FTSPRProtocol Protocol;
        public string RemoteAddress = "";
        public UInt16 TcpPort;
        public bool BitrateEmulation, CacheData, AutoReconnect, UseKeepAlive, DropConnectionOnPortClose, AcceptIncommingConnection;
        public UInt32 ReconnectInterval, KeepAliveInterval, BaudRate;
        public bool UseOpenString, UseCloseString, Cts, Dcd, Dsr, Ring, FixedBaudRate, FixedLineControl, FixedFlowControl;
        public string OpenString = "", CloseString = "";
        public FTSPRDataBits DataBits;
        public FTSPRParity Parity;
        public FTSPRStopBits StopBits;
        public FTSPRFlowControl FlowControl;
    }

    public class FTSPRPortInfo
    {
        public bool Opened;
        public UInt32 PID;
        public bool Enabled;
        public FTSPRPort Port;
    }

    public class FTSPRControl : IDisposable
    {
        private List<UInt32> virtualPorts = new List<UInt32>();
        private List<UInt32> physicalPorts = new List<UInt32>();

        public UInt32 NumberOfPorts
        {
            get { return 0; }
        }

        private static string FileName()
        {
            return Environment.GetEnvironmentVariable("FTSPR_STUB_FILE") ?? Path.Combine(Path.GetTempPath(), "ftspr.txt");
        }

        private static List<string[]> Read()
        {
            if (!File.Exists(FileName()))
            {
                return new List<string[]>();
            }
            return File.ReadAllLines(FileName()).Select(l => l.Split(new[] { ' ' }, 5)).Where(f => f.Length >= 2).ToList();
        }

        private static void Write(List<string[]> table)
        {
            try
            {
                File.WriteAllLines(FileName(), table.Select(f => string.Join(" ", f)));
            }
            catch (SystemException err) when (err is IOException || err is UnauthorizedAccessException)
            {
                throw new FTSPRException(err.Message);
            }
        }

        private static List<UInt32> Numbers(string kind)
        {
            return Read().Where(f => f[0] == kind).Select(f => UInt32.Parse(f[1])).ToList();
        }

        private static UInt32 Item(List<UInt32> list, UInt32 index)
        {
            if (index >= list.Count)
            {
                throw new FTSPRException("No port at index " + index);
            }
            return list[(int)index];
        }

        private static string[] Find(List<string[]> table, UInt32 portNo)
        {
            string[] entry = table.FirstOrDefault(f => f[0] == "virtual" && f[1] == portNo.ToString());
            if (entry == null)
            {
                throw new FTSPRException("COM" + portNo + " is not a virtual port");
            }
            return entry;
        }

        public UInt32 EnumVirtual()
        {
            virtualPorts = Numbers("virtual");
            return (UInt32)virtualPorts.Count;
        }

        public UInt32 EnumPhysical()
        {
            physicalPorts = Numbers("physical");
            return (UInt32)physicalPorts.Count;
        }

        public UInt32 GetVirtual(UInt32 index)
        {
            return Item(virtualPorts, index);
        }

        public UInt32 GetPhysical(UInt32 index)
        {
            return Item(physicalPorts, index);
        }

        public void GetVirtualInfo(UInt32 portNo, ref FTSPRPortInfo info)
        {
            string[] entry = Find(Read(), portNo);
            info.Enabled = entry[2] == "1";
            info.PID = UInt32.Parse(entry[3]);
            info.Opened = info.PID != 0;
            info.Port = new FTSPRPort();
            info.Port.PortNo = portNo;
            foreach (string setting in (entry.Length > 4 ? entry[4] : "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = setting.Split(new[] { '=' }, 2);
                FieldInfo field = typeof(FTSPRPort).GetField(pair[0]);
                field.SetValue(info.Port, field.FieldType.IsEnum ? Enum.Parse(field.FieldType, pair[1]) : Convert.ChangeType(pair[1], field.FieldType));
            }
        }

        public bool IsEnabled()
        {
            return Read().Any(f => f[0] == "driver" && f[1] == "1");
        }

        public void Enable(bool enable)
        {
            List<string[]> table = Read().Where(f => f[0] != "driver").ToList();
            table.Insert(0, new[] { "driver", enable ? "1" : "0" });
            Write(table);
        }

        /// <summary>
        /// Adds or replaces the virtual port with that PortNo, enabled and not open.
        /// </summary>
        public void SetVirtualEx(ref FTSPRPort port)
        {
            FTSPRPort settings = port;
            string text = string.Join(";", typeof(FTSPRPort).GetFields().Select(f => f.Name + "=" + f.GetValue(settings)));
            string[] entry = { "virtual", port.PortNo.ToString(), "1", "0", text };
            List<string[]> table = Read();
            int index = table.FindIndex(f => f[0] == "virtual" && f[1] == entry[1]);
            if (index < 0)
            {
                table.Add(entry);
            }
            else
            {
                table[index] = entry;
            }
            Write(table);
        }

        public void RemovePort(UInt32 portNo)
        {
            List<string[]> table = Read();
            table.Remove(Find(table, portNo));
            Write(table);
        }

        public void Dispose()
        {
        }
    }
}
