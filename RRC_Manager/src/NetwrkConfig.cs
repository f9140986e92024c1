/*
 * A dialog that collects IP settings for one remote device and packs them into a byte message for
 * the caller. On load it prefills netmask, gateway and DNS from a local IPv4 interface. Save
 * builds the message into sendBuf, sets DialogResult to OK and closes, so sendBuf is meaningful
 * only after an OK result. The DHCP checkbox greys out the four address fields.
 */
namespace _RRC_Manager {
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Text;
    using System.Windows.Forms;

    /// <summary>
    /// rentavan remote control network configuration utility
    /// </summary>
    public class NetwrkConfig : System.Windows.Forms.Form
    {
        /// <summary>
        /// Null until Save is clicked. After that it holds the four header bytes from
        /// RemoteConfigSettings followed by the ASCII text.
        /// </summary>
        public byte[] sendBuf;
        /// <summary>
        /// dev and snr go into the Dev and Ser fields of the message unchanged.
        /// </summary>
        private string dev;
        private string snr;

        private System.ComponentModel.IContainer components;
        private IPAddressControlLib.IPAddressControl ipAddressControl_IP;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private IPAddressControlLib.IPAddressControl ipAddressControl_Netmask;
        private System.Windows.Forms.Label label3;
        private IPAddressControlLib.IPAddressControl ipAddressControl_GW;
        private System.Windows.Forms.Label label4;
        private IPAddressControlLib.IPAddressControl ipAddressControl_DNS;
        private System.Windows.Forms.CheckBox checkBoxDHCP;
        private System.Windows.Forms.Button buttonSave;

