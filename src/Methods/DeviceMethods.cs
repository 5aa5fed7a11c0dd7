/*
 * Converts between a raw setup-table byte array and a SetupTable object, reading single bytes at
 * fixed offsets and writing them back into a fresh 1794-byte array. The writer copies the raw data
 * shifted up by one position, sets a leading byte, then overwrites each field one position past
 * the offset the reader uses. Also defines CodeSetEntry, a small holder pairing a CodeSet with an
 * FNC1 flag and a list of int values.
 */
using DeviceManager.WPF.Entities.SetupTable;
using System;
using System.Collections.Generic;
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF.Methods
{
    public class DeviceMethods
    {
        public static SetupTable ReadSetupTableFromByte(byte[] data)
        {
            var setupTableData = new SetupTable();
            // Input that is null or shorter than 1793 bytes throws here; the catch logs it and the
            // method returns null instead of a partial table.
            try
            {
                setupTableData.EntireFileData = data;
                setupTableData.FlashMemory = Convert.ToInt32(data[4]);
                setupTableData.Password1 = Convert.ToInt32(data[13]);
                setupTableData.Password2 = Convert.ToInt32(data[63]);
                setupTableData.Password3 = Convert.ToInt32(data[102]);
                setupTableData.SerialNo1 = Convert.ToInt32(data[239]);
                setupTableData.SerialNo2 = Convert.ToInt32(data[240]);
                setupTableData.SerialNo3 = Convert.ToInt32(data[241]);
                setupTableData.failSafeValue = Convert.ToInt32(data[1792]);
            }
            catch (Exception ex)
            {
                setupTableData = null;
                TuningFactory.LogError("Error occured reading the setup data from byte array. Error: " + ex.ToString());
            }
            return setupTableData;
        }

        public static Byte[] CreateSetupTableByteArray(SetupTable setupTableData, bool isFileSave)
        {
            byte[] setupTableBytes = new byte[1794];
            if (setupTableData.EntireFileData != null)
            {
                // Copying starts at index 1, so source byte i lands at i+1, and anything past the
                // first 1793 source bytes is dropped.
                int index = 1;
                foreach (byte b in setupTableData.EntireFileData)
                {
                    setupTableBytes[index] = b;
                    index++;
                    if (index >= 1794)
                    {
                        break;
                    }
                }
            }
            setupTableBytes[0] = 251;
            setupTableBytes[5] = Convert.ToByte(setupTableData.FlashMemory);
            setupTableBytes[14] = Convert.ToByte(setupTableData.Password1);
            setupTableBytes[64] = Convert.ToByte(setupTableData.Password2);
            setupTableBytes[103] = Convert.ToByte(setupTableData.Password3);
            setupTableBytes[240] = Convert.ToByte(setupTableData.SerialNo1);
            setupTableBytes[241] = Convert.ToByte(setupTableData.SerialNo2);
            setupTableBytes[242] = Convert.ToByte(setupTableData.SerialNo3);
            // Convert.ToByte throws OverflowException outside 0 to 255, so a failSafeValue of 10
            // writes 12 but 254 throws.
            setupTableBytes[1793] = Convert.ToByte(setupTableData.failSafeValue+2);
            return setupTableBytes;
        }
    }

    internal class CodeSetEntry
    {
        private CodeSet codeSet;
        private bool setFNC1;
        private List<int> values = new List<int>();

        /// <summary>
        /// Returned by reference, so callers add values to this entry's own list.
        /// </summary>
        public List<int> Values
        {
            get
            {
                return values;
            }
        }

        public CodeSet CodeSet
        {
            get
            {
                return codeSet;
            }
            set
            {
                codeSet = value;
            }
        }
        
        public bool SetFNC1
        {
            get
            {
                return setFNC1;
            }
        }

        /// <summary>
        /// The FNC1 flag is fixed here, while CodeSet can still be changed through its setter.
        /// </summary>
        public CodeSetEntry(CodeSet codeSet, bool setFNC1)
        {
            this.codeSet = codeSet;
            this.setFNC1 = setFNC1;
        }
    }
}
