// Stand-in for the maker's library (TuningLibrary): the connection to the device, on a serial port or
// on the Wi-Fi module's socket.
//
// Wire protocol (stubs/Device answers it). Every message, both ways, is a 4-byte little-endian
// length N and then N bytes. A request's first byte is its command; a device that does not know a
// command answers with no bytes.
//   0x01            product table      -> the product table (Product.Length bytes, layout on Product)
//   0x02            setup table        -> the setup table (1793 bytes)
//   0x03 n          real-time table    -> n readings, one byte each
//   0x04            hardware status    -> eeziRider word (4), ELX word (4), ELIU ok (1), hardware (8), little-endian
//   0x05            respond code       -> one byte
//   0x06 t          start test t       -> t
//   0x07 i data     firmware block i   -> 0x07 once stored (i a 4-byte little-endian word; block 0
//                                         starts a new image)
//   0x08            firmware checksum  -> the sum of the image's bytes (4, little-endian)
//   0x09            volatility SPARAM  -> 0x09
//   0x0A            parameter values   -> TuneFile (8), VariantFile (8), little-endian
//   250             limit table        -> triples (table, min, max), then 250 250 250
//   251 or 0xF6     setup table write  -> the command byte; the 1793 bytes after it replace the setup
//                                         table, its last byte (the fail-safe value) sent plus 2
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;
using TuningLibrary.Common;
using TuningLibrary.Common.Enumaration;

namespace TuningLibrary.BL.Factories.ConnectionFactory
{
    public class ConnectionFactory
    {
        private const int FirmwareBlockSize = 256;
        private readonly object exchangeLock = new object();
        private readonly string host;
        private readonly int port;
        private TcpClient client;

