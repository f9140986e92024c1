/*
 * Static helpers over the virtual serial port driver: they parse a port number from a display
 * string, list enabled virtual ports, and list numbers with no physical port. Each helper opens
 * its own FTSPRControl and disposes it before returning. Driver errors are logged through MbLogger
 * and end the scan with the results gathered so far, instead of propagating.
 */
namespace _RRC_Manager {
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Windows.Forms;

    using FabulaTech.SPR;

    public class ComPort : IDisposable
    {
        const UInt32 _maxTrials = 100;
        /// <summary>
        /// FindInstalled looks at no more than this many virtual port entries, so enabled ports
        /// past the third entry are not reported.
        /// </summary>
        const UInt32 _numPorts = 3;

        private FTSPRControl _control;

        public enum Com
        {
            COM0
        };

        public enum ComResult
        {
            None,
            Created,
            Success,
            Busy,
            Overlap,
            Failed
        }

        /// <summary>
        /// converts SetComPort, e.g. "My FabulaTech COMPort (COM7)" to 7 and returns it
        /// </summary>
        public static UInt32 ComStringToValue(string comstring)
        {
            // Digits after the first "COM" are taken up to the next non-digit: "Link (COM12) 3"
            // leaves "12) 3", which gives 12. Without "COM", IndexOf gives -1 and the scan starts
            // at index 2, so "AB5" gives 5. With no digit at all, Parse throws, the error is
            // logged and 0 is returned.
            if (comstring == null) throw new ArgumentNullException("comstring");
            if (comstring.Length == 0) return 0;

            string num = "";
            UInt32 comPort = 0;

            try {
                int pos = comstring.IndexOf("COM");
                string sub = comstring.Substring(pos + 3);
                bool found = false;
                foreach (char c in sub) {
                    if (c >= '0' && c <= '9') {
                        found = true;
                        num += c;
                    }
                    else if (found)
                    {
                        break;
                    }
                }

                comPort = UInt32.Parse(num);
            } catch (Exception ex) {
                MbLogger.Send("Illegal COM port value found: " + ex.Message + " '" + comstring + "'", true);
            }

            return comPort;
        }

        public static UInt32[] FindInstalled()
        {
            List<UInt32> comPorts = new List<uint>();

            try {
                using FTSPRControl control = new FTSPRControl();
                UInt32 count = control.EnumVirtual();

                for (UInt32 dev = 0; (dev < count) && (dev < _numPorts); dev++)
                {
                    FTSPRPortInfo pi = new FTSPRPortInfo();
                    UInt32 port = control.GetVirtual(dev);
                    control.GetVirtualInfo(port, ref pi);

                    // Disabled entries are skipped; only enabled port numbers go into the result.
                    if (pi.Enabled) 
                    {
                        comPorts.Add(port);
                    }
                }
            }
            catch (FTSPRException err)
            {
                MbLogger.Send("### ERROR ### ComPort IsComportValid: " + err.ErrorMessage, false);
            }
            catch (BadImageFormatException ex)
            {
                MbLogger.Send("### ERROR ### Running a 32 Bit utility in a 64 Bit environment: " + ex.Message + ex.Source + ex.StackTrace, true);
                // An image format error while loading the driver library returns an empty array. A
                // driver error instead returns the ports collected so far.
                return new UInt32[0];
            }

            UInt32[] ret = new UInt32[comPorts.Count];
            comPorts.CopyTo(ret);

            return ret;
        }

        public static UInt32[] FindFreePhysical()
        {
            UInt32 port;
            List<UInt32> freePorts = new List<uint>();

            try
            {
                // For each candidate from 1 to 255, a fresh control is opened and all physical
                // ports are scanned. Numbers with no match are collected, so the result is in
                // ascending order.
                for (port = 1; port < 256; port++)
                {
                    using FTSPRControl control = new FTSPRControl();
                    UInt32 phys = control.EnumPhysical();
                    bool found = false;
                    for (UInt32 i = 0; i < phys; i++)
                    {
                        if (control.GetPhysical(i) == port)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found == false)
                    {
                        freePorts.Add(port);
                    }
                }
            }
            catch (FTSPRException err)
            {
                MbLogger.Send("### ERROR ### ComPort Create: EnumPhysical " + err.ErrorMessage, true);
            }

            UInt32[] ret = new UInt32[freePorts.Count];
            freePorts.CopyTo(ret);

            return ret;
        }

        public void Dispose()
        {
            // Does nothing when _control is null.
            if (_control != null)
            {
                _control.Dispose();
            }
        }

    }
}
