/*
 * One scripted handler serves the status, news and market paths. Each client is expected to build
 * its request under the API base it is given, parse the JSON reply, and only open links for
 * entries it has already loaded.
 */
using TalroNex;

namespace Velneria.Tests.Launcher;

public class SiteClientsTests
{
    [Fact]
    public async Task StatusNewsAndMarketReadTheApiBesideRanking()
    {
        var handler = new FakeHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/status" => FakeHandler.Json("{\"online\":true,\"checkedAt\":\"2026-12-15T10:00:00Z\"}"),
            "/api/news" => FakeHandler.Json("{\"items\":[{\"key\":\"n1\",\"title\":\"Nova temporada\",\"url\":\"https://site.test/news/1\"},{\"key\":\"n2\",\"url\":\"http://site.test/x\"}]}"),
            "/api/market" => FakeHandler.Json("{\"items\":[{\"id\":5}],\"page\":2}"),
            _ => new HttpResponseMessage(System.Net.HttpStatusCode.NotFound),
        });
        using var status = new ServerStatusClient(handler);
        // The base has no trailing slash here and does in the news call; both resolve under /api.
        Assert.Equal(new ServerStatus(true, "2026-12-15T10:00:00Z"), await status.Get("https://site.test/api", default));

        using var news = new NewsClient(handler);
        // Open knows only keys from the last Load, so before any load even n1 is refused.
        Assert.Throws<ArgumentException>(() => news.Open("n1"));
        Assert.Equal("Nova temporada", (await news.Load("https://site.test/api/", default))[0].GetProperty("title").GetString());
        Assert.Equal("https://site.test/news/1", news.Open("n1").AbsoluteUri);
        // n2 is loaded but its address is plain http, so it stays refused.
        Assert.Throws<ArgumentException>(() => news.Open("n2"));

        using var market = new MarketClient(handler);
        // ListingPage is refused until item 5 has appeared in a loaded market page.
        Assert.Throws<ArgumentException>(() => market.ListingPage(5));
        Assert.Equal(2, (await market.Load("https://site.test/api", 2, "asa de", "wings", "price", default)).GetProperty("page").GetInt32());
        // Parameters follow the order page, q, category, sort, and the space in "asa de" is
        // encoded as %20.
        Assert.Equal("https://site.test/api/market?page=2&q=asa%20de&category=wings&sort=price", handler.Requests.Last().RequestUri!.AbsoluteUri);
        Assert.Equal("https://site.test/market/item/5", market.ListingPage(5).AbsoluteUri);
    }

    [Fact]
    public async Task SiteClientsRefuseHtmlAndPlainHttp()
    {
        // A reply that isn't JSON fails with IOException, and an http base is refused with
        // ArgumentException.
        using var status = new ServerStatusClient(new FakeHandler(_ => new HttpResponseMessage { Content = new StringContent("<html>") }));
        await Assert.ThrowsAsync<IOException>(() => status.Get("https://site.test/api", default));
        await Assert.ThrowsAsync<ArgumentException>(() => status.Get("http://site.test/api", default));
    }
}
