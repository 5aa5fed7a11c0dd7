// Stand-in for the portal server that the device manager and the maker's library call over HTTP with
// JSON. Its state is in memory, seeded from seed.json: companies, members (with e-mail address and
// password) and devices. A device moves through its life as the program's calls ask:
// add (New, batch "0") -> dispatch (batch set, joins the manufacturer's open group) -> group sent
// (Dispatched) -> received at the factory (DealerAssigned) -> factory test -> activate or accept
// (CustomerReceived at the dealer the group named, else Warranty) -> dealer received -> dealer test
// -> activate (CustomerReceived for the dealer's customer) -> customer received (Warranty) -> assign
// (WarrantyReceived). A step that the device's state or the member's role does not allow answers
// Success false with the reason.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:5080");
var app = builder.Build();

var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var state = JsonSerializer.Deserialize<PortalState>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), options);
string updatesFolder = Path.Combine(builder.Environment.ContentRootPath, "updates");
var gate = new object();
string[] StatusNames = { "New", "Dispatched", "Dealer Assigned", "Dealer Received", "Customer Received", "Warranty", "Warranty Received" };

app.MapGet("/", () => "portal");

app.MapPost("/authcontroller/login", (LoginRequest login) =>
{
    var member = state.Members.FirstOrDefault(m => string.Equals(m.EmailAddress, login.EmailAddress, StringComparison.OrdinalIgnoreCase) && m.Password == login.Password);
    return member == null ? Results.Unauthorized() : Results.Json(MemberRecord(member));
});

// The program's calls to the software controller carry its apikey and Basic authorization headers.
var software = app.MapGroup("/softwarecontroller").AddEndpointFilter(async (context, next) =>
{
    var headers = context.HttpContext.Request.Headers;
    bool signed = !string.IsNullOrWhiteSpace(headers["apikey"]) && headers.Authorization.ToString().StartsWith("Basic ") && headers.Authorization.ToString().Length > 6;
    return signed ? await next(context) : Results.Unauthorized();
});

software.MapPost("/getDeviceDetails", (DeviceQuery query) =>
{
    lock (gate)
    {
        var device = state.Devices.FirstOrDefault(d => d.SerialNo == NormalSerial(query.SerialNo));
        return device == null ? Results.Text("") : Results.Json(DeviceRecord(device));
    }
});

software.MapPost("/addDevice", (AddRequest request) => Step(request.MemberID, 0, (member, _) =>
{
    if (member.MemberTypeID != 5 || member.CompanyID != 1)
        return "Only the manufacturer can add a device.";
    string serial = NormalSerial(request.SerialNo);
    if (state.Devices.Any(d => d.SerialNo == serial))
        return "The device " + serial + " is already on the portal.";
    state.Devices.Add(new PortalDevice
    {
        DeviceID = state.Devices.Select(d => d.DeviceID).DefaultIfEmpty().Max() + 1,
        SerialNo = serial,
        HardwareReleaseTypeID = request.HardwareReleaseTypeID,
        CustomerCode = 1,
        DeviceStatusTypeID = Status.New,
        BatchNo = "0",
        BoardDate = int.Parse(DateTime.Now.ToString("MMyy")),
        BoardSerialNo = "00 00 00 00",
        DealerCompanyID = 1,
        CustomerMemberID = 1
    });
    return null;
}));

software.MapPost("/markDeviceAsDispatch", (DispatchRequest request) => Step(request.MemberID, request.DeviceID, (member, device) =>
{
    if (member.MemberTypeID != 5)
        return "Only the manufacturer can dispatch a device.";
    if (device.DeviceStatusTypeID != Status.New || device.BatchNo != "0")
        return "The device is not new or is already in a batch.";
    if (string.IsNullOrWhiteSpace(request.BatchNo) || request.BatchNo == "0")
        return "No batch number was given.";
    device.BatchNo = request.BatchNo;
    var group = state.Groups.FirstOrDefault(g => g.MemberID == member.MemberID && !g.Sent);
    if (group == null)
    {
        group = new DispatchGroup { ManufacturerDispatchGroupID = state.Groups.Count + 1, MemberID = member.MemberID, CreatedDateTime = DateTime.Now };
        state.Groups.Add(group);
    }
    group.DeviceIDs.Add(device.DeviceID);
    return null;
}));

