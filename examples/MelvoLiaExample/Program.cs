/*
 * Walks one unit through HIDfunctions in order. FindTheHid must succeed first, because the later
 * calls act on the unit it found. The reads report through their ref arguments. getSetupInfo gives
 * null with the reason in msg. parseProfileData returns the profile names and sets the selected
 * profile as a 1-based number.
 */
using System;
using MelvoLia;

/// <summary>
/// Does a caller's part: finds the unit, checks its serial number, reads its SW version and its
/// setup, and prints the profiles in it.
/// </summary>
class Program
{
    static void Main()
    {
        string unitName = "";
        string errMsg;
        string msg = "";

        if (!HIDfunctions.FindTheHid(ref unitName, out errMsg))
        {
            Console.WriteLine("No unit found " + errMsg);
            return;
        }
        Console.WriteLine("Unit: " + unitName);

        bool valid = HIDfunctions.VerifySerialNumber(ref msg, null, null);
        Console.WriteLine("Serial number " + (valid ? "valid: " : "invalid: ") + msg);

        string sw = "";
        byte[] version = null;
        UnitPowerStatus power = UnitPowerStatus.Normal;
        HIDfunctions.getSWversion(ref sw, ref version, ref power);
        Console.WriteLine("SW version: " + sw + ", power: " + power);

        SetupInfo setup = HIDfunctions.getSetupInfo(ref msg);
        if (setup == null)
        {
            Console.WriteLine("No setup: " + msg);
            return;
        }
        Console.WriteLine("Setup: " + setup.setupDataLen + " bytes, CRC " + (setup.isCrcValid() ? "valid" : "invalid"));

        int selected = 0;
        string[] profiles = setup.parseProfileData(ref selected);
        // Profile i is selected when selected equals i + 1. A null entry prints as an empty name,
        // and a null array prints no profiles.
        for (int i = 0; profiles != null && i < profiles.Length; i++)
        {
            Console.WriteLine("Profile " + (i + 1) + ": " + profiles[i] + (selected == i + 1 ? " (selected)" : ""));
        }
    }
}
