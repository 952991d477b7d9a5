/*
 * A scripted site answers the session, login, profile, logout and wallet paths. AccountApi is
 * expected to pass the CSRF token from each reply to the next request, export and then forget its
 * session, accept wallet status queries only for charges it created in this session, turn failures
 * into typed exceptions with player messages, and validate input and addresses before sending
 * anything.
 */
using System.Net;

namespace Velneria.Tests.Library;

public class AccountApiTests
{
    /// <summary>
    /// The profile returned for /api/me, with one coin and one character so that Single() works.
    /// </summary>
    const string Me = "{\"username\":\"hero\",\"email\":\"h@x.test\",\"coins\":[{\"name\":\"WCoin\",\"amount\":10}],\"wallet\":2.5,\"vip\":\"Gold\",\"vipExpires\":\"2027-01-01\",\"characters\":[{\"name\":\"Knight\",\"className\":\"BK\",\"level\":400,\"resets\":3,\"masterResets\":0,\"guild\":\"\"}]}";

    /// <summary>
    /// Only the login status and body vary, so the theory can drive each failure. An unknown path
    /// gets 404.
    /// </summary>
    static FakeHandler Site(HttpStatusCode loginStatus = HttpStatusCode.OK, string loginBody = "{\"csrf\":\"after\"}") => new(request => request.RequestUri!.AbsolutePath switch
    {
        "/api/session" => FakeHandler.Json("{\"csrf\":\"before\"}"),
        "/api/login" => FakeHandler.Json(loginBody, loginStatus),
        "/api/me" => FakeHandler.Json(Me),
        "/api/logout" => FakeHandler.Json("{}"),
        "/api/wallet/create" => FakeHandler.Json("{\"orderId\":7,\"qrCode\":\"000201PIX\"}"),
        "/api/wallet/status" => FakeHandler.Json("{\"paid\":false}"),
        _ => new HttpResponseMessage(HttpStatusCode.NotFound),
    });

    [Fact]
    public async Task LoginReadsTheProfileAndLogoutForgetsTheSession()
    {
        var site = Site();
        using var api = new AccountApi("https://site.test/api", site);
        var profile = await api.Login("hero", "secret");
        Assert.Equal("hero", profile.Username);
        Assert.Equal(10, profile.Coins.Single().Amount);
        Assert.Equal(400, profile.Characters.Single().Level);
        var login = site.Requests.Single(r => r.RequestUri!.AbsolutePath == "/api/login");
        // The login request carries the token from /api/session ("before"). The last request
        // carries the one from the login reply ("after"), so the token is replaced after login.
        Assert.Equal("before", login.Headers.GetValues("X-CSRF-Token").Single());
        Assert.Equal("after", site.Requests.Last().Headers.GetValues("X-CSRF-Token").Single());
        // The exported session holds the current token. After Logout, export fails with
        // IOException.
        Assert.Contains("\"Csrf\":\"after\"", api.ExportSession());
        await api.Logout();
        Assert.Throws<IOException>(() => api.ExportSession());
    }

    [Fact]
    public async Task PixStatusOnlyForChargesOfThisSession()
    {
        using var api = new AccountApi("https://site.test/api", Site());
        await api.Login("hero", "secret");
        // Order 7 is refused until CreatePix returns that orderId in this session. Logout clears
        // PixCode and makes 7 unknown again.
        await Assert.ThrowsAsync<ArgumentException>(() => api.PixStatus(7));
        await api.CreatePix("10.00", Guid.NewGuid().ToString(), "", "", "", true);
        Assert.Equal("000201PIX", api.PixCode);
        Assert.False((await api.PixStatus(7)).GetProperty("paid").GetBoolean());
        await api.Logout();
        Assert.Null(api.PixCode);
        await Assert.ThrowsAsync<ArgumentException>(() => api.PixStatus(7));
    }

    /// <summary>
    /// Each row maps a status and body to the expected exception type and a fragment of its
    /// message. A 400 with a JSON message is expected to pass the server's text through. A 400 with
    /// a non-JSON body, or a 200 with HTML, becomes an IOException.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "{}", typeof(UnauthorizedAccessException), "Login/senha inválidos")]
    [InlineData((HttpStatusCode)429, "{}", typeof(IOException), "Muitas tentativas")]
    [InlineData(HttpStatusCode.BadRequest, "{\"message\":\"Conta bloqueada.\"}", typeof(ArgumentException), "Conta bloqueada.")]
    [InlineData(HttpStatusCode.BadRequest, "oops", typeof(IOException), "não está disponível")]
    [InlineData(HttpStatusCode.OK, "<html>", typeof(IOException), "Resposta inválida")]
    public async Task FailedAnswersBecomeMessagesForThePlayer(HttpStatusCode status, string body, Type type, string message)
    {
        using var api = new AccountApi("https://site.test/api", Site(status, body));
        var error = await Assert.ThrowsAnyAsync<Exception>(() => api.Login("hero", "secret"));
        // ThrowsAnyAsync catches any exception, and IsType then demands the exact type, so a
        // subclass fails the row.
        Assert.IsType(type, error);
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task InvalidInputAndAddressesAreRefusedBeforeAnyRequest()
    {
        var site = Site();
        Assert.Throws<ArgumentException>(() => new AccountApi("http://site.test/api", site));
        using var api = new AccountApi("https://site.test/api", site);
        await Assert.ThrowsAsync<ArgumentException>(() => api.Login("bad name!", "secret"));
        // No request at all, not even /api/session, was sent for the http base or the bad user
        // name.
        Assert.Empty(site.Requests);
    }
}
