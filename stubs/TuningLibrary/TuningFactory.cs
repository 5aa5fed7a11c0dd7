// Stand-in for the maker's library (TuningLibrary): the program's log and the lists it holds.
using System;
using System.IO;

namespace TuningLibrary.BL.Factories.Tuning
{
    public static class TuningFactory
    {
        public static void LogError(string text)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeviceManager");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "DeviceManager.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
        }
    }
}
