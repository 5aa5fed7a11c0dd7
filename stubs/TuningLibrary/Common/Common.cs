// Stand-in for the maker's library (TuningLibrary): the device's status words, upload results and
// small helpers.
using System;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TuningLibrary.Common
{
    /// <summary>A device status word as ReadHardware gives it.</summary>
    public struct DeviceStatusBit
    {
        public uint DW;

        public StatusBits bits
        {
            get { return new StatusBits(DW); }
        }
    }

    public struct StatusBits
    {
        public StatusBits(uint word)
        {
            eeziRiderModeSelect = (int)(word & 1);
            capturingInputsModeSelect = (int)((word >> 1) & 1);
        }

        public int eeziRiderModeSelect;
        public int capturingInputsModeSelect;
    }

    /// <summary>The ECU status that ReadDeviceStatus reads with the product.</summary>
    public class ECUStatus
    {
        public DeviceStatusBit EeziRider;
        public DeviceStatusBit ELX;
        public bool EliuOk;
        public long Hardware;
    }

    public enum LocalFileSyncState
    {
        Latest,
        Transferring
    }

    public static class DelayHelper
    {
        public static void Delay(TimeSpan time)
        {
            Thread.Sleep(time);
        }
    }

    public static class ConvertHelper
    {
        /// <summary>A copy of the image with a one-pixel outline of the colour.</summary>
        public static BitmapSource OutlineColor(this BitmapImage image, Color color)
        {
            var source = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            int width = source.PixelWidth, height = source.PixelHeight, stride = width * 4;
            byte[] pixels = new byte[stride * height];
            source.CopyPixels(pixels, stride, 0);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (x == 0 || y == 0 || x == width - 1 || y == height - 1)
                    {
                        int i = y * stride + x * 4;
                        pixels[i] = color.B;
                        pixels[i + 1] = color.G;
                        pixels[i + 2] = color.R;
                        pixels[i + 3] = color.A;
                    }
                }
            }
            return BitmapSource.Create(width, height, image.DpiX, image.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        }
    }
}

namespace TuningLibrary.Common.Enumaration
{
    public enum UploadError
    {
        None = 0,
        MissMatchedDevice = 1,
        DeviceProgramNotSet = 2,
        ConnectionFailure = 3,
        HexFileFailure = 4,
        ConnectionFailureDeviceBusy = 5
    }
}
