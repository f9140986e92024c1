/*
 * Declares two enums, unit power status and device state, numbered from zero.
 */
using System.IO.Ports;
using System.Management;
using System.Windows.Forms;

namespace _RRC_Manager
{
    public enum UnitPowerStatus
    {
        Normal,
        USB
    }

    public enum DeviceState
    {
        /// <summary>
        /// Attached is zero, so an unset DeviceState reads as Attached, not None.
        /// </summary>
        Attached,
        Detached,
        None
    }
}
