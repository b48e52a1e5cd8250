// Stand-in for the licence server, which can't be had here. It always refuses: the status answer
// says that the machine is not activated, and the activation answer refuses the code. Start it with
//   dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:5077
// and point the program at it with LAXBEL_LICENSE_API=http://127.0.0.1:5077.
var app = WebApplication.Create(args);

app.MapPost("/api/license/status", (LicenseRequest request) => new
{
    ok = false,
    status = "NOT_ACTIVATED",
    server_time_utc = DateTime.UtcNow.ToString("o"),
    message = $"Machine {request.machine_id} is not activated."
});

app.MapPost("/api/license/activate", (LicenseRequest request) => new
{
    ok = false,
    status = "NOT_ACTIVATED",
    server_time_utc = DateTime.UtcNow.ToString("o"),
    message = $"License code {request.code} is not valid for machine {request.machine_id}."
});

app.Run();

record LicenseRequest(string? code, string? machine_id);
