/*
 * Tests the ComPort, VSPs and FabulaInit calls against a driver table file, and the NetwrkConfig
 * form through its private designer fields. Driver, Info and Field are also used by ProgramTests.
 * Driver must run before any control call, because FTSPRControl reads the file that
 * FTSPR_STUB_FILE names on every call.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using _RRC_Manager;
using FabulaTech.SPR;
using IPAddressControlLib;
using Xunit;

public class RRCManagerTests
{
    /// <summary>
    /// Gives the driver stand-in a new table with these lines.
    /// </summary>
    internal static void Driver(params string[] lines)
    {
        // A fresh temp file per call keeps ports from earlier tests out of the table.
        string file = Path.GetTempFileName();
        File.WriteAllLines(file, lines);
        Environment.SetEnvironmentVariable("FTSPR_STUB_FILE", file);
    }

    public static FTSPRPortInfo Info(uint port)
    {
        FTSPRPortInfo info = new FTSPRPortInfo();
        // GetVirtualInfo throws FTSPRException for a number that is not a virtual port in the
        // table.
        new FTSPRControl().GetVirtualInfo(port, ref info);
        return info;
    }

    public static T Field<T>(object form, string name)
    {
        // Designer fields are private instance fields, hence NonPublic | Instance. A misspelt name
        // makes GetField return null, and the call then throws NullReferenceException.
        return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    [Fact]
    public void ComStringToValueReadsTheNumberOrLogs()
    {
        // The number comes from the "(COMn)" part. A string without one gives 0, and its error
        // line, ending with the quoted string, is the last line of the log.
        Assert.Equal(7u, ComPort.ComStringToValue("My FabulaTech COMPort (COM7)"));
        Assert.Equal(0u, ComPort.ComStringToValue(""));
        Assert.Equal(0u, ComPort.ComStringToValue("Printer port"));
        string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RRC_Manager.log");
        string last = File.ReadLines(log).Last();
        Assert.Contains(" ERROR Illegal COM port value found: ", last);
        Assert.EndsWith("'Printer port'", last);
    }

    [Fact]
    public void FindInstalledAndFindFreePhysical()
    {
        // FindInstalled returns 4 and 6 only. Free numbers are 1 to 255 less the physical ports 1
        // and 3, which is 253 numbers starting 2, 4, 5 and ending at 255. Virtual ports are not
        // removed from the free list.
        Driver("driver 1", "physical 1", "physical 3", "virtual 4 1 0", "virtual 5 0 0", "virtual 6 1 0", "virtual 7 1 0");
        Assert.Equal(new uint[] { 4, 6 }, ComPort.FindInstalled());

        uint[] free = ComPort.FindFreePhysical();
        Assert.Equal(253, free.Length);
        Assert.Equal(new uint[] { 2, 4, 5 }, free.Take(3));
        Assert.Equal(255u, free.Last());
    }

    [Fact]
    public void GetVSPinfoGivesTheSettingsOfAnExistingPortOnly()
    {
        // Only port 5 carries settings. Asking for port 9, which is absent from the table, gives
        // null.
        Driver("virtual 3 0 0", "virtual 5 1 0 RemoteAddress=10.1.1.1;TcpPort=4000");
        FTSPRPortInfo info = new FTSPRPortInfo();
        FTSPRPort port = VSPs.getVSPinfo(5, ref info);
        Assert.Equal("10.1.1.1", port.RemoteAddress);
        Assert.Equal(4000, port.TcpPort);
        Assert.True(info.Enabled);

        Assert.Null(VSPs.getVSPinfo(9, ref info));
    }

    [Fact]
    public void CreateOrUpdatePortLeavesAnEnabledUdpPort()
    {
        Driver("driver 0");
        FTSPRControl control = new FTSPRControl();
        // COM8 is created with port 5000 and the given address. The test expects a
        // KeepAliveInterval of 3000, the port enabled, and the driver switched on.
        FabulaInit.CreateOrUpdatePort(control, 0, 8, 5000, "127.0.0.1");

        FTSPRPortInfo info = Info(8);
        Assert.Equal("127.0.0.1", info.Port.RemoteAddress);
        Assert.Equal(5000, info.Port.TcpPort);
        Assert.Equal(3000u, info.Port.KeepAliveInterval);
        Assert.True(info.Enabled);
        Assert.True(control.IsEnabled());
    }

    [Fact]
    public void NetwrkConfigLoadFillsMaskGatewayAndDnsFromThisMachine()
    {
        using (NetwrkConfig form = new NetwrkConfig("RRC", "123"))
        {
            form.Show();
            // Load fills netmask, gateway and DNS from this machine's interfaces. Each value must
            // match one interface's value, and the IP field is left blank.
            IPInterfaceProperties[] nics = NetworkInterface.GetAllNetworkInterfaces().Select(n => n.GetIPProperties()).ToArray();
            Assert.Contains(Field<IPAddressControl>(form, "ipAddressControl_Netmask").ToString(), nics.SelectMany(p => p.UnicastAddresses).Select(a => "" + a.IPv4Mask));
            Assert.Contains(Field<IPAddressControl>(form, "ipAddressControl_GW").ToString(), nics.SelectMany(p => p.GatewayAddresses).Select(g => "" + g.Address));
            Assert.Contains(Field<IPAddressControl>(form, "ipAddressControl_DNS").ToString(), nics.SelectMany(p => p.DnsAddresses).Select(d => "" + d));
            Assert.True(Field<IPAddressControl>(form, "ipAddressControl_IP").AnyBlank);
        }
    }

    [Fact]
    public void NetwrkConfigSaveLeavesBlankFieldsOutAndDhcpDisablesTheFields()
    {
        using (NetwrkConfig form = new NetwrkConfig("RRC", "123"))
        {
            form.Show();
            Field<IPAddressControl>(form, "ipAddressControl_IP").Text = "10.0.0.9";
            Field<IPAddressControl>(form, "ipAddressControl_Netmask").Text = "255.255.0.0";
            // "10..0.1" has an empty field and "..." has only empty ones, so gateway and DNS are
            // left out of the message. Checking DHCP disables all four fields, yet the IP and
            // netmask already typed are still sent, with DHCP=1.
            Field<IPAddressControl>(form, "ipAddressControl_GW").Text = "10..0.1";
            Field<IPAddressControl>(form, "ipAddressControl_DNS").Text = "...";
            Field<CheckBox>(form, "checkBoxDHCP").Checked = true;
            foreach (string name in new[] { "IP", "Netmask", "GW", "DNS" })
            {
                Assert.False(Field<IPAddressControl>(form, "ipAddressControl_" + name).Enabled);
            }

            Field<Button>(form, "buttonSave").PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.Equal(new byte[] { 0xA1, 0xB2, 0xC3, 0xD4 }, form.sendBuf.Take(4));
            Assert.Equal("|Cmd=Config|Dev=RRC|Ser=123|IP=10.0.0.9|NM=255.255.0.0|DHCP=1|", Encoding.ASCII.GetString(form.sendBuf, 4, form.sendBuf.Length - 4));
        }
    }
}
