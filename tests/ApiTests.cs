/*
 * Tests for Api, each run against a local Portal that serves fixed JSON bodies or answers through
 * a handler. On points an Api at that portal, and each call is checked by record equality on the
 * parsed reply, or by the text and AuthFailed flag of the LauncherException thrown. Unreachable or
 * failing servers give null or an empty list rather than an exception.
 */
using System.Net;

namespace AAEmuLauncher.Tests;

public class ApiTests
{
    /// <summary>
    /// Setting BaseAddress on Api.Http sends each relative request path to the given portal.
    /// </summary>
    static Api On(Uri address)
    {
        var api = new Api();
        api.Http.BaseAddress = address;
        return api;
    }

    [Fact]
    public async Task StatusShowsPlayersOrNothingWhenUnreachable()
    {
        using var portal = new Portal();
        portal.Files["/api/status"] = """{"online":true,"players":42}"""u8.ToArray();
        using var api = On(portal.Address);
        // ServerStatus compares by value, so both the online flag and the player count must match.
        Assert.Equal(new ServerStatus(true, 42), await api.StatusAsync());

        // FreePort returns a port that was released again, so the connection is refused, and
        // StatusAsync is expected to give null instead of throwing.
        using var away = On(new Uri($"http://127.0.0.1:{Portal.FreePort()}/"));
        Assert.Null(await away.StatusAsync());
    }

    [Fact]
    public async Task NewsComesInOrderOrEmptyOnServerError()
    {
        using var portal = new Portal();
        portal.Files["/api/news"] =
            """[{"date":"2026-12-01","title":"One","text":"a"},{"date":"2026-11-01","title":"Two","text":"b"}]"""u8.ToArray();
        using var api = On(portal.Address);
        // The expected list follows the JSON order, so any reordering by NewsAsync fails the test.
        Assert.Equal([new("2026-12-01", "One", "a"), new NewsItem("2026-11-01", "Two", "b")], await api.NewsAsync());

        // This handler answers 500 to every request, and NewsAsync must then give an empty list
        // instead of throwing.
        using var broken = new Portal(ctx => Portal.Send(ctx.Response, 500, "oops"));
        using var failing = On(broken.Address);
        Assert.Empty(await failing.NewsAsync());
    }

    [Fact]
    public async Task SignInPostsTheCredentialsAndReturnsTheReply()
    {
        string? posted = null;
        using var portal = new Portal(async ctx =>
        {
            // The handler keeps the raw request body so the test can compare the exact JSON the
            // login sent.
            posted = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            await Portal.Send(ctx.Response, 200,
                """{"username":"Player","token":"t0k","expiresIn":600,"host":"auth.test","port":1237}""");
        });
        using var api = On(portal.Address);

        var reply = await api.LoginAsync("player", "secret");

        // The reply carries the server's username casing, not the one typed, and the last field is
        // null because the reply JSON has no value for it.
        Assert.Equal(new LoginReply("Player", "t0k", 600, "auth.test", 1237, null), reply);
        // The body is compared as one string, so property names, their order and the lack of
        // whitespace all count.
        Assert.Equal("""{"username":"player","password":"secret"}""", posted);
    }

    /// <summary>
    /// Each refused status maps to its own text key, and only 401 marks the failure as bad
    /// credentials.
    /// </summary>
    [Theory]
    [InlineData(401, "BadLogin", true)]
    [InlineData(403, "Banned", false)]
    [InlineData(429, "TooMany", false)]
    public async Task RefusedSignInSaysWhy(int status, string key, bool authFailed)
    {
        using var portal = new Portal(ctx => Portal.Send(ctx.Response, status, """{"error":"no"}"""));
        using var api = On(portal.Address);

        var e = await Assert.ThrowsAsync<LauncherException>(() => api.LoginAsync("player", "wrong"));

        Assert.Equal(L.T(key), e.Message);
        Assert.Equal(authFailed, e.AuthFailed);
    }

    [Fact]
    public async Task ReplyWithoutTokenIsAnAuthError()
    {
        // A 200 reply with no token is refused, and the error text carries the status code 200.
        using var portal = new Portal(ctx => Portal.Send(ctx.Response, 200, """{"username":"Player","host":"auth.test"}"""));
        using var api = On(portal.Address);

        var e = await Assert.ThrowsAsync<LauncherException>(() => api.LoginAsync("player", "secret"));

        Assert.Equal(L.T("AuthError", (int)HttpStatusCode.OK), e.Message);
        Assert.False(e.AuthFailed);
    }
}
