// Stand-in for the maker's library (TuningLibrary): the device's product table.
using DeviceManager.Common.ProductInformation;

namespace TuningLibrary.BL.Entities.Product
{
    /// <summary>
    /// The product table (Length bytes): 0 software version, 1 protocol version, 2 firmware program
    /// number, 3 firmware version, 4 firmware number lock, 5 firmware type lock, 6 product release,
    /// 7 credits, 8 hardware status, 9 features (bit 0: bootloader), 10-13 device serial 0-3,
    /// 14-17 board serial 0-3, 18 hardware release, 19-20 customer code low and high, 21 product
    /// number, 22-23 program number low and high, 24 device type, 25-31 firmware name (ASCII).
    /// </summary>
    public class Product
    {
        public const int Length = 32;

        public int SoftwareVersion { get; set; }
        public int ProtocolVersion { get; set; }
        public int FirmwareProgramNo { get; set; }
        public int FirmwareVersion { get; set; }
        public int FirmwareNumberLocked { get; set; }
        public int FirmwareTypeLocked { get; set; }
        public int ProductReleaseID { get; set; }
        public int Credits { get; set; }
        public int DeviceHardwareStatus { get; set; }
        public int DeviceFeatures { get; set; }
        public int DeviceSerialNumber0 { get; set; }
        public int DeviceSerialNumber1 { get; set; }
        public int DeviceSerialNumber2 { get; set; }
        public int DeviceSerialNumber3 { get; set; }
        public byte[] BoardSerialNumber { get; set; }
        public byte CustomerLowByte { get; set; }
        public byte CustomerHighByte { get; set; }
        public string FirmwareName { get; set; }
        public int DeviceType { get; set; }
        public int CalculatedHardwareReleaseID { get; set; }
        public byte CalculatedProductNumber { get; set; }
        public short CalculatedProgramNumber { get; set; }

        // Set by the program after the variance check.
        public string TuneSerialNumber { get; set; }
        public string VariantSerialNumber { get; set; }
        public int DeviceMode { get; set; }
        public int DeviceVarianceId { get; set; }
        public bool IsVarianceChanged { get; set; }
        public bool IsConflictSolved { get; set; }

        /// <summary>The four serial bytes, highest first, in decimal: "255 255 255 255" when unset.</summary>
        public string CalculatedSerialNo
        {
            get { return DeviceSerialNumber3 + " " + DeviceSerialNumber2 + " " + DeviceSerialNumber1 + " " + DeviceSerialNumber0; }
        }

        /// <summary>The four board serial bytes, highest first, in hex: "00 00 00 00" when unset.</summary>
        public string CalculatedBoardSerialNo
        {
            get { return BoardSerialNumber[3].ToString("X2") + " " + BoardSerialNumber[2].ToString("X2") + " " + BoardSerialNumber[1].ToString("X2") + " " + BoardSerialNumber[0].ToString("X2"); }
        }

        public int CalculatedCustomerCode
        {
            get { return CustomerHighByte * 256 + CustomerLowByte; }
        }

        public bool IsEELX_Product()
        {
            return CalculatedProgramNumber == (short)ProductNumbers.EELX_TUNE_ECU;
        }

        public bool IsEELX_StandardCIP_DT_Product()
        {
            return FirmwareProgramNo == (int)ProductNumbers.ELX_CIP_PROGRAM_NUMBER
                || FirmwareProgramNo == (int)ProductNumbers.ELX_DT_PROGRAM_NUMBER
                || FirmwareProgramNo == (int)ProductNumbers.ELX_DIESEL_CIP_PROGRAM_NUMBER;
        }
    }
}

namespace DeviceManager.Common.ProductInformation
{
    /// <summary>The product and program numbers the program tells apart.</summary>
    public enum ProductNumbers
    {
        AUTO_TUN_1 = 1,
        TUNE_ECU = 2,
        EELX_TUNE_ECU = 3,
        ELX_CIP_PROGRAM_NUMBER = 120,
        ELX_DT_PROGRAM_NUMBER = 121,
        ELX_DIESEL_CIP_PROGRAM_NUMBER = 122
    }
}
