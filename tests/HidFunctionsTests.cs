/*
 * Tests HIDfunctions against units described as key=value lines in a text file that
 * HIDAPI_STUB_FILE names. Each test first calls Unit, which writes that file and runs FindTheHid,
 * so the HIDfunctions calls that follow address that unit. The environment variable is
 * process-wide, so every test depends on the Unit call it made last. Attach and detach are
 * simulated by moving the file away and back.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using MelvoLia;
using Xunit;

public class HidFunctionsTests
{
    /// <summary>
    /// Attaches a unit to the hidapi stand-in and finds it: the sample unit file with the given
    /// lines in place of its own, in a new file, so that the unit starts afresh. Returns the file.
    /// </summary>
    static string Unit(params string[] lines)
    {
        string file = Path.GetTempFileName();
        // A key is the text before the first '='. A sample line with the same key is dropped, so
        // Unit("pid=04C0") keeps every sample line but pid, and the given lines are appended after
        // the kept ones.
        string[] keys = lines.Select(l => l.Split('=')[0]).ToArray();
        string[] sample = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "unit.txt"));
        File.WriteAllLines(file, sample.Where(l => !keys.Contains(l.Split('=')[0])).Concat(lines));
        Environment.SetEnvironmentVariable("HIDAPI_STUB_FILE", file);
        // FindTheHid's result is ignored here. A test that needs the unit name calls Found itself.
        Found();
        return file;
    }

    /// <summary>
    /// The name is set even when no unit is found; it is then "Unknown".
    /// </summary>
    static string Found()
    {
        string name = "";
        string errMsg;
        HIDfunctions.FindTheHid(ref name, out errMsg);
        return name;
    }

    [Fact]
    public void FindTheHidNamesEachProductAndNoUnitFails()
    {
        // Each pair is a pid value and the name FindTheHid gives it. "04EA" gives "1258", so the
        // name is not simply the pid.
        string[,] products = { { "1258", "RRC" }, { "04C0", "1216H" }, { "04F3", "1267" }, { "04EA", "1258" } };
        for (int i = 0; i < 4; i++)
        {
            Unit("pid=" + products[i, 0]);
            Assert.Equal(products[i, 1], Found());
        }

        // Clearing the variable leaves no unit. FindTheHid returns false, and getSetupInfo returns
        // null with a message about opening the device.
        Environment.SetEnvironmentVariable("HIDAPI_STUB_FILE", null);
        string name = "";
        string errMsg;
        Assert.False(HIDfunctions.FindTheHid(ref name, out errMsg));
        Assert.Equal("Unknown", name);
        string msg = "";
        Assert.Null(HIDfunctions.getSetupInfo(ref msg));
        Assert.StartsWith("Failed opening the device", msg);
    }

    [Fact]
    public void VerifySerialNumberComparesTheSerialWithTheSetup()
    {
        // The first two serials differ from each other only in their trailing digits. The third
        // also replaces the setup, so that it holds an eight-digit serial. The fourth has a
        // different leading part.
        string[][] units =
        {
            new[] { "serial=12580001234567" },
            new[] { "serial=12580007654321" },
            new[] { "serial=12580012345678", "setup=00 00 00 00 4E 61 BC 00" },
            new[] { "serial=99990007654321" },
        };
        bool[] valid = { true, false, false, true };
        // Only an exact match of the trailing digits is valid with "==". The setup-replaced case
        // shows "==" between markers but still counts as invalid. The other leading part is valid
        // with an empty message.
        string[] messages = { "1234567 == 1234567", "1234567 != 7654321", ">>> 12345678 == 12345678 <<<", "" };
        for (int i = 0; i < units.Length; i++)
        {
            Unit(units[i]);
            string msg = "";
            Assert.Equal(valid[i], HIDfunctions.VerifySerialNumber(ref msg, null, null));
            Assert.Equal(messages[i], msg);
        }
    }

    [Fact]
    public void ConnectionStatusCallbackReportsDetachAndAttach()
    {
        string file = Unit();
        DeviceState state = DeviceState.None;
        string msg = "";
        // The callback receives each DeviceState change. It may fire asynchronously, so the test
        // polls state with SpinUntil for up to 5000 ms.
        Assert.True(HIDfunctions.VerifySerialNumber(ref msg, (ds, unitName) => state = ds, null));
        Assert.True(SpinWait.SpinUntil(() => state == DeviceState.Attached, 5000));

        // Renaming the unit file makes the unit disappear, which gives Detached. Renaming it back
        // gives Attached again.
        File.Move(file, file + ".gone");
        Assert.True(SpinWait.SpinUntil(() => state == DeviceState.Detached, 5000));
        File.Move(file + ".gone", file);
        Assert.True(SpinWait.SpinUntil(() => state == DeviceState.Attached, 5000));
    }

    [Fact]
    public void GetSWversionAndHWversionOrNetinfo()
    {
        Unit();
        string text = "";
        string text2 = "";
        byte[] version = null;
        UnitPowerStatus power = UnitPowerStatus.Normal;
        Assert.True(HIDfunctions.getSWversion(ref text, ref version, ref power));
        Assert.Equal("001.002.003.004", text);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, version);
        Assert.Equal(UnitPowerStatus.USB, power);

        Assert.True(HIDfunctions.getHWversionOrNetinfo(ref text, ref text2, false));
        Assert.Equal("RRC-2", text);
        // The second text can carry trailing NUL characters, so they are trimmed before comparing.
        Assert.Equal("REV-B", text2.TrimEnd('\0'));

        // text is cleared so that the assertion sees only what the network-info call wrote.
        text = "";
        Assert.True(HIDfunctions.getHWversionOrNetinfo(ref text, ref text2, true));
        Assert.StartsWith("IP=192.168.1.50|NM=255.255.255.0|GW=192.168.1.1|", text);
    }

    [Fact]
    public void SetSetupInfoWritesTheSetupWithItsCrcAndDefaultsBringItBack()
    {
        Unit();
        string msg = "";
        SetupInfo setup = HIDfunctions.getSetupInfo(ref msg);
        // Byte 100 is changed so that the write can be seen on reading back. The read-back CRC
        // must then be valid, so setSetupInfo recomputes it.
        setup.setupData[100] = 0x5A;
        ConcurrentQueue<int> progress = new ConcurrentQueue<int>();
        BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
        // ProgressChanged may be raised on another thread. The percentages go into a
        // ConcurrentQueue, and the test waits up to 2000 ms for 100.
        worker.ProgressChanged += (s, e) => progress.Enqueue(e.ProgressPercentage);

        Assert.True(HIDfunctions.setSetupInfo(setup, ref worker, ref msg));
        SetupInfo read = HIDfunctions.getSetupInfo(ref msg);
        Assert.Equal(0x5A, read.setupData[100]);
        Assert.True(read.isCrcValid());
        Assert.True(SpinWait.SpinUntil(() => progress.Contains(100), 2000));

        // Restoring defaults resets byte 100 to 0.
        Assert.True(HIDfunctions.orderDefaultSettings(ref msg));
        Assert.Equal(0, HIDfunctions.getSetupInfo(ref msg).setupData[100]);

        // A setup length of 60 is refused before writing, with "Invalid file content".
        read.setupDataLen = 60;
        Assert.False(HIDfunctions.setSetupInfo(read, ref worker, ref msg));
        Assert.Equal("Setup save failed! (Invalid file content)", msg);
    }

    [Fact]
    public void ProgramFirmwareSendsAFile()
    {
        Unit();
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, new byte[300]);
        // A null worker and a null callback are accepted. On success msg is set to the empty
        // string.
        BackgroundWorker worker = null;
        string msg = null;
        Assert.True(HIDfunctions.programFirmware(ref worker, file, ref msg, null));
        Assert.Equal("", msg);

        // A missing file does not throw. The exception is reported in msg and the call returns
        // false.
        Assert.False(HIDfunctions.programFirmware(ref worker, "/nonexistent/fw.bin", ref msg, null));
        Assert.StartsWith("programFirmware Exception: ", msg);
    }

    [Fact]
    public void TerminalKeySentComesBack()
    {
        Unit();
        string msg = "";
        // Terminal mode is switched on before the key is sent. The key then reads back as a
        // one-byte array.
        Assert.True(HIDfunctions.handleTerminalMode(true, ref msg));
        Assert.True(HIDfunctions.sendTerminalKey('k', ref msg));
        Assert.Equal(new byte[] { (byte)'k' }, HIDfunctions.getTerminalKey(ref msg));
    }

    [Fact]
    public void ScanWiFIReadsEachEntryThenRefusesAnIndexPastTheList()
    {
        Unit();
        string msg = "", ssid = "", security = "", rssi = "";
        int ch = 0;
        // scanWiFI returns 1 for each entry it reads by index. Index 2 lies past the unit's two
        // entries, so it returns -1 with "Invalid index".
        Assert.Equal(1, HIDfunctions.scanWiFI(0, ref msg, ref ssid, ref security, ref rssi, ref ch));
        Assert.Equal(new[] { "HomeNet", "WPA2", "-45" }, new[] { ssid, security, rssi });
        Assert.Equal(6, ch);
        Assert.Equal(1, HIDfunctions.scanWiFI(1, ref msg, ref ssid, ref security, ref rssi, ref ch));
        Assert.Equal(new[] { "Office", "OPEN", "-70" }, new[] { ssid, security, rssi });
        Assert.Equal(11, ch);

        Assert.Equal(-1, HIDfunctions.scanWiFI(2, ref msg, ref ssid, ref security, ref rssi, ref ch));
        Assert.Equal("Invalid index", msg);
    }

    [Fact]
    public void ProfilesAreReadAndChosenOnRrcAnd1216HOnly()
    {
        string msg = "";
        foreach (string pid in new[] { "1258", "04C0" })
        {
            Unit("pid=" + pid);
            string name = Found();
            int selected = 0;
            // The profile array has five slots, with null for empty ones. selected counts from 1,
            // so 2 means "Field".
            Assert.Equal(new[] { null, "Field", "Base camp", null, null }, HIDfunctions.getProfileInfo(ref msg, name).parseProfileData(ref selected));
            Assert.Equal(2, selected);

            Assert.True(HIDfunctions.setCurrentProfile(3, ref msg, name));
            SetupInfo profiles = HIDfunctions.getProfileInfo(ref msg, name);
            profiles.parseProfileData(ref selected);
            Assert.Equal(3, selected);
            Assert.Equal(new byte[] { 0x34, 0x12 }, profiles.setupData.Skip(28).Take(2));
        }

        // pid 04F3, named "1267", has no profiles: getProfileInfo gives null and setCurrentProfile
        // gives false.
        Unit("pid=04F3");
        string other = Found();
        Assert.Null(HIDfunctions.getProfileInfo(ref msg, other));
        Assert.False(HIDfunctions.setCurrentProfile(1, ref msg, other));
    }

    [Fact]
    public void AntennaSwitchInfoAndPresetOnlyOnAUnitWithASwitch()
    {
        // The antenna line's three bytes give setupDataLen 3 and fill the start of setupData, and
        // the byte after them is 0.
        Unit("antenna=01 02 03");
        string msg = "";
        SetupInfo info = HIDfunctions.getAntennaSwitchInfo(ref msg, 20);
        Assert.Equal(3, info.setupDataLen);
        Assert.Equal(new byte[] { 1, 2, 3, 0 }, info.setupData.Take(4));
        Assert.True(HIDfunctions.setAntennaSwitchPreset(ref msg, 2));

        // Without an antenna line, getAntennaSwitchInfo refuses with "Unsupported operation!".
        Unit();
        Assert.Null(HIDfunctions.getAntennaSwitchInfo(ref msg, 20));
        Assert.Equal("Unsupported operation!", msg);
    }
}