software.MapGet("/listManufacturerDispatchGroupDetails/{memberID:int}", (int memberID) =>
{
    lock (gate)
    {
        var group = state.Groups.FirstOrDefault(g => g.MemberID == memberID && !g.Sent);
        return group == null ? Results.Text("") : Results.Json(new
        {
            group.ManufacturerDispatchGroupID,
            group.CreatedDateTime,
            DeviceSerialNumbers = group.DeviceIDs.Select(id => state.Devices.First(d => d.DeviceID == id).SerialNo).ToList()
        });
    }
});

software.MapPost("/sendManufacturerDispatchGroup", (GroupRequest request) => Step(request.MemberID, 0, (member, _) =>
{
    var group = state.Groups.FirstOrDefault(g => g.MemberID == member.MemberID && !g.Sent);
    if (member.MemberTypeID != 5 || group == null || group.DeviceIDs.Count == 0)
        return "There is no open group of devices to dispatch.";
    int? dealerCompanyID = null;
    if (!string.IsNullOrWhiteSpace(request.DealerEmailAddress))
    {
        var dealer = state.Members.FirstOrDefault(m => string.Equals(m.EmailAddress, request.DealerEmailAddress.Trim(), StringComparison.OrdinalIgnoreCase) && m.CompanyID > 1);
        if (dealer == null)
            return "No dealer has the e-mail address " + request.DealerEmailAddress + ".";
        dealerCompanyID = dealer.CompanyID;
    }
    foreach (var device in state.Devices.Where(d => group.DeviceIDs.Contains(d.DeviceID)))
    {
        device.DeviceStatusTypeID = Status.Dispatched;
        device.DealerCompanyID = 1;
        device.CustomerMemberID = 1;
        device.NextDealerCompanyID = dealerCompanyID;
    }
    group.Sent = true;
    return null;
}));

software.MapPost("/receiveDevice", (DeviceRequest request) => Step(request.MemberID, request.DeviceID, (member, device) =>
{
    if (member.CompanyID == 1 && member.MemberTypeID != 5 && device.DeviceStatusTypeID == Status.Dispatched && device.DealerCompanyID == 1 && device.CustomerMemberID == 1)
        device.DeviceStatusTypeID = Status.DealerAssigned;
    else if (member.CompanyID > 1 && device.DeviceStatusTypeID == Status.CustomerReceived && device.DealerCompanyID == member.CompanyID && device.CustomerMemberID == 1)
        device.DeviceStatusTypeID = Status.DealerReceived;
    else if (member.MemberTypeID == 6 && (device.DeviceStatusTypeID == Status.CustomerReceived || device.DeviceStatusTypeID == Status.WarrantyReceived) && device.CustomerMemberID == member.MemberID)
        device.DeviceStatusTypeID = Status.Warranty;
    else
        return "The device can not be received by you in its state (" + StatusName(device.DeviceStatusTypeID) + ").";
    return null;
}, device => device.BoardSerialNo));

software.MapPost("/completeTalvaTraTest", (DeviceRequest request) => Step(request.MemberID, request.DeviceID, (member, device) =>
{
    if (member.CompanyID != 1 || device.DeviceStatusTypeID != Status.DealerAssigned)
        return "The factory test can only be completed at the factory for a received device.";
    device.EeziRiderTestCompleted = true;
    return null;
}));

software.MapPost("/completeDealerTest", (DeviceRequest request) => Step(request.MemberID, request.DeviceID, (member, device) =>
{
    if (member.CompanyID <= 1 || device.DeviceStatusTypeID != Status.DealerReceived || device.DealerCompanyID != member.CompanyID)
        return "The dealer test can only be completed by the dealer that received the device.";
    device.DealerTestCompleted = true;
    return null;
}));

software.MapPost("/activateDevice", (DeviceRequest request) => Step(request.MemberID, request.DeviceID, (member, device) =>
{
    if (member.CompanyID == 1 && member.MemberTypeID != 5 && device.DeviceStatusTypeID == Status.DealerAssigned)
    {
        if (!device.EeziRiderTestCompleted && !device.DealerTestCompleted)
            return "The device is not tested yet.";
        if (device.BoardSerialNo == "00 00 00 00")
            return "A device with no board serial number is accepted, not activated.";
        return SendOnFromFactory(device);
    }
    if (member.CompanyID > 1 && device.DeviceStatusTypeID == Status.DealerReceived && device.DealerCompanyID == member.CompanyID)
    {
        if (!device.DealerTestCompleted)
            return "The dealer test is not completed yet.";
        var customer = state.Members.FirstOrDefault(m => m.CustomerOfCompanyID == member.CompanyID);
        if (customer == null)
            return "The dealer has no customer to activate the device for.";
        device.DeviceStatusTypeID = Status.CustomerReceived;
        device.CustomerMemberID = customer.MemberID;
        return null;
    }
    return "The device can not be activated by you in its state (" + StatusName(device.DeviceStatusTypeID) + ").";
}));

