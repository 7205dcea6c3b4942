using System.Net;
using System.Net.Http.Json;

namespace CampusErrand.Tests;

[Collection("app")]
public class SmokeTests(AppFixture app)
{
    [Fact]
    public async Task Login_and_protected()
    {
        var (token, id) = await app.LoginAsync("13900000001");
        var r = await app.Client(token).GetAsync("/api/protected");
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Client().GetAsync("/api/protected")).StatusCode);
        var admin = await app.AdminTokenAsync();
        Assert.Equal(HttpStatusCode.OK, (await app.Client(admin).GetAsync("/api/admin/protected")).StatusCode);
    }
}
