using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Fenvizo.ErpTls.Tests
{
    // One class, so the tests that use sockets, the trusted CA or the default proxy never overlap.
    public sealed class ErpTlsHandlerTests : IClassFixture<TrustedCa>
    {
        private const string Ok = "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 11\r\n\r\n{\"ok\":true}";
        private readonly TrustedCa pki;
        public ErpTlsHandlerTests(TrustedCa pki) { this.pki = pki; }

        // Sends one request through HttpClient and ErpTlsHandler to a TLS server on 127.0.0.1 that
        // answers reply; "{0}" in origin and uri stands for the server's port.
        private async Task<(HttpResponseMessage Response, string Seen)> Send(string origin, string method, string uri, string reply = Ok, X509Certificate2 leaf = null, string authorization = null, HttpContent content = null)
        {
            using var listener = Harness.Listen(); var seen = Harness.Serve(listener, leaf ?? pki.Leaf, reply);
            using var client = new HttpClient(new ErpTlsHandler(string.Format(origin, listener.Port())));
            var request = new HttpRequestMessage(new HttpMethod(method), string.Format(uri, listener.Port())) { Content = content };
            if (authorization != null) request.Headers.TryAddWithoutValidation("Authorization", authorization);
            var response = await client.SendAsync(request);
            return (response, await seen);
        }

        private static Task<HttpResponseMessage> Get(string origin, CancellationToken cancel = default) => new HttpClient(new ErpTlsHandler(origin)).GetAsync(origin, cancel);

        [Theory]
        [InlineData("http://localhost/")]
        [InlineData("https://localhost/erp")]
        [InlineData("https://localhost/?company=1")]
        [InlineData("https://user:secret@localhost/")]
        [InlineData("https://localhost/#top")]
        public void Constructor_refuses_anything_but_a_bare_https_root(string baseUrl) => Assert.Throws<ArgumentException>(() => new ErpTlsHandler(baseUrl));

        [Fact]
        public async Task Get_sends_path_query_host_and_authorization_and_returns_the_reply()
        {
            var (response, seen) = await Send("https://localhost:{0}/", "GET", "https://localhost:{0}/items?id=7", authorization: "Bearer t0ken");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("{\"ok\":true}", await response.Content.ReadAsStringAsync());
            Assert.Matches("^localhost\nGET /items\\?id=7 HTTP/1.1\r\nHost: localhost:\\d+\r\nConnection: close\r\n", seen);
            Assert.Contains("\r\nAuthorization: Bearer t0ken\r\n", seen);
        }

        [Fact]
        public async Task Post_sends_the_whole_body_as_json_to_an_ip_origin_without_sni()
        {
            var (response, seen) = await Send("https://127.0.0.1:{0}/", "POST", "https://127.0.0.1:{0}/orders", content: new ByteArrayContent(Encoding.ASCII.GetBytes("{\"qty\":3}")));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.StartsWith("\nPOST /orders HTTP/1.1\r\n", seen);
            Assert.EndsWith("\r\nContent-Type: application/json\r\nContent-Length: 9\r\n\r\n{\"qty\":3}", seen);
        }

        [Fact]
        public async Task Head_returns_status_and_headers_without_reading_a_body()
        {
            var (response, _) = await Send("https://localhost:{0}/", "HEAD", "https://localhost:{0}/", "HTTP/1.1 200 OK\r\nContent-Length: 42\r\n\r\n");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(42, response.Content.Headers.ContentLength);
            Assert.Empty(await response.Content.ReadAsByteArrayAsync());
        }

        [Theory]
        [InlineData("GET", "https://127.0.0.1:{0}/", "Bearer t")]
        [InlineData("GET", "https://localhost:1/", "Bearer t")]
        [InlineData("GET", "http://localhost:{0}/", "Bearer t")]
        [InlineData("PUT", "https://localhost:{0}/", "Bearer t")]
        [InlineData("GET", "https://localhost:{0}/", "Bearer t\u0001x")]
        public Task Refuses_other_destinations_methods_and_control_characters(string method, string uri, string authorization) => Assert.ThrowsAsync<InvalidOperationException>(() => Send("https://localhost:{0}/", method, uri, authorization: authorization));

        [Theory]
        [InlineData("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n3;x=1\r\nabc\r\n2\r\nde\r\n0\r\nX-Trailer: t\r\n\r\n", 200, "abcde", "")]
        [InlineData("HTTP/1.0 200 OK\r\n\r\nuntil close", 200, "until close", "")]
        [InlineData("HTTP/1.1 100 Continue\r\n\r\nHTTP/1.1 201 Created\r\nContent-Length: 2\r\n\r\nok", 201, "ok", "")]
        [InlineData("HTTP/1.1 204 No Content\r\n\r\nnot a body", 204, "", "not a body")]
        public async Task ReadResponse_frames_the_body(string reply, int status, string body, string unread)
        {
            var stream = new MemoryStream(Encoding.ASCII.GetBytes(reply));
            using var response = ErpTlsHandler.ReadResponse(stream, false);
            Assert.Equal(status, (int)response.StatusCode);
            Assert.Equal(body, await response.Content.ReadAsStringAsync());
            Assert.Equal(unread, new StreamReader(stream).ReadToEnd());
        }

        // "#" stands for 65537 bytes, one more than the body may hold.
        [Theory]
        [InlineData("HTTP/2 200 OK\r\n\r\n", "Invalid HTTP status")]
        [InlineData("HTTP/1.1 200 OK\r\nContent-Length: 1\r\nContent-Length: 1\r\n\r\nx", "Ambiguous HTTP framing")]
        [InlineData("HTTP/1.1 200 OK\r\nContent-Length: 1\r\nTransfer-Encoding: chunked\r\n\r\n1\r\nx\r\n0\r\n\r\n", "Conflicting HTTP framing")]
        [InlineData("HTTP/1.1 200 OK\r\nContent-Encoding: gzip\r\nContent-Length: 1\r\n\r\nx", "Unexpected compressed response")]
        [InlineData("HTTP/1.1 200 OK\r\nContent-Length: 65537\r\n\r\n#", "Invalid or oversized Content-Length")]
        [InlineData("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n10001\r\n#\r\n0\r\n\r\n", "Invalid or oversized HTTP chunk")]
        [InlineData("HTTP/1.1 101 Switching Protocols\r\n\r\nHTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n", "Unsupported HTTP upgrade")]
        [InlineData("HTTP/1.1 200 OK\r\nContent-Length: 10\r\n\r\nabc", "Truncated HTTP body")]
        public void ReadResponse_refuses_bad_or_unbounded_replies(string reply, string message)
        {
            var stream = new MemoryStream(Encoding.ASCII.GetBytes(reply.Replace("#", new string('x', 65537))));
            Assert.Contains(message, Assert.ThrowsAny<IOException>(() => ErpTlsHandler.ReadResponse(stream, false)).Message);
        }

        [Fact]
        public async Task Proxy_tunnels_the_request_through_connect()
        {
            using var proxy = Harness.Listen(); var connect = Harness.Proxy(proxy, true);
            var saved = WebRequest.DefaultWebProxy; WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + proxy.Port());
            try {
                var (response, seen) = await Send("https://localhost:{0}/", "GET", "https://localhost:{0}/");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                var line = await connect.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.Matches("^CONNECT localhost:\\d+ HTTP/1.1$", line);
                Assert.Contains("\r\nHost: " + line.Split(' ')[1] + "\r\n", seen);
            } finally { WebRequest.DefaultWebProxy = saved; }
        }

        [Fact]
        public async Task Proxy_with_user_info_or_a_refused_connect_fails()
        {
            using var proxy = Harness.Listen(); var connect = Harness.Proxy(proxy, false);
            var saved = WebRequest.DefaultWebProxy;
            try {
                WebRequest.DefaultWebProxy = new WebProxy(new Uri("http://user:secret@127.0.0.1:" + proxy.Port()));
                Assert.Contains("unauthenticated", (await Assert.ThrowsAsync<InvalidOperationException>(() => Get("https://localhost:8443/"))).Message);
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + proxy.Port());
                Assert.Contains("proxy refused CONNECT", (await Assert.ThrowsAsync<InvalidOperationException>(() => Get("https://[::1]:8443/"))).Message);
                Assert.Equal("CONNECT [::1]:8443 HTTP/1.1", await connect);
            } finally { WebRequest.DefaultWebProxy = saved; }
        }

        [Theory]
        [InlineData("api.example.com", "api.example.com", true)]
        [InlineData("*.example.com", "api.example.com", true)]
        [InlineData("*.example.com", "a.b.example.com", false)]
        [InlineData("*.com", "example.com", false)]
        [InlineData("127.0.0.1", "127.0.0.1", true)]
        [InlineData(null, "example.com", false)]
        public void MatchesHost_reads_only_the_san_extension(string san, string host, bool matches)
        {
            using var certificate = Harness.Cert(pki.Ca, host, san == null ? new string[0] : new[] { san });
            Assert.Equal(matches, ErpTlsHandler.MatchesHost(certificate, host));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task Handshake_fails_for_a_wrong_name_or_an_untrusted_ca(bool trustedCa)
        {
            using var leaf = trustedCa ? Harness.Cert(pki.Ca, "other.example", "other.example") : Harness.Cert(Harness.Cert(null, "Untrusted CA"), "localhost", "localhost");
            await Assert.ThrowsAsync<HttpRequestException>(() => Send("https://localhost:{0}/", "GET", "https://localhost:{0}/", leaf: leaf));
        }

        [Fact]
        public async Task Caller_token_cancels_a_silent_server_promptly()
        {
            using var listener = Harness.Listen(); var origin = "https://localhost:" + listener.Port() + "/";
            using var cancel = new CancellationTokenSource(500); var clock = Stopwatch.StartNew();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Get(origin, cancel.Token));
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "took " + clock.Elapsed);
        }
    }
}
