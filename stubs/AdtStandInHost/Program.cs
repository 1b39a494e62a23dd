// Starts the stand-in for the Azure Digital Twins service and its sign-in service by hand.
using System;
using System.IO;
using System.Threading;
using Aldator.Streaming.Stubs.AdtStandIn;

namespace Aldator.Streaming.Stubs.AdtStandInHost
{
    /// <summary>
    /// Usage: AdtStandInHost [port] [certificate folder]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Makes the certificates, starts the server and runs until Ctrl+C.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 47443;
            string directory = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "aldator-adt-standin");
            Directory.CreateDirectory(directory);

            var (localhost, discovery) = StandInCertificates.Create(directory);
            using (var server = new AdtStandInServer(port, localhost, discovery))
            {
                server.Start();
                Console.WriteLine($"Azure Digital Twins stand-in listening on {server.Endpoint}");
                Console.WriteLine("Start the client process with:");
                Console.WriteLine($"  SSL_CERT_DIR={Path.Combine(directory, "trust")}:/etc/ssl/certs");
                Console.WriteLine($"  AZURE_AUTHORITY_HOST={server.Endpoint}");
                Console.WriteLine($"  HTTPS_PROXY=http://127.0.0.1:{server.Port}");
                Console.WriteLine("  NO_PROXY=localhost,127.0.0.1");
                Console.WriteLine("Press Ctrl+C to stop.");

                using (var stopped = new ManualResetEventSlim())
                {
                    Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
                    stopped.Wait();
                }
            }
        }
    }
}
