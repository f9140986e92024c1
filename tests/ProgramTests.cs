/*
 * Runs RRC_Manager's Main with chosen arguments and captures what it prints. It drives
 * NetwrkConfig and the InfoBox message boxes with a Windows Forms timer that acts on each open
 * form. The driver table is set up through RRCManagerTests.Driver, which points FTSPR_STUB_FILE at
 * a fresh file. ComPool and FTSPRControl then read that same file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using _RRC_Manager;
using FabulaTech.SPR;
using IPAddressControlLib;
using Xunit;

public class ProgramTests
{
    static string Start(params string[] args)
    {
        StringWriter output = new StringWriter();
        TextWriter stdout = Console.Out;
        Console.SetOut(output);
        try
        {
            // Main is private, so it is reached through the assembly's EntryPoint. args is wrapped
            // in an object array so that the string array is passed as one argument.
            typeof(ComPool).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }
        finally
        {
            // Restoring Console.Out in finally keeps an exception from Main from leaving later
            // output captured.
            Console.SetOut(stdout);
        }
        return output.ToString();
    }

    /// <summary>
    /// Runs the call while a timer hands each form it shows to onForm, then closes it.
    /// </summary>
    static void WhileShown(Action<Form> onForm, Action call)
    {
        // A Windows Forms timer ticks through the message loop. A modal dialog or message box
        // pumps that loop, so the ticks arrive while call is blocked in it.
        Timer timer = new Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            // OpenForms is copied first, because closing a form changes that collection during the
            // loop.
            foreach (Form form in new ArrayList(Application.OpenForms))
            {
                try
                {
                    onForm(form);
                }
                finally
                {
                    // Closing in finally ends the modal call even when onForm throws. Without it,
                    // call would never return.
                    form.Close();
                }
            }
        };
        timer.Start();
        try
        {
            call();
        }
        finally
        {
            timer.Dispose();
        }
    }

    static List<string> Boxes(Action call)
    {
        List<string> captions = new List<string>();
        // InfoBox sets each box's caption to the message type, so a warning box is recorded as
        // "Warning".
        WhileShown(form => captions.Add(form.Text), call);
        return captions;
    }

    [Fact]
    public void StartListsTheFabulaTechPortsThenInstalledAndFreeNumbers()
    {
        RRCManagerTests.Driver("driver 1", "physical 1", "virtual 5 1 0", "virtual 6 0 0");
        // Output has three parts: the FabulaTech port names, the installed numbers, and the free
        // numbers. Only the enabled port 5 counts as installed. Free numbers exclude only physical
        // port 1: Enumerable.Range(2, 254) is 2 through 255.
        string[] lines = Start().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        Assert.Equal("Virtual Serial Port (COM5)", lines[0]);
        Assert.Equal("Virtual Serial Port (COM6)", lines[1]);
        Assert.Equal("5", lines[2]);
        Assert.Equal(string.Join(" ", Enumerable.Range(2, 254)), lines[3]);
    }

    [Fact]
    public void StartCreatesARequestedPort()
    {
        RRCManagerTests.Driver("driver 1", "physical 1");
        Assert.Equal("4", Start("COM4", "127.0.0.1", "6000").Trim());
        Assert.Equal("127.0.0.1", RRCManagerTests.Info(4).Port.RemoteAddress);
        Assert.Equal(6000, RRCManagerTests.Info(4).Port.TcpPort);

        // The table path lies under a file, so the table cannot be written. The failure surfaces
        // as an FTSPRException, and Main prints 0.
        Environment.SetEnvironmentVariable("FTSPR_STUB_FILE", Path.Combine(Path.GetTempFileName(), "ftspr.txt"));
        Assert.Equal("0", Start("COM4", "127.0.0.1", "6000").Trim());
    }

    [Fact]
    public void StartConfigPrintsTheMessageSaved()
    {
        string output = null;
        WhileShown(form =>
        {
            // The values come in name and value pairs. Each name completes the designer field
            // name, as in ipAddressControl_IP.
            string[] values = { "IP", "10.0.0.9", "Netmask", "255.255.255.0", "GW", "10.0.0.1", "DNS", "10.0.0.2" };
            for (int i = 0; i < values.Length; i += 2)
            {
                RRCManagerTests.Field<IPAddressControl>(form, "ipAddressControl_" + values[i]).Text = values[i + 1];
            }
            // Save closes the dialog with OK, so Main prints sendBuf.
            RRCManagerTests.Field<Button>(form, "buttonSave").PerformClick();
        }, () => output = Start("config", "RRC", "123"));

        // sendBuf is four header bytes followed by the ASCII message. BitConverter.ToString joins
        // all the bytes with dashes, and DHCP=0 because the box stays unchecked.
        byte[] text = Encoding.ASCII.GetBytes("|Cmd=Config|Dev=RRC|Ser=123|IP=10.0.0.9|NM=255.255.255.0|GW=10.0.0.1|DNS=10.0.0.2|DHCP=0|");
        Assert.Equal("A1-B2-C3-D4-" + BitConverter.ToString(text), output.Trim());
    }

    [Fact]
    public void RequestOrUpdateUpdatesAnInstalledPortAndEnablesTheDriver()
    {
        // The driver starts disabled and port 5 has old settings. Updating it returns 5, replaces
        // the settings and enables the driver.
        RRCManagerTests.Driver("driver 0", "virtual 4 0 0", "virtual 5 1 0 RemoteAddress=10.0.0.1;TcpPort=1");
        Assert.Equal(5u, ComPool.RequestOrUpdate("COM5", "127.0.0.1", 7000));
        Assert.Equal("127.0.0.1", RRCManagerTests.Info(5).Port.RemoteAddress);
        Assert.Equal(7000, RRCManagerTests.Info(5).Port.TcpPort);
        Assert.True(new FTSPRControl().IsEnabled());

        // An empty port name gives 0.
        Assert.Equal(0u, ComPool.RequestOrUpdate("", "127.0.0.1", 7000));
    }

    [Fact]
    public void RequestOrUpdateWarnsOfAPortOpenByALiveProcess()
    {
        // The PID is this test's own, live process, so port 5 counts as in use. The result is a
        // Warning box and 0, and the port is left open.
        RRCManagerTests.Driver("driver 1", "virtual 5 1 " + Process.GetCurrentProcess().Id);
        uint result = 1;
        Assert.Equal(new[] { "Warning" }, Boxes(() => result = ComPool.RequestOrUpdate("COM5", "127.0.0.1", 7000)));
        Assert.Equal(0u, result);
        Assert.True(RRCManagerTests.Info(5).Opened);
    }

    [Fact]
    public void RequestOrUpdateRemovesAPortOpenByAProcessThatIsGone()
    {
        // The process has exited before its id is written, so the port's owner is gone. The port
        // is removed and the call returns 1.
        Process gone = Process.Start("true");
        gone.WaitForExit();
        RRCManagerTests.Driver("driver 1", "virtual 5 1 " + gone.Id);
        Assert.Equal(1u, ComPool.RequestOrUpdate("COM5", "127.0.0.1", 7000));
        Assert.Equal(0u, new FTSPRControl().EnumVirtual());
    }

    [Fact]
    public void RequestOrUpdateRefusesASecondNewPortUnderTheLicence()
    {
        // With a licence port count of 0 and one virtual port already present, a new COM6 is
        // refused. The result is an Error box and 0, and the table keeps one port.
        RRCManagerTests.Driver("driver 1", "virtual 5 1 0");
        uint result = 1;
        Assert.Equal(new[] { "Error" }, Boxes(() => result = ComPool.RequestOrUpdate("COM6", "127.0.0.1", 7000)));
        Assert.Equal(0u, result);
        Assert.Equal(1u, new FTSPRControl().EnumVirtual());
    }
}
