/*
 * Sets up a virtual COM port for a remote address and TCP port and returns its number, or 0 when
 * nothing usable was set up. The port text is parsed by ComPort.ComStringToValue. If that number
 * is among the enabled ports from ComPort.FindInstalled, the existing port is checked for an
 * owning process, the driver is enabled if needed, and the port is rewritten through
 * VSPs.getVSPinfo and FabulaInit.CreateOrUpdatePort. Otherwise a licence count check runs and a
 * new port is created on the requested or lowest free number.
 */
using System;
using FabulaTech.SPR;
using System.Diagnostics;


namespace _RRC_Manager
{
    class ComPool
    {
        public static UInt32 RequestOrUpdate(string comPortTxt, string remoteAddr, UInt32 tcpPort, bool silent = false)
        {
            using FTSPRControl control = new FTSPRControl();
            UInt32 comPort = 0;

            // Empty text gives 0 at once, before any driver query.
            if (comPortTxt.Length == 0) {
                return 0;
            } else {
                comPort = ComPort.ComStringToValue(comPortTxt);
                UInt32[] installed = ComPort.FindInstalled();
                // The loop does not run when comPort is 0 (text with no digits), so such a request
                // falls through to creating a port on a free number.
                for (UInt32 i = 0; (comPort != 0) && (i < installed.Length); i++)
                {
                    if (installed[i] == comPort && comPort != 0)
                    {
                        //port is already in use
                        FTSPRPortInfo pi = new FTSPRPortInfo();
                        control.GetVirtualInfo(installed[i], ref pi);
                        if (pi.Opened)
                        {
                            UInt32 result = 1;
                            try
                            {
                                // GetProcessById throws when no process has that PID. The catch
                                // then removes the port and returns 1, or returns 0 if the removal
                                // also throws.
                                var process = Process.GetProcessById((int)pi.PID);
                                if (process != null)
                                {
                                    InfoBox.Show(InfoBox.MessageType.Warning, "COM" + comPort + " is already used by " + process.ProcessName);
                                }
                                else
                                {
                                    InfoBox.Show(InfoBox.MessageType.Warning, "COM" + comPort + " is already used by another application");
                                }
                                result = 0;
                            }
                            catch (Exception ex)
                            {
                                MbLogger.Send("Requesting COM" + installed[i] + ": " + ex.Message, true);

                                try
                                {
                                    control.RemovePort(installed[i]);
                                }
                                catch (Exception ex1)
                                {
                                    MbLogger.Send("Unabled to recreate COM" + installed[i] + ": " + ex1.Message, true);
                                    result = 0;
                                }
                            }
                            return result;
                        }

                        // An opened port has already returned above, so the port here is idle. The
                        // driver is enabled before the port is rewritten, and a failed enable
                        // gives 0.
                        if (control.IsEnabled() == false)
                        {
                            try
                            {
                                control.Enable(true);
                            }
                            catch (FTSPRException err)
                            {
                                MbLogger.Send("COM" + comPort + "  is disabled. Can't use it: " + err.Message, true);
                                return 0;
                            }
                        }

                        if (comPort == ComPort.ComStringToValue(comPortTxt))
                        {
                            FTSPRPortInfo portInfo = new FTSPRPortInfo();
                            // Reads back the existing port's settings. When found, the port is
                            // rewritten with physPort 0 so that CreateOrUpdatePort keeps comPort
                            // as its number.
                            FTSPRPort port = VSPs.getVSPinfo(comPort, ref portInfo);

                            if (port != null)
                            {
                                port.RemoteAddress = remoteAddr;
                                // The cast keeps the low 16 bits, so a tcpPort of 70000 becomes
                                // 4464.
                                port.TcpPort = (UInt16)tcpPort;
                                try
                                {
                                    FabulaInit.CreateOrUpdatePort(control, comPort, 0, (UInt16)tcpPort, remoteAddr);
                                }
                                catch (FTSPRException)
                                {
                                    return 0;
                                }
                            }

                            // The number is returned even when getVSPinfo found no entry and
                            // nothing was rewritten.
                            return comPort;
                        }
                        return 0;
                    }
                }
            }

            // Port not installed -> Create

            try
            {
                // Compares the count of virtual ports with the licensed count. Past that limit, an
                // error box is shown and 0 is returned.
                if (control.EnumVirtual() > control.NumberOfPorts)
                {
                    InfoBox.Show(InfoBox.MessageType.Error, "Can't install port " + comPort + " as all licenced ports are already in use");
                    return 0;
                }
            }
            catch (FTSPRException err)
            {
                MbLogger.Send("Can't install port " + comPort + ": " + err.ErrorMessage, true);
                return 0;
            }

            try
            {
                UInt32 port;
                UInt32 phys = control.EnumPhysical();

                // Finds the lowest number from 1 to 255 used by neither a physical nor a virtual
                // port. With physical ports 1 and 2 and virtual port 3, it stops at 4. If every
                // number is taken, port ends at 256.
                for (port = 1; port < 256; port++)
                {
                    bool found = false;
                    for (UInt32 i = 0; (found == false) && (i < phys); )
                    {
                        found = control.GetPhysical(i) == port;
                        i++;
                    }
                    if (found == false)
                    {
                        UInt32 virt = control.EnumVirtual();
                        found = false;
                        for (UInt32 i = 0; (found == false) && (i < virt); )
                        {
                            if (control.GetVirtual(i) == port)
                            {
                                found = true;
                            }
                            i++;
                        }
                    }
                    if (found == false)
                    {
                        break;
                    }
                }

                // A comPort of 0, from text without a number, takes the free number found above.
                comPort = comPort == 0 ? port : comPort;
                // CreateOrUpdatePort logs its own failure and rethrows, so a failed create is
                // logged twice and gives 0.
                FabulaInit.CreateOrUpdatePort(control, comPort, port, (UInt16)tcpPort, remoteAddr);
            }
            catch (FTSPRException err)
            {
                MbLogger.Send("Failed to create COM" + comPort + ": " + err.ErrorMessage, true);
                return 0;
            }

            return comPort;
        }
    }

}
