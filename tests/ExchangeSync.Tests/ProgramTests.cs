/*
 * Drives the sync program's command-line options end to end through SyncProgram, which each test
 * creates and disposes in a using block. A test may first replace program.Config with a JSON
 * object. It then calls Run with one option and, where the program waits for input, pairs of a
 * console text and the keys typed once that text appears. Run returns the console output. The
 * assertions read that output, the Config as the program left it, and the credential file under
 * DataFolder.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExchangeSync.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Createsampleconfig_writes_a_config_with_both_credential_sections_and_a_calendar_sync()
        {
            using (var program = new SyncProgram())
            {
                var output = program.Run("--createsampleconfig");

                Assert.Contains("Sample configuration created at", output);
                var config = program.Config;
                Assert.Equal("http://localhost:9001", (string)config["VertecCredentials"]["VertecOfficeConnectorUrl"]);
                // The sample reads the Exchange credentials from the credential store rather than
                // from the config.
                Assert.True((bool)config["ExchangeCredentials"]["RetrieveCredentialsFromCredentialManager"]);
                // SyncType 1 in the first sync config is what the test name calls a calendar sync.
                Assert.Equal(1, (int)config["SyncConfigs"][0]["SyncType"]);
            }
        }

        /// <summary>
        /// Each option is paired with the config section that it marks and the credential target
        /// name under which the typed values are stored.
        /// </summary>
        [Theory]
        [InlineData("--enterexchangepwd", "ExchangeCredentials", "talriVel VertecOfficeConnector Exchange Credentials")]
        [InlineData("--entervertecpwd", "VertecCredentials", "talriVel VertecOfficeConnector Vertec Credentials")]
        public void Entering_a_password_stores_the_typed_credentials_and_the_config_says_so(string option, string section, string target)
        {
            using (var program = new SyncProgram())
            {
                // Both sections start empty, so the flag checked below can only have been written
                // by Run.
                program.Config = JObject.FromObject(new { VertecCredentials = new { }, ExchangeCredentials = new { } });

                // Each answer ends with a carriage return, which acts as Enter at the prompt.
                program.Run(option, ("Username", "jdoe\r"), ("Password", "s3cret\r"));

                Assert.True((bool)program.Config[section]["RetrieveCredentialsFromCredentialManager"]);
                // The store is JSON keyed by target name, and the first element under a target
                // holds the user name.
                var store = JObject.Parse(File.ReadAllText(Path.Combine(program.DataFolder, "CredentialManagement", "credentials.json")));
                Assert.Equal("jdoe", (string)store[target][0]);
                // The typed password must not appear as plain text anywhere in the store.
                Assert.DoesNotContain("s3cret", store.ToString());
            }
        }

        [Fact]
        public void Runinteractive_starts_the_service_whose_timer_syncs_at_once_and_stops_it_on_a_key()
        {
            using (var program = new SyncProgram())
            {
                // The connector URL points at port 1 on the loopback address, so the sync that the
                // timer starts at once fails.
                program.Config = JObject.FromObject(new
                {
                    SyncEveryMins = 5,
                    VertecCredentials = new { VertecOfficeConnectorUrl = "http://127.0.0.1:1/" },
                    ExchangeCredentials = new { ExchangeEwsApiUrl = program.EwsUrl },
                    SyncConfigs = new[] { new { SyncType = 0, SmtpMailTargetExchangePostbox = "alice@mail.test" } }
                });

                // Run waits for that sync's error text and then types x, which stops the service.
                var output = program.Run("--runinteractive", ("Unknown exception while synchronising postbox 'alice@mail.test'", "x"));

                Assert.Contains("Starting talriVel VertecOfficeConnector Exchange-Sync...", output);
                Assert.Contains("Exchange-Sync service stopped.", output);
                Assert.Contains("All services stopped.", output);
            }
        }

        [Fact]
        public void Runinteractive_stopped_while_the_first_sync_waits_for_the_connector_lets_that_sync_end_quietly()
        {
            // Port 0 lets the system pick a free port, which the config reads back from
            // LocalEndpoint.
            var connector = new TcpListener(IPAddress.Loopback, 0);
            connector.Start();
            // Holds the sync's first request well past the key that stops the service, then drops it.
            connector.BeginAcceptTcpClient(result => { var client = connector.EndAcceptTcpClient(result); Thread.Sleep(8000); client.Close(); }, null);
            using (var program = new SyncProgram())
            {
                program.Config = JObject.FromObject(new
                {
                    SyncEveryMins = 5,
                    VertecCredentials = new { VertecOfficeConnectorUrl = $"http://127.0.0.1:{((IPEndPoint)connector.LocalEndpoint).Port}/" },
                    ExchangeCredentials = new { ExchangeEwsApiUrl = program.EwsUrl },
                    SyncConfigs = new[] { new { SyncType = 0, SmtpMailTargetExchangePostbox = "alice@mail.test" } }
                });

                // The key goes in at the first prompt, while the connector still holds the sync's
                // request for eight seconds.
                var output = program.Run("--runinteractive", ("Press any key", "x"));

                // The stop message must come before the error text. If the error text is missing,
                // IndexOf gives -1 and the check fails; with the stop message at 120 and the error
                // at 300, it passes.
                var stopped = output.IndexOf("All services stopped.");
                Assert.True(stopped >= 0 && stopped < output.IndexOf("Unknown exception while synchronising postbox 'alice@mail.test'"), output);
                // A sync that ends after the stop must not touch a disposed object.
                Assert.DoesNotContain("ObjectDisposedException", output);
            }
            connector.Stop();
        }

        [Fact]
        public void Install_and_uninstall_run_the_service_installers()
        {
            using (var program = new SyncProgram())
            {
                Assert.Contains("Windows Service installed successfully.", program.Run("--install"));
                // Uninstall runs after install on the same program instance.
                Assert.Contains("Windows Service uninstalled successfully.", program.Run("--uninstall"));
            }
        }
    }
}
