using System.Linq;
using DeviceManager.WPF.Methods;
using Xunit;

namespace DeviceManager.Tests
{
    // The barcode that the print-barcode button prints for the device's serial number.
    public class Code128Tests
    {
        [Fact]
        public void EncodesSetsSwitchesCheckValueAndStop()
        {
            // A serial number as the product table gives it: Code B throughout.
            Assert.Equal(new[] { 104, 20, 0, 19, 0, 18, 0, 17, 81, 106 }, Code128.Encode("4 3 2 1"));
            // An even run of digits goes in Code C, two a symbol.
            Assert.Equal(new[] { 105, 12, 34, 56, 78, 47, 106 }, Code128.Encode("12345678"));
            // An odd run leaves its first digit to Code B, then switches to Code C.
            Assert.Equal(new[] { 104, 33, 34, 17, 99, 23, 45, 7, 106 }, Code128.Encode("AB12345"));
            // A control character is sent in Code A.
            Assert.Equal(new[] { 103, 73, 73, 106 }, Code128.Encode("\t"));

            string bars = Code128.Bars(Code128.Encode("12345678"));
            Assert.StartsWith("211232", bars);
            Assert.EndsWith("2331112", bars);
            Assert.Equal(6 * 11 + 13, bars.Sum(width => width - '0'));
        }
    }
}
