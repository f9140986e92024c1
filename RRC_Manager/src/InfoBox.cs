using System.Windows.Forms;

namespace _RRC_Manager
{
    /// <summary>
    /// A message box whose caption and icon are the message type.
    /// </summary>
    class InfoBox
    {
        public enum MessageType
        {
            Warning,
            Error
        }

        public static void Show(MessageType type, string text)
        {
            MessageBox.Show(text, type.ToString(), MessageBoxButtons.OK, type == MessageType.Error ? MessageBoxIcon.Error : MessageBoxIcon.Warning);
        }
    }
}
