/*
 * Load reads a JSON map from relative path to size, last-write ticks and SHA-256, and keeps only
 * entries whose hash is exactly 64 characters. TryGet, Set and Remove then work on that map in
 * memory only. Nothing reaches disk until Save writes the whole map to a temporary file and moves
 * it over the old one.
 */
using System.Linq;
using System.Text.Json;

namespace Velneria;

// Client-side verification cache. Lets the updater skip rehashing files it already proved: the
// stored size + last-write time plus the known-good SHA tells the updater a file is the one the
// manifest wants without rehashing what can be multiple gigabytes.
public sealed class LocalState {
	private readonly string file;
	private readonly Dictionary<string, Entry> entries;

	private LocalState(string file, Dictionary<string, Entry> entries) {
		this.file = file;
		this.entries = entries;
	}

	public static string PathOf(string root) => Path.Combine(root, ".velneria", "local-state.json");

	public static LocalState Load(string root) {
		var file = PathOf(root);
		// Keys match case-insensitively, so "Data/A.pak" and "data/a.pak" share one entry.
		var entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
		try {
			if(File.Exists(file)
			&& JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(file)) is { } loaded) {
				// The deserialized dictionary uses the default comparer, so it is rebuilt here
				// with the case-insensitive one. Null entries and hashes that are not 64
				// characters long are dropped.
				entries = loaded.Where(e => e.Value != null && e.Value.Sha256?.Length == 64).ToDictionary(e => e.Key, e => e.Value,
					StringComparer.OrdinalIgnoreCase);
			}
		} catch(Exception ex) when(ex is JsonException or IOException or ArgumentException) {
			// A corrupt side file must never wedge the updater: drop the cache and re-verify by
			// hashing. Worst case is extra work; silently skipping verification is not acceptable.
		}
		return new LocalState(file, entries);
	}

	// True when the recorded facts prove the file still matches `sha256` without hashing it.
	public bool TryGet(string relative, FileInfo info, out string sha256) {
		// Size and last-write ticks must both match exactly, so even touching a file forces a
		// rehash. The hash returned is the recorded one, and the caller does the comparing.
		if(entries.TryGetValue(relative, out var entry) && entry.Size == info.Length
		&& entry.WriteTicks == info.LastWriteTimeUtc.Ticks) {
			sha256 = entry.Sha256;
			return true;
		}
		sha256 = "";
		return false;
	}

	public void Set(string relative, FileInfo info, string sha256) {
		info.Refresh();
		// Refresh re-reads size and timestamp from disk, so a FileInfo captured before the file
		// was written does not record old facts. Hashes are stored uppercase.
		entries[relative] = new Entry(info.Length, info.LastWriteTimeUtc.Ticks, sha256.ToUpperInvariant());
	}

	public void Remove(string relative) => entries.Remove(relative);

	// Snapshot the recorded paths so the caller can prune deleted files without mutating the
	// dictionary it is enumerating.
	public IReadOnlyCollection<string> Paths => entries.Keys.ToList();

	public async Task Save(CancellationToken ct = default) {
		Directory.CreateDirectory(Path.GetDirectoryName(file)!);
		var temp = file + ".tmp";
		await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(entries), ct);
		// A save cut off mid-write leaves only the temporary file behind, and the previous state
		// file stays as it was.
		File.Move(temp, file, true);
	}

	public sealed record Entry(long Size, long WriteTicks, string Sha256);
}
