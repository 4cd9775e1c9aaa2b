// Usage: dotnet run --project example -- <base-url> <GET|POST|HEAD> <path-and-query> [body]
// Sends one request through ErpTlsHandler and prints the status code, the headers and the body.
// ERP_AUTHORIZATION, when set, is sent as the Authorization header.
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Fenvizo.ErpTls;

if (args.Length < 3) { Console.Error.WriteLine("usage: <base-url> <GET|POST|HEAD> <path-and-query> [body]"); return 2; }
try {
    using var client = new HttpClient(new ErpTlsHandler(args[0]));
    var request = new HttpRequestMessage(new HttpMethod(args[1]), new Uri(new Uri(args[0]), args[2]));
    if (args.Length > 3) request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(args[3]));
    var authorization = Environment.GetEnvironmentVariable("ERP_AUTHORIZATION");
    if (!string.IsNullOrEmpty(authorization)) request.Headers.Authorization = AuthenticationHeaderValue.Parse(authorization);
    using var response = await client.SendAsync(request);
    Console.WriteLine((int)response.StatusCode);
    foreach (var header in response.Headers.Concat(response.Content.Headers)) Console.WriteLine(header.Key + ": " + string.Join(", ", header.Value));
    Console.WriteLine();
    Console.WriteLine(await response.Content.ReadAsStringAsync());
    return 0;
} catch (Exception ex) {
    for (var e = ex; e != null; e = e.InnerException) Console.Error.WriteLine(e.Message);
    return 1;
}
