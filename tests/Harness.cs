// Test harness: certificates made at test time, a CA trusted for the run, and one-connection TLS
// and CONNECT proxy servers on 127.0.0.1.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Fenvizo.ErpTls.Tests
{
    // Holds a CA in the CurrentUser Root store for the run and its leaf for localhost and 127.0.0.1.
    public sealed class TrustedCa : IDisposable
    {
        public readonly X509Certificate2 Ca = Harness.Cert(null, "Fenvizo Test CA " + Guid.NewGuid());
        public readonly X509Certificate2 Leaf;
        private readonly X509Certificate2 stored;
        public TrustedCa()
        {
            Leaf = Harness.Cert(Ca, "localhost", "localhost", "127.0.0.1");
            stored = X509CertificateLoader.LoadCertificate(Ca.RawData);
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser); store.Open(OpenFlags.ReadWrite); store.Add(stored);
        }
        public void Dispose() { using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser); store.Open(OpenFlags.ReadWrite); store.Remove(stored); }
    }

    public static class Harness
    {
        // A self-signed CA when issuer is null, else a serverAuth leaf signed by issuer; the names
        // go into the SAN extension (DNS or IP), and none leaves only the subject CN.
        public static X509Certificate2 Cert(X509Certificate2 issuer, string cn, params string[] names)
        {
            var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + cn, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (names.Length > 0) { var san = new SubjectAlternativeNameBuilder(); foreach (var name in names) { if (IPAddress.TryParse(name, out var ip)) san.AddIpAddress(ip); else san.AddDnsName(name); } request.CertificateExtensions.Add(san.Build()); }
            request.CertificateExtensions.Add(issuer == null ? new X509BasicConstraintsExtension(true, false, 0, true) : new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            var from = DateTimeOffset.UtcNow.AddDays(-1);
            return issuer == null ? request.CreateSelfSigned(from, from.AddDays(3)) : request.Create(issuer, from, from.AddDays(2), Guid.NewGuid().ToByteArray()).CopyWithPrivateKey(key);
        }

        public static TcpListener Listen() { var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); return listener; }
        public static int Port(this TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

        // Accepts one TLS connection, answers with reply after the request, and returns the SNI
        // name on the first line, then the request as it came.
        public static async Task<string> Serve(TcpListener listener, X509Certificate2 certificate, string reply)
        {
            using var tcp = await listener.AcceptTcpClientAsync();
            using var tls = new SslStream(tcp.GetStream());
            await tls.AuthenticateAsServerAsync(certificate);
            var seen = await ReadRequest(tls);
            await tls.WriteAsync(Encoding.ASCII.GetBytes(reply)); await tls.ShutdownAsync();
            return tls.TargetHostName + "\n" + seen;
        }

        // Accepts one connection and returns its CONNECT line; answers 403 unless tunnel is set,
        // else 200 and relays bytes to 127.0.0.1 at the port asked for until one side closes.
        public static async Task<string> Proxy(TcpListener listener, bool tunnel)
        {
            using var client = await listener.AcceptTcpClientAsync(); var stream = client.GetStream();
            var line = (await ReadRequest(stream)).Split("\r\n")[0];
            if (!tunnel) { await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\n\r\n")); return line; }
            using var upstream = new TcpClient(); await upstream.ConnectAsync(IPAddress.Loopback, int.Parse(line.Split(' ')[1].Split(':')[1]));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
            await Task.WhenAny(stream.CopyToAsync(upstream.GetStream()), upstream.GetStream().CopyToAsync(stream));
            return line;
        }

        // Reads the head and the Content-Length body of one request.
        private static async Task<string> ReadRequest(Stream stream)
        {
            var seen = ""; var buffer = new byte[4096];
            while (true) {
                int end = seen.IndexOf("\r\n\r\n"); var length = Regex.Match(seen, "Content-Length: (\\d+)");
                if (end >= 0 && seen.Length >= end + 4 + (length.Success ? int.Parse(length.Groups[1].Value) : 0)) return seen;
                int read = await stream.ReadAsync(buffer); if (read == 0) return seen; seen += Encoding.ASCII.GetString(buffer, 0, read);
            }
        }
    }
}