software.MapPost("/acceptDevice", (DeviceRequest request) => Step(request.MemberID, request.DeviceID, (member, device) =>
{
    if (member.CompanyID != 1 || member.MemberTypeID == 5 || device.DeviceStatusTypeID != Status.DealerAssigned)
        return "The device can not be accepted by you in its state (" + StatusName(device.DeviceStatusTypeID) + ").";
    if (!device.EeziRiderTestCompleted)
        return "The eeziRider test is not completed yet.";
    return SendOnFromFactory(device);
}));

software.MapPost("/assignDevice", (DeviceRequest request) => Step(request.MemberID, request.DeviceID, (member, device) =>
{
    if (device.DeviceStatusTypeID != Status.Warranty)
        return "Only a device under warranty can be assigned.";
    device.DeviceStatusTypeID = Status.WarrantyReceived;
    if (member.MemberTypeID == 6)
        device.CustomerMemberID = member.MemberID;
    else if (member.CompanyID > 1)
        device.DealerCompanyID = member.CompanyID;
    return null;
}));

// The configuration variance check that the maker's library asks for a device of type 200.
app.MapGet("/etxcontroller/latestConfigID", () => state.LatestConfigID);

app.MapPost("/etxcontroller/checkVariance", (JsonObject check) =>
{
    lock (gate)
    {
        int key = (int)check["VarianceKey"];
        string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(check["ParameterSetList"]?.ToJsonString() ?? "")));
        var status = check["DeviceStatusData"];
        int deviceMode = status == null ? 0 : (int)((uint)status["EeziRider"]["DW"] & 1);
        int hardwareBuild = status == null ? 0 : (int)(long)status["Hardware"];
        bool changed = state.Configs.TryGetValue(key, out var known) && known != fingerprint;
        int varianceID = key;
        bool solved = false;
        if (!state.Configs.ContainsKey(key))
        {
            state.Configs[key] = fingerprint;
        }
        else if (changed)
        {
            var match = state.Configs.FirstOrDefault(c => c.Value == fingerprint);
            solved = match.Value != null;
            varianceID = solved ? match.Key : state.Configs.Keys.Max() + 1;
            state.Configs[varianceID] = fingerprint;
            state.LatestConfigID = varianceID;
        }
        return Results.Json(new { DeviceMode = deviceMode, DeviceVarianceId = varianceID, IsVarianceChanged = changed, IsConflictSolved = solved, HardwareBuild = hardwareBuild });
    }
});

// The update folders: each brand's folder under updates/ lists its release files.
app.MapGet("/Portal/brand/{**path}", (string path) =>
{
    string local = Path.GetFullPath(Path.Combine(updatesFolder, path ?? ""));
    if (!local.StartsWith(Path.GetFullPath(updatesFolder)))
        return Results.NotFound();
    if (File.Exists(local))
        return Results.File(local, "application/octet-stream");
    if (!Directory.Exists(local))
        return Results.NotFound();
    var links = Directory.GetDirectories(local).Select(d => Path.GetFileName(d) + "/")
        .Concat(Directory.GetFiles(local).Select(Path.GetFileName).Where(f => !f.StartsWith(".")))
        .Select(name => "<a href=\"" + Uri.EscapeDataString(name.TrimEnd('/')) + (name.EndsWith("/") ? "/" : "") + "\">" + name + "</a>");
    return Results.Content("<html><body>" + string.Join("<br>", links) + "</body></html>", "text/html");
});

app.Run();

// Runs one step of a device's life for a member: null from the step is success; else its reason.
IResult Step(int memberID, int deviceID, Func<PortalMember, PortalDevice, string> step, Func<PortalDevice, string> message = null)
{
    lock (gate)
    {
        var member = state.Members.FirstOrDefault(m => m.MemberID == memberID);
        var device = state.Devices.FirstOrDefault(d => d.DeviceID == deviceID);
        string reason = member == null ? "Unknown member." : deviceID != 0 && device == null ? "Unknown device." : step(member, device);
        return Results.Json(new { Success = reason == null, Message = reason ?? (device != null && message != null ? message(device) : "") });
    }
}

