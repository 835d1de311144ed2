// Stand-in for the ASCOM Platform: the Profile store, kept in the current user's registry (under
// Mono, in files below ~/.mono/registry), the trace logger and the utility object.
using System;
using System.IO;
using Microsoft.Win32;

namespace ASCOM.Utilities
{
    public class Profile : IDisposable
    {
        public string DeviceType { get; set; }

        // One key per device type and driver id; the driver's description is the key's default value.
        private string DriverKey(string driverId)
        {
            return @"Software\ASCOM\" + DeviceType + @" Drivers\" + driverId;
        }

        public void Register(string driverId, string description)
        {
            WriteValue(driverId, string.Empty, description);
        }

        public void Unregister(string driverId)
        {
            Registry.CurrentUser.DeleteSubKeyTree(DriverKey(driverId), false);
        }

        public string GetValue(string driverId, string name, string subKey, string defaultValue)
        {
            string path = DriverKey(driverId) + (string.IsNullOrEmpty(subKey) ? "" : @"\" + subKey);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
            {
                return key == null ? defaultValue : (string)key.GetValue(name, defaultValue);
            }
        }

        public void WriteValue(string driverId, string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DriverKey(driverId)))
            {
                key.SetValue(name, value);
            }
        }

        public void Dispose()
        {
        }
    }

    // Appends time-stamped lines to <Documents>/ASCOM/Logs yyyy-MM-dd/<logFileName>.<logFileType>.txt
    // while it is enabled.
    public class TraceLogger : IDisposable
    {
        private readonly string logFileName;
        private readonly string logFileType;

        public TraceLogger(string logFileName, string logFileType)
        {
            this.logFileName = logFileName;
            this.logFileType = logFileType;
        }

        public bool Enabled { get; set; }

        public void LogMessage(string identifier, string message)
        {
            if (!Enabled)
                return;
            DateTime now = DateTime.Now;
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                         "ASCOM", "Logs " + now.ToString("yyyy-MM-dd"));
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, logFileName + "." + logFileType + ".txt"),
                               now.ToString("HH:mm:ss.fff") + " " + identifier + " " + message + Environment.NewLine);
        }

        public void Dispose()
        {
            Enabled = false;
        }
    }

    public class Util
    {
        public void Dispose()
        {
        }
    }
}
