using System;
using System.Windows.Forms;

namespace _RRC_Manager
{
    static class Program
    {
        /// <summary>
        /// No arguments: lists the FabulaTech ports, then the installed virtual port numbers and
        /// the free numbers. "COMn address port": creates or updates that port and prints its
        /// number. "config device serial": shows NetwrkConfig and prints the message it built.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                foreach (Com com in ComEnumerator.Ports)
                {
                    Console.WriteLine(com.Name);
                }
                Console.WriteLine(string.Join(" ", ComPort.FindInstalled()));
                Console.WriteLine(string.Join(" ", ComPort.FindFreePhysical()));
            }
            else if (args[0] == "config")
            {
                NetwrkConfig config = new NetwrkConfig(args[1], args[2]);
                if (config.ShowDialog() == DialogResult.OK)
                {
                    Console.WriteLine(BitConverter.ToString(config.sendBuf));
                }
            }
            else
            {
                Console.WriteLine(ComPool.RequestOrUpdate(args[0], args[1], UInt32.Parse(args[2])));
            }
        }
    }
}
