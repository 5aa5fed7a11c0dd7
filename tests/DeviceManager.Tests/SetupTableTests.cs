/*
 * Tests that a setup table read from 1793 bytes exposes each field at a fixed offset, and that
 * writing it back gives 1794 bytes: command 251 first, then the table shifted one place, with the
 * fail-safe value stored plus 2. Further cases expect a longer map to be cut to the table, shorter
 * data to give null and an overflowing field to throw. Table() builds the shared input.
 */
using System;
using DeviceManager.WPF.Entities.SetupTable;
using DeviceManager.WPF.Methods;
using Xunit;

namespace DeviceManager.Tests
{
    // The setup-table conversion behind FlashWrite, DeviceOnlyGraphsSave and the device serialisation.
    public class SetupTableTests
    {
        static byte[] Table()
        {
            var data = new byte[1793];
            for (int i = 0; i < data.Length; i++)
            {
                // Using i % 200 keeps every filler byte a valid byte value and varies it from
                // place to place, so a one-place shift shows: data[500] is 100, and the test
                // expects 100 at written[501].
                data[i] = (byte)(i % 200);
            }
            // The distinct markers 41 to 48 sit at the field offsets, so the test can tell which
            // offset each field read.
            data[4] = 41;
            data[13] = 42;
            data[63] = 43;
            data[102] = 44;
            data[239] = 45;
            data[240] = 46;
            data[241] = 47;
            data[1792] = 48;
            return data;
        }

        [Fact]
        public void ReadsEachFieldAtItsOffset()
        {
            SetupTable table = DeviceMethods.ReadSetupTableFromByte(Table());

            Assert.Equal(new[] { 41, 42, 43, 44, 45, 46, 47, 48 },
                new[] { table.FlashMemory, table.Password1, table.Password2, table.Password3, table.SerialNo1, table.SerialNo2, table.SerialNo3, table.failSafeValue });
        }

        [Fact]
        public void WritesTheTableOnePlaceLaterBehindCommand251WithFailSafePlusTwo()
        {
            byte[] source = Table();
            SetupTable table = DeviceMethods.ReadSetupTableFromByte(source);
            table.Password1 = 0;
            table.Password2 = 0;
            table.Password3 = 0;
            table.FlashMemory = 7;

            byte[] written = DeviceMethods.CreateSetupTableByteArray(table, false);

            Assert.Equal(1794, written.Length);
            Assert.Equal(251, written[0]);
            Assert.Equal(7, written[5]);
            Assert.Equal(new byte[] { 0, 0, 0 }, new[] { written[14], written[64], written[103] });
            Assert.Equal(new byte[] { 45, 46, 47 }, new[] { written[240], written[241], written[242] });
            // The 48 read from offset 1792 is expected at written[1793] as 50.
            Assert.Equal(48 + 2, written[1793]);
            // Every other byte is the source byte shifted one place.
            Assert.Equal(source[500], written[501]);
            Assert.Equal(source[1000], written[1001]);
        }

        [Fact]
        public void AMapLongerThanTheTableIsCutOffAfterTheTable()
        {
            // A map file may hold bytes past the table's 1793; they are not written.
            byte[] map = new byte[1800];
            Table().CopyTo(map, 0);
            for (int i = 1793; i < map.Length; i++)
            {
                map[i] = 99;
            }

            byte[] written = DeviceMethods.CreateSetupTableByteArray(DeviceMethods.ReadSetupTableFromByte(map), false);

            Assert.Equal(1794, written.Length);
            // The last shifted byte comes from map[1791], and the 99s beyond offset 1792 do not
            // appear in the output.
            Assert.Equal(map[1791], written[1792]);
            Assert.Equal(48 + 2, written[1793]);
        }

        [Fact]
        public void ShortDataGivesNull()
        {
            // At 1792 bytes the data is one byte short of the table.
            Assert.Null(DeviceMethods.ReadSetupTableFromByte(new byte[1792]));
        }

        [Fact]
        public void AFieldPastAByteThrows()
        {
            // The fail-safe value is stored plus 2, so 254 no longer fits.
            SetupTable table = DeviceMethods.ReadSetupTableFromByte(Table());
            // Adding 2 to 254 gives 256, which exceeds a byte.
            table.failSafeValue = 254;
            Assert.Throws<OverflowException>(() => DeviceMethods.CreateSetupTableByteArray(table, false));
        }
    }
}
