// Stand-in for the maker's library (TuningLibrary): the records the program sends, reads and the portal answers with.
using TuningLibrary.BL.Enum.Shared;

namespace TuningLibrary.BL.Entities.Portal
{
    public class Member
    {
        public int MemberID { get; set; }
        public int MemberTypeID { get; set; }
        public int CompanyID { get; set; }
        public string CompanyName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class Company
    {
        public int CompanyID { get; set; }
    }

    public class DeviceType
    {
        public int CustomerCode { get; set; }
    }

    public class DeviceStatusType
    {
        public string Description { get; set; }
    }

    // The portal's record of a device.
    public class Device
    {
        public int DeviceID { get; set; }
        public bool Blacklisted { get; set; }
        public bool ForceAllowClassification { get; set; }
        public DeviceType DeviceType { get; set; }
        public DeviceStatusType DeviceStatusType { get; set; }
        public int DeviceStatusTypeID { get; set; }
        public string BatchNo { get; set; }
        public int BoardDate { get; set; }
        public string BoardSerialNo { get; set; }
        public int DealerCompanyID { get; set; }
        public Company DealerCompany { get; set; }
        public int CustomerMemberID { get; set; }
        public bool EeziRiderTestCompleted { get; set; }
        public bool DealerTestCompleted { get; set; }
    }

    public enum DeviceStatusGroup
    {
        New = 1,
        Dispatched = 2,
        DealerAssigned = 3,
        DealerReceived = 4,
        CustomerReceived = 5,
        Warranty = 6,
        WarrantyReceived = 7
    }
}

namespace TuningLibrary.BL.Entities.Security
{
    public class ResponseDTO
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}

namespace TuningLibrary.BL.Enum.Shared
{
    public enum CommandType
    {
        FlashWrite,
        CloneWrite,
        DeviceSerialisation,
        DeviceClassification
    }
}

namespace TuningLibrary.BL.Enum.Settings
{
    public enum SettingsEnum
    {
        MapPath
    }
}

namespace TuningLibrary.BL.Entities.Command
{
    public class Command
    {
        public Command(CommandType type, byte[] commandData)
        {
            Type = type;
            CommandData = commandData;
        }

        public CommandType Type { get; set; }
        public byte[] CommandData { get; set; }
        public int Tries { get; set; }
    }
}
