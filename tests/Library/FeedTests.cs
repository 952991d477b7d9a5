/*
 * Checks EventsClient parsing and sorting, EventAlerts timing, and RankingClient requests and
 * profile links. The event and ranking replies carry values that must be cleaned up or refused.
 */
namespace Velneria.Tests.Library;

public class FeedTests
{
    [Fact]
    public async Task EventsLoadSortedAndRaiseOneAlertBeforeAndOneAtStart()
    {
        // Every path gets this reply. The events are out of order by next_at, and one has negative
        // seconds and an icon on another host.
        var handler = new FakeHandler(request => FakeHandler.Json("{\"success\":true,\"timezone\":\"America/Sao_Paulo\",\"events\":[" +
            "{\"name\":\"Blood Castle\",\"seconds\":240,\"next_at\":100,\"icon\":\"/img/bc.png\"}," +
            "{\"name\":\"Devil Square\",\"seconds\":-5,\"next_at\":50,\"icon\":\"https://evil.test/x.png\"}]}"));
        using var client = new EventsClient(handler);
        var feed = await client.Load("https://site.test/api/");
        // Although the base ends in /api/, the request goes to /events/upcoming at the host root.
        Assert.Equal("/events/upcoming", handler.Requests.Single().RequestUri!.AbsolutePath);
        // Sorted by next_at: 50 before 100.
        Assert.Equal(["Devil Square", "Blood Castle"], feed.Events.Select(e => e.Name));
        // Negative seconds clamp to 0 and the off-site icon is dropped, while /img/bc.png resolves
        // against the host.
        Assert.Equal(0, feed.Events[0].Seconds);
        Assert.Null(feed.Events[0].Icon);
        Assert.Equal("https://site.test/img/bc.png", feed.Events[1].Icon);

        var alerts = new EventAlerts();
        alerts.Sync(feed, 0);
        // At sync time 0, Devil Square (0 seconds) gets its start alert (true) and Blood Castle
        // its early alert (false). The empty poll at 1000 shows each alert fires once.
        Assert.Equal([new EventAlert("Devil Square", true), new EventAlert("Blood Castle", false)], alerts.Poll(0, _ => true));
        Assert.Empty(alerts.Poll(1000, _ => true));
        // 240_000 on the same clock lines up with Blood Castle's 240 seconds, so its start alert
        // fires. The filter would drop Devil Square.
        Assert.Equal([new EventAlert("Blood Castle", true)], alerts.Poll(240_000, name => name != "Devil Square"));
    }

    [Fact]
    public async Task EventsRefuseOtherContentAndFailedFeeds()
    {
        using var html = new EventsClient(new FakeHandler(_ => new HttpResponseMessage { Content = new StringContent("<html>") }));
        // HTML and a success:false reply both fail with IOException.
        await Assert.ThrowsAsync<IOException>(() => html.Load("https://site.test/"));
        using var failed = new EventsClient(new FakeHandler(_ => FakeHandler.Json("{\"success\":false}")));
        await Assert.ThrowsAsync<IOException>(() => failed.Load("https://site.test/"));
    }

    [Fact]
    public async Task RankingLoadsAPageAndLinksOnlyItsNames()
    {
        var handler = new FakeHandler(_ => FakeHandler.Json("{\"type\":\"guild\",\"rows\":[{\"name\":\"Lions\"}]}"));
        using var client = new RankingClient(handler);
        // Type "gold" is refused before any request, and Profile is refused before anything has
        // loaded.
        await Assert.ThrowsAsync<ArgumentException>(() => client.Load("https://site.test/api", "gold", "general", default));
        Assert.Throws<ArgumentException>(() => client.Profile("Lions"));
        var document = await client.Load("https://site.test/api", "guild", "weekly", default);
        Assert.Equal("https://site.test/api/ranking?type=guild&period=weekly", handler.Requests.Single().RequestUri!.AbsoluteUri);
        Assert.Equal("Lions", document.GetProperty("rows")[0].GetProperty("name").GetString());
        // The link is built as /perfil/<type>/<name> at the host root, only for names in the
        // loaded rows.
        Assert.Equal("https://site.test/perfil/guild/Lions", client.Profile("Lions").AbsoluteUri);
        Assert.Throws<ArgumentException>(() => client.Profile("Other"));
    }

    [Fact]
    public async Task RankingRefusesUnsafeNames()
    {
        using var client = new RankingClient(new FakeHandler(_ => FakeHandler.Json("{\"type\":\"level\",\"rows\":[{\"name\":\"a/b\"}]}")));
        // One row named "a/b" makes the whole Load fail with IOException.
        await Assert.ThrowsAsync<IOException>(() => client.Load("https://site.test/api", "level", "general", default));
    }
}
