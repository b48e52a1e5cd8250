/*
 * Tests LicensingService's status and activation calls against three kinds of endpoint: the
 * LicenseServer assembly run in-process, a port where nothing listens, and a one-request
 * HttpListener that sends a chosen HTTP status and body. They check how server answers map to
 * LicenseStatus and LicenseInfo, that LAXBEL_LICENSE_API overrides the address passed in, and that
 * an unreachable server gives InternetRequired. Free ports come from UnusedUrl.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TelneVan.Licensing;
using Xunit;

namespace TelneVan.Tests
{
    /// <summary>
    /// One class, so that its tests run one at a time: one of them sets LAXBEL_LICENSE_API.
    /// </summary>
    public class LicensingServiceTests
    {
        /// <summary>
        /// Lazy starts the server once, on first use, and every test that needs it shares that one
        /// instance.
        /// </summary>
        private static readonly Lazy<string> StubUrl = new(StartStub);

        [Fact]
        public async Task StandIn_RefusesStatusAndActivation()
        {
            var service = new LicensingService(StubUrl.Value);

            // The server refuses the request, yet the info still carries the status text and a
            // server time.
            var (status, info) = await service.LoadStatusAsync(StubUrl.Value);
            Assert.Equal(LicenseStatus.NeedActivation, status);
            Assert.Equal("NOT_ACTIVATED", info.Status);
            Assert.False(string.IsNullOrEmpty(info.ServerTimeUtc));

            var (ok, message) = await service.ActivateAsync("ABC-123", StubUrl.Value);
            Assert.False(ok);
            // The activation message is expected to quote both the key and this machine's id.
            Assert.Contains("ABC-123", message);
            Assert.Contains(MachineIdProvider.GetMachineId(), message);
        }

        [Fact]
        public async Task EnvironmentVariable_ReplacesTheGivenAddress()
        {
            // The variable is process-wide, so it is cleared in the finally block to keep it from
            // affecting later tests.
            Environment.SetEnvironmentVariable("LAXBEL_LICENSE_API", StubUrl.Value);
            try
            {
                // The given address has no listener and would give InternetRequired, so
                // NeedActivation proves the variable's address was used instead.
                var (status, _) = await new LicensingService(UnusedUrl()).LoadStatusAsync(UnusedUrl());
                Assert.Equal(LicenseStatus.NeedActivation, status);
            }
            finally
            {
                Environment.SetEnvironmentVariable("LAXBEL_LICENSE_API", null);
            }
        }

        [Fact]
        public async Task NoServer_GivesInternetRequired()
        {
            var service = new LicensingService(UnusedUrl());

            var (status, info) = await service.LoadStatusAsync(UnusedUrl());
            Assert.Equal(LicenseStatus.InternetRequired, status);
            Assert.NotNull(info);

            var (ok, message) = await service.ActivateAsync("ABC-123", UnusedUrl());
            Assert.False(ok);
            Assert.Contains("Internet", message);
        }

        [Fact]
        public async Task ActiveAnswer_FillsLicenseInfo()
        {
            // The snake_case JSON fields are expected to fill the matching LicenseInfo properties.
            var (status, info) = await StatusFrom(200, "{\"ok\":true,\"status\":\"ACTIVE\",\"registered_to\":\"Ann\",\"company\":\"Acme\",\"valid_to\":\"2027-01-31\",\"server_time_utc\":\"2026-12-14T10:00:00Z\"}");

            Assert.Equal(LicenseStatus.Active, status);
            Assert.Equal(("ACTIVE", "Ann", "Acme", "2026-12-14T10:00:00Z"), (info.Status, info.RegisteredTo, info.Company, info.ServerTimeUtc));
            // valid_to is parsed into ExpiryDate as a date.
            Assert.Equal(new DateTime(2027, 1, 31), info.ExpiryDate);
        }

        /// <summary>
        /// A lowercase status still maps, as "registered" does to Perpetual. An ok of false, an
        /// unknown status, a non-2xx reply or a body that is not JSON all give NeedActivation, and
        /// info is never null.
        /// </summary>
        [Theory]
        [InlineData(200, "{\"ok\":true,\"status\":\"registered\"}", LicenseStatus.Perpetual)]
        [InlineData(200, "{\"ok\":true,\"status\":\"TRIAL\"}", LicenseStatus.TrialActive)]
        [InlineData(200, "{\"ok\":true,\"status\":\"EXPIRED\"}", LicenseStatus.Expired)]
        [InlineData(200, "{\"ok\":true,\"status\":\"TAMPERED\"}", LicenseStatus.TamperedOrReinstall)]
        [InlineData(200, "{\"ok\":false,\"status\":\"ACTIVE\"}", LicenseStatus.NeedActivation)]
        [InlineData(200, "{\"ok\":true,\"status\":\"BLOCKED\"}", LicenseStatus.NeedActivation)]
        [InlineData(500, "{\"ok\":true,\"status\":\"ACTIVE\"}", LicenseStatus.NeedActivation)]
        [InlineData(200, "not json", LicenseStatus.NeedActivation)]
        public async Task ServerAnswer_MapsToStatus(int httpStatus, string body, LicenseStatus expected)
        {
            var (status, info) = await StatusFrom(httpStatus, body);

            Assert.Equal(expected, status);
            Assert.NotNull(info);
        }

        /// <summary>
        /// Answers one status request with the given HTTP status and body.
        /// </summary>
        private static async Task<(LicenseStatus, LicenseInfo)> StatusFrom(int httpStatus, string body)
        {
            var url = UnusedUrl();
            using var listener = new HttpListener();
            // HttpListener prefixes must end with a slash.
            listener.Prefixes.Add(url + "/");
            listener.Start();
            // Serves exactly one request on a background task. Awaiting it after the call passes
            // on any exception thrown on the server side.
            var serve = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                context.Response.StatusCode = httpStatus;
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            });
            var result = await new LicensingService(url).LoadStatusAsync(url);
            await serve;
            return result;
        }

        /// <summary>
        /// Runs the stand-in licence server of stubs/LicenseServer on a free port of 127.0.0.1.
        /// </summary>
        private static string StartStub()
        {
            var url = UnusedUrl();
            var entryPoint = Assembly.Load("LicenseServer").EntryPoint!;
            // Runs the assembly's entry point with --urls on a background task; nothing here stops
            // it afterwards.
            _ = Task.Run(() => entryPoint.Invoke(null, new object[] { new[] { "--urls", url } }));
            var port = new Uri(url).Port;
            // Tries a TCP connect up to 100 times, 100 ms apart, so startup gets about 10 seconds
            // before the TimeoutException.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port);
                    return url;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("The licence server stand-in did not start.");
        }

        private static string UnusedUrl()
        {
            // Port 0 asks the operating system for a free port. The port is released at once, so
            // it is only likely to be free when it is actually used.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return $"http://127.0.0.1:{port}";
        }
    }
}
