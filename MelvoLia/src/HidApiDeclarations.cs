using System;
using System.Runtime.InteropServices;

namespace MelvoLia
{
    /// <summary>
    /// This class is not mean to use directly
    /// </summary>
    internal sealed class HidApiDeclarations
    {
        /// <summary>
        /// StdCall must match the native side that invokes the callback; keep a reference to the
        /// delegate while it is registered, or the collector can free it under native code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ConnectionStatusCallbackDelegate(
         int connStatus, int errorCode);

        #region External Dll Function Member - HidApi.Dll
        /// <summary>
        /// Perform any initialization HidApi may require.
        /// </summary>
        /// <returns></returns>
        [DllImport("hidapi", EntryPoint = "hid_init")]
        public static extern int hid_init();

        /// <summary>
        /// The path name can be determined by enumerating the devices using
        /// hid_enumerate(), or a platform - specific path name can be used
        /// (eg : /dev/hiddev0).
        /// </summary>
        [DllImport("hidapi", EntryPoint = "hid_open")]
        public static extern IntPtr hid_open(ushort vendor_id, ushort product_id, IntPtr serial_number);

        /// <summary>
        /// Releases the library's static state; handles opened before it should already be closed
        /// with hid_close.
        /// </summary>
        [DllImport("hidapi", EntryPoint = "hid_exit")]
        public static extern int hid_exit();

        /// <summary>
        /// Data to be sent in the report.
        /// </summary>
        /// <param name="dev"> A device handle returned from hid_open().</param>
        /// <param name="data"></param>
        /// <param name="length"> The first byte of data[] must contain the Report ID.For
        /// devices which only support a single report,this must be set to 0x0.
        /// The remaining length bytes contain the report data.Since theReport ID
        /// is a part of the data packet,length must be same as the Output
        /// Report length += 1.
        /// </param>
        /// <returns>
        /// This function returns the actual number of bytes written and -1 on
        /// error.
        /// </returns>
        [DllImport("hidapi", EntryPoint = "hid_write")]
        public static extern int hid_write(IntPtr device, ref byte
        data, int length);

        /// <summary>
        /// Input reports are returned to the host through the 'INTERRUPT IN'
        /// endpoint. The first byte will contain the Report number if the device
        /// uses numbered reports.
        /// </summary>
        /// <param name="dev"> A device handle returned from hid_open().</param>
        /// <param name="data"></param>
        /// <param name="length"></param>
        /// <param name="milliseconds"> timeout in milliseconds or -1 for blockingwait.</param>
        /// <returns>
        /// This function returns the actual number of bytes read and -1 on
        /// error.If no
        /// packet was available to be read within the timeout period, this
        /// function
        /// returns 0.
        /// </returns>
        [DllImport("hidapi", EntryPoint = "hid_read_timeout")]
        public static extern int hid_read_timeout(IntPtr device, ref byte data, int length, int milliseconds);

        /// <summary>
        /// The handle is invalid after this call and must not be passed to any other function here.
        /// </summary>
        [DllImport("hidapi", EntryPoint = "hid_close")]
        public static extern void hid_close(IntPtr device);

        /// <summary>
        /// Returns the head of a native linked list, or zero when nothing matches; zero for both
        /// ids matches any device.
        /// </summary>
        [DllImport("hidapi", EntryPoint = "hid_enumerate")]
        public static extern IntPtr hid_enumerate(ushort vendor_id, ushort product_id);

        /// <summary>
        /// Pass the exact pointer hid_enumerate returned, once, after the list is no longer read.
        /// </summary>
        [DllImport("hidapi", EntryPoint = "hid_free_enumeration")]
        public static extern void hid_free_enumeration(IntPtr devs);

        /// <summary>
        /// Native code keeps this delegate, so the caller must hold it alive for as long as it
        /// stays registered.
        /// </summary>
        [DllImport("hidapi", EntryPoint = "hid_register_connectioncallback")]
        public static extern void hid_register_connectioncallback(ConnectionStatusCallbackDelegate status);

        /// <summary>
        /// Entry point taken from the native library as named; its effect is defined there, not
        /// here.
        /// </summary>
        [DllImport("hidapi", EntryPoint = "hid_kick_libusb_events")]
        public static extern void hid_kick_libusb_events();

        /// <summary>
        /// maxLen counts wide characters. Marshalled as ANSI, each char of the buffer takes one byte
        /// of them, so the buffer must hold 2 * maxLen chars.
        /// </summary>
        [DllImport("hidapi", EntryPoint = "hid_get_serial_number_string")]
        public static extern int hid_get_serial_number_string(IntPtr device, [Out] char[] str, int maxLen);
        #endregion //External Dll Function Member - HidApi.Dll
    }
}