        /// <summary>Opens the serial port; SerialPort stays null or closed when it can't.</summary>
        public ConnectionFactory(string portName)
        {
            IsSerial = true;
            try
            {
                SerialPort = new SerialPort(portName, 115200) { ReadTimeout = 2000, WriteTimeout = 2000 };
                SerialPort.Open();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("The serial port " + portName + " could not be opened. Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens a socket to the Wi-Fi module. The WifiModuleAddress setting, when set, gives the
        /// address actually used in place of the module's own.
        /// </summary>
        public ConnectionFactory(string host, int port)
        {
            string address = ConfigurationMethods.RetrieveSettings("WifiModuleAddress", TypeCode.String);
            this.host = address.Trim() != "" ? address.Trim() : host;
            this.port = port;
            OpenSocket();
        }

        public bool IsSerial { get; private set; }
        public SerialPort SerialPort { get; private set; }
        public Socket Socket { get; private set; }
        public bool isANewAUSUpload;

        public void Disconnect()
        {
            try
            {
                if (SerialPort != null && SerialPort.IsOpen)
                {
                    SerialPort.Close();
                }
                if (client != null)
                {
                    client.Close();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured closing the device connection. Error: " + ex.Message);
            }
        }

        public void Reopen()
        {
            Disconnect();
            if (IsSerial)
            {
                SerialPort.Open();
            }
            else
            {
                OpenSocket();
            }
        }

        public byte[] ReadProductTable()
        {
            return Exchange(new byte[] { 0x01 });
        }

        public byte[] ReadSetupDataTable()
        {
            return Exchange(new byte[] { 0x02 });
        }

        public byte[] ReadRealTimeTable(int count)
        {
            return Exchange(new byte[] { 0x03, (byte)count });
        }

        public byte[] ReadLimitTable()
        {
            return Exchange(new byte[] { 250 });
        }

        /// <summary>Sends the command's data; a Bluetooth link gets it in 64-byte pieces, delay ms apart.</summary>
        public byte[] WriteToSerial(Command command, bool bluetoothDevice, int bluetoothDeviceDelay)
        {
            return Exchange(command.CommandData, bluetoothDevice ? bluetoothDeviceDelay : -1);
        }

        public bool ReadHardware(out uint eeziRiderStatus, out uint elxStatus, out bool eliuOk, out long hardware)
        {
            byte[] reply = Exchange(new byte[] { 0x04 });
            bool ok = reply != null && reply.Length >= 17;
            eeziRiderStatus = ok ? BitConverter.ToUInt32(reply, 0) : 0;
            elxStatus = ok ? BitConverter.ToUInt32(reply, 4) : 0;
            eliuOk = ok && reply[8] == 1;
            hardware = ok ? BitConverter.ToInt64(reply, 9) : 0;
            return ok;
        }

        /// <summary>The device's respond code; -1 when it does not answer.</summary>
        public int ReadRespondCode()
        {
            byte[] reply = Exchange(new byte[] { 0x05 });
            return reply != null && reply.Length > 0 ? reply[0] : -1;
        }

        /// <summary>Starts test testNo: 0 when the device accepts it, -1 when it does not.</summary>
        public int StartTest(int testNo)
        {
            byte[] reply = Exchange(new byte[] { 0x06, (byte)testNo });
            return reply != null && reply.Length > 0 && reply[0] == testNo ? 0 : -1;
        }

        /// <summary>Writes the firmware image (the FirmwareFile setting) to the bootloader and checks it.</summary>
        public int WriteIntoECU()
        {
            return WriteOffLoadData(true);
        }

        /// <summary>
        /// Writes the firmware image named by the FirmwareFile setting to the bootloader in blocks;
        /// with verify, the device's checksum of the image must match. 0 or an UploadError code.
        /// </summary>
        public int WriteOffLoadData(bool verify)
        {
            string file = ConfigurationMethods.RetrieveSettings("FirmwareFile", TypeCode.String);
            if (file.Trim() == "")
            {
                return (int)UploadError.DeviceProgramNotSet;
            }
            if (!File.Exists(file) || new FileInfo(file).Length == 0)
            {
                return (int)UploadError.HexFileFailure;
            }
            byte[] image = File.ReadAllBytes(file);
            for (int block = 0; block * FirmwareBlockSize < image.Length; block++)
            {
                byte[] data = image.Skip(block * FirmwareBlockSize).Take(FirmwareBlockSize).ToArray();
                byte[] reply = Exchange(new byte[] { 0x07 }.Concat(BitConverter.GetBytes(block)).Concat(data).ToArray());
                if (reply == null || reply.Length == 0)
                {
                    return (int)UploadError.ConnectionFailure;
                }
                if (reply[0] != 0x07)
                {
                    return (int)UploadError.ConnectionFailureDeviceBusy;
                }
            }
            if (verify)
            {
                byte[] sum = Exchange(new byte[] { 0x08 });
                if (sum == null || sum.Length < 4 || BitConverter.ToUInt32(sum, 0) != (uint)image.Sum(b => (long)b))
                {
                    return (int)UploadError.ConnectionFailure;
                }
            }
            return (int)UploadError.None;
        }

        /// <summary>
        /// Reads the product table: true when the device answers. unitTypeChanged when its hardware
        /// release is not the one expected; eeziRiderWizardIsInstalled from features bit 1.
        /// </summary>
        public bool Connect(int hardwareReleaseID, out bool unitTypeChanged, out bool eeziRiderWizardIsInstalled)
        {
            Product product = SharedDeviceMethods.ReadProductInfoDataFromByteArray(ReadProductTable());
            unitTypeChanged = product != null && product.CalculatedHardwareReleaseID != hardwareReleaseID;
            eeziRiderWizardIsInstalled = product != null && SharedDeviceMethods.GetBit(product.DeviceFeatures, 1);
            return product != null;
        }

        public bool SetVolatilitySPARAM()
        {
            byte[] reply = Exchange(new byte[] { 0x09 });
            return reply != null && reply.Length > 0 && reply[0] == 0x09;
        }

        /// <summary>The product and ECU status; the product is null when its software version is not softwareVersion.</summary>
        public Tuple<Product, ECUStatus> ReadDeviceStatus(int softwareVersion)
        {
            Product product = SharedDeviceMethods.ReadProductInfoDataFromByteArray(ReadProductTable());
            var status = new ECUStatus();
            if (!ReadHardware(out status.EeziRider.DW, out status.ELX.DW, out status.EliuOk, out status.Hardware))
            {
                status = null;
            }
            return Tuple.Create(product != null && product.SoftwareVersion == softwareVersion ? product : null, status);
        }

        /// <summary>The named parameter values the device holds: TuneFile and VariantFile.</summary>
        public System.Collections.Generic.Dictionary<string, long> ReadParameterValues()
        {
            byte[] reply = Exchange(new byte[] { 0x0A });
            var values = new System.Collections.Generic.Dictionary<string, long>();
            if (reply != null && reply.Length >= 16)
            {
                values["TuneFile"] = BitConverter.ToInt64(reply, 0);
                values["VariantFile"] = BitConverter.ToInt64(reply, 8);
            }
            return values;
        }

        private void OpenSocket()
        {
            try
            {
                client = new TcpClient();
                client.Connect(host, port);
                client.ReceiveTimeout = 2000;
                client.SendTimeout = 2000;
                Socket = client.Client;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("The Wi-Fi module at " + host + ":" + port + " could not be reached. Error: " + ex.Message);
            }
        }

        /// <summary>Sends one request and reads its reply; null when the device does not answer.</summary>
        private byte[] Exchange(byte[] request, int pieceDelay = -1)
        {
            lock (exchangeLock)
            {
                try
                {
                    Stream stream = IsSerial ? SerialPort.BaseStream : client.GetStream();
                    byte[] frame = BitConverter.GetBytes(request.Length).Concat(request).ToArray();
                    for (int offset = 0; offset < frame.Length; offset += pieceDelay >= 0 ? 64 : frame.Length)
                    {
                        stream.Write(frame, offset, Math.Min(pieceDelay >= 0 ? 64 : frame.Length, frame.Length - offset));
                        if (pieceDelay > 0)
                        {
                            Thread.Sleep(pieceDelay);
                        }
                    }
                    int length = BitConverter.ToInt32(ReadExactly(stream, 4), 0);
                    return ReadExactly(stream, length);
                }
                catch (Exception ex)
                {
                    TuningFactory.LogError("The device did not answer command " + request[0] + ". Error: " + ex.Message);
                    return null;
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new IOException("The connection was closed.");
                }
                read += n;
            }
            return buffer;
        }
    }
}
