// Stand-in for the device portal, which can't be had here: it serves the calls that ApiManager and the
// Diagnostic Tool make, from the device types, firmwares, devices, user and tool version in data/portal.json,
// hands out the files in data/files, keeps the access tokens it issues and the calibrations in memory,
// and writes each submitted diagnostic log to the logs folder beside it.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

DevicePortal.Build(args).Run();

public record DeviceTypeData(string Type, string Name);
public record FirmwareData(Guid Id, string Name, string DeviceType, string DeviceTypeName, int Version, string VersionFormated, bool PreRelease, string File);
public record DeviceData(string Id, int TenantId, string TenantName, string DeviceName);
public record UserData(string UserNameOrEmailAddress, string Password);
public record ToolData(string Version, string File);
public record PortalData(List<DeviceTypeData> DeviceTypes, List<FirmwareData> Firmwares, List<DeviceData> Devices, List<UserData> Users, ToolData DiagnosticTool);
public record LogInput(string UniqueId, string Email, string Log, string Comment);
public record CalibrationInput(string DeviceUniqueId, int ScaleNumber, int Calibration, int Offset);

public static class DevicePortal
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var dataFolder = Path.Combine(AppContext.BaseDirectory, "data");
        var logsFolder = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "logs")).FullName;
        var data = JsonSerializer.Deserialize<PortalData>(File.ReadAllText(Path.Combine(dataFolder, "portal.json")), JsonSerializerOptions.Web);
        var tokens = new ConcurrentDictionary<string, string>();
        var calibrations = new ConcurrentDictionary<(string, int), CalibrationInput>();

        string Link(HttpRequest request, string file) => $"{request.Scheme}://{request.Host}/files/{Uri.EscapeDataString(file)}";
        IResult Success(object result) => Results.Ok(new { result, success = true });
        bool IsAuthorized(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && tokens.ContainsKey(header.Substring("Bearer ".Length));
        }

        const string tool = "/api/services/app/DiagnosticTool/";
        app.MapGet(tool + "GetDeviceTypes", () => Success(data.DeviceTypes));
        app.MapGet(tool + "GetFirmwares", (string type, HttpRequest request) => Success(data.Firmwares.Where(f => f.DeviceType == type)
            .Select(f => new { f.Id, f.Name, f.DeviceType, f.DeviceTypeName, f.Version, f.VersionFormated, f.PreRelease, DownloadLink = Link(request, f.File) })));
        app.MapGet(tool + "GetLatestDiagnosticTool", (HttpRequest request) => Success(new { data.DiagnosticTool.Version, DownloadUrl = Link(request, data.DiagnosticTool.File) }));
        app.MapPost(tool + "SubmitDiagnosticLog", (LogInput input) =>
        {
            if (string.IsNullOrEmpty(input.Log))
                return Results.BadRequest(new { result = new { message = "The log is empty." }, success = false });
            File.WriteAllText(Path.Combine(logsFolder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.txt"),
                $"UniqueId: {input.UniqueId}\nEmail: {input.Email}\nComment: {input.Comment}\n\n{input.Log}");
            return Success(new { message = "Log received." });
        });
        app.MapPost("/api/TokenAuth/Authenticate", (UserData input) =>
        {
            if (!data.Users.Contains(input))
                return Results.Unauthorized();
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            tokens[token] = input.UserNameOrEmailAddress;
            return Success(new { accessToken = token });
        });
        app.MapPost(tool + "SetScaleCalibration", (CalibrationInput input, HttpRequest request) =>
        {
            if (!IsAuthorized(request))
                return Results.Unauthorized();
            calibrations[(input.DeviceUniqueId, input.ScaleNumber)] = input;
            return Success(null);
        });
        app.MapGet(tool + "GetScaleCalibration", (string deviceUniqueId, int scaleNumber, HttpRequest request) =>
        {
            if (!IsAuthorized(request))
                return Results.Unauthorized();
            if (!calibrations.TryGetValue((deviceUniqueId, scaleNumber), out var calibration))
                return Results.NotFound();
            return Success(new { deviceId = calibration.DeviceUniqueId, index = calibration.ScaleNumber, calibration = calibration.Calibration, offset = calibration.Offset });
        });
        app.MapGet("/api/services/app/Public/GetDeviceInfo", (string id) =>
        {
            var device = data.Devices.FirstOrDefault(d => d.Id == id);
            if (device == null)
                return Results.NotFound();
            return Success(new { tenantId = device.TenantId, tenantName = device.TenantName, deviceName = device.DeviceName, deviceId = device.Id });
        });
        app.MapGet("/files/{name}", (string name) =>
        {
            var path = Path.Combine(dataFolder, "files", name);
            return File.Exists(path) ? Results.File(path, "application/octet-stream", name) : Results.NotFound();
        });

        return app;
    }
}
