using System;
using System.IO;

namespace _RRC_Manager
{
    /// <summary>
    /// Appends one line with the time and the text to RRC_Manager.log in the user's Personal
    /// folder; error lines are marked.
    /// </summary>
    class MbLogger
    {
        public static void Send(string text, bool error)
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RRC_Manager.log");
            File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + (error ? " ERROR " : " ") + text + Environment.NewLine);
        }
    }
}
