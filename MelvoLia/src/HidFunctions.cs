/*
 * Talks to a family of USB HID units that share one vendor ID, through native HidApiDeclarations
 * calls. Nearly every device operation follows one path: openTheHid pauses the event timer and
 * opens the unit by vendor ID and the stored productID, the method writes a 65-byte command report
 * and reads a 64-byte reply whose first byte is a status code, and closeTheHid in a finally block
 * closes the handle and restarts the timer. Longer replies carry a little-endian length in bytes
 * 1-2 and are followed by more 64-byte reports, while setup and firmware uploads are sent as a
 * series of 64-byte chunks. productID starts at 0 and only lookForHids sets it (through FindTheHid
 * or VerifySerialNumber), so one of those runs before the device commands can open the right
 * product. VerifySerialNumber also stores the caller's callbacks and registers the native
 * connection callback that drives attach and detach notifications.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.ComponentModel;

namespace MelvoLia
{
    /// <summary>
    /// All members are static, so the timer, product selection, last connection state and callbacks
    /// are shared by every caller in the process.
    /// </summary>
    public class HIDfunctions
    {
        /// <summary>
        /// Used only by programFirmware to push a status line to the caller before its long wait
        /// for the final acknowledge.
        /// </summary>
        public delegate void SetTextCallback(string text);
        /// <summary>
        /// Called from newUSBDeviceConnectStatus with the new Attached or Detached state and the
        /// unit name found by the latest probe.
        /// </summary>
        public delegate void ConnectionStatusCallback(DeviceState ds, string unitName);
        /// <summary>
        /// Called from newUSBDeviceConnectStatus with the native error code, but only when that
        /// code is non-zero.
        /// </summary>
        public delegate void USBStatusCallback(int Error);
        private delegate int ReadInputReportDelegate(IntPtr device, ref byte data, int length, int milliseconds);

        /// <summary>
        /// Serves both as the timer period in milliseconds and as the read timeout for each
        /// follow-up report in multi-report replies.
        /// </summary>
        private const int timerPeriod = 500;

        /// <summary>
        /// Set by lookForHids to the first supported product found, or 0 when none is present;
        /// openTheHid passes it to hid_open, so a 0 here opens nothing useful.
        /// </summary>
        public static short productID = 0;

        /// <summary>
        /// Name of the unit last found by lookForHids; FindTheHid copies it to its caller, and
        /// newUSBDeviceConnectStatus passes it to the connection callback.
        /// </summary>
        private static string unitName = "Unknown";

        /// <summary>
        /// Vendor ID shared by all four supported products; every enumerate and open call uses it.
        /// </summary>
        private const System.UInt16 MyVendorID = 0x1E3B;

        /// <summary>
        /// Product IDs, probed by lookForHids in the order declared here; when several units are
        /// attached, the first match wins.
        /// </summary>
        private const System.UInt16 MyProductID_RRC       = 0x1258;
        private const System.UInt16 MyProductID_Webswitch = 0x04C0;
        private const System.UInt16 MyProductID_1267      = 0x04F3;
        private const System.UInt16 MyProductID_GSM_Gateway = 0x04EA;

        private const System.UInt16 OutputReportByteLength = 65;    // Don't forget the first byte, which is the report ID (non-zero for devices that don't use numbered reports).
        /// <summary>
        /// Every read asks for 64 bytes, and each caller treats any other count (timeout or error)
        /// as a failed read.
        /// </summary>
        private const System.UInt16 InputReportByteLength = 64;

        /// <summary>
        /// Static delegate handed to native code by hid_register_connectioncallback; keeping it in
        /// a static field stops the garbage collector from reclaiming it while native code may
        /// still call it.
        /// </summary>
        private static HidApiDeclarations.ConnectionStatusCallbackDelegate cscInternal =
            new HidApiDeclarations.ConnectionStatusCallbackDelegate(newUSBDeviceConnectStatus);

        /// <summary>
        /// Caller callbacks, stored by VerifySerialNumber; while csc is null, connection events
        /// neither notify anyone nor update lastDeviceState.
        /// </summary>
        private static ConnectionStatusCallback csc = null;
        private static USBStatusCallback usbStatusCallback = null;

        /// <summary>
        /// None until the first notified event; afterwards it holds the last state reported through
        /// csc, so only real transitions are reported.
        /// </summary>
        private static DeviceState lastDeviceState = DeviceState.None;

        /// <summary>
        /// Created lazily by FindTheHid or openTheHid; paused while a device handle is open and
        /// restarted by closeTheHid.
        /// </summary>
        private static System.Threading.Timer tmr = null;

        //#################################################################################################

        public const int USB_ACK = 6;
        /// <summary>
        /// Status codes compared against byte 0 of a reply: USB_ACK (6) means success, USB_NACK
        /// follows a rejected setup or firmware upload, and USB_CANCEL marks an unsupported
        /// antenna-switch request.
        /// </summary>
        public const int USB_NACK = 15;
        public const int USB_CANCEL = 24;

        /// <summary>
        /// Runs on a thread-pool thread every timerPeriod ms; it only calls into native code, and
        /// the connection callback may be raised from there.
        /// </summary>
        public static void tmrCallback(object state)
        {
            HidApiDeclarations.hid_kick_libusb_events();
        }

        //#################################################################################################

        static HIDfunctions()
        {
            // A static class has no destructor, so process exit is hooked to stop the timer and
            // release the native library.
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(StaticClass_Dtor);
        }

        /// <summary>
        /// Same teardown as Shutdown, run automatically at process exit.
        /// </summary>
        private static void StaticClass_Dtor(object sender, EventArgs e)
        {
            // Change(-1, -1) disables the timer so no tick calls into the library after hid_exit.
            if (tmr != null) tmr.Change(-1, -1);
        
            HidApiDeclarations.hid_exit();
        }

        //#################################################################################################

        private static bool lookForHids()
        {
            // Is one of the supported devices attached to the USB?
            IntPtr enumPtr = HidApiDeclarations.hid_enumerate(MyVendorID, MyProductID_RRC);

            // Only presence matters: a non-null enumeration list means at least one unit with that
            // ID is attached, and the list is freed at once because no field of it is read.
            if (enumPtr != IntPtr.Zero)
            {
                unitName = "RRC";
                productID = (short)MyProductID_RRC;

                HidApiDeclarations.hid_free_enumeration(enumPtr);

                return true;
            }

            enumPtr = HidApiDeclarations.hid_enumerate(MyVendorID, MyProductID_Webswitch);

            if (enumPtr != IntPtr.Zero)
            {
                unitName = "1216H";
                productID = (short)MyProductID_Webswitch;

                HidApiDeclarations.hid_free_enumeration(enumPtr);

                return true;
            }

            enumPtr = HidApiDeclarations.hid_enumerate(MyVendorID, MyProductID_1267);

            if (enumPtr != IntPtr.Zero)
            {
                unitName = "1267";
                productID = (short)MyProductID_1267;

                HidApiDeclarations.hid_free_enumeration(enumPtr);

                return true;
            }

            enumPtr = HidApiDeclarations.hid_enumerate(MyVendorID, MyProductID_GSM_Gateway);

            if (enumPtr != IntPtr.Zero)
            {
                unitName = "1258";
                productID = (short)MyProductID_GSM_Gateway;

                HidApiDeclarations.hid_free_enumeration(enumPtr);

                return true;
            }

            // Reached only when none of the four IDs enumerates, which clears the selection so
            // later opens do not target a stale product.
            unitName = "Unknown";
            productID = 0;

            return false;
        }

        /// <summary>
        /// Native connection callback: turns a found flag and error code into Attached/Detached
        /// transitions. It re-probes with lookForHids rather than trusting found alone, so a
        /// non-supported device being found still counts as disconnected.
        /// </summary>
        private static void newUSBDeviceConnectStatus(int found, int errorCode)
        {
            bool isConnected = false;

            DeviceState deviceState = DeviceState.None;

            // A zero found flag is treated as disconnected without probing, which leaves unitName
            // and productID as they were.
            if (found != 0)
            {
                isConnected = lookForHids();
            }

            // From None any result is reported; afterwards only a change is. Example:
            // lastDeviceState Attached and isConnected true leaves deviceState None, so nothing is
            // sent.
            if (lastDeviceState == DeviceState.None)
            {
                if (isConnected == true) deviceState = DeviceState.Attached;
                else deviceState = DeviceState.Detached;
            }
            else if (lastDeviceState == DeviceState.Detached && isConnected == true)
            {
                deviceState = DeviceState.Attached;
            }
            else if (lastDeviceState == DeviceState.Attached && isConnected == false)
            {
                deviceState = DeviceState.Detached;
            }

            // lastDeviceState is updated only inside this branch, so while no callback is
            // registered the next event is still judged against None.
            if (csc != null && deviceState != DeviceState.None)
            {
                lastDeviceState = deviceState;
                csc(lastDeviceState, unitName);
            }

            // Errors are forwarded independently of whether the connection state changed.
            if (usbStatusCallback != null && errorCode != 0)
            {
                usbStatusCallback(errorCode);
            }
        }

        /// <summary>
        /// Opens the selected product and pauses the timer for the duration of the transaction. On
        /// success the timer stays stopped until closeTheHid; every caller pairs this with
        /// closeTheHid in a finally block, which also restarts the timer after the early hid_init
        /// failure return.
        /// </summary>
        private static IntPtr openTheHid(ref string errMsg)
        {
            try
            {
                errMsg = "";

                if (tmr == null)
                {
                    // First tick after one second, then every timerPeriod ms; when created here it
                    // is running, unlike the paused-on-open path below.
                    tmr = new System.Threading.Timer(tmrCallback, null, 1000, timerPeriod);
                }
                else
                {
                    tmr.Change(-1, -1);   // Stop the timer
                }

                // Initialize the low-level HID library.
                int res = HidApiDeclarations.hid_init();

                // Only -1 is treated as an init failure.
                if (res == -1)
                {
                    return IntPtr.Zero;
                }

                // Open the device using the VID, PID,
                // and optionally the Serial number.
                IntPtr device = HidApiDeclarations.hid_open(MyVendorID, (System.UInt16)productID, IntPtr.Zero);

                // A failed open restarts the timer immediately; errMsg stays empty here, so
                // callers report an open failure with no reason text.
                if (device == IntPtr.Zero)
                {
                    tmr.Change(timerPeriod, timerPeriod);   // start the timer again to detect plug-in or plug-out
                }

                return device;
            }
            catch (Exception ex)
            {
                // The exception message is returned to the caller, whose own message prefixes it.
                errMsg = ex.Message;
                tmr.Change(timerPeriod, timerPeriod);   // Start the timer again to detect plug-in or plug-out
                
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Accepts IntPtr.Zero, so callers can call it unconditionally from finally even when the
        /// open failed.
        /// </summary>
        private static void closeTheHid(IntPtr hid)
        {
            try
            {
                // Any error from hid_close is swallowed so the timer restart in finally still
                // happens.
                if (hid != IntPtr.Zero)
                {
                    HidApiDeclarations.hid_close(hid);
                }
            }
            catch
            {
            }
            finally
            {
                tmr.Change(timerPeriod, timerPeriod);   // Start the timer again to detect plug-in or plug-out
            }
        }

        /// <summary>
        /// Probes for a supported unit, returns its name through unitName, and ensures the timer
        /// exists; it does not open the device. Returns false with an empty errMsg when nothing is
        /// attached.
        /// </summary>
        public static bool FindTheHid(ref string unitName, out string errMsg)
        {
            try
            {
                errMsg = "";
                unitName = "Unknown";
                productID = 0;

                bool isGS = lookForHids();

                // Copies the static field into the ref parameter of the same name; the qualifier
                // is what selects the static one.
                unitName = HIDfunctions.unitName;

                // Only creates the timer when missing; an existing timer is left in whatever state
                // the last open or close put it.
                if (tmr == null)
                {
                    tmr = new System.Threading.Timer(tmrCallback, null, 1000, timerPeriod);
                }

                return isGS;
            }
            catch (Exception ex)
            {
                errMsg = "Find the hid failed, reason: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends command 9 and returns the bytes of the reply up to its first zero, or null. A null
        /// return with msg untouched means the read timed out or the reply held no data.
        /// </summary>
        public static byte[] getTerminalKey(ref string msg)
        {
            IntPtr device = IntPtr.Zero;
            
            try
            {
                string errMsg = "";

                device = openTheHid(ref errMsg);

                if (device == IntPtr.Zero)
                {
                    msg = "Failed opening the device: " + errMsg;
                    return null;
                }

                byte[] inData;
                // Byte 0 is the report ID, left 0; the payload occupies bytes 1-64.
                byte[] outData = new byte[OutputReportByteLength];

                outData[0] = 0;
                outData[1] = 85;
                outData[2] = 170;
                // Bytes 1-2 are the fixed 85,170 lead-in used by every command in this class; byte
                // 3 is the command code and byte 4 its one's complement (9 + 246 = 255), the same
                // pairing getAntennaSwitchInfo computes with ~cmd.
                outData[3] = 9;
                outData[4] = 246;

                // A short write is a failure; hid_write's count includes the report-ID byte, hence
                // the comparison with 65.
                int transferred = HidApiDeclarations.hid_write(device, ref outData[0], OutputReportByteLength);

                if (transferred != OutputReportByteLength)
                {
                    msg = "Failed writing!";
                    return null;
                }

                inData = new byte[InputReportByteLength];
                byte[] received = null;

                // Read back from the device with timeout.
                if (HidApiDeclarations.hid_read_timeout(device, ref inData[0], InputReportByteLength, 2000) == InputReportByteLength)
                {
                    // Any status other than ACK is reported with its numeric value.
                    if (inData[0] != USB_ACK)
                    {
                        msg = "Invalid ACK: " + inData[0];
                        return null;
                    }

                    // Drops the status byte by shifting the report one place left; the last byte
                    // is not cleared, so indices 62 and 63 both hold the original final byte.
                    Buffer.BlockCopy(inData, 1, inData, 0, inData.Length - 1);

                    int s;

                    // Counts bytes up to the first zero; with no zero in the report s reaches 64.
                    // Example: shifted data 'a','b',0 gives s = 2 and a 2-byte result.
                    for (s = 0; s < inData.Length && inData[s] != 0; s++);

                    // An ACK with an empty payload yields null, the same as a read timeout.
                    if (s > 0)
                    {
                        received = new byte[s];
                        Buffer.BlockCopy(inData, 0, received, 0, s);
                    }
                }

                return received;
            }
            catch (System.Exception ex)
            {
                msg = "Get keystroke exception: " + ex.Message;
                return null;
            }
            finally
            {
                closeTheHid(device);
            }
        }

        /// <summary>
        /// Sends command 8 with the key code in byte 9 and returns true only when an ACK arrives in
        /// time. A read timeout returns false with msg unchanged.
        /// </summary>
        public static bool sendTerminalKey(char key, ref string msg)
        {
            IntPtr device = IntPtr.Zero;
            byte[] inData;
            byte[] outData;
            bool status = false;

            try
            {
                string errMsg = "";

                device = openTheHid(ref errMsg);

                if (device == IntPtr.Zero)
                {
                    msg = "Failed opening the device: " + errMsg;
                    return false;
                }

                outData = new byte[OutputReportByteLength];

                outData[0] = 0;
                outData[1] = 85;
                outData[2] = 170;
                outData[3] = 8;
                outData[4] = 247;
                // The char is narrowed to a byte, so only its low 8 bits are sent; a key above 255
                // arrives as a different code.
                outData[9] = (byte)key;

                int transferred = HidApiDeclarations.hid_write(device, ref outData[0], OutputReportByteLength);

                if (transferred != OutputReportByteLength)
                {
                    msg = "Failed writing!";
                    return false;
                }

                inData = new byte[InputReportByteLength];

                // Read back from the device with timeout.
                if (HidApiDeclarations.hid_read_timeout(device, ref inData[0], InputReportByteLength, 2000) == InputReportByteLength)
                {
                    if (inData[0] != USB_ACK)
                    {
                        msg = "Invalid ACK: " + inData[0];
                        return false;
                    }

                    // Reached only after a full 64-byte reply starting with ACK.
                    status = true;
                }

                return status;
            }
            catch (System.Exception ex)
            {
                msg = "Send keystroke exception: " + ex.Message;
                return false;
            }
            finally
            {
                closeTheHid(device);
            }
        }

        /////////////////////////////////////////////////////////////////////
        // Here is our little brain. We get the setup info from the HID
        public static SetupInfo getSetupInfo(ref string msg)
        {
            // Requests the setup block with command 3. The first reply carries the total length
            // and a version field; the data then follows in 64-byte reports read with a short
            // timeout. Returns null on any failure, including an advertised length of zero.
            IntPtr device = IntPtr.Zero;

            try
            {
                string errMsg = "";

                device = openTheHid(ref errMsg);

                if (device == IntPtr.Zero)
                {
                    msg = "Failed opening the device: " + errMsg;
                    return null;
                }

                // Cleared after a successful open, so a later null return with empty msg means a
                // length-0 reply or an incomplete follow-up read.
                msg = string.Empty;

                byte[] inData;

                byte[] outData = new byte[OutputReportByteLength];

                outData[0] = 0;
                outData[1] = 85;
                outData[2] = 170;
                outData[3] = 03;
                outData[4] = 252;

                int transferred = HidApiDeclarations.hid_write(device, ref outData[0], OutputReportByteLength);

                if (transferred != OutputReportByteLength)
                {
                    msg = "Failed writing!";
                    return null;
                }

                inData = new byte[InputReportByteLength];

                // Read back from the device with timeout.
                if (HidApiDeclarations.hid_read_timeout(device, ref inData[0], InputReportByteLength, 2000) != InputReportByteLength)
                {
                    msg = "Failed reading!";
                    return null;
                }

                if (inData[0] != USB_ACK)
                {
                    msg = "Invalid ACK: " + inData[0];
                    return null;
                }

                // Little-endian 16-bit length in bytes 1-2. Example: bytes 0x10, 0x01 give 16 +
                // 256 = 272.
                int len = inData[1] + (inData[2] << 8);

                SetupInfo setupInfo = new SetupInfo();
                // Same value as len, read with BitConverter, which assumes a little-endian host to
                // agree with the manual decode above.
                setupInfo.setupDataLen = BitConverter.ToUInt16(inData, 1);
                // SWversion is sized by SetupInfo; its length decides how many bytes from offset 3
                // are copied.
                Buffer.BlockCopy(inData, 3, setupInfo.SWversion, 0, setupInfo.SWversion.Length);

                bool status = false;

                // Reads whole reports until the advertised length is covered. Example: len 272
                // takes five reads (272, 208, 144, 80, 16, then -48) and ends with status true.
                while (len > 0)
                {
                    if (HidApiDeclarations.hid_read_timeout(device, ref inData[0], InputReportByteLength, timerPeriod) != InputReportByteLength)
                    {
                        break;
                    }

                    // Whole 64-byte reports are appended, so setupData can run past setupDataLen
                    // by up to 63 padding bytes.
                    setupInfo.setupData.AddRange(inData);

                    len -= InputReportByteLength;

                    if (len <= 0)
                    {
                        status = true;
                    }
                }

                // status is set only when the count reaches zero or below, so a timeout mid-stream
                // or a zero length both return null.
                return (status == true) ? setupInfo : null;
            }
            catch (System.Exception e)
            {
                msg = "getSetupInfo exception: " + e.Message;
                return null;
            }
            finally
            {
                closeTheHid(device);
            }
        }

        /// <summary>
        /// Sends command 7 with 1 in byte 9 to enable and 2 to disable; true only on an ACK within
        /// two seconds.
        /// </summary>
        public static bool handleTerminalMode(bool enable, ref string msg)
        {
            IntPtr device = IntPtr.Zero;
            byte[] inData,
                   outData;
            bool status = false;

            try
            {
                string errMsg = "";

                device = openTheHid(ref errMsg);

                if (device == IntPtr.Zero)
                {
                    msg = "Failed opening the device: " + errMsg;
                    return false;
                }

                outData = new byte[OutputReportByteLength];

                outData[0] = 0;
                outData[1] = 85;
                outData[2] = 170;
                outData[3] = 7;
                outData[4] = 248;

                // Only these two values are sent; byte 9 is zero for commands that carry no
                // argument.
                if (enable == true) outData[9] = 1; else outData[9] = 2;

                int transferred = HidApiDeclarations.hid_write(device, ref outData[0], OutputReportByteLength);

                if (transferred != OutputReportByteLength)
                {
                    msg = "Failed writing!";
                    return false;
                }

                inData = new byte[InputReportByteLength];

                // Read back from the device with timeout.
                if (HidApiDeclarations.hid_read_timeout(device, ref inData[0], InputReportByteLength, 2000) == InputReportByteLength)
                {
                    if (inData[0] != USB_ACK)
                    {
                        msg = "Invalid ACK: " + inData[0];
                        return false;
                    }

                    status = true;
                }

                return status;
            }
            catch (System.Exception e)
            {
                msg = "Terminal mode exception: " + e.Message;
                return false;
            }
            finally
            {
                closeTheHid(device);
            }
        }

        ////////////////////////////////////////////////////////////
        // Do we have a switcher, and what does it look like?
        public static SetupInfo getAntennaSwitchInfo(ref string msg, byte cmd)
        {
            // Sends the caller's command code, so one method serves several query commands. Unlike
            // getSetupInfo, a zero length is valid here: the payload is then taken from the first
            // reply itself. status starts true and only a failed follow-up read clears it.
            IntPtr device = IntPtr.Zero;
            byte[] inData, outData;
            bool status = true;

            try
            {
                string errMsg = "";

                device = openTheHid(ref errMsg);

                if (device == IntPtr.Zero)
                {
                    msg = "Failed opening the device: " + errMsg;
                    return null;
                }

                msg = string.Empty;

                outData = new byte[OutputReportByteLength];

                outData[0] = 0;
                outData[1] = 85;
                outData[2] = 170;
                outData[3] = cmd;
                // The complement byte is derived from cmd, so any code the caller passes gets a
                // matching check byte; example cmd 13 gives 242.
                outData[4] = (byte)~cmd;

                int transferred = HidApiDeclarations.hid_write(device, ref outData[0], OutputReportByteLength);

                if (transferred != OutputReportByteLength)
                {
                    msg = "Failed writing!";
                    return null;
                }

                inData = new byte[InputReportByteLength];

                // Read back from the device with timeout.
                if (HidApiDeclarations.hid_read_timeout(device, ref inData[0], InputReportByteLength, 2000) != InputReportByteLength)
                {
                    msg = "Failed reading!";
                    return null;
                }

                // Checked before ACK so the device's refusal gets its own message rather than the
                // generic invalid-status one.
                if (inData[0] == USB_CANCEL)
                {
                    msg = "Unsupported operation!";
                    return null;
                }

                if (inData[0] != USB_ACK)
                {
                    msg = "Invalid ACK: " + inData[0];
                    return null;
                }

                // Same little-endian length as getSetupInfo; it also picks the branch below.
                int len = inData[1] + (inData[2] << 8);

                SetupInfo setupInfo = new SetupInfo();
                setupInfo.setupDataLen = BitConverter.ToUInt16(inData, 1);
                Buffer.BlockCopy(inData, 3, setupInfo.SWversion, 0, setupInfo.SWversion.Length);

                byte[] rdata = new byte[InputReportByteLength];

                // With a length, follow-up reports are appended whole until len is covered; one
                // short read stops the loop and fails the call.
                if (len > 0)
                {
                    while (status && len > 0)
                    {
                        if (HidApiDeclarations.hid_read_timeout(device, ref inData[0], InputReportByteLength, timerPeriod) == InputReportByteLength)
                        {
                            setupInfo.setupData.AddRange(inData);
                            len -= InputReportByteLength;
                        }
                        else
                        {
                            status = false;
                        }
                    }
                }
                else
                {
                    // Without a length, bytes 7-63 of the first reply (57 bytes) go into a 64-byte
                    // buffer, so setupData ends with 7 zero bytes and is always 64 long in this
                    // case.
                    Buffer.BlockCopy(inData, 7, rdata, 0, inData.Length - 7);
                    setupInfo.setupData.AddRange(rdata);
                }

                if (status == false)
                {
                    msg = "Failed reading!";
                }

                // A reply whose length is zero always reaches here with status true.
                return (status == true) ? setupInfo : null;
            }
            catch (System.Exception e)
            {
                msg = "getHiZInfo exception: " + e.Message;
                return null;
            }
            finally
            {
                closeTheHid(device);
            }
        }

        /// <summary>
        /// Sends command 5 (hardware version) or 6 (network info) and returns text through the ref
        /// strings. Most failures return false without setting any message; only a bad status or
        /// exception writes one into inData.
        /// </summary>
        public static bool getHWversionOrNetinfo(ref string inData, ref string inData2, bool netInfo)
        {
            IntPtr device = IntPtr.Zero;

            try
            {
                string errMsg = "";

                device = openTheHid(ref errMsg);

                if (device == IntPtr.Zero)
                {
                    // Returns false with inData untouched, so the caller cannot tell an open
                    // failure from a write or read failure.
                    return false;
                }

                // For GS+RRC devices, the Report ID is not used. 
                // Therfore we need to send 65 bytes into a 64 byte Report.
                byte[] outData = new byte[OutputReportByteLength];

                outData[0] = 0;

                if (netInfo == false)
                {
                    outData[1] = 85;    // Command byte1
                    outData[2] = 170;   // Command byte2
                    outData[3] = 0x5;   // Command code HW
                    outData[4] = 0xFA;  // Command checksum
                }
                else
                {
                    outData[1] = 85;     // Command byte1
                    outData[2] = 170;    // Command byte2
                    outData[3] = 0x6;    // Command code Net info
                    outData[4] = 0xF9;   // Command checksum
                }
                
                if (HidApiDeclarations.hid_write(device, ref outData[0], OutputReportByteLength) != OutputReportByteLength)
                {
                    return false;
                }

                byte[] inData1 = new byte[InputReportByteLength];

                // Read back from the device with timeout.
                if (HidApiDeclarations.hid_read_timeout(device, ref inData1[0], InputReportByteLength, 2000) != InputReportByteLength)
                {
                    return false;
                }
                
                if (inData1[0] != USB_ACK)
                {
                    inData = "Invalid ACK: " + inData1[0];
                    return false;
                }

                int len = inData1[1] + (inData1[2] << 8);

                // Shifts out the status byte; for netInfo the shifted first report is not used,
                // since the loop below overwrites the buffer.
                Buffer.BlockCopy(inData1, 1, inData1, 0, inData1.Length - 1);

                if (netInfo == false)
                {
                    // Decodes the first 62 shifted bytes; zero padding becomes '\0' characters in
                    // the string.
                    inData = Encoding.ASCII.GetString(inData1, 0, inData1.Length - 2);
                    inData2 = inData;
                    
                    // With tab-separated text, field 0 becomes inData and field 2 becomes inData2;
                    // without a tab both hold the whole decoded text.
                    if (inData.Contains("\t"))
                    {
                        string[] s = inData.Split('\t');
                        
                        if (s.Length >= 1)
                        {
                            inData = s[0];
                        }

                        if (s.Length >= 3)
                        {
                            inData2 = s[2];
                        }
                    }
                    
                    return true;
                }

                // Network info follows in len bytes of extra reports. Example: len 100 takes two
                // reads (100, 36, then -28).
                while (len > 0)
                {
                    if (HidApiDeclarations.hid_read_timeout(device, ref inData1[0], InputReportByteLength, timerPeriod) != InputReportByteLength)
                    {
                        break;
                    }

                    // Appends all 64 bytes of each report to whatever inData already held, since
                    // inData is not cleared on this path.
                    inData += Encoding.ASCII.GetString(inData1);

                    len -= InputReportByteLength;        
                }

                // True only when the advertised length was fully read; a length of 0 returns true
                // with no data appended.
                return len <= 0;
            }
            catch (System.Exception e)
            {
                inData = "getHWversionOrNetinfo exception: " + e.Message;
                return false;
            }
            finally
            {
                closeTheHid(device);
            }
        }

        /// <summary>
        /// Asks for Wi-Fi scan entry indx with command 13 and splits the reply into SSID, security,
        /// RSSI and channel. Returns -1 on error with msg set, 0 when the entry is empty or a
        /// follow-up read fails, and 1 when data was read.
        /// </summary>
        public static int scanWiFI(byte indx, ref string msg, ref string ssid, ref string security, ref string rssi, ref int ch)
        {
            IntPtr device = IntPtr.Zero;
            byte[] inData, outData;

            try
            {
                string errMsg = "";

                device = openTheHid(ref errMsg);

                if (device == IntPtr.Zero)
                {
                    msg = "Failed opening the device: " + errMsg;
                    return -1;
                }

                msg = string.Empty;
                ssid = string.Empty;
                security = string.Empty;
                rssi = string.Empty;

                outData = new byte[OutputReportByteLength];

                outData[0] = 0;
                outData[1] = 85;
                outData[2] = 170;
                outData[3] = 13;
                outData[4] = 242;
                outData[9] = indx;        // Index into Wi-Fi scan list

                int transferred = HidApiDeclarations.hid_write(device, ref outData[0], OutputReportByteLength);

                if (transferred != OutputReportByteLength)
                {
                    msg = "Failed writing!";
                    return -1;
                }

                inData = new byte[InputReportByteLength];

                // Read back from the device with timeout.
                if (HidApiDeclarations.hid_read_timeout(device, ref inData[0], InputReportByteLength, 2000) != InputReportByteLength)
                {
                    msg = "Failed reading!";
                    return -1;
                }

                if (inData[0] != USB_ACK)
                {
                    // Codes 16-18 have specific meanings for this command; any other non-ACK byte
                    // is shown as a number.
                    switch (inData[0])
                    {
                        case 16:
                            msg = "Invalid index";
                            break;
                        case 17:
                            msg = "No Wi-Fi card";
                            break;
                        case 18:
                            msg = "Out of memory";
                            break;
                        default:
                            msg = "Invalid ACK: " + inData[0];
                            break;
                    }

                    return -1;
                }

                // org keeps the advertised length because len is counted down while reading; a
                // zero org means the index had no entry.
                int len = inData[1] + (inData[2] << 8);
                int org = len;

                // Capacity is only a hint; whole 64-byte reports are added, so the list may exceed
                // len.
                List<byte> entryData = new List<byte>(len);
                bool bStatus = true;

                while (bStatus && len > 0)
                {
                    if (HidApiDeclarations.hid_read_timeout(device, ref inData[0], InputReportByteLength, timerPeriod) == InputReportByteLength)
                    {
                        entryData.AddRange(inData);
                        len -= InputReportByteLength;
                    }
                    else
                    {
                        bStatus = false;
                    }
                }

                // Parsing is skipped after a failed read, leaving the output strings empty as
                // cleared above.
                if (bStatus && entryData.Count >= 2)
                {
                    string strTmp = Encoding.ASCII.GetString(entryData.ToArray());

                    string[] network;

                    // Fields are tab-separated when any tab is present, otherwise split on '|'.
                    if (strTmp.Contains("\t"))
                    {
                        network = strTmp.Split('\t');
                    }
                    else
                    {
                        network = strTmp.Split('|');
                    }

                    // At least four fields are needed before SSID, security and RSSI are filled;
                    // with fewer the strings stay empty but the method still returns 1.
                    if (network.Length >= 4)
                    {
                        ssid = network[0];
                        security = network[1];
                        rssi = network[2];
                    }

                    // The channel is taken from field 3 only when a fifth field exists; a
                    // non-numeric value throws and the catch turns the call into -1.
                    if (network.Length >= 5)
                    {
                        ch = Convert.ToInt32(network[3]);
                    }
                }

                // Example: org 40 with a full read gives 1; org 0 gives 0, and so does a read
                // timeout even when org was positive.
                return (bStatus == true && org > 0) ? 1 : 0;
            }
            catch (System.Exception e)
            {
                msg = "scanWiFI exception: " + e.Message;
                return -1;
            }
            finally
            {
                closeTheHid(device);
            }
        }

        /// <summary>
        /// Sends command 2 and returns the software version text, four numeric version bytes and
        /// the power source. Failures return false with the reason in inData rather than in a
        /// separate message string.
        /// </summary>
        public static bool getSWversion(ref string inData, ref byte[] version, ref UnitPowerStatus unitPowerStatus)
        {
            IntPtr device = IntPtr.Zero;

            try
            {
                string errMsg = "";

                device = openTheHid(ref errMsg);

                if (device == IntPtr.Zero)
                {
                    inData = "Failed opening the device: " + errMsg;
                    return false;
                }

                inData = string.Empty;
                // Outputs are reset after a successful open, so a false return from later steps
                // leaves version all zero and power status Normal.
                version = new byte[4];
                unitPowerStatus = UnitPowerStatus.Normal;

                // For GS+RRC devices, the Report ID is not used. 
                // Therfore we need to send 65 bytes into a 64 byte Report.
                byte[] outData = new byte[OutputReportByteLength];

                outData[0] = 0;
                outData[1] = 85;     // Command byte1
                outData[2] = 170;    // Command byte2
                outData[3] = 0x2;    // Command code HW
                outData[4] = 0xFD;   // Command checksum
                int transferred;

                // The write and read each get their own catch so the reason text names which step
                // threw.
                try
                {
                    transferred = HidApiDeclarations.hid_write(device, ref outData[0], OutputReportByteLength);

                    if (transferred != OutputReportByteLength)
                    {
                        inData = "Failed writing, error code: " + transferred;
                        return false;
                    }
                }
                catch (System.Exception e)
                {
                    inData = "getSWversion exception, write: " + e.Message; 
                    return false;
                }

                byte[] inData1 = new byte[InputReportByteLength];
                int intRetVal;

                try
                {
                    // This reply is allowed 2500 ms, slightly longer than the 2000 ms used
                    // elsewhere.
                    intRetVal = HidApiDeclarations.hid_read_timeout(device, ref inData1[0], InputReportByteLength, 2500);
                    
                    if (intRetVal != InputReportByteLength)
                    {
                        inData = "Failed reading, error code: " + intRetVal;
                        return false;
                    }
                }
                catch (System.Exception e)
                {
                    inData = "getSWversion exception, read: " + e.Message;
                    return false;
                }
                
                if (inData1[0] != USB_ACK)
                {
                    inData = "Invalid ACK: " + inData1[0];
                    return false;
                }
                
                // Removes the status byte before decoding; the whole 64 bytes, padding included,
                // are then turned into text.
                Buffer.BlockCopy(inData1, 1, inData1, 0, inData1.Length - 1);
                
                inData = Encoding.ASCII.GetString(inData1, 0, inData1.Length);
                
                Regex regEx = new Regex("(\\d\\d\\d).(\\d\\d\\d).(\\d\\d\\d).(\\d\\d\\d)");
                Match m = regEx.Match(inData);

                if (m.Success == true)
                {
                    for (int i = 1; i < m.Groups.Count; i++)
                    {
                        // Each group is 3 digits and may exceed 255; Convert.ToByte then throws
                        // and the outer catch returns false.
                        version[i - 1] = Convert.ToByte(m.Groups[i].Value);
                    }
                }

                // Looks for "|P=" followed by one character: U selects USB power and N Normal; any
                // other character leaves Normal but still trims the text.
                Regex regEx2 = new Regex("\\|P=(.)");
                m = regEx2.Match(inData);

                if (m.Success == true && m.Groups.Count >= 2)
                {
                    if (m.Groups[1].Value == "U")
                    {
                        unitPowerStatus = UnitPowerStatus.USB;
                    }
                    else if (m.Groups[1].Value == "N")
                    {
                        unitPowerStatus = UnitPowerStatus.Normal;
                    }

                    // Cuts at the first '|', which exists because the pattern above matched;
                    // example "1.2|P=U" becomes "1.2".
                    inData = inData.Substring(0, inData.IndexOf("|"));    // SW version string without extra power status info
                }
                
                return true;
            }
            catch (System.Exception e)
            {
                inData = "getSWversion exception: " + e.Message;
                return false;
            }
            finally
            {
                closeTheHid(device);
            }
        }

        /// <summary>
        /// Sends command 13 with the preset number in byte 9 and returns true only on an ACK within
        /// two seconds; a timeout returns false without setting msg.
        /// </summary>
        public static bool setAntennaSwitchPreset(ref string msg, byte preset)
        {
            IntPtr device = IntPtr.Zero;
            byte[] inData, outData;
            bool status = false;

            try
            {
                string errMsg = "";

                device = openTheHid(ref errMsg);

                if (device == IntPtr.Zero)
                {
                    msg = "Failed opening the device: " + errMsg;
                    return false;
                }

                outData = new byte[OutputReportByteLength];

                outData[0] = 0;
                outData[1] = 85;     // Command byte1
                outData[2] = 170;    // Command byte2
                outData[3] = 13;     // Command code
                outData[4] = 242;    // Command checksum
                outData[9] = preset;

                int transferred = HidApiDeclarations.hid_write(device, ref outData[0], OutputReportByteLength);

                if (transferred != OutputReportByteLength)
                {
                    msg = "Failed writing!";
                    return false;
                }

                inData = new byte[InputReportByteLength];

                // Read back from the device with timeout.
                if (HidApiDeclarations.hid_read_timeout(device, ref inData[0], InputReportByteLength, 2000) == InputReportByteLength)
                {
                    if (inData[0] != USB_ACK)
                    {
                        msg = "Invalid ACK: " + inData[0];
                        return false;
                    }

                    status = true;
                }

                return status;
            }
            catch (System.Exception e)
            {
                msg = "setHiZPreset exception: " + e.Message;
                return false;
            }
            finally
            {
                closeTheHid(device);
            }
        }

        /// <summary>
        /// Stamps a CRC into the setup block, streams it in 64-byte chunks and waits up to 15
        /// seconds for the device's verdict. Progress goes to the optional BackgroundWorker. On
        /// ACK, any text following the status byte becomes msg.
        /// </summary>
        public static bool setSetupInfo(SetupInfo setupInfo, ref BackgroundWorker backgroundWorker, ref string msg)
        {
            IntPtr device = IntPtr.Zero;
            byte[] inData, outData;
            bool status = false;
            
            try
            {
                string errMsg = "";
                
                device = openTheHid(ref errMsg);
                
                if (device == IntPtr.Zero)
                {
                    msg = "Failed opening the device: " + errMsg;
                    return false;
                }

                // Preset so that any later early exit that does not set msg still reports a
                // failure.
                msg = "Setup save failed!";

                // The CRC covers the first setupDataLen - 2 bytes, and the result is written into
                // the last two. Example: setupDataLen 512 checksums bytes 0-509 and stores the
                // value at offset 510.
                ushort crc = crc16.calcCRC16(setupInfo.setupData.ToArray(), (ushort)(setupInfo.setupDataLen - 2));

                // The CRC is passed as its decimal string; SetUInt16 decides how that text becomes
                // the stored value.
                SetupInfo.SetUInt16(ref setupInfo, setupInfo.setupDataLen - 2, crc.ToString());
                
                outData = new byte[OutputReportByteLength];
                outData[0] = 0;

                // GetSetup builds the byte stream to send; the loop below copies 64 bytes at a
                // time, so it relies on a length that is a multiple of 64 or the last copy throws.
                byte[] setupBytes = SetupInfo.GetSetup((short)OutputReportByteLength, setupInfo);
                status = true;

                int len = setupBytes.Length;
                int idx = 0;

                if (backgroundWorker != null) backgroundWorker.ReportProgress(0);

                // Stops after the first failed write. Example: 640 bytes make ten writes, with idx
                // reaching 640 and len reaching 0.
                while (len > 0 & status)
                {
                    // Fills bytes 1-64 of the report; byte 0 stays the zero report ID.
                    Buffer.BlockCopy(setupBytes, idx, outData, 1, 64);
                    idx += 64;

                    if (HidApiDeclarations.hid_write(device, ref outData[0], OutputReportByteLength) != OutputReportByteLength)
                    {
                        status = false;
                    }

                    len -= 64;

                    // Example: after the first chunk of 640 bytes, 64 * 100 / 640 reports 10
                    // percent.
                    if (backgroundWorker != null) backgroundWorker.ReportProgress(idx * 100 / setupBytes.Length);

                    // Yields the rest of the time slice between chunks without a real delay.
                    Thread.Sleep(0);
                }

                if (status == false)
                {
                    msg = "Write failed!";
                    return false;
                }

                inData = new byte[InputReportByteLength];

                // A long timeout because the device answers only after processing the whole
                // upload.
                if (HidApiDeclarations.hid_read_timeout(device, ref inData[0], InputReportByteLength, 15000) != InputReportByteLength)
                {
                    // Device is busy
                    msg = "Failed getting acknowledge from the device!";
                    return false;
                }

                // NACK means the device rejected the uploaded content, as opposed to a transfer
                // problem.
                if (inData[0] == USB_NACK)
                {
                    msg = "Setup save failed! (Invalid file content)";
                    return false;
                }

                if (inData[0] != USB_ACK)
                {
                    msg = "Invalid ACK: " + inData[0];
                    return false;
                }

                // After the status byte is dropped, a non-zero first byte means the device sent
                // text; all 64 bytes are decoded, padding included.
                Buffer.BlockCopy(inData, 1, inData, 0, inData.Length - 1);

                if (inData[0] != 0)
                {
                    msg = Encoding.ASCII.GetString(inData);
                }
                else
                {
                    msg = "";
                }

                return status;
            }
            catch (System.Exception e)
            {
                msg = "Setup save exception: " + e.Message;
                return false;
            }
            finally
            {
                closeTheHid(device);
            }
        }

        /// <summary>
        /// Converts the raw image with GetFirmware, streams it in 64-byte chunks with retries, then
        /// waits up to 16 seconds for ACK or NACK. Progress is reported only when the whole
        /// percentage changes.
        /// </summary>
        public static bool programFirmware(ref BackgroundWorker backgroundWorker, byte[] rawFirmWare, ref string msg, SetTextCallback callBack)
        {
            IntPtr device = IntPtr.Zero;
            byte[] inData, outData;
            bool status = false;
            
            try
            {
                string errMsg = "";

                device = openTheHid(ref errMsg);
                
                if (device == IntPtr.Zero)
                {
                    msg = "Failed opening the device: " + errMsg;
                    return false;
                }

                msg = "Program update failed!";

                outData = new byte[OutputReportByteLength];
                outData[0] = 0;

                bool bootLoader = false;
                // GetFirmware may set msg and returns null to reject the image; bootLoader is
                // filled but not used further in this method.
                byte[] firmwareBytes = SetupInfo.GetFirmware((short)OutputReportByteLength, rawFirmWare, ref bootLoader, ref msg);

                // A null image ends the call with whatever message GetFirmware left.
                if (firmwareBytes == null)
                {
                    return false;
                }

                status = true;

                int len = firmwareBytes.Length;
                int idx = 0;
                int intRetVal = -100;

                if (backgroundWorker != null)
                {
                    backgroundWorker.ReportProgress(0);
                }

                int progressPrev = 0;
                int progress;
                
                while (len > 0 & status)
                {
                    Buffer.BlockCopy(firmwareBytes, idx, outData, 1, 64);
                    idx += 64;

                    {
                        int cnt = 0;

                        // Each chunk is retried until one write succeeds or a 21st attempt fails
                        // (cnt is checked before it is incremented, from 0 through 20).
                        while (true)
                        {
                            intRetVal = HidApiDeclarations.hid_write(device, ref outData[0], OutputReportByteLength);

                            if (intRetVal == OutputReportByteLength) break;

                            if (cnt++ >= 20) break;
                        }

                        if (intRetVal != OutputReportByteLength)
                        {
                            status = false;
                        }
                    }

                    len -= 64;

                    // Example: a 64000-byte image reports 0 percent after the first chunk (6400 /
                    // 64000) and 1 percent after the 10th.
                    progress = idx * 100 / firmwareBytes.Length;

                    if (progressPrev != progress)
                    {
                        progressPrev = progress;

                        if (backgroundWorker != null)
                        {
                            backgroundWorker.ReportProgress(progressPrev);
                        }
                    }
                    
                    // Yields between chunks; the retries above run with no delay between attempts.
                    Thread.Sleep(0);
                }

                if (status == false)
                {
                    msg = "Write failed: " + intRetVal;
                    return false;
                }

                {
                    if (callBack != null)
                    {
                        callBack("Waiting for acknowledge up to 16 seconds...");
                    }

                    inData = new byte[InputReportByteLength];

                    // intRetVal from the last write is kept only for the failure message; this
                    // read uses a fresh buffer and a 16-second timeout.
                    if (HidApiDeclarations.hid_read_timeout(device, ref inData[0], InputReportByteLength, 16000) != InputReportByteLength)
                    {
                        // Device is busy
                        msg = "Failed getting acknowledge from the device!";
                        return false;
                    }

                    if (inData[0] == USB_NACK)
                    {
                        msg = "Program update failed! (Invalid file content)";
                        return false;
                    }

                    if (inData[0] != USB_ACK)
                    {
                        msg = "Invalid ACK: " + inData[0];
                        return false;
                    }

                    Buffer.BlockCopy(inData, 1, inData, 0, inData.Length - 1);

                    if (inData[0] != 0)
                    {
                        msg = Encoding.ASCII.GetString(inData);
                    }
                    else
                    {
                        msg = "";
                    }
                }

                return status;
            }
            catch (System.Exception e)
            {
                msg = "Program update exception: " + e.Message;
                return false;
            }
            finally
            {
                closeTheHid(device);
            }
        }

        /// <summary>
        /// Loads the whole file into memory and hands it to the byte-array overload; file errors
        /// are reported with their own prefix.
        /// </summary>
        public static bool programFirmware(ref BackgroundWorker backgroundWorker, string FilePath, ref string msg, SetTextCallback callBack)
        {
            FileStream fileStream = null;
            BinaryReader binaryReader = null;
            
            try
            {
                fileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
                binaryReader = new BinaryReader(fileStream);

                // fileStream.Length is cast to int, so the image is read in a single call.
                byte[] rawFirmWare = binaryReader.ReadBytes((int)fileStream.Length);

				return programFirmware(ref backgroundWorker, rawFirmWare, ref msg, callBack);
            }
            catch (System.Exception ex)
            {
                msg = "programFirmware Exception: " + ex.Message;
                return false;
            }
            finally
            {
                if (binaryReader != null) binaryReader.Close();
                
                if (fileStream != null) fileStream.Close();
            }
        }

        /// <summary>
        /// Stops the timer and releases the native library; any exception is swallowed.
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                tmr.Change(-1, -1);
                HidApiDeclarations.hid_exit();
            }
            catch { }
        }

        /// <summary>
        /// Reads the profile block with command 11 for "RRC" or 14 for "1216H", using the same
        /// length-then-chunks format as getSetupInfo. Other unit names return null with an empty
        /// msg.
        /// </summary>
        public static SetupInfo getProfileInfo(ref string msg, string unitName)
        {
            IntPtr device = IntPtr.Zero;

            try
            {
                string errMsg = "";

                device = openTheHid(ref errMsg);

                if (device == IntPtr.Zero)
                {
                    msg = "Failed opening the device: " + errMsg;
                    return null;
                }

                msg = string.Empty;

                // This check comes after the open; the handle is still released by the finally
                // block.
                if (unitName != "RRC" && unitName != "1216H")
                {
                    return null;
                }

                byte[] inData;

                byte[] outData = new byte[OutputReportByteLength];

                outData[0] = 0;
                outData[1] = 85;
                outData[2] = 170;

                // The unit name, not productID, picks the command code.
                if (unitName == "RRC")
                {
                    outData[3] = 11;
                    outData[4] = 244;
                }
                else
                {
                    outData[3] = 14;
                    outData[4] = 241;
                }

                int transferred = HidApiDeclarations.hid_write(device, ref outData[0], OutputReportByteLength);

                if (transferred != OutputReportByteLength)
                {
                    msg = "Failed writing!";
                    return null;
                }

                inData = new byte[InputReportByteLength];

                // Read back from the device with timeout.
                if (HidApiDeclarations.hid_read_timeout(device, ref inData[0], InputReportByteLength, 2000) != InputReportByteLength)
                {
                    msg = "Failed reading!";
                    return null;
                }

                if (inData[0] != USB_ACK)
                {
                    msg = "Invalid ACK: " + inData[0];
                    return null;
                }

                int len = inData[1] + (inData[2] << 8);

                SetupInfo setupInfo = new SetupInfo();
                setupInfo.setupDataLen = BitConverter.ToUInt16(inData, 1);
                Buffer.BlockCopy(inData, 3, setupInfo.SWversion, 0, setupInfo.SWversion.Length);

                bool status = false;

                while (len > 0)
                {
                    if (HidApiDeclarations.hid_read_timeout(device, ref inData[0], InputReportByteLength, timerPeriod) != InputReportByteLength)
                    {
                        break;
                    }

                    setupInfo.setupData.AddRange(inData);

                    len -= InputReportByteLength;

                    if (len <= 0)
                    {
                        status = true;
                    }
                }

                return (status == true) ? setupInfo : null;
            }
            catch (System.Exception e)
            {
                msg = "getProfileInfo exception: " + e.Message;
                return null;
            }
            finally
            {
                closeTheHid(device);
            }
        }

        /// <summary>
        /// Sends command 10 to restore default settings; true only when an ACK arrives within two
        /// seconds, and a timeout returns false without setting msg.
        /// </summary>
        public static bool orderDefaultSettings(ref string msg)
        {
            IntPtr device = IntPtr.Zero;
            byte[] inData, outData;
            bool status = false;

            try
            {
                string errMsg = "";

                device = openTheHid(ref errMsg);

                if (device == IntPtr.Zero)
                {
                    msg = "Failed opening the device: " + errMsg;
                    return false;
                }

                outData = new byte[OutputReportByteLength];

                outData[0] = 0;
                outData[1] = 85;
                outData[2] = 170;
                outData[3] = 10;
                outData[4] = 245;

                int transferred = HidApiDeclarations.hid_write(device, ref outData[0], OutputReportByteLength);

                if (transferred != OutputReportByteLength)
                {
                    msg = "Failed writing!";
                    return false;
                }

                inData = new byte[InputReportByteLength];

                // Read back from the device with timeout.
                if (HidApiDeclarations.hid_read_timeout(device, ref inData[0], InputReportByteLength, 2000) == InputReportByteLength)
                {
                    if (inData[0] != USB_ACK)
                    {
                        msg = "Invalid ACK: " + inData[0];
                        return false;
                    }

                    status = true;
                }

                return status;
            }
            catch (System.Exception e)
            {
                msg = "Set defaults exception: " + e.Message;
                return false;
            }
            finally
            {
                closeTheHid(device);
            }
        }

        /// <summary>
        /// Selects a profile with command 12 for "RRC" or 15 for "1216H"; other units return false
        /// without opening the device or setting msg.
        /// </summary>
        public static bool setCurrentProfile(int profile, ref string msg, string unitName)
        {
            IntPtr device = IntPtr.Zero;
            byte[] inData, outData;
            bool status = false;

            try 
            {
                if (unitName != "RRC" && unitName != "1216H")
                {
                    return false;
                }

                string errMsg = "";

                device = openTheHid(ref errMsg);

                if (device == IntPtr.Zero)
                {
                    msg = "Failed opening the device: " + errMsg;
                    return false;
                }

                outData = new byte[OutputReportByteLength];

                outData[0] = 0;
                outData[1] = 85;
                outData[2] = 170;

                if (unitName == "RRC")
                {
                    outData[3] = 12;
                    outData[4] = 243;
                }
                else
                {
                    outData[3] = 15;
                    outData[4] = 240;
                }

                // Only the low 8 bits of profile are sent.
                outData[9] = (byte)profile;

                int transferred = HidApiDeclarations.hid_write(device, ref outData[0], OutputReportByteLength);

                if (transferred != OutputReportByteLength)
                {
                    msg = "Failed writing!";
                    return false;
                }

                inData = new byte[InputReportByteLength];

                // Read back from the device with timeout.
                if (HidApiDeclarations.hid_read_timeout(device, ref inData[0], InputReportByteLength, 2000) == InputReportByteLength)
                {
                    if (inData[0] != USB_ACK)
                    {
                        msg = "Invalid ACK: " + inData[0];
                        return false;
                    }

                    status = true;
                }

                return status;
            }
            catch (System.Exception e)
            {
                msg = "Profile change exception: " + e.Message;
                return false;
            }
            finally
            {
                closeTheHid(device);
            }
        }

        /// <summary>
        /// Stores the caller's callbacks, registers the native connection callback, then compares
        /// the USB serial number string with the serial held in bytes 4-7 of the setup block.
        /// Serials starting with 1258 or 1216 must match; any other prefix passes unchecked.
        /// Returns false with a message on mismatch or error.
        /// </summary>
        public static bool VerifySerialNumber(ref string msg, ConnectionStatusCallback csc, USBStatusCallback usbStatusCallback)
        {
            int i;
            IntPtr device = IntPtr.Zero;
            string errMsg = "";

            // Stored before any probing so connection events raised after registration already
            // reach the caller.
            HIDfunctions.csc = csc;
            HIDfunctions.usbStatusCallback = usbStatusCallback;

            // Also sets productID and unitName for the opens that follow; when nothing is found
            // the native callback is never registered.
            if (!lookForHids())
            {
                msg = "lookForHids()";
                    return false;
            }
            
            // Registration happens on every call that finds a unit, each time with the same static
            // delegate.
            HidApiDeclarations.hid_register_connectioncallback(cscInternal);
            
            try
            {
                SetupInfo setupInfo;

                // getSetupInfo opens and closes the device itself, so the handle below is a
                // second, separate open. A null result makes the setupData access below throw,
                // which the catch reports.
                setupInfo = getSetupInfo(ref msg);

                device = openTheHid(ref errMsg);

                if (device == IntPtr.Zero)
                {
                    msg = "Failed opening the device: " + errMsg;
                    return false;
                }

                char[] serialS = new char[130];

                // The buffer holds 130 chars and the call is given half that length.
                int errorCode = HidApiDeclarations.hid_get_serial_number_string(device, serialS, serialS.Length / 2);

                if (errorCode != 0)
                {
                    msg = "hid_get_serial_number: " + errorCode;
                    return false;
                }

                char[] serialS2 = new char[65];

                bool even = false;
                int idx = 0;

                // Keeps only the elements at even indices and stops at the first zero among them.
                // Example: '1',0,'2',0,'5',0,'8',0,0 gives "1258" with idx 4.
                for (int s = 0; s < serialS.Length; s++)
                {
                    if (even == false)
                    {
                        serialS2[idx] = serialS[s];
                        even = true;

                        if (serialS[s] == 0)
                        {
                            break;
                        }

                        idx++;
                    }
                    else
                    {
                        even = false;
                    }
                }

                // Trimmed copy of the idx collected characters; fewer than four makes the prefix
                // test below throw and the call fail.
                char[] serialS3 = new char[idx];

                for (int s = 0; s < idx; s++)
                {
                    serialS3[s] = serialS2[s];
                }

                i = 0;

                byte[] setupSerial = new byte[4];
                
                // Serial bytes are taken from setupData offsets 4-7.
                for (int b = 4;b < 8;b++)
                {
                    setupSerial[i++] = setupInfo.setupData[b];
                }

                // Little-endian assembly; example bytes 0x39, 0x30, 0x00, 0x00 give 0x3039 =
                // 12345.
                uint setupSerial32 = (uint)((setupSerial[3] << 24) | (setupSerial[2] << 16) | (setupSerial[1] << 8) | setupSerial[0]);

                // Only serials whose first four characters are 1258 or 1216 are compared with the
                // setup block.
                if ((serialS3[0] == '1' && serialS3[1] == '2' && serialS3[2] == '5' && serialS3[3] == '8') ||
                    (serialS3[0] == '1' && serialS3[1] == '2' && serialS3[2] == '1' && serialS3[3] == '6'))
                {
                    i = 0;
                    bool first = false;
                    char[] snS = new char[10];

                    // Skips the four prefix characters and any leading '0's, so "12580012345678"
                    // yields "12345678". This matches the decimal ToString form of setupSerial32,
                    // which never has leading zeros. snS holds 10 chars, so a serial with more
                    // than 10 digits after the prefix throws IndexOutOfRange.
                    for (int s = 4; s < idx; s++)
                    {
                        if (first == false)
                        {
                            if (serialS3[s] == '0') continue;
                            first = true;
                        }
                        
                        snS[i++] = serialS3[s];
                    }

                    char[] sn = new char[i];
                    
                    for (int s = 0; s < i; s++)
                    {
                        sn[s] = snS[s];
                    }

                    string sn2 = "";

                    string setupSerial32S = setupSerial32.ToString();

                    for (int s = 0; s < i; s++)
                    {
                        sn2 = sn2 + sn[s];
                    }

                    // When both sides equal 12345678 the method still reports failure, marking the
                    // pair with ">>>" and "<<<".
                    if (setupSerial32S.Equals("12345678") && sn2.Equals("12345678") == true)
                    {
                        msg = msg + ">>> " + setupSerial32S + " == " + sn2 + " <<<";
                        return false;
                    }
                    else if (setupSerial32S.Equals(sn2) == false)
                    {
                        msg = msg + setupSerial32S + " != " + sn2;
                        return false;
                    }

                    msg = msg + setupSerial32S + " == " + sn2;
                    return true;
                }

                // Serials with another prefix are accepted without comparison.
                return true; //Nothing to check
            }
            catch (System.Exception e)
            {
                msg = "exception: " + e.Message;
                return false;
            }
            finally
            {
                closeTheHid(device);
            }
        }
    }
}
