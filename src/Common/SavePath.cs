using System;
using System.IO;

namespace DeviceManager.WPF.Common
{
    /// <summary>
    /// The program's folders: its pictures beside the exe, and its offline copies of device maps.
    /// </summary>
    public static class SavePath
    {
        /// <summary>
        /// The folder the program's relative paths start from, so "..\Images\x.png" is the Images
        /// folder beside the exe.
        /// </summary>
        public static string ResourcesPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources"); }
        }

        public static string OfflineUploadPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeviceManager", "OfflineUpload"); }
        }

        public static Uri GetUri(string relativePath)
        {
            return new Uri(Path.GetFullPath(Path.Combine(ResourcesPath, relativePath)));
        }
    }
}
