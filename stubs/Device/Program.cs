// Stand-in for the device (a serial or Wi-Fi module device) that the device manager talks to. It listens
// on 127.0.0.1:8882, the Wi-Fi module's port, and answers the wire protocol that the maker's library
// stand-in describes at the top of stubs/TuningLibrary/Connection/ConnectionFactory.cs: the product
// table of the device in the data file named on the command line (device.json by default), the setup
// table (1793 bytes, held in memory; writes replace it), the limit and real-time tables (15 readings
// that change over time), the hardware status with the test mode, and the firmware blocks.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

string file = Path.Combine(AppContext.BaseDirectory, args.Length > 0 ? args[0] : "device.json");
var device = JsonSerializer.Deserialize<DeviceData>(File.ReadAllText(file), new JsonSerializerOptions(JsonSerializerDefaults.Web));
byte[] product = ProductTable(device);
byte[] setup = new byte[1793];
foreach (var entry in device.Setup)
    setup[int.Parse(entry.Key)] = entry.Value;
var firmware = new List<byte>();
var clock = Stopwatch.StartNew();
TimeSpan? testStarted = null;
bool volatility = false;
var gate = new object();

var listener = new TcpListener(IPAddress.Loopback, 8882);
listener.Start();
Console.WriteLine("Device " + string.Join(" ", device.SerialNumber.Reverse()) + " (program " + device.FirmwareProgramNo + ") listening on 127.0.0.1:8882");
while (true)
{
    var client = listener.AcceptTcpClient();
    _ = Task.Run(() => Serve(client));
}

void Serve(TcpClient client)
{
    using (client)
    using (var stream = client.GetStream())
    {
        try
        {
            while (true)
            {
                byte[] request = Read(stream, BinaryPrimitives.ReadInt32LittleEndian(Read(stream, 4)));
                byte[] reply;
                lock (gate)
                    reply = Answer(request);
                var frame = new byte[4 + reply.Length];
                BinaryPrimitives.WriteInt32LittleEndian(frame, reply.Length);
                reply.CopyTo(frame, 4);
                stream.Write(frame);
            }
        }
        catch (IOException)
        {
        }
    }
}

byte[] Answer(byte[] request)
{
    int seconds = (int)clock.Elapsed.TotalSeconds;
    switch (request[0])
    {
        case 0x01:
            return product;
        case 0x02:
            return setup;
        case 0x03:
            return RealTime(seconds).Take(request[1]).ToArray();
        case 0x04:
            var status = new byte[17];
            BinaryPrimitives.WriteUInt32LittleEndian(status, TestMode());
            status[8] = 1;
            BinaryPrimitives.WriteInt64LittleEndian(status.AsSpan(9), device.HardwareReleaseID);
            return status;
        case 0x05:
            return new byte[] { 0 };
        case 0x06:
            testStarted = clock.Elapsed;
            return new[] { request[1] };
        case 0x07:
            if (BinaryPrimitives.ReadInt32LittleEndian(request.AsSpan(1)) == 0)
                firmware.Clear();
            firmware.AddRange(request.Skip(5));
            return new byte[] { 0x07 };
        case 0x08:
            var sum = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(sum, (uint)firmware.Sum(b => (long)b));
            return sum;
        case 0x09:
            volatility = true;
            return new byte[] { 0x09 };
        case 0x0A:
            var values = new byte[16];
            BinaryPrimitives.WriteInt64LittleEndian(values, device.TuneFile);
            BinaryPrimitives.WriteInt64LittleEndian(values.AsSpan(8), device.VariantFile);
            return values;
        case 250:
            // Table, minimum and maximum of each reading; altitude (9) has none, then the end mark.
            return Enumerable.Range(0, 15).SelectMany(t => t == 9 ? new byte[] { 9, 0, 0 } : new byte[] { (byte)t, 0, 200 }).Concat(new byte[] { 250, 250, 250 }).ToArray();
        case 251:
        case 0xF6:
            // The table follows the command byte; its last byte, the fail-safe value, comes plus 2.
            if (request.Length < 1794)
                return Array.Empty<byte>();
            Array.Copy(request, 1, setup, 0, 1793);
            setup[1792] = (byte)Math.Max(0, request[1793] - 2);
            Console.WriteLine("Setup table written (command " + request[0] + ")" + (volatility ? " after the volatility parameter" : ""));
            return new[] { request[0] };
        default:
            return Array.Empty<byte>();
    }
}

// Test mode: on for 25 seconds after a test starts, capturing inputs from the fifth second.
uint TestMode()
{
    if (testStarted == null)
        return 0;
    double since = (clock.Elapsed - testStarted.Value).TotalSeconds;
    return since < 5 ? 1u : since < 25 ? 3u : 0u;
}

static byte[] RealTime(int t) => new[]
{
    8 + t % 30, t % 120, 100 + t % 50, t * 3 % 100, 95 + t % 10, 80 + t % 5, 25 + t % 3, t * 7 % 256,
    124 + t % 4, 0, 30 + t % 5, t / 5 % 2, t / 7 % 2, t * 3 % 100, 0
}.Select(v => (byte)v).ToArray();

static byte[] ProductTable(DeviceData d)
{
    var table = new byte[32];
    new[] { d.SoftwareVersion, d.ProtocolVersion, d.FirmwareProgramNo, d.FirmwareVersion, d.FirmwareNumberLocked, d.FirmwareTypeLocked, d.ProductReleaseID, d.Credits, d.HardwareStatus, d.Features }
        .Select(v => (byte)v).ToArray().CopyTo(table, 0);
    d.SerialNumber.Select(v => (byte)v).ToArray().CopyTo(table, 10);
    d.BoardSerialNumber.Select(v => (byte)v).ToArray().CopyTo(table, 14);
    table[18] = (byte)d.HardwareReleaseID;
    table[19] = (byte)(d.CustomerCode % 256);
    table[20] = (byte)(d.CustomerCode / 256);
    table[21] = (byte)d.ProductNumber;
    table[22] = (byte)(d.ProgramNumber % 256);
    table[23] = (byte)(d.ProgramNumber / 256);
    table[24] = (byte)d.DeviceType;
    Encoding.ASCII.GetBytes(d.FirmwareName.PadRight(7, '\0')[..7]).CopyTo(table, 25);
    return table;
}

static byte[] Read(Stream stream, int count)
{
    var buffer = new byte[count];
    stream.ReadExactly(buffer);
    return buffer;
}

class DeviceData
{
    public int SoftwareVersion { get; set; }
    public int ProtocolVersion { get; set; }
    public int FirmwareProgramNo { get; set; }
    public int FirmwareVersion { get; set; }
    public int FirmwareNumberLocked { get; set; }
    public int FirmwareTypeLocked { get; set; }
    public int ProductReleaseID { get; set; }
    public int Credits { get; set; }
    public int HardwareStatus { get; set; }
    public int Features { get; set; }
    public int[] SerialNumber { get; set; }
    public int[] BoardSerialNumber { get; set; }
    public int HardwareReleaseID { get; set; }
    public int CustomerCode { get; set; }
    public int ProductNumber { get; set; }
    public int ProgramNumber { get; set; }
    public int DeviceType { get; set; }
    public string FirmwareName { get; set; }
    public long TuneFile { get; set; }
    public long VariantFile { get; set; }
    public Dictionary<string, byte> Setup { get; set; }
}
