using System;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExchangeSync.Tests
{
    /// <summary>
    /// Runs the Exchange sync program under Mono as its own process, with data and config folders of its own
    /// (LocalApplicationData, ApplicationData): a fresh folder holds the config, the credential store, the EWS
    /// mailboxes (ExchangeEwsApiUrl is a file: URL into it) and Mono's trust store.
    /// </summary>
    public sealed class SyncProgram : IDisposable
    {
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "talriVel.VertecOfficeConnector.ExchangeSync.exe");

        public readonly string Home = Path.Combine(Path.GetTempPath(), "exsync-" + Guid.NewGuid().ToString("N"));

        public string DataFolder => Path.Combine(Home, ".local", "share");
        public string ConfigFolder => Path.Combine(Home, ".config");
        public string ConfigPath => Path.Combine(DataFolder, "talriVel", "VertecOfficeConnector-ExchangeSync", "config.json");
        public string EwsUrl => new Uri(Path.Combine(Home, "ews") + "/").AbsoluteUri;

        public JObject Config
        {
            get => JObject.Parse(File.ReadAllText(ConfigPath));
            set
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, value.ToString());
            }
        }

        /// <summary>The items of one folder of an EWS mailbox, as the stand-in keeps them.</summary>
        public JArray Mailbox(string smtpAddress, string folder) =>
            (JArray)JObject.Parse(File.ReadAllText(Path.Combine(Home, "ews", smtpAddress + ".json")))[folder];

        /// <summary>
        /// Trusts the certificate that the https server shows (the cloud stand-in's own, for 127.0.0.1): a
        /// shared trust store keeps one certificate per subject, maybe another stand-in run's.
        /// </summary>
        public void Trust(string httpsUrl)
        {
            var url = new Uri(httpsUrl);
            using (var client = new TcpClient(url.Host, url.Port))
            using (var tls = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true))
            {
                tls.AuthenticateAsClient(url.Host);
                var pem = Path.Combine(Home, "trusted.pem");
                Directory.CreateDirectory(Home);
                File.WriteAllText(pem, "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(tls.RemoteCertificate.GetRawCertData(), Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
                var sync = new ProcessStartInfo("cert-sync", $"--quiet --user \"{pem}\"") { UseShellExecute = false };
                sync.EnvironmentVariables["XDG_CONFIG_HOME"] = ConfigFolder;
                using (var process = Process.Start(sync))
                    process.WaitForExit();
            }
        }

        /// <summary>
        /// Runs the program with the given arguments and returns what it wrote. With keys, it runs in a terminal
        /// (script), which Console.ReadKey needs: each key string is typed once the output holds its prompt.
        /// </summary>
        public string Run(string arguments, params (string prompt, string keys)[] keys)
        {
            var command = $"mono '{Exe}' {arguments}";
            var start = keys.Length == 0
                ? new ProcessStartInfo("mono", $"\"{Exe}\" {arguments}")
                : new ProcessStartInfo("script", $"-qfec \"{command}\" /dev/null");
            start.UseShellExecute = false;
            start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
            start.EnvironmentVariables["XDG_DATA_HOME"] = DataFolder;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = ConfigFolder;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["TERM"] = "xterm";
            var output = new StringBuilder();
            using (var process = Process.Start(start))
            {
                process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                foreach (var (prompt, typed) in keys)
                {
                    var until = DateTime.Now.AddSeconds(60);
                    while (!Output(output).Contains(prompt) && DateTime.Now < until)
                        Thread.Sleep(100);
                    Thread.Sleep(300);
                    process.StandardInput.Write(typed);
                    process.StandardInput.Flush();
                }
                if (!process.WaitForExit(120000))
                    process.Kill();
                process.WaitForExit();
                return Output(output);
            }
        }

        static string Output(StringBuilder output)
        {
            lock (output) return output.ToString();
        }

        public void Dispose()
        {
            if (Directory.Exists(Home))
                Directory.Delete(Home, true);
        }
    }
}
