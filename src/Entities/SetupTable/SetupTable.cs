/*
 * Holds the raw setup bytes plus fields that DeviceMethods reads from single bytes, so each int
 * holds 0 to 255 when filled that way.
 */
using System;

namespace DeviceManager.WPF.Entities.SetupTable
{
    public class SetupTable
    {
        public SetupTable()
        {
        }

        public Byte[] EntireFileData { get; set; }
        public int FlashMemory { get; set; }
        public int Password1 { get; set; }
        public int Password2 { get; set; }
        public int Password3 { get; set; }
        public int SerialNo1 { get; set; }
        public int SerialNo2 { get; set; }
        public int SerialNo3 { get; set; }
        public int failSafeValue { get; set; }
    }
}
