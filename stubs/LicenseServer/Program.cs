// Stand-in for the plug-in's licence server. It knows no serial number and makes no key:
// every POST /api/license/check is refused. Start it with
//   dotnet run --project stubs/LicenseServer --urls http://127.0.0.1:5082
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

app.MapGet("/", () => "Licence server stand-in: every check is refused.");

app.MapPost("/api/license/check", (LicenseCheckRequest request) =>
    Results.Json(new LicenseCheckResponse
    {
        Status = "BadSerialNumber",
        Message = "Serial number refused"
    }, statusCode: StatusCodes.Status403Forbidden));

app.Run();

/// <summary>
/// Body of a licence check (serial number and store URL).
/// </summary>
public class LicenseCheckRequest
{
    public string SerialNumber { get; set; }
    public string StoreUrl { get; set; }
}

/// <summary>
/// Answer of a licence check.
/// </summary>
public class LicenseCheckResponse
{
    public string Status { get; set; }
    public string Message { get; set; }
}
