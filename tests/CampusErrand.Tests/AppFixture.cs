using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CampusErrand.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace CampusErrand.Tests;

/// <summary>
/// Runs the program in-process against its own scratch MariaDB database and the WeChat stand-in of stubs/.
/// </summary>
public sealed class AppFixture : IDisposable
{
    public WebApplicationFactory<Program> Factory { get; }
    public string StubUrl { get; }
    private readonly Process _stub;
    private static int _clientCount;

    public AppFixture()
    {
        // This climbs from the build output to the folder holding stubs/. If none exists,
        // GetDirectoryName reaches null and Path.Combine throws.
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        var port = FreePort();
        StubUrl = $"http://127.0.0.1:{port}";
        _stub = Process.Start(new ProcessStartInfo("python3", $"{Path.Combine(root, "stubs", "wechat_stub.py")} {port}"))!;
        // This waits at most 50 × 100 ms = 5 s, then goes on even if the stub is not listening.
        for (var i = 0; i < 50 && !Listening(port); i++) Thread.Sleep(100);

        // Each fixture gets its own database, named with 10 hex characters of a GUID, and Dispose
        // drops it.
        var database = "campus_test_" + Guid.NewGuid().ToString("N")[..10];
        // These must be set before the factory builds the host so that its configuration reads
        // them. A double underscore stands for the ':' section separator.
        Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection",
            $"Server=127.0.0.1;Port=3306;Database={database};User=campus;Password=campus;");
        Environment.SetEnvironmentVariable("WeChat__BaseUrl", StubUrl);
        Environment.SetEnvironmentVariable("Upload__Directory", "uploads-test");
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
            b.ConfigureServices(s => s.AddTransient<IStartupFilter, ClientAddressFilter>()));
        // Creating a client starts the server here, so startup failures show up in the fixture
        // rather than in the first test.
        Factory.CreateClient().Dispose();
    }

    /// <summary>A client whose requests come from an address of its own (the rate limit counts per client).</summary>
    public HttpClient Client(string? token = null)
    {
        var client = Factory.CreateDefaultClient(new ClientAddressHandler($"10.0.{Interlocked.Increment(ref _clientCount) / 250}.{_clientCount % 250 + 1}"));
        if (token != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    public T Db<T>(Func<AppDbContext, T> use)
    {
        using var scope = Factory.Services.CreateScope();
        return use(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    /// <summary>Logs in through WeChat as the owner of <paramref name="phone"/>; returns the token and user id.</summary>
    public async Task<(string Token, int UserId)> LoginAsync(string phone)
    {
        var code = "code" + Guid.NewGuid().ToString("N");
        using var http = new HttpClient();
        // This fetches the session key the stub ties to this code, so that the server, exchanging
        // the same code, can decrypt the phone data.
        var session = await http.GetFromJsonAsync<JsonElement>($"{StubUrl}/sns/jscode2session?appid=a&secret=s&js_code={code}&grant_type=authorization_code");
        var (data, iv) = Encrypt(session.GetProperty("session_key").GetString()!, $"{{\"phoneNumber\":\"{phone}\",\"purePhoneNumber\":\"{phone}\"}}");
        var response = await Client().PostAsJsonAsync("/api/auth/login", new { code, encryptedData = data, iv });
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        return (body.GetProperty("token").GetString()!, body.GetProperty("userInfo").GetProperty("id").GetInt32());
    }

    public async Task<string> AdminTokenAsync()
    {
        var response = await Client().PostAsJsonAsync("/api/admin/auth/login", new { username = "admin", password = "admin123" });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }

    public static (string Data, string Iv) Encrypt(string sessionKey, string json)
    {
        using var aes = Aes.Create();
        // The decoded key must be 16, 24 or 32 bytes long, or the Key setter throws. EncryptCbc
        // pads with PKCS7 by default.
        aes.Key = Convert.FromBase64String(sessionKey);
        aes.GenerateIV();
        var data = aes.EncryptCbc(Encoding.UTF8.GetBytes(json), aes.IV);
        return (Convert.ToBase64String(data), Convert.ToBase64String(aes.IV));
    }

    public void Dispose()
    {
        // Failures here are swallowed so that the factory and the stub process are still shut
        // down.
        try { Db(db => db.Database.EnsureDeleted()); } catch { }
        Factory.Dispose();
        try { _stub.Kill(); } catch { }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static bool Listening(int port)
    {
        try { using var c = new TcpClient("127.0.0.1", port); return true; } catch { return false; }
    }

    /// <summary>Gives each test client the remote address it names (the in-process server has none).</summary>
    private sealed class ClientAddressFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            // This is added through a startup filter and placed before next(app), so it runs ahead
            // of the program's own middleware and the rate limiter sees the address.
            app.Use((context, nextMiddleware) =>
            {
                // A missing or unparsable header leaves the remote address as it was.
                if (IPAddress.TryParse(context.Request.Headers["X-Test-Client"], out var ip)) context.Connection.RemoteIpAddress = ip;
                return nextMiddleware(context);
            });
            next(app);
        };
    }

    private sealed class ClientAddressHandler(string address) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.Headers.Add("X-Test-Client", address);
            return base.SendAsync(request, ct);
        }
    }
}

/// <summary>
/// Every test class in the "app" collection shares one fixture, with one stub and one database, and
/// xUnit does not run these classes in parallel with each other.
/// </summary>
[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture>;
