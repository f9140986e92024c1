/*
 * Lists serial devices from a WMI query over all Plug and Play entities and keeps only those whose
 * Manufacturer property equals one fixed string. The result is cached in a static collection the
 * first time Ports is read. Each match becomes a Com holding the device's display name.
 */
namespace _RRC_Manager {
    using System;
    using System.Collections.ObjectModel;
    using System.IO;

    public struct Com
    {
        public string Name{ get; set; }
    }

    public static class ComEnumerator
    {
        private static Collection<Com> _ports;

        public static Collection<Com> Ports
        {
            get
            {
                // The collection is built only once. Later reads return the same collection, even
                // when it came back empty or the query failed partway.
                if (_ports == null)
                {
                    _ports = new Collection<Com>();

                    try
                    {
                        using var searcher = new System.Management.ManagementObjectSearcher("Select * from Win32_PnPEntity");
                        using var ports = searcher.Get();

                        foreach (System.Management.ManagementObject port in ports)
                        {
                            System.Management.PropertyDataCollection pdc = port.Properties;
                            if ((string)pdc["Manufacturer"].Value == "FabulaTech")
                            {
                                Com com = new Com();
                                com.Name = (string)pdc["Name"].Value;
                                _ports.Add(com);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Query errors are written to a text file instead of being thrown. The
                        // returned collection keeps whatever devices were added before the
                        // failure.
                        using (StreamWriter sw = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + ".\\RRC_ERROR.txt"))
                        {
                            sw.WriteLine("ComEnumerator\n" + ex.Message + "\n" + ex.StackTrace);
                            sw.Close();
                        }
                    }
                }

                return _ports;
            }
        }
    }
}
