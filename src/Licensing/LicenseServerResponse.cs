/*
 * Holds one reply from the license server, with its properties named in lowercase snake_case and
 * most dates and times kept as raw strings. A default System.Text.Json deserializer binds each
 * property only to a JSON key of the same spelling.
 */
namespace TelneVan.Licensing;

public sealed class LicenseServerResponse
{
    public bool ok { get; set; }
    public string status { get; set; } = "";
    public string registered_to { get; set; } = "";
    public string company { get; set; } = "";
    public string valid_to { get; set; } = "";
    public string server_time_utc { get; set; } = "";
    public string? next_check_utc { get; set; }
    public string message { get; set; } = "";
    public string? token { get; set; }
}
