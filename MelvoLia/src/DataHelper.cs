/*
 * Defines enumerations for a device's attachment state and a unit's power status.
 */
namespace MelvoLia
{
    public enum DeviceState
    {
        Attached,
        Detached,
        None
    }

    public enum UnitPowerStatus
    {
        Normal,
        USB
    }
}