// From the factory the device goes on to the dealer its group named, else into warranty at the factory.
string SendOnFromFactory(PortalDevice device)
{
    device.DeviceStatusTypeID = device.NextDealerCompanyID == null ? Status.Warranty : Status.CustomerReceived;
    device.DealerCompanyID = device.NextDealerCompanyID ?? 1;
    device.CustomerMemberID = 1;
    return null;
}

// "003 010 200 007" and "3 10 200 7" name the same device.
static string NormalSerial(string serial) =>
    string.Join(" ", (serial ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(part => int.TryParse(part, out int n) ? n.ToString() : part));

string StatusName(int status) => status >= 1 && status <= StatusNames.Length ? StatusNames[status - 1] : status.ToString();

object MemberRecord(PortalMember m) => new
{
    m.MemberID, m.MemberTypeID, m.CompanyID, m.FirstName, m.LastName,
    CompanyName = state.Companies.FirstOrDefault(c => c.CompanyID == m.CompanyID)?.Name ?? ""
};

object DeviceRecord(PortalDevice d) => new
{
    d.DeviceID, d.Blacklisted, d.ForceAllowClassification,
    DeviceType = new { d.CustomerCode },
    DeviceStatusType = new { Description = StatusName(d.DeviceStatusTypeID) },
    d.DeviceStatusTypeID, d.BatchNo, d.BoardDate, d.BoardSerialNo, d.DealerCompanyID,
    DealerCompany = new { CompanyID = d.DealerCompanyID },
    d.CustomerMemberID, d.EeziRiderTestCompleted, d.DealerTestCompleted
};

static class Status
{
    public const int New = 1, Dispatched = 2, DealerAssigned = 3, DealerReceived = 4, CustomerReceived = 5, Warranty = 6, WarrantyReceived = 7;
}

class PortalState
{
    public List<PortalCompany> Companies { get; set; } = new();
    public List<PortalMember> Members { get; set; } = new();
    public List<PortalDevice> Devices { get; set; } = new();
    public List<DispatchGroup> Groups { get; set; } = new();
    public int LatestConfigID { get; set; }
    public Dictionary<int, string> Configs { get; set; } = new();
}

class PortalCompany
{
    public int CompanyID { get; set; }
    public string Name { get; set; }
}

class PortalMember
{
    public int MemberID { get; set; }
    public int MemberTypeID { get; set; }
    public int CompanyID { get; set; }
    public int? CustomerOfCompanyID { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string EmailAddress { get; set; }
    public string Password { get; set; }
}

class PortalDevice
{
    public int DeviceID { get; set; }
    public string SerialNo { get; set; }
    public int HardwareReleaseTypeID { get; set; }
    public int CustomerCode { get; set; }
    public bool Blacklisted { get; set; }
    public bool ForceAllowClassification { get; set; }
    public int DeviceStatusTypeID { get; set; }
    public string BatchNo { get; set; }
    public int BoardDate { get; set; }
    public string BoardSerialNo { get; set; }
    public int DealerCompanyID { get; set; }
    public int CustomerMemberID { get; set; }
    public int? NextDealerCompanyID { get; set; }
    public bool EeziRiderTestCompleted { get; set; }
    public bool DealerTestCompleted { get; set; }
}

class DispatchGroup
{
    public int ManufacturerDispatchGroupID { get; set; }
    public int MemberID { get; set; }
    public DateTime CreatedDateTime { get; set; }
    public bool Sent { get; set; }
    public List<int> DeviceIDs { get; set; } = new();
}

record LoginRequest(string EmailAddress, string Password);
record DeviceQuery(string SerialNo, string BoardSerialNo, int HardwareReleaseTypeID);
record AddRequest(string SerialNo, int HardwareReleaseTypeID, int MemberID, string SoftwareDetails);
record DispatchRequest(int DeviceID, int MemberID, string BatchNo, string SoftwareDetails);
record GroupRequest(int MemberID, string DealerEmailAddress, string SoftwareDetails);
record DeviceRequest(int DeviceID, int MemberID, string SoftwareDetails);
