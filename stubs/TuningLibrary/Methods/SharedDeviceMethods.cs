// Stand-in for the maker's library (TuningLibrary): the product table, the portal's device record,
// folder listings and the brand's pictures.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Factories.Tuning;

namespace TuningLibrary.BL.Methods
{
    public static class SharedDeviceMethods
    {
        public static byte[] ReadProductInfoData(ConnectionFactory connectionFactory)
        {
            return connectionFactory.ReadProductTable();
        }

        /// <summary>Parses the product table (layout on Product); null for null or short data.</summary>
        public static Product ReadProductInfoDataFromByteArray(byte[] data)
        {
            if (data == null || data.Length < Product.Length)
            {
                return null;
            }
            return new Product
            {
                SoftwareVersion = data[0],
                ProtocolVersion = data[1],
                FirmwareProgramNo = data[2],
                FirmwareVersion = data[3],
                FirmwareNumberLocked = data[4],
                FirmwareTypeLocked = data[5],
                ProductReleaseID = data[6],
                Credits = data[7],
                DeviceHardwareStatus = data[8],
                DeviceFeatures = data[9],
                DeviceSerialNumber0 = data[10],
                DeviceSerialNumber1 = data[11],
                DeviceSerialNumber2 = data[12],
                DeviceSerialNumber3 = data[13],
                BoardSerialNumber = data.Skip(14).Take(4).ToArray(),
                CalculatedHardwareReleaseID = data[18],
                CustomerLowByte = data[19],
                CustomerHighByte = data[20],
                CalculatedProductNumber = data[21],
                CalculatedProgramNumber = (short)(data[22] + data[23] * 256),
                DeviceType = data[24],
                FirmwareName = Encoding.ASCII.GetString(data, 25, 7).TrimEnd('\0')
            };
        }

        public static bool IsDeviceAllowedForCustomerCode(int deviceCustomerCode, int brandCustomerCode)
        {
            return deviceCustomerCode == brandCustomerCode;
        }

        public static bool GetBit(int value, int bit)
        {
            return (value & (1 << bit)) != 0;
        }

        /// <summary>The portal's record of the device; null when the portal holds no such device.</summary>
        public static Device GetPortalDetails(string portalURL, string serialNo, string boardSerialNo, int hardwareReleaseTypeID, string apiKey, string authKey)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                client.Headers.Add("apikey", apiKey);
                client.Headers.Add(HttpRequestHeader.Authorization, "Basic " + authKey);
                string json = JsonConvert.SerializeObject(new { SerialNo = serialNo, BoardSerialNo = boardSerialNo, HardwareReleaseTypeID = hardwareReleaseTypeID });
                string response = client.UploadString(portalURL + "/softwarecontroller/getDeviceDetails", "POST", json);
                return string.IsNullOrWhiteSpace(response) ? null : JsonConvert.DeserializeObject<Device>(response);
            }
        }

        /// <summary>
        /// The entries of an HTTP folder listing: folders as "/name", files as "name"; null when it can't be read.
        /// </summary>
        public static List<string> ListDirectoryFolders(string url, bool foldersOnly)
        {
            try
            {
                using (var client = new WebClient())
                {
                    string listing = client.DownloadString(url.TrimEnd('/') + "/");
                    var entries = Regex.Matches(listing, "href=\"([^\"?/][^\"?]*)\"").Cast<Match>().Select(m => Uri.UnescapeDataString(m.Groups[1].Value));
                    return foldersOnly
                        ? entries.Where(e => e.EndsWith("/")).Select(e => "/" + e.TrimEnd('/')).ToList()
                        : entries.Where(e => !e.EndsWith("/")).ToList();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("The folder listing " + url + " could not be read. Error: " + ex.Message);
                return null;
            }
        }

        public static ImageSource GetTunerIcon(int customerCode)
        {
            return Picture("TunerIcon.png");
        }

        public static ImageSource GetTunerImage(int customerCode)
        {
            return Picture("TunerImage.png");
        }

        /// <summary>Shows the device's picture: the brand's picture for every hardware and product release.</summary>
        public static void SetDeviceImage(int customerCode, string hardwareRelease, Image image, int productReleaseID)
        {
            image.Source = GetTunerImage(customerCode);
        }

        private static ImageSource Picture(string name)
        {
            return new BitmapImage(new Uri("pack://application:,,,/TuningLibrary;component/Resources/" + name));
        }
    }

    public static class GlobalMethods
    {
        /// <summary>A map file holds the setup table's bytes as they are.</summary>
        public static byte[] ReadSetupDataFromFile(string path)
        {
            return System.IO.File.ReadAllBytes(path);
        }
    }
}
