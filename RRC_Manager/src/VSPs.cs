/*
 * Finds a virtual port by number among the driver's virtual ports, fills portInfo and returns its
 * Port settings. It returns null when no entry matches or a driver error occurs, and the error is
 * also shown in a message box.
 */
using System;

using FabulaTech.SPR;
using System.Windows.Forms;


namespace _RRC_Manager
{
    class VSPs
    {
        public static FTSPRPort getVSPinfo(UInt32 comPort, ref FTSPRPortInfo portInfo)
        {
            try
            {
                using FTSPRControl spr = new FTSPRControl();

                UInt32 num = spr.EnumVirtual();
                for (UInt32 i = 0; i < num; i++)
                {
                    UInt32 port = spr.GetVirtual(i);
                    if(port == comPort) {
                        spr.GetVirtualInfo(port, ref portInfo);
                        return portInfo.Port;
                    }
                }

                return null;
            }
            catch (FTSPRException ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }
    }
}
