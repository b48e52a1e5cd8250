using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace TelneVan.Licensing
{
    /// <summary>
    /// Asks the licence server, by JSON over HTTP, for this machine's status and sends activation
    /// codes. The LAXBEL_LICENSE_API environment variable, when set, replaces the server address.
    /// It keeps no licence file: every check asks the server.
    /// </summary>
    public sealed class LicensingService
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
        private readonly string _apiBase;

        public LicensingService(string apiBase)
        {
            _apiBase = apiBase;
        }

        /// <summary>
        /// No server reachable gives InternetRequired; an HTTP error, an unreadable answer, ok false
        /// or an unknown status gives NeedActivation. The LicenseInfo is never null.
        /// </summary>
        public async Task<(LicenseStatus, LicenseInfo)> LoadStatusAsync(string apiBase)
        {
            var (reached, answer) = await PostAsync(apiBase, "status", new { machine_id = MachineIdProvider.GetMachineId() });
            if (!reached)
                return (LicenseStatus.InternetRequired, new LicenseInfo { Status = "INTERNET REQUIRED" });
            if (answer == null)
                return (LicenseStatus.NeedActivation, new LicenseInfo { Status = "NOT ACTIVATED" });

            var status = !answer.ok ? LicenseStatus.NeedActivation : (answer.status ?? "").ToUpperInvariant() switch
            {
                "ACTIVE" => LicenseStatus.Active,
                "LIFETIME" or "REGISTERED" => LicenseStatus.Perpetual,
                "TRIAL" => LicenseStatus.TrialActive,
                "EXPIRED" => LicenseStatus.Expired,
                "TAMPERED" or "REINSTALL" => LicenseStatus.TamperedOrReinstall,
                _ => LicenseStatus.NeedActivation
            };

            var info = new LicenseInfo
            {
                Status = string.IsNullOrWhiteSpace(answer.status) ? status.ToString() : answer.status,
                RegisteredTo = answer.registered_to ?? "",
                Company = answer.company ?? "",
                ServerTimeUtc = answer.server_time_utc
            };
            if (DateTime.TryParse(answer.valid_to, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var validTo))
                info.ExpiryDate = validTo;
            return (status, info);
        }

        /// <summary>
        /// Returns the server's ok and message; no server reachable gives false.
        /// </summary>
        public async Task<(bool, string)> ActivateAsync(string code, string apiBase)
        {
            var (reached, answer) = await PostAsync(apiBase, "activate", new { code, machine_id = MachineIdProvider.GetMachineId() });
            if (!reached)
                return (false, "Internet is required to activate your license.");
            if (answer == null)
                return (false, "The license server gave no valid answer.");
            return (answer.ok, answer.message ?? "");
        }

        /// <summary>
        /// Reached is false only when no answer came at all (no connection or a time-out); an
        /// HTTP error or an answer that is not a licence response gives a null answer.
        /// </summary>
        private async Task<(bool Reached, LicenseServerResponse? Answer)> PostAsync(string apiBase, string action, object body)
        {
            var env = Environment.GetEnvironmentVariable("LAXBEL_LICENSE_API");
            var baseUrl = !string.IsNullOrWhiteSpace(env) ? env : string.IsNullOrWhiteSpace(apiBase) ? _apiBase : apiBase;
            try
            {
                using var response = await Http.PostAsJsonAsync(baseUrl.TrimEnd('/') + "/api/license/" + action, body);
                if (!response.IsSuccessStatusCode)
                    return (true, null);
                return (true, await response.Content.ReadFromJsonAsync<LicenseServerResponse>());
            }
            catch (HttpRequestException ex) when (ex.StatusCode == null)
            {
                return (false, null);
            }
            catch (TaskCanceledException)
            {
                return (false, null);
            }
            catch
            {
                return (true, null);
            }
        }
    }
}
