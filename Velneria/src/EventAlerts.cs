/*
 * Keeps a schedule of upcoming events keyed by name and next-start stamp. Sync refreshes it from
 * each fetched feed, and Poll, called periodically on the same millisecond clock, turns it into
 * one-shot alerts. Each selected event yields at most one 'before' alert and one 'start' alert,
 * which the delivered keys remember.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velneria;

public sealed record EventAlert(string Name, bool Starting);

public sealed class EventAlerts
{
    private readonly Dictionary<string, (string Name, long Start)> pending = new();
    private readonly Dictionary<string, long> delivered = new();

    public void Sync(EventsFeed feed, long now)
    {
        var active = feed.Events.Select(item => item.Name + "|" + item.NextAt).ToHashSet();
        // Events missing from the feed are dropped only while still in the future, so an event
        // that just began can still raise its start alert.
        foreach (var key in pending.Where(x => !active.Contains(x.Key) && x.Value.Start > now).Select(x => x.Key).ToArray()) pending.Remove(key);
        foreach (var item in feed.Events)
        {
            var key = item.Name + "|" + item.NextAt;
            var start = now + item.Seconds * 1000L;
            // Keeps the earliest estimate, so a later feed reporting a few more seconds does not
            // push the start back.
            if (pending.TryGetValue(key, out var old)) start = Math.Min(start, old.Start);
            pending[key] = (item.Name, start);
        }
    }

    public List<EventAlert> Poll(long now, Func<string, bool> selected)
    {
        var alerts = new List<EventAlert>();
        foreach (var (key, item) in pending.ToArray())
        {
            var delta = item.Start - now;
            if (delta < -60_000) { pending.Remove(key); continue; }
            if (!selected(item.Name)) continue;
            var starting = delta <= 0;
            var alertKey = key + (starting ? "|start" : "|before");
            // Example: with the start 240,000 ms away this passes as 'before'; at -5,000 ms the
            // key changes to '|start' and a second alert fires.
            if (delta > 300_000 || delivered.ContainsKey(alertKey)) continue;
            delivered[alertKey] = now;
            alerts.Add(new EventAlert(item.Name, starting));
        }
        foreach (var key in delivered.Where(x => now - x.Value > 172_800_000).Select(x => x.Key).ToArray()) delivered.Remove(key);
        return alerts;
    }
}
