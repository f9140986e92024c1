/*
 * Fills every setting of one virtual serial port, writes it through a caller-owned FTSPRControl
 * and then enables the driver. Both ComPool paths, updating and creating, go through this method.
 */
using System;

using FabulaTech.SPR;


namespace _RRC_Manager
{
    class FabulaInit {

        /// <summary>
        /// A comPort of 0 means physPort is used as the port number. The port is set to UDP with
        /// fixed reconnect and keep-alive settings of 3000. Errors are logged and rethrown.
        /// </summary>
        public static void CreateOrUpdatePort(FTSPRControl control, UInt32 comPort, UInt32 physPort, UInt16 tcpPort, string remoteAddr)
        {
            FTSPRPort port = new FTSPRPort();

            try
            {
                port.PortNo = comPort == 0 ? physPort : comPort;
                // comPort is reassigned so the log line names the final number. For example,
                // comPort 0 with physPort 5 logs COM5.
                comPort = port.PortNo;
                port.Protocol = FTSPRProtocol.UDP;
                port.RemoteAddress = remoteAddr;
                port.TcpPort = tcpPort;
                port.BitrateEmulation = true;
                port.CacheData = false;
                port.AutoReconnect = true;
                port.ReconnectInterval = 3000;
                port.UseKeepAlive = true;
                port.KeepAliveInterval = 3000;
                port.DropConnectionOnPortClose = true;
                port.AcceptIncommingConnection = true;
                port.UseOpenString = false;
                port.OpenString = "";
                port.UseCloseString = false;
                port.CloseString = "";
                port.Cts = false;
                port.Dcd = false;
                port.Dsr = false;
                port.Ring = false;
                port.FixedBaudRate = false;
                port.BaudRate = 19200;
                port.FixedLineControl = false;
                port.DataBits = FTSPRDataBits.DataBits_8;
                port.Parity = FTSPRParity.Parity_No;
                port.StopBits = FTSPRStopBits.StopBits_1;
                port.FixedFlowControl = false;
                port.FlowControl = FTSPRFlowControl.FlowControl_None;

                // The success message is logged before SetVirtualEx, so it appears even when the
                // write then throws.
                MbLogger.Send("Created/Updated new virtual COM" + comPort, false);

                // The control is not disposed here, because the caller owns it.
                control.SetVirtualEx(ref port);
                control.Enable(true);
            }
            catch (FTSPRException err)
            {
                // port.PortNo names the port whether the failure came from the write or from the
                // enable step.
                MbLogger.Send("Could not create/update COM" + port.PortNo + ": " + err.ErrorMessage, true);
                throw;
            }
        }

    }
}
