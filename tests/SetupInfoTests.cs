/*
 * Exercises SetupInfo with xUnit facts: binary round trips through a temp file, the check bytes
 * read by isCrcValid, profile slots in a 140-byte block, the frames built by GetSetup and
 * GetFirmware, and SetUInt16 writes. Every fact builds its object through Setup, which keeps
 * setupDataLen equal to the byte count unless the test overrides it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using MelvoLia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SetupInfoTests
{
    /// <summary>
    /// The ushort cast wraps any length over 65535.
    /// </summary>
    static SetupInfo Setup(params byte[] data)
    {
        SetupInfo s = new SetupInfo();
        s.setupData.AddRange(data);
        s.setupDataLen = (ushort)data.Length;
        return s;
    }

    [Fact]
    public void SerializeThenDeserializeKeepsFieldsAndRefusesOtherTypes()
    {
        string file = Path.GetTempFileName();
        SetupInfo s = Setup(1, 2, 3);
        s.unitName = "RRC";
        s.SWversion = new byte[] { 1, 2, 3, 4 };
        s.serialize(file);

        SetupInfo r = SetupInfo.deSerialize(file);
        Assert.Equal("RRC", r.unitName);
        Assert.Equal(3, r.setupDataLen);
        Assert.Equal(new byte[] { 1, 2, 3 }, r.setupData);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, r.SWversion);

        // Replaces the file with a serialized List<int>, so deSerialize meets a type other than
        // SetupInfo.
        using (FileStream f = File.Create(file))
        {
            new BinaryFormatter().Serialize(f, new List<int> { 1 });
        }
        Assert.Throws<SerializationException>(() => SetupInfo.deSerialize(file));
    }

    [Fact]
    public void IsCrcValidChecksTheLastTwoCountedBytes()
    {
        SetupInfo s = Setup(Encoding.ASCII.GetBytes("123456789").Concat(new byte[] { 0xB1, 0x29, 0xEE }).ToArray());
        // Counts only 11 bytes, so the trailing 0xEE falls outside and the check bytes are those
        // at indices 9 and 10.
        s.setupDataLen = 11;
        Assert.True(s.isCrcValid());

        s.setupData[3] = 0;
        Assert.False(s.isCrcValid());

        // A length too short to hold check bytes gives false rather than an exception.
        s.setupDataLen = 1;
        Assert.False(s.isCrcValid());
    }

    [Fact]
    public void ParseProfileDataReadsSelectedAndStoredSlots()
    {
        // Slot 1 starts at 28 and slot 2 at 56, each with two bytes before its name; slots left
        // zero read back as null.
        byte[] data = new byte[140];
        data[28] = 33;
        data[29] = 67;
        Encoding.ASCII.GetBytes("Field").CopyTo(data, 30);
        data[56] = 0x34;
        data[57] = 0x12;
        Encoding.ASCII.GetBytes("Base camp").CopyTo(data, 58);
        int selected = 0;

        string[] profiles = Setup(data).parseProfileData(ref selected);

        Assert.Equal(new string[] { null, "Field", "Base camp", null, null }, profiles);
        Assert.Equal(2, selected);

        selected = 7;
        // One byte short of 140 gives null and leaves selected untouched.
        Assert.Null(Setup(new byte[139]).parseProfileData(ref selected));
        Assert.Equal(7, selected);
    }

    [Fact]
    public void GetSetupFramesThePaddedData()
    {
        byte[] data = Enumerable.Range(1, 140).Select(i => (byte)i).ToArray();

        byte[] frame = SetupInfo.GetSetup(65, Setup(data));

        // Header and data take 148 bytes; the frame is zero-padded to 192, the next multiple of
        // 64.
        Assert.Equal(192, frame.Length);
        // Two marker bytes, a code and its complement to 255 (4 + 251), then the length 140 as
        // four little-endian bytes.
        Assert.Equal(new byte[] { 0x55, 0xAA, 4, 251, 140, 0, 0, 0 }, frame.Take(8));
        Assert.Equal(data, frame.Skip(8).Take(140));
        Assert.All(frame.Skip(148), b => Assert.Equal(0, b));
    }

    [Fact]
    public void GetFirmwareFramesTheImageAndReadsTheBootLoaderFlag()
    {
        byte[] image = new byte[20];
        image[12] = 38;
        bool bootLoader = false;
        string msg = null;

        byte[] frame = SetupInfo.GetFirmware(65, image, ref bootLoader, ref msg);

        Assert.Equal(64, frame.Length);
        Assert.Equal(new byte[] { 0x55, 0xAA, 1, 254, 20, 0, 0, 0 }, frame.Take(8));
        // Image byte 12 set to 38 sets the flag; the image starts at frame offset 8, so it
        // reappears at frame[20].
        Assert.True(bootLoader);
        Assert.Equal(38, frame[20]);

        image[12] = 37;
        SetupInfo.GetFirmware(65, image, ref bootLoader, ref msg);
        Assert.False(bootLoader);
        Assert.Null(msg);
    }

    [Fact]
    public void GetFirmwareGivesNullWithAMessageForAMissingFileOrAShortImage()
    {
        bool bootLoader = false;
        string msg = null;
        Assert.Null(SetupInfo.GetFirmware(65, "/nonexistent/fw.bin", ref bootLoader, ref msg));
        Assert.StartsWith("GetFirmware Exception: ", msg);

        msg = null;
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, new byte[12]);
        // A 12-byte image ends before byte 12 and is refused like a missing file.
        Assert.Null(SetupInfo.GetFirmware(65, file, ref bootLoader, ref msg));
        Assert.StartsWith("GetFirmware Exception: ", msg);
    }

    [Fact]
    public void SetUInt16WritesLittleEndianAtItsIndex()
    {
        SetupInfo s = Setup(9, 9, 9, 9);
        // 4660 is 0x1234, stored low byte first at indices 1 and 2.
        SetupInfo.SetUInt16(ref s, 1, "4660");
        Assert.Equal(new byte[] { 9, 0x34, 0x12, 9 }, s.setupData);
    }
}