        public NetwrkConfig(string dev, string snr)
        {
            this.InitializeComponent();
            this.dev = dev;
            this.snr = snr;
        }
        /// <summary>
        /// The first pass takes the first non-loopback IPv4 address on an interface that has both a
        /// gateway and a DNS server. The IP field itself is never prefilled.
        /// </summary>
        private void NetwrkConfig_Load(object sender, EventArgs e)
        {
            bool nicFound = false;
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties ipp = n.GetIPProperties();
                foreach (UnicastIPAddressInformation ua in ipp.UnicastAddresses)
                {
                    IPAddress addr = ua.Address;
                    if (addr.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr))
                    {
                        if (ipp.GatewayAddresses.Count > 0 && ipp.DnsAddresses.Count > 0)
                        {
                            ipAddressControl_Netmask.IPAddress = ua.IPv4Mask;
                            ipAddressControl_GW.IPAddress = ipp.GatewayAddresses[0].Address;
                            ipAddressControl_DNS.IPAddress = ipp.DnsAddresses[0];
                            nicFound = true;
                            break;
                        }
                    }
                }
                // The inner break leaves only the address loop; this check stops the interface
                // loop as well.
                if (nicFound)
                {
                    break;
                }
            }
            // The fallback pass takes the first non-loopback IPv4 address on any interface and
            // copies gateway and DNS only where present. With no such address, the fields stay
            // blank.
            if (!nicFound)
            {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    IPInterfaceProperties ipp = n.GetIPProperties();
                    foreach (UnicastIPAddressInformation ua in ipp.UnicastAddresses)
                    {
                        IPAddress addr = ua.Address;
                        if (addr.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr))
                        {
                            ipAddressControl_Netmask.IPAddress = ua.IPv4Mask;
                            if (ipp.GatewayAddresses.Count > 0)
                            {
                                ipAddressControl_GW.IPAddress = ipp.GatewayAddresses[0].Address;
                            }
                            if (ipp.DnsAddresses.Count > 0)
                            {
                                ipAddressControl_DNS.IPAddress = ipp.DnsAddresses[0];
                            }
                            nicFound = true;
                            break;
                        }
                    }
                    if (nicFound)
                    {
                        break;
                    }
                }
            }
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            byte[] start = new Byte[] { RemoteConfigSettings.MAGIC_NR_1, RemoteConfigSettings.MAGIC_NR_2, RemoteConfigSettings.MAGIC_NR_3, RemoteConfigSettings.MAGIC_NR_4 };
            // For example, with dev X, serial 5, all address fields blank and DHCP checked, the
            // text is "|Cmd=Config|Dev=X|Ser=5|DHCP=1|".
            string s = "|" + RemoteConfigSettings.DISCOVERY_KEY_CMD + "=Config";
            s = s + "|" + RemoteConfigSettings.DISCOVERY_KEY_DEVICE + "=" + dev + "|" + RemoteConfigSettings.DISCOVERY_KEY_SERIAL + "=" + snr + "|";
            // A field with any blank octet is left out of the message. These checks ignore
            // Enabled, so filled fields greyed out by DHCP are still sent.
            if (!ipAddressControl_IP.AnyBlank)
            {
                s = s + RemoteConfigSettings.DISCOVERY_KEY_IP + "=" + ipAddressControl_IP.ToString() + "|";
            }
            if (!ipAddressControl_Netmask.AnyBlank)
            {
                s = s + RemoteConfigSettings.DISCOVERY_KEY_NETMASK + "=" + ipAddressControl_Netmask.ToString() + "|";
            }
            if (!ipAddressControl_GW.AnyBlank)
            {
                s = s + RemoteConfigSettings.DISCOVERY_KEY_GATEWAY + "=" + ipAddressControl_GW.ToString() + "|";
            }
            if (!ipAddressControl_DNS.AnyBlank)
            {
                s = s + RemoteConfigSettings.DISCOVERY_KEY_DNS + "=" + ipAddressControl_DNS.ToString() + "|";
            }
            s = s + RemoteConfigSettings.DISCOVERY_KEY_DHCP + "=";
            if (checkBoxDHCP.Checked)
            {
                s = s + "1|";
            }
            else
            {
                s = s + "0|";
            }
            byte[] txt = Encoding.ASCII.GetBytes(s);
            // The header bytes go first, followed by the text.
            this.sendBuf = new byte[start.Length + txt.Length];
            Buffer.BlockCopy(start, 0, sendBuf, 0, start.Length);
            Buffer.BlockCopy(txt, 0, sendBuf, start.Length, txt.Length);
            DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Checking DHCP disables all four address fields, and unchecking enables them again.
        /// </summary>
        private void checkBoxDHCP_CheckedChanged(object sender, EventArgs e)
        {
            ipAddressControl_DNS.Enabled = !checkBoxDHCP.Checked;
            ipAddressControl_GW.Enabled = !checkBoxDHCP.Checked;
            ipAddressControl_IP.Enabled = !checkBoxDHCP.Checked;
            ipAddressControl_Netmask.Enabled = !checkBoxDHCP.Checked;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }




        /// <summary>
        /// Designer layout. The tab order runs DHCP, IP, netmask, gateway, DNS, Save, and the Load,
        /// CheckedChanged and Click handlers above are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(NetwrkConfig));
            this.ipAddressControl_IP = new IPAddressControlLib.IPAddressControl();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.ipAddressControl_Netmask = new IPAddressControlLib.IPAddressControl();
            this.label3 = new System.Windows.Forms.Label();
            this.ipAddressControl_GW = new IPAddressControlLib.IPAddressControl();
            this.label4 = new System.Windows.Forms.Label();
            this.ipAddressControl_DNS = new IPAddressControlLib.IPAddressControl();
            this.checkBoxDHCP = new System.Windows.Forms.CheckBox();
            this.buttonSave = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // ipAddressControl_IP
            // 
            this.ipAddressControl_IP.AllowInternalTab = false;
            this.ipAddressControl_IP.AutoHeight = true;
            this.ipAddressControl_IP.BackColor = System.Drawing.SystemColors.Window;
            this.ipAddressControl_IP.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.ipAddressControl_IP.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.ipAddressControl_IP.Location = new System.Drawing.Point(36, 73);
            this.ipAddressControl_IP.Margin = new System.Windows.Forms.Padding(4);
            this.ipAddressControl_IP.MinimumSize = new System.Drawing.Size(111, 23);
            this.ipAddressControl_IP.Name = "ipAddressControl_IP";
            this.ipAddressControl_IP.ReadOnly = false;
            this.ipAddressControl_IP.Size = new System.Drawing.Size(141, 23);
            this.ipAddressControl_IP.TabIndex = 1;
            this.ipAddressControl_IP.Text = "...";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(33, 53);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(76, 17);
            this.label1.TabIndex = 1;
            this.label1.Text = "IP Address";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(33, 98);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(63, 17);
            this.label2.TabIndex = 3;
            this.label2.Text = "Netmask";
            // 
            // ipAddressControl_Netmask
            // 
            this.ipAddressControl_Netmask.AllowInternalTab = false;
            this.ipAddressControl_Netmask.AutoHeight = true;
            this.ipAddressControl_Netmask.BackColor = System.Drawing.SystemColors.Window;
            this.ipAddressControl_Netmask.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.ipAddressControl_Netmask.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.ipAddressControl_Netmask.Location = new System.Drawing.Point(36, 118);
            this.ipAddressControl_Netmask.Margin = new System.Windows.Forms.Padding(4);
            this.ipAddressControl_Netmask.MinimumSize = new System.Drawing.Size(111, 23);
            this.ipAddressControl_Netmask.Name = "ipAddressControl_Netmask";
            this.ipAddressControl_Netmask.ReadOnly = false;
            this.ipAddressControl_Netmask.Size = new System.Drawing.Size(141, 23);
            this.ipAddressControl_Netmask.TabIndex = 2;
            this.ipAddressControl_Netmask.Text = "...";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(33, 145);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(63, 17);
            this.label3.TabIndex = 5;
            this.label3.Text = "Gateway";
            // 
            // ipAddressControl_GW
            // 
            this.ipAddressControl_GW.AllowInternalTab = false;
            this.ipAddressControl_GW.AutoHeight = true;
            this.ipAddressControl_GW.BackColor = System.Drawing.SystemColors.Window;
            this.ipAddressControl_GW.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.ipAddressControl_GW.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.ipAddressControl_GW.Location = new System.Drawing.Point(36, 165);
            this.ipAddressControl_GW.Margin = new System.Windows.Forms.Padding(4);
            this.ipAddressControl_GW.MinimumSize = new System.Drawing.Size(111, 23);
            this.ipAddressControl_GW.Name = "ipAddressControl_GW";
            this.ipAddressControl_GW.ReadOnly = false;
            this.ipAddressControl_GW.Size = new System.Drawing.Size(141, 23);
            this.ipAddressControl_GW.TabIndex = 3;
            this.ipAddressControl_GW.Text = "...";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(33, 191);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(37, 17);
            this.label4.TabIndex = 7;
            this.label4.Text = "DNS";
            // 
            // ipAddressControl_DNS
            // 
            this.ipAddressControl_DNS.AllowInternalTab = false;
            this.ipAddressControl_DNS.AutoHeight = true;
            this.ipAddressControl_DNS.BackColor = System.Drawing.SystemColors.Window;
            this.ipAddressControl_DNS.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.ipAddressControl_DNS.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.ipAddressControl_DNS.Location = new System.Drawing.Point(36, 211);
            this.ipAddressControl_DNS.Margin = new System.Windows.Forms.Padding(4);
            this.ipAddressControl_DNS.MinimumSize = new System.Drawing.Size(111, 23);
            this.ipAddressControl_DNS.Name = "ipAddressControl_DNS";
            this.ipAddressControl_DNS.ReadOnly = false;
            this.ipAddressControl_DNS.Size = new System.Drawing.Size(141, 23);
            this.ipAddressControl_DNS.TabIndex = 4;
            this.ipAddressControl_DNS.Text = "...";
            // 
            // checkBoxDHCP
            // 
            this.checkBoxDHCP.AutoSize = true;
            this.checkBoxDHCP.Location = new System.Drawing.Point(36, 22);
            this.checkBoxDHCP.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.checkBoxDHCP.Name = "checkBoxDHCP";
            this.checkBoxDHCP.Size = new System.Drawing.Size(65, 21);
            this.checkBoxDHCP.TabIndex = 0;
            this.checkBoxDHCP.Text = "DHCP";
            this.checkBoxDHCP.UseVisualStyleBackColor = true;
            this.checkBoxDHCP.CheckedChanged += new System.EventHandler(this.checkBoxDHCP_CheckedChanged);
            // 
            // buttonSave
            // 
            this.buttonSave.Location = new System.Drawing.Point(67, 254);
            this.buttonSave.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new System.Drawing.Size(78, 30);
            this.buttonSave.TabIndex = 5;
            this.buttonSave.Text = "Save";
            this.buttonSave.UseVisualStyleBackColor = true;
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            // 
            // NetwrkConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(212, 302);
            this.Controls.Add(this.buttonSave);
            this.Controls.Add(this.checkBoxDHCP);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.ipAddressControl_DNS);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.ipAddressControl_GW);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.ipAddressControl_Netmask);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ipAddressControl_IP);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NetwrkConfig";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Network Configuration";
            this.Load += new System.EventHandler(this.NetwrkConfig_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
