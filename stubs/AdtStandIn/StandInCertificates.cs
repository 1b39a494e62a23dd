// Part of the stand-in for the Azure Digital Twins service and its sign-in service: the local CA
// and the server certificates it serves, made with openssl.
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Aldator.Streaming.Stubs.AdtStandIn
{
    /// <summary>
    /// Makes a local CA and server certificates for localhost and the discovery host. The CA goes
    /// into a folder in OpenSSL's hashed form, so that a process started with SSL_CERT_DIR naming
    /// that folder trusts the stand-in.
    /// </summary>
    public static class StandInCertificates
    {
        /// <summary>
        /// Makes the certificates in <paramref name="directory"/>, the CA in its subfolder "trust".
        /// </summary>
        /// <param name="directory">The folder to write to.</param>
        /// <returns>The localhost and discovery host certificates, with their private keys.</returns>
        public static (X509Certificate2 Localhost, X509Certificate2 Discovery) Create(string directory)
        {
            string trust = Path.Combine(directory, "trust");
            Directory.CreateDirectory(trust);

            OpenSsl(directory, "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 2 -subj /CN=AldatorStandInCA"
                + " -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign");
            X509Certificate2 localhost = Issue(directory, "localhost", "DNS:localhost,IP:127.0.0.1");
            X509Certificate2 discovery = Issue(directory, AdtStandInServer.DiscoveryHost, "DNS:" + AdtStandInServer.DiscoveryHost);

            string hash = OpenSsl(directory, "x509 -hash -noout -in ca.crt").Trim();
            foreach (string old in Directory.GetFiles(trust))
            {
                File.Delete(old);
            }
            File.Copy(Path.Combine(directory, "ca.crt"), Path.Combine(trust, hash + ".0"));
            return (localhost, discovery);
        }

        private static X509Certificate2 Issue(string directory, string name, string subjectAltNames)
        {
            File.WriteAllText(Path.Combine(directory, name + ".ext"), $"subjectAltName={subjectAltNames}\nextendedKeyUsage=serverAuth\n");
            OpenSsl(directory, $"req -newkey rsa:2048 -nodes -keyout {name}.key -out {name}.csr -subj /CN={name}");
            OpenSsl(directory, $"x509 -req -in {name}.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out {name}.crt -days 2 -extfile {name}.ext");
            using (X509Certificate2 pem = X509Certificate2.CreateFromPemFile(Path.Combine(directory, name + ".crt"), Path.Combine(directory, name + ".key")))
            {
                // Re-imported through PKCS#12 so that TLS can use the key on every platform.
                return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
            }
        }

        private static string OpenSsl(string directory, string arguments)
        {
            var start = new ProcessStartInfo("openssl", arguments)
            {
                WorkingDirectory = directory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new IOException($"openssl {arguments} failed: {error}");
                }
                return output;
            }
        }
    }
}
