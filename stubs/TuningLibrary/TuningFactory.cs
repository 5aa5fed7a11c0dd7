// Stand-in for the maker's library (TuningLibrary): the program's one log and the lists it holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TuningLibrary.BL.Entities.Base;
using TuningLibrary.BL.Entities.ComboBoxBindItem;

namespace TuningLibrary.BL.Factories.Tuning
{
    public static class TuningFactory
    {
        private static readonly object logLock = new object();

        // Hardware releases: customer code, ID, description.
        private static readonly (int CustomerCode, int ID, string Description)[] HardwareReleases =
        {
            (1, 15, "MK1"), (1, 16, "MK2"), (1, 17, "MK3"),
        };

        // Product releases: ID, English, Russian.
        private static readonly (int ID, string English, string Russian)[] ProductReleases =
        {
            (1, "Standard", "Стандарт"), (7, "Serializer", "Сериализатор"), (13, "Activator MK3", "Активатор MK3"),
        };

        private static readonly string[] FirmwareVersions = { "a", "b", "c", "d" };

        public static string LogFilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeviceManager", "DeviceManager.log"); }
        }

        public static void LogError(string text)
        {
            lock (logLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                File.AppendAllText(LogFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
            }
        }

        public static HardwareReleaseTypeList ListHardwareReleaseTypes(int customerCode)
        {
            var list = new HardwareReleaseTypeList();
            list.AddRange(HardwareReleases.Where(h => h.CustomerCode == customerCode).Select(h => new ComboBoxBindItem { ID = h.ID, Description = h.Description }));
            return list;
        }

        public static List<ComboBoxBindItem> ListProductReleaseTypes(string language)
        {
            bool russian = string.Equals(language, "Russian", StringComparison.OrdinalIgnoreCase);
            return ProductReleases.Select(p => new ComboBoxBindItem { ID = p.ID, Description = russian ? p.Russian : p.English }).ToList();
        }

        public static List<ComboBoxBindItem> ListFirmwareVersionTypes()
        {
            return FirmwareVersions.Select((d, i) => new ComboBoxBindItem { ID = i, Description = d }).ToList();
        }
    }
}
