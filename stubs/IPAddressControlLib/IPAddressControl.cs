// Stand-in for IPAddressControlLib, a third-party IP address control that no registry serves: a
// TextBox that holds the dotted address, with the members NetwrkConfig uses.
using System;
using System.Net;
using System.Windows.Forms;

namespace IPAddressControlLib
{
    public class IPAddressControl : TextBox
    {
        public bool AllowInternalTab { get; set; }

        public bool AutoHeight { get; set; }

        /// <summary>
        /// True while any of the four fields is empty, as with the designer's "...".
        /// </summary>
        public bool AnyBlank
        {
            get
            {
                string[] fields = Text.Split('.');
                return fields.Length != 4 || Array.Exists(fields, f => f.Trim().Length == 0);
            }
        }

        public IPAddress IPAddress
        {
            set { Text = value.ToString(); }
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
