using System;
using System.IO;

namespace FenlefenVendorAccessManagement.Helpers
{
    public static class GlobalHelper
    {
        /// <summary>
        /// Appends the local time, the title and the message as one line to ErrorLog.txt in the
        /// program's folder under LocalApplicationData, which it creates when it is missing.
        /// </summary>
        public static void ErrorLog(string message, string title)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fenlefen Vendor Access Management System");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "ErrorLog.txt"), DateTime.Now + " " + title + ": " + message + Environment.NewLine);
        }
    }
}
