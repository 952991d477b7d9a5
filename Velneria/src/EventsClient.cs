/*
 * Downloads the upcoming-events agenda from the API origin and turns it into an EventsFeed sorted
 * by seconds until start. Load requires a JSON content type and caps the body at 256,000 bytes
 * before parsing. It keeps at most 48 events, trims names to 160 characters and raises negative
 * countdowns to zero. An icon is accepted only when it resolves to an https URL on the same
 * authority without user info.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Velneria;

public sealed record EventTimer(string Name, int Seconds, long NextAt, string? Icon);
public sealed record EventsFeed(string Timezone, List<EventTimer> Events);

public sealed class EventsClient : IDisposable
{
    private readonly HttpClient http;
    public EventsClient(HttpMessageHandler? handler = null)
    {
        // With redirects off, a 3xx reply reaches EnsureSuccessStatusCode and throws instead of
        // being followed.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task<EventsFeed> Load(string apiBase, CancellationToken ct = default)
    {
        var origin = Security.Https(apiBase);
        var url = new Uri(origin, "/events/upcoming?limit=48");
        // The linked source bounds body reads as well as headers at ten seconds while still
        // honouring the caller's token. With ResponseHeadersRead, HttpClient.Timeout alone stops
        // applying once the headers arrive.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentType?.MediaType != "application/json") throw new IOException("Agenda indisponível.");
        using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var bytes = new MemoryStream();
        var buffer = new byte[4096];
        int n;
        while ((n = await stream.ReadAsync(buffer, deadline.Token)) > 0)
        {
            // Checked before each write, so the buffer never grows past the cap however much the
            // server sends.
            if (bytes.Length + n > 256_000) throw new IOException("Agenda inválida.");
            bytes.Write(buffer, 0, n);
        }
        using var document = JsonDocument.Parse(bytes.ToArray());
        var root = document.RootElement;
        // Missing or mistyped fields make GetProperty or the typed getters throw, so a malformed
        // payload fails instead of yielding a partial feed.
        if (!root.GetProperty("success").GetBoolean()) throw new IOException("Agenda indisponível.");
        var events = new List<EventTimer>();
        foreach (var item in root.GetProperty("events").EnumerateArray().Take(48))
        {
            var name = item.GetProperty("name").GetString() ?? "";
            var seconds = item.GetProperty("seconds").GetInt32();
            var next = item.GetProperty("next_at").GetInt64();
            string? icon = null;
            if (item.TryGetProperty("icon", out var iconProperty) && iconProperty.ValueKind == JsonValueKind.String &&
                Uri.TryCreate(origin, iconProperty.GetString(), out var iconUrl) && iconUrl.Scheme == "https" &&
                iconUrl.Authority == origin.Authority && string.IsNullOrEmpty(iconUrl.UserInfo)) icon = iconUrl.AbsoluteUri;
            events.Add(new EventTimer(name[..Math.Min(name.Length, 160)], Math.Max(0, seconds), next, icon));
        }
        return new EventsFeed(root.GetProperty("timezone").GetString() ?? "", events.OrderBy(e => e.Seconds).ToList());
    }

    public void Dispose() => http.Dispose();
}
