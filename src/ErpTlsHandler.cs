/*
 * Sends one HTTP/1.1 request per call to a single fixed HTTPS origin over a raw TCP socket,
 * optionally tunnelled through an HTTP CONNECT proxy, with TLS done by BouncyCastle instead of
 * SslStream. SendAsync checks the destination and method, buffers the request body, and runs the
 * blocking Exchange on a worker thread under a 45-second deadline. Exchange connects, performs the
 * handshake through the nested Client, writes the request and hands the stream to ReadResponse,
 * which parses the status, headers and body within fixed byte budgets. During the handshake the
 * Client converts the server's certificates and passes them to ValidateCertificate, which checks
 * the host with MatchesHost before building the chain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace Fenvizo.ErpTls
{
    // Bounded HTTPS/1.1 client over a TCP socket.
    public sealed class ErpTlsHandler : HttpMessageHandler
    {
        private readonly Uri origin;
        private const int MaxBody = 64 * 1024;
        /// <summary>
        /// The base URL must be a bare https root, with no user info, no path other than "/", no
        /// query and no fragment, so every request goes to one scheme, host and port.
        /// </summary>
        public ErpTlsHandler(string baseUrl) { origin = new Uri(baseUrl); if (origin.Scheme != "https" || origin.UserInfo != "" || origin.AbsolutePath != "/" || origin.Query != "" || origin.Fragment != "") throw new ArgumentException("HTTPS origin required"); }
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var target = request.RequestUri;
            // Only absolute https URIs on the same host and port as the origin are accepted, so a
            // request cannot send the Authorization header to another server.
            if (target == null || !target.IsAbsoluteUri || target.Scheme != "https" || target.Host != origin.Host || target.Port != origin.Port || target.UserInfo != "" || target.Fragment != "") throw new InvalidOperationException("Untrusted ERP destination");
            if (request.Method != HttpMethod.Get && request.Method != HttpMethod.Post && request.Method != HttpMethod.Head) throw new InvalidOperationException("Unsupported ERP HTTP method");
            // The whole request body is read into memory before connecting and may be up to 64
            // MiB, while responses are capped far lower at MaxBody (64 KiB).
            var body = request.Content == null ? new byte[0] : await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            if (body.Length > 64 * 1024 * 1024) throw new InvalidOperationException("ERP request too large");
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                deadline.CancelAfter(TimeSpan.FromSeconds(45));
                // Exchange is synchronous, so cancellation works by closing the socket through the
                // registration in Exchange, which makes the blocked read or write fail.
                try { return await Task.Run(() => Exchange(request, body, deadline.Token), deadline.Token).ConfigureAwait(false); }
                catch (Exception ex) { if (deadline.IsCancellationRequested) throw new OperationCanceledException("ERP TLS operation canceled or timed out", ex, deadline.Token); if (ex is InvalidOperationException) throw; throw new HttpRequestException("ERP managed TLS failed", ex); }
            }
        }
        private sealed class Client : DefaultTlsClient, TlsAuthentication
        {
            private readonly string host;
            public Client(string host) : base(new BcTlsCrypto()) { this.host = host; }
            /// <summary>
            /// Only TLS 1.2 with two ECDHE AES-128-GCM suites is offered, and ALPN advertises only
            /// HTTP/1.1.
            /// </summary>
            protected override ProtocolVersion[] GetSupportedVersions() { return new[] { ProtocolVersion.TLSv12 }; }
            protected override int[] GetSupportedCipherSuites() { return new[] { CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256, CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 }; }
            protected override IList<ProtocolName> GetProtocolNames() { return new[] { ProtocolName.Http_1_1 }; }
            /// <summary>
            /// SNI is sent only for host names. An IP literal yields null, so no server name
            /// extension is sent.
            /// </summary>
            protected override IList<ServerName> GetSniServerNames() { IPAddress literal; return IPAddress.TryParse(host, out literal) ? null : new[] { new ServerName(NameType.host_name, Encoding.ASCII.GetBytes(host)) }; }
            public override int GetHandshakeTimeoutMillis() { return 20000; }
            public override TlsAuthentication GetAuthentication() { return this; }
            /// <summary>
            /// Returning null means no client certificate is offered, even if the server asks for
            /// one.
            /// </summary>
            public TlsCredentials GetClientCredentials(Org.BouncyCastle.Tls.CertificateRequest request) { return null; }
            public void NotifyServerCertificate(TlsServerCertificate server)
            {
                TlsCertificate[] list = server.Certificate.GetCertificateList();
                if (list.Length == 0) throw new AuthenticationException("ERP server sent no certificate");
                var chain = new List<X509Certificate2>();
                // Every certificate the server sent is converted, leaf first. The finally block
                // disposes all of them even when validation throws, which aborts the handshake.
                try { foreach (var der in list) chain.Add(new X509Certificate2(der.GetEncoded())); ValidateCertificate(chain, host); }
                finally { foreach (var cert in chain) cert.Dispose(); }
            }
        }
        private HttpResponseMessage Exchange(HttpRequestMessage request, byte[] body, CancellationToken cancel)
        {
            using (var socket = new TcpClient())
            using (var cancelRegistration = cancel.Register(delegate { socket.Close(); }))
            {
                cancel.ThrowIfCancellationRequested();
                // The system default proxy is consulted for the origin. A null proxy, a bypassed
                // origin, or GetProxy returning the origin itself all mean a direct connection.
                var proxyConfig = WebRequest.DefaultWebProxy; Uri proxy = proxyConfig == null || proxyConfig.IsBypassed(origin) ? origin : proxyConfig.GetProxy(origin);
                bool usingConnectProxy = proxy != null && proxy != origin;
                if (usingConnectProxy && (proxy.Scheme != "http" || proxy.UserInfo != "")) throw new InvalidOperationException("ERP TLS: only an unauthenticated HTTP CONNECT proxy is supported");
                // The 25-second socket timeouts apply to each single read or write, above the
                // 20-second handshake limit and below the 45-second overall deadline.
                socket.Connect(usingConnectProxy ? proxy.DnsSafeHost : origin.DnsSafeHost, usingConnectProxy ? proxy.Port : origin.Port); socket.ReceiveTimeout = 25000; socket.SendTimeout = 25000;
                Stream net = socket.GetStream();
                if (usingConnectProxy) {
                    // DnsSafeHost drops the brackets of an IPv6 literal, so they are added back
                    // for the CONNECT authority, as in "[::1]:443".
                    string target = origin.HostNameType == UriHostNameType.IPv6 ? "[" + origin.DnsSafeHost + "]:" + origin.Port.ToString() : origin.DnsSafeHost + ":" + origin.Port.ToString();
                    byte[] connect = Encoding.ASCII.GetBytes("CONNECT " + target + " HTTP/1.1\r\nHost: " + target + "\r\n\r\n"); net.Write(connect, 0, connect.Length);
                    // All proxy reply lines share one 16 KiB budget. The status line must read
                    // like "HTTP/1.1 200 Connection established", and its second space-separated
                    // field must be exactly "200".
                    int proxyBudget = 16 * 1024; var status = ReadLine(net, ref proxyBudget); if (!status.StartsWith("HTTP/1.") || status.Split(' ').Length < 2 || status.Split(' ')[1] != "200") throw new InvalidOperationException("ERP TLS proxy refused CONNECT; proxy credentials are not sent automatically");
                    // Blank line ends the proxy headers, which are discarded. TLS then starts on
                    // the same stream.
                    while (ReadLine(net, ref proxyBudget).Length != 0) { }
                }
                var tls = new TlsClientProtocol(net);
                try {
                    // The Client gets the origin's host rather than the request's, and SendAsync
                    // has already made the two equal.
                    tls.Connect(new Client(origin.DnsSafeHost)); cancel.ThrowIfCancellationRequested();
                    // Request target is the path and query of the request URI, while Host comes
                    // from the origin's authority, which omits the port when it is the scheme
                    // default.
                    var h = new StringBuilder(); h.Append(request.Method.Method).Append(' ').Append(request.RequestUri.PathAndQuery).Append(" HTTP/1.1\r\nHost: ").Append(origin.Authority);
                    h.Append("\r\nConnection: close\r\nAccept: application/json\r\nAccept-Encoding: identity\r\nUser-Agent: Fernwell-ERP-TLS2\r\n");
                    if (request.Headers.Authorization != null) Header(h, "Authorization", request.Headers.Authorization.ToString());
                    // Content-Length is always the buffered byte count, so any length header on
                    // the request content is ignored.
                    if (request.Content != null) { Header(h, "Content-Type", request.Content.Headers.ContentType == null ? "application/json" : request.Content.Headers.ContentType.ToString()); Header(h, "Content-Length", body.Length.ToString(CultureInfo.InvariantCulture)); }
                    h.Append("\r\n"); var head = Encoding.ASCII.GetBytes(h.ToString()); tls.Stream.Write(head, 0, head.Length); if (body.Length != 0) tls.Stream.Write(body, 0, body.Length);
                    tls.Stream.Flush(); return ReadResponse(tls.Stream, request.Method == HttpMethod.Head);
                } finally { try { tls.Close(); } catch (IOException) { } }
            }
        }
        /// <summary>
        /// Rejects any character outside printable ASCII, including CR and LF, so a value cannot
        /// end the line and add extra headers.
        /// </summary>
        private static void Header(StringBuilder output, string name, string value) { if (value.Any(c => c < 32 || c > 126)) throw new InvalidOperationException("Invalid HTTP header"); output.Append(name).Append(": ").Append(value).Append("\r\n"); }
        /// <summary>
        /// Each byte, including the CR and LF, costs one unit of the caller's budget, so all lines
        /// read with one budget share one limit. Only CRLF ends a line, and a bare LF, other
        /// control bytes except tab, or bytes above 126 are rejected.
        /// </summary>
        private static string ReadLine(Stream stream, ref int budget) { var text = new StringBuilder(); while (true) { if (--budget < 0) throw new IOException("HTTP headers exceed limit"); int b = stream.ReadByte(); if (b < 0) throw new EndOfStreamException("Truncated HTTP headers"); if (b == 13) { if (--budget < 0 || stream.ReadByte() != 10) throw new IOException("Invalid HTTP line ending"); return text.ToString(); } if (b == 10 || (b < 32 && b != 9) || b > 126) throw new IOException("Invalid HTTP header byte"); text.Append((char)b); } }
        internal static HttpResponseMessage ReadResponse(Stream stream, bool head)
        {
            int budget = 16 * 1024; string[] status; int code = 0;
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Interim 1xx responses are skipped by reading the next status block with fresh
            // headers but the same 16 KiB budget. A 101, or a sixth block that is still below 200,
            // is rejected.
            for (int continuations = 0; continuations < 6; continuations++) {
                // "HTTP/1.1 200 OK" splits into three fields, and the second must parse to a code
                // from 100 to 599.
                headers.Clear(); status = ReadLine(stream, ref budget).Split(' '); if (status.Length < 2 || (status[0] != "HTTP/1.1" && status[0] != "HTTP/1.0") || !int.TryParse(status[1], out code) || code < 100 || code > 599) throw new IOException("Invalid HTTP status");
                // Repeated headers are joined with commas. A repeated Content-Length or
                // Transfer-Encoding fails instead, because two lengths would make the body
                // boundary ambiguous.
                string line; while ((line = ReadLine(stream, ref budget)).Length != 0) { int c = line.IndexOf(':'); if (c < 1 || char.IsWhiteSpace(line[0])) throw new IOException("Invalid HTTP header"); var name = line.Substring(0, c); var value = line.Substring(c + 1).Trim(); if (name.Any(v => !char.IsLetterOrDigit(v) && !"!#$%&'*+-.^_`|~".Contains(v))) throw new IOException("Invalid HTTP header name"); if (headers.ContainsKey(name)) { if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) || name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) throw new IOException("Ambiguous HTTP framing"); headers[name] = headers[name] + "," + value; } else headers.Add(name, value); }
                if (code >= 200) break; if (code == 101 || continuations == 5) throw new IOException("Unsupported HTTP upgrade/interim response");
            }
            if (headers.ContainsKey("Transfer-Encoding") && headers.ContainsKey("Content-Length")) throw new IOException("Conflicting HTTP framing");
            string encoding; if (headers.TryGetValue("Content-Encoding", out encoding) && encoding != "identity") throw new IOException("Unexpected compressed response");
            using (var body = new MemoryStream()) {
                // HEAD replies and 204 or 304 responses have no body, so nothing more is read.
                if (!head && code != 204 && code != 304) {
                    string transferEncoding;
                    if (headers.TryGetValue("Transfer-Encoding", out transferEncoding)) {
                        if (!transferEncoding.Equals("chunked", StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsupported HTTP transfer encoding");
                        int lineBudget = MaxBody;
                        // Chunk extensions after ';' are dropped, and the size is hex, so "1a;x=1"
                        // gives 26. Each size must fit in what remains of MaxBody, so the total
                        // stays at or below 64 KiB. A zero chunk ends the body, and its trailer
                        // lines are read and discarded using the header budget.
                        while (true) { string marker = ReadLine(stream, ref lineBudget).Split(';')[0]; int size; if (marker.Length == 0 || !int.TryParse(marker, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out size) || size < 0 || size > MaxBody - body.Length) throw new IOException("Invalid or oversized HTTP chunk"); if (size == 0) { while (ReadLine(stream, ref budget).Length != 0) { } break; } CopyExact(stream, body, size); if (ReadLine(stream, ref lineBudget).Length != 0) throw new IOException("Invalid HTTP chunk terminator"); }
                    }
                    else { string length; if (headers.TryGetValue("Content-Length", out length)) { int n; if (!int.TryParse(length, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n > MaxBody) throw new IOException("Invalid or oversized Content-Length"); CopyExact(stream, body, n); } else { var buffer = new byte[4096]; int read; while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { if (body.Length + read > MaxBody) throw new IOException("ERP response too large"); body.Write(buffer, 0, read); } } }
                }
                var reply = new HttpResponseMessage((HttpStatusCode)code) { Content = new ByteArrayContent(body.ToArray()) };
                // Each header goes on the response headers if they accept it, and otherwise onto
                // the content headers, so Content-Type and Content-Length end up on Content.
                foreach (var item in headers) if (!reply.Headers.TryAddWithoutValidation(item.Key, item.Value)) reply.Content.Headers.TryAddWithoutValidation(item.Key, item.Value);
                return reply;
            }
        }
        /// <summary>
        /// Loops until exactly size bytes are copied, because Read may return fewer bytes than
        /// asked. An early end of stream fails instead of returning a short body.
        /// </summary>
        private static void CopyExact(Stream source, Stream target, int size) { var buffer = new byte[4096]; while (size > 0) { int read = source.Read(buffer, 0, Math.Min(buffer.Length, size)); if (read == 0) throw new EndOfStreamException("Truncated HTTP body"); target.Write(buffer, 0, read); size -= read; } }
        internal static void ValidateCertificate(IList<X509Certificate2> certificates, string host)
        {
            // The host name is checked first, against the leaf only, before any chain building or
            // network revocation lookup.
            if (certificates.Count == 0 || !MatchesHost(certificates[0], host)) throw new AuthenticationException("ERP certificate hostname mismatch");
            using (var chainChecker = new X509Chain()) {
                chainChecker.ChainPolicy.RevocationMode = X509RevocationMode.Online; chainChecker.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                // The leaf must satisfy the application policy with this OID, revocation is
                // checked online for every element except the root, and each revocation fetch may
                // take up to 8 seconds.
                chainChecker.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag; chainChecker.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(8); chainChecker.ChainPolicy.ApplicationPolicy.Add(new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1"));
                // The server's other certificates serve only as intermediates, and Build still
                // needs a root that the system trusts.
                for (int i = 1; i < certificates.Count; i++) chainChecker.ChainPolicy.ExtraStore.Add(certificates[i]);
                if (chainChecker.Build(certificates[0])) return;
                var flags = chainChecker.ChainStatus.Select(s => s.Status).Concat(chainChecker.ChainElements.Cast<X509ChainElement>().SelectMany(e => e.ChainElementStatus.Select(s => s.Status))).Where(s => s != X509ChainStatusFlags.NoError).ToArray(); const X509ChainStatusFlags allowedOffline = X509ChainStatusFlags.OfflineRevocation | X509ChainStatusFlags.RevocationStatusUnknown;
                // A failed build is still accepted when every reported problem is only an offline
                // or unknown revocation status. Any other flag, or a failure that reports no
                // flags, is rejected.
                if (flags.Length > 0 && flags.All(s => (s & ~allowedOffline) == 0)) return;
                throw new AuthenticationException("ERP certificate chain rejected: " + string.Join(",", chainChecker.ChainStatus.Select(s => s.Status.ToString())));
            }
        }
        internal static bool MatchesHost(X509Certificate2 certificate, string host)
        {
            // Unicode host names are turned into their ASCII (IDN) form and lowercased, so they
            // compare with the certificate's names character by character.
            IPAddress literal; bool isIp = IPAddress.TryParse(host, out literal); string dns = isIp ? null : new IdnMapping().GetAscii(host).ToLowerInvariant();
            // Exactly one SAN extension is required, and the subject name is never used as a
            // fallback.
            var sanExtensions = certificate.Extensions.Cast<System.Security.Cryptography.X509Certificates.X509Extension>().Where(e => e.Oid.Value == "2.5.29.17").ToArray(); if (sanExtensions.Length != 1) return false;
            var names = GeneralNames.GetInstance(Asn1Object.FromByteArray(sanExtensions[0].RawData)).GetNames();
            foreach (var name in names) {
                // IP hosts match only IP entries, by comparing the raw address bytes.
                if (isIp && name.TagNo == GeneralName.IPAddress && Asn1OctetString.GetInstance(name.Name).GetOctets().SequenceEqual(literal.GetAddressBytes())) return true;
                // A wildcard matches exactly one leftmost label. With "*.example.com" against
                // "api.example.com", the label is dns.Substring(0, 15 - 13 + 1) = "api", which
                // passes. For "a.b.example.com" the label is "a.b", whose dot makes it fail, and a
                // bare "*.com" fails because the suffix needs a dot.
                if (!isIp && name.TagNo == GeneralName.DnsName) { var san = DerIA5String.GetInstance(name.Name).GetString().ToLowerInvariant(); if (san == dns) return true; if (san.StartsWith("*.") && san.IndexOf('*', 1) < 0 && san.Substring(2).Contains('.') && dns.EndsWith(san.Substring(1), StringComparison.Ordinal)) { var label = dns.Substring(0, dns.Length - san.Length + 1); if (label.Length > 0 && !label.Contains('.')) return true; } }
            }
            return false;
        }
    }
}
