// Stand-in for the maker's library (TuningLibrary): the configuration variance check of a device of
// type 200, done by the portal.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TuningLibrary.BL;
using TuningLibrary.BL.Entities;
using TuningLibrary.BL.Entities.Branding;
using TuningLibrary.Common;

namespace TuningLibrary.BL
{
    public class VarianceCheckType
    {
        public int VarianceKey { get; set; }
        public byte[] DeviceSetupData { get; set; }
        public ECUStatus DeviceStatusData { get; set; }
        public List<List<ParameterValue>> ParameterSetList { get; set; }
    }

    public class VarianceResult
    {
        public int DeviceMode { get; set; }
        public int DeviceVarianceId { get; set; }
        public bool IsVarianceChanged { get; set; }
        public bool IsConflictSolved { get; set; }
        public int HardwareBuild { get; set; }
    }

    public class ApiUtilities
    {
        /// <summary>The portal's latest configuration id.</summary>
        public Task<int> GetETXLatestConfigID()
        {
            return Task.Run(() => JsonConvert.DeserializeObject<int>(Portal.Get("/etxcontroller/latestConfigID")));
        }
    }

    public static class ClassMapping
    {
        /// <summary>The setup table's classes: consecutive groups of ClassSize bytes, the last one shorter.</summary>
        public const int ClassSize = 256;

        public static Task<List<List<DeviceConfigETXType>>> GetDeviceConfigClassMapList(byte[] setupData)
        {
            return Task.FromResult(setupData
                .Select((value, offset) => new DeviceConfigETXType { ClassID = offset / ClassSize, Offset = offset, Value = value })
                .GroupBy(item => item.ClassID)
                .Select(group => group.ToList())
                .ToList());
        }
    }

    /// <summary>The portal calls the library makes, with the program's address from the PortalURL setting.</summary>
    internal static class Portal
    {
        public static string Get(string path)
        {
            using (var client = new WebClient())
            {
                return client.DownloadString(new Branding(1).PortalURL + path);
            }
        }

        public static string Post(string path, object body)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                return client.UploadString(new Branding(1).PortalURL + path, "POST", JsonConvert.SerializeObject(body));
            }
        }
    }
}

namespace TuningLibrary.BL.Entities
{
    /// <summary>One byte of the setup table in its class.</summary>
    public class DeviceConfigETXType
    {
        public int ClassID { get; set; }
        public int Offset { get; set; }
        public byte Value { get; set; }
    }

    public class ParameterValue
    {
        public int ClassID { get; set; }
        public int ParameterID { get; set; }
        public int Value { get; set; }
    }
}

namespace TuningLibrary.DataAccess
{
    public static class LINQtoENTITY
    {
        /// <summary>The parameter values of one class: one a byte, numbered by its place in the class.</summary>
        public static List<ParameterValue> SetParameterValueListData(List<DeviceConfigETXType> classItems)
        {
            return classItems.Select((item, index) => new ParameterValue { ClassID = item.ClassID, ParameterID = index, Value = item.Value }).ToList();
        }
    }
}

namespace TuningLibrary.SessionManager
{
    public static class CommunicationManagerWPF
    {
        /// <summary>The portal's verdict on the device's configuration against the latest one.</summary>
        public static Task<VarianceResult> CheckVariance(VarianceCheckType varianceCheckType)
        {
            return Task.Run(() => JsonConvert.DeserializeObject<VarianceResult>(Portal.Post("/etxcontroller/checkVariance", new
            {
                varianceCheckType.VarianceKey,
                varianceCheckType.DeviceStatusData,
                varianceCheckType.ParameterSetList
            })));
        }
    }
}
