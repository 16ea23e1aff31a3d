/*
 * Tests ApiManager end to end against the portal app that DevicePortal.Build returns, without
 * mocks. PortalFixture starts one instance for the whole "Portal" collection and publishes its
 * address in the ELRAFEN_API_URL environment variable, which ApiManager is expected to read. Tests
 * that need a failing server point that process-wide variable somewhere else and restore it in a
 * finally block, so later tests still reach the running portal. Results are checked as the portal
 * shapes them: lists filtered by type, a 400 body carrying a reason, 401 for unknown tokens and
 * 404 for unknown ids.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Elrafen.Common.Models;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Elrafen.Common.Tests
{
    // Starts the device portal stand-in on a free port and points ApiManager at it through ELRAFEN_API_URL.
    public class PortalFixture : IAsyncLifetime
    {
        /// <summary>
        /// One instance lives from InitializeAsync to DisposeAsync and is shared by every test in
        /// the collection.
        /// </summary>
        private WebApplication _portal;

        public async Task InitializeAsync()
        {
            // Port 0 lets the operating system pick a free loopback port, and the Warning log
            // level keeps request logging out of the test output.
            _portal = DevicePortal.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
            await _portal.StartAsync();
            // Read after StartAsync, so Urls holds the port actually bound rather than 0.
            Environment.SetEnvironmentVariable("ELRAFEN_API_URL", _portal.Urls.First());
        }

        public async Task DisposeAsync()
        {
            Environment.SetEnvironmentVariable("ELRAFEN_API_URL", null);
            await _portal.StopAsync();
        }
    }

    /// <summary>
    /// With parallelization disabled this collection never runs alongside others, which matters
    /// because the tests change a process-wide environment variable.
    /// </summary>
    [CollectionDefinition("Portal", DisableParallelization = true)]
    public class PortalCollection : ICollectionFixture<PortalFixture>
    {
    }

    [Collection("Portal")]
    public class ApiManagerTests
    {
        /// <summary>
        /// The device-info test expects the portal to know this id, as "Hive scale 1" of "Demo
        /// Apiary".
        /// </summary>
        private const string DeviceId = "868325023058003";

        [Fact]
        public void DeviceTypesAreListedByName_AndTheApiIsInaccessibleWhenNothingListens()
        {
            var deviceTypes = new ApiManager().GetDeviceTypes();
            Assert.Contains(deviceTypes, d => d.Type == "V3S25" && d.ToString() == "PririLia V3 S25");
            Assert.True(new ApiManager().IsApiAccessible());

            var portalUrl = Environment.GetEnvironmentVariable("ELRAFEN_API_URL");
            // Binding to port 0 and stopping at once yields a port that was just free and now has
            // no listener, so connections to it are refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            try
            {
                Environment.SetEnvironmentVariable("ELRAFEN_API_URL", "http://127.0.0.1:" + closedPort + "/");
                // Both calls must report failure through their return values rather than by
                // throwing.
                Assert.False(new ApiManager().IsApiAccessible());
                Assert.False(new ApiManager().GetLatestDiagnosticTool().Success);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ELRAFEN_API_URL", portalUrl);
            }
        }

        [Fact]
        public void FirmwaresAreThoseOfTheGivenType()
        {
            var firmwares = new ApiManager().GetFirmwares("V3S25");
            Assert.True(firmwares.Count >= 2);
            Assert.All(firmwares, f => Assert.Equal("V3S25", f.DeviceType));
            // A prerelease's ToString appends " - Prerelease" to VersionFormated, e.g. "1.2" gives
            // "1.2 - Prerelease".
            Assert.Contains(firmwares, f => f.PreRelease && f.ToString() == f.VersionFormated + " - Prerelease");

            // An unknown type gives an empty list, not null.
            Assert.Empty(new ApiManager().GetFirmwares("UNKNOWN"));
        }

        [Fact]
        public void LatestDiagnosticToolHasAVersionAndADownload()
        {
            var latest = new ApiManager().GetLatestDiagnosticTool();
            Assert.True(latest.Success);
            // The version string must parse as System.Version and exceed 1.0, e.g. "1.0.1".
            Assert.True(new Version(latest.Result.Version) > new Version(1, 0));
            Assert.StartsWith(Environment.GetEnvironmentVariable("ELRAFEN_API_URL"), latest.Result.DownloadUrl);
        }

        [Fact]
        public void SendLogSucceeds_AnEmptyLogGivesThePortalsReason_AndAnEmptyAnswerAnError()
        {
            var sent = new ApiManager().SendLog(new SendLogInput { UniqueId = DeviceId, Log = "Type -> V3S25\r\n" });
            Assert.True(sent.IsSuccess);

            var empty = new ApiManager().SendLog(new SendLogInput { UniqueId = DeviceId, Log = "" });
            Assert.True(empty.IsError);
            // The portal answers an empty log with 400 and the reason "The log is empty.";
            // ApiManager is expected to prefix it with "Error: ".
            Assert.Equal("Error: The log is empty.", empty.Message);

            var portalUrl = Environment.GetEnvironmentVariable("ELRAFEN_API_URL");
            try
            {
                // No route exists under this path, so the portal returns 404 with no body and the
                // message falls back to the status text.
                Environment.SetEnvironmentVariable("ELRAFEN_API_URL", portalUrl + "/missing/");
                var notFound = new ApiManager().SendLog(new SendLogInput { UniqueId = DeviceId, Log = "Type -> V3S25\r\n" });
                Assert.True(notFound.IsError);
                Assert.Equal("Error: Not Found", notFound.Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ELRAFEN_API_URL", portalUrl);
            }
        }

        [Fact]
        public void LoginGivesAToken_AndAWrongPasswordGivesNone()
        {
            Assert.NotEmpty(Login("technician123"));
            // A wrong password makes the portal answer 401, which Login must turn into an empty
            // string rather than an exception.
            Assert.Equal(string.Empty, Login("wrong"));
        }

        [Fact]
        public void CalibrationIsSavedAndReadBack_OnlyWithAnIssuedToken()
        {
            var input = new ScaleCalibrationInput { DeviceUniqueId = DeviceId, ScaleNumber = 2, Calibration = 21450, Offset = -830 };
            var token = Login("technician123");

            Assert.True(new ApiManager().SetScaleCalibration(input, token));
            var saved = new ApiManager().GetScaleCalibration(input, token);
            Assert.Equal(21450, Convert.ToInt32(saved.Result.calibration));
            Assert.Equal(-830, Convert.ToInt32(saved.Result.offset));

            // The portal only accepts tokens it issued itself, so this one gets 401: Set returns
            // false and Get returns null.
            Assert.False(new ApiManager().SetScaleCalibration(input, "not-issued"));
            Assert.Null(new ApiManager().GetScaleCalibration(input, "not-issued"));
        }

        [Fact]
        public void DeviceInfoNamesTenantAndDevice_AndAnUnknownIdGivesNull()
        {
            var info = new ApiManager().GetDeviceInfo(DeviceId);
            Assert.True(info.success);
            Assert.Equal("Demo Apiary", info.result.tenantName);
            Assert.Equal("Hive scale 1", info.result.deviceName);

            // An id the portal doesn't know gets 404, which GetDeviceInfo must turn into null.
            Assert.Null(new ApiManager().GetDeviceInfo("000000000000000"));
        }

        private static string Login(string password)
        {
            return new ApiManager().LoginBeeApi(new ApiLoginInputModel { userNameOrEmailAddress = "technician", password = password });
        }
    }
}
