/*
 * Keeps a game folder in step with a signed remote file list. Check downloads and verifies the
 * list, then compares each listed file against disk by size and by a cached or freshly computed
 * hash, and fills the pending list. Install takes an exclusive lock file and checks that the
 * folder is writable and has enough free space. It then downloads pending files grouped by hash in
 * parallel, retries failed groups one by one, re-verifies everything, and prunes files the local
 * state tracks but the list no longer has. Both methods read and replace the shared manifest,
 * state and pending fields, and every error that reaches the user passes through Friendly.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Velneria;

public sealed partial class Updater : IDisposable
{
    /// <summary>
    /// Caps how many hash groups Install downloads at once in Parallel.ForEachAsync.
    /// </summary>
    public const int ParallelDownloads = 4;
    public const int MaxAttempts = 5;
    private readonly HttpClient http;
    private readonly Settings settings;
    private readonly string root;
    /// <summary>
    /// Null until Check verifies a list; Install runs Check when it is null.
    /// </summary>
    private Manifest? manifest;
    /// <summary>
    /// Per-path cache of sizes and hashes loaded from root; Matches reads and fills it, Prune
    /// removes entries, and it is saved after each Check and Install.
    /// </summary>
    private LocalState? state;
    /// <summary>
    /// Replaced with a new list rather than cleared, and emptied after a successful Install.
    /// </summary>
    private List<ClientFile> pending = new();
    public Action<UpdateProgress>? Progress;
    /// <summary>
    /// Defaults to never running; Guard calls it at the start of Check and Install.
    /// </summary>
    public Func<bool> GameRunning = () => false;
    /// <summary>
    /// Replaceable; the default reads free space on the drive holding the given path's root.
    /// </summary>
    public Func<string, long> FreeSpace = path => new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace;
    public IReadOnlyList<ClientFile> ManagedFiles => (IReadOnlyList<ClientFile>?)manifest?.Files.AsReadOnly() ?? Array.Empty<ClientFile>();
    public bool Ready { get; private set; }
    public string Version => manifest?.Version ?? "—";
    /// <summary>
    /// When set, a 404 for the list is accepted as long as the configured executable exists.
    /// </summary>
    public bool AllowUnpublishedClient { get; init; }
    public bool NoUpdatePublished { get; private set; }
    /// <summary>
    /// Makes Matches ignore cached hashes, so every file with the right size is hashed again.
    /// </summary>
    public bool FullScan { get; init; }
    public int RemovedFiles { get; private set; }

    public Updater(Settings settings, string root, HttpMessageHandler? handler = null)
    {
        this.settings = settings;
        // Stored as a full path so the prefix check in RemoveEmptyParents and the path comparison
        // in SafeToDelete work on absolute paths.
        this.root = Path.GetFullPath(root);
        // Redirects are off on the default handler; a supplied handler is used as given.
        http = handler == null
            ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, MaxConnectionsPerServer = 5 })
            : new HttpClient(handler);
        // Raised well above HttpClient's 100-second default.
        http.Timeout = TimeSpan.FromMinutes(30);
    }

    private void Guard()
    {
        if (GameRunning())
            throw new GameRunningException("Feche o jogo antes de verificar ou atualizar.");
    }

    /// <summary>
    /// Only while not cancelled, and only for network, IO, bad-data, access and timeout types.
    /// GameRunningException and FileNotOnServerException are IOExceptions too, so they are excluded
    /// first; a FileNotOnServerException returns false even though IOException would match.
    /// </summary>
    private static bool Retryable(Exception ex, CancellationToken ct) => !ct.IsCancellationRequested &&
        ex is not GameRunningException and not FileNotOnServerException and (HttpRequestException
            or IOException or InvalidDataException or UnauthorizedAccessException or TimeoutException
            or OperationCanceledException);

    /// <summary>
    /// Retries only IOException and UnauthorizedAccessException, waiting 250 ms more each time
    /// (250, 500, … 2750 ms); the 12th failure, or any other exception, propagates.
    /// </summary>
    private static async Task RetryFile(Action action, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { action(); return; }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 12 && !ct.IsCancellationRequested)
            {
                await Task.Delay(250 * attempt, ct);
            }
        }
    }

    /// <summary>
    /// Clears read-only, hidden or system attributes so an existing file can be overwritten.
    /// </summary>
    private static void PrepareTarget(string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (File.Exists(target) && (File.GetAttributes(target) &
            (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
            File.SetAttributes(target, FileAttributes.Normal);
    }

    /// <summary>
    /// Keeps the original exception as the inner one; an empty file name falls back to a generic
    /// phrase.
    /// </summary>
    public static Exception Friendly(Exception ex, string file)
    {
        var name = string.IsNullOrEmpty(file) ? "do jogo" : file;
        return new FriendlyException(FriendlyCore(ex, name).Message, ex);
    }

    /// <summary>
    /// Order matters: FileNotOnServerException and the disk-space case are IOExceptions and must be
    /// tested before the catch-all. The disk-space case matches when the low 16 bits of HResult are
    /// 39 or 112; any other exception gets the file-in-use message.
    /// </summary>
    private static Exception FriendlyCore(Exception ex, string file) => ex switch
    {
        FileNotOnServerException => new IOException($"O arquivo {file} não está disponível no servidor de atualização. Avise a equipe do MU Velneria (no painel do site, aviso \"Arquivos faltando no servidor\").", ex),
        HttpRequestException or OperationCanceledException or TimeoutException => new IOException($"Não foi possível baixar {file}: a conexão com o servidor de atualização falhou várias vezes. Verifique sua internet e clique em Tentar novamente — o que já foi baixado é aproveitado.", ex),
        UnauthorizedAccessException => new IOException($"Sem permissão para gravar {file}. Verifique se a pasta do jogo não está em Arquivos de Programas e se o antivírus não está bloqueando.", ex),
        IOException io when (io.HResult & 0xFFFF) is 39 or 112 => new IOException("Espaço em disco acabou durante o download. Libere espaço e clique em Tentar novamente.", ex),
        InvalidDataException => new IOException($"O arquivo {file} chegou com defeito várias vezes. Clique em Tentar novamente; se continuar, avise a equipe do MU Velneria.", ex),
        _ => new IOException($"O arquivo {file} está em uso por outro programa (normalmente o antivírus). Adicione a pasta do jogo às exceções do antivírus e clique em Tentar novamente.", ex),
    };

    public async Task Check(CancellationToken ct)
    {
        Guard();
        // Resets every result of a previous run first, so a failure part-way leaves the updater
        // not ready and without a list.
        Ready = false;
        NoUpdatePublished = false;
        manifest = null;
        pending = new List<ClientFile>();
        Progress?.Invoke(new UpdateProgress("checking", "Verificando arquivos", 0, 0, 0, Version, 0));
        Security.Https(settings.ManifestUrl);
        // Cache-buster defeats every proxy and CDN layer between the server and client, so a new
        // release is visible on the next refresh instead of after TTL expiry.
        var url = settings.ManifestUrl + (settings.ManifestUrl.Contains('?') ? "&" : "?") + "v=" + DateTime.UtcNow.Ticks;
        using var manifestRequest = new HttpRequestMessage(HttpMethod.Get, url);
        // Asks caches neither to serve nor to keep a stored copy, alongside the query-string
        // value.
        manifestRequest.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        manifestRequest.Headers.Pragma.ParseAdd("no-cache");
        // Reads headers only, so the body can be read below in chunks under a size cap.
        using var response = await http.SendAsync(manifestRequest, HttpCompletionOption.ResponseHeadersRead, ct);
        // A missing list is accepted only when unpublished clients are allowed and the configured
        // executable exists under root; Ready is then set without any list, and Install returns at
        // once.
        if (response.StatusCode == HttpStatusCode.NotFound && AllowUnpublishedClient)
        {
            if (string.IsNullOrWhiteSpace(settings.Executable) || !File.Exists(Security.SafePath(root, settings.Executable)))
                throw new IOException("Nenhuma atualização publicada. Instale o client completo para jogar.");
            NoUpdatePublished = true;
            Ready = true;
            Progress?.Invoke(new UpdateProgress("ready", "Nenhuma atualização publicada. Client instalado disponível para jogar.", 0, 0, 0, Version, 0));
            return;
        }
        response.EnsureSuccessStatusCode();
        using var input = await response.Content.ReadAsStreamAsync(ct);
        using var manifestBytes = new MemoryStream();
        var readBuffer = new byte[8192];
        int read;
        while ((read = await input.ReadAsync(readBuffer, ct)) > 0)
        {
            // Rejects a chunk that would push the buffer past 32 MiB; with 32 MiB minus 4 KiB
            // stored, a full 8192-byte read throws.
            if (manifestBytes.Length + read > 32 * 1024 * 1024)
                throw new InvalidDataException("Manifesto muito grande.");
            manifestBytes.Write(readBuffer, 0, read);
        }
        // The signature is checked before any file is compared; a null deserialisation result
        // counts as an invalid list.
        manifest = Security.Verify(JsonSerializer.Deserialize<Envelope>(manifestBytes.ToArray()) ?? throw new InvalidDataException("Manifesto inválido."), settings.PublicKeyPem);
        Directory.CreateDirectory(root);
        pending = new List<ClientFile>();
        state = LocalState.Load(root);
        // Drops .part files whose hash name is not in the new list before comparing.
        RemoveStaleParts(manifest);
        long checkedBytes = 0;
        long verificationTotal = manifest.Files.Sum(f => f.Size);
        var tick = Stopwatch.StartNew();
        // Starting at -1000 makes the first file report at once; after that, reports are at least
        // 100 ms apart.
        var lastReport = -1000L;
        foreach (var f in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            // Matches may hash files and record the results in state, which is why state is saved
            // after the loop.
            if (!await Matches(f, ct)) pending.Add(f);
            checkedBytes += f.Size;
            if (tick.ElapsedMilliseconds - lastReport >= 100)
            {
                lastReport = tick.ElapsedMilliseconds;
                Progress?.Invoke(new UpdateProgress("checking", f.Path, checkedBytes, verificationTotal, 0, Version, 0));
            }
        }
        await state.Save(ct);
        // A ready report shows verified bytes out of the total; an available report shows 0 out of
        // the bytes still to download.
        Ready = pending.Count == 0;
        Progress?.Invoke(new UpdateProgress(Ready ? "ready" : "available", "",
            Ready ? verificationTotal : 0,
            Ready ? verificationTotal : pending.Sum(f => f.Size), 0, Version, 0));
    }

    public async Task Install(CancellationToken ct)
    {
        Guard();
        // Um client só com os binários base (sem nenhuma atualização publicada) já basta para
        // jogar — instalar o básico dispensa a verificação do manifesto.
        if (NoUpdatePublished && Ready)
            return;
        // Install can be called without Check; this fills pending and state.
        if (manifest == null) await Check(ct);
        var stage = Security.SafePath(root, ".velneria");
        Directory.CreateDirectory(stage);
        FileStream lockStream;
        try
        {
            // FileShare.None makes this an exclusive lock for the whole install; a second launcher
            // opening the same file gets an IOException.
            lockStream = new FileStream(Path.Combine(stage, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            throw new IOException("Outra janela do launcher já está atualizando esta pasta. Feche as outras e tente de novo.");
        }
        // Disposed at method end, which releases the lock on every exit path.
        using var exclusiveLock = lockStream;
        if (state == null) state = LocalState.Load(root);
        // With nothing to download, only stale files are pruned, and a ready report is sent only
        // if something was removed.
        if (Ready)
        {
            RemovedFiles = Prune();
            await state.Save(ct);
            if (RemovedFiles > 0)
            {
                var all = manifest!.Files.Sum(f => f.Size);
                Progress?.Invoke(new UpdateProgress("ready", "", all, all, 0, Version, 0));
            }
            return;
        }
        // Falhar o quanto antes, antes de baixar gigabytes: sem isto só se descobria no fim do
        // download que a pasta estava protegida de gravação — bem depois de ter levado embora o
        // espaço em disco e o tempo do usuário.
        var probe = Path.Combine(stage, "write-test");
        await File.WriteAllTextAsync(probe, "ok", ct);
        File.Delete(probe);
        // remaining subtracts bytes already staged in each .part, so a 100 MB file with 40 MB
        // staged counts 60 MB; Math.Max keeps an oversized .part from counting negative.
        long total = pending.Sum(f => f.Size), remaining = pending.Sum(f =>
        {
            var part = Security.SafePath(root, ".velneria/" + f.Sha256 + ".part");
            return Math.Max(0L, f.Size - (File.Exists(part) ? new FileInfo(part).Length : 0));
        });
        // Requires a 64 MiB margin above the remaining bytes.
        if (FreeSpace(root) < remaining + 64 * 1024 * 1024) throw new IOException("Espaço insuficiente para instalar os arquivos.");
        Progress?.Invoke(new UpdateProgress("downloading", "Preparando download", 0, total, 0, Version, 0));
        long done = 0;
        var meter = new TransferRateMeter();
        var clock = Stopwatch.StartNew();
        var lastReport = -1000L;
        // Guards lastReport, because Report is called from several download workers.
        var gate = new object();
        void Report(string file, bool force = false)
        {
            var now = clock.ElapsedMilliseconds;
            lock (gate)
            {
                if (!force && now - lastReport < 100) return;
                lastReport = now;
            }
            // Interlocked.Read gives a whole 64-bit value even while other threads write it.
            var bytes = Interlocked.Read(ref done);
            meter.Record(clock.Elapsed, bytes);
            var rate = meter.BytesPerSecond;
            // Seconds left are the bytes left divided by the rate, so 300 MB left at 10 MB/s gives
            // 30; with no rate yet it reports 0.
            Progress?.Invoke(new UpdateProgress("downloading", file, bytes, total, rate, Version, rate > 0 ? Math.Max(0L, total - bytes) / rate : 0));
        }
        // Downloads one hash group into its .part once, resuming what is already staged, then
        // copies it to every path of the group. Bytes count toward done as they arrive and are
        // taken back when the group fails, so a later retry of the group does not count them twice.
        async Task install(IGrouping<string, ClientFile> group, CancellationToken token)
        {
            var first = group.First();
            var part = Security.SafePath(root, ".velneria/" + first.Sha256 + ".part");
            var url = new Uri(new Uri(manifest!.BaseUrl.TrimEnd('/') + "/"), first.Sha256);
            long counted = 0;
            void Count(long bytes) { Interlocked.Add(ref done, bytes); counted += bytes; }
            try
            {
                for (var attempt = 1; ; attempt++)
                {
                    try
                    {
                        var staged = File.Exists(part) ? new FileInfo(part).Length : 0;
                        if (staged > first.Size) { File.Delete(part); staged = 0; }
                        Count(staged - counted);
                        if (staged < first.Size)
                        {
                            using var request = new HttpRequestMessage(HttpMethod.Get, url);
                            if (staged > 0) request.Headers.Range = new RangeHeaderValue(staged, null);
                            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                            if (response.StatusCode == HttpStatusCode.NotFound) throw new FileNotOnServerException(first.Path);
                            response.EnsureSuccessStatusCode();
                            // A server that ignores the range sends the whole file, which replaces
                            // the staged bytes.
                            var append = response.StatusCode == HttpStatusCode.PartialContent;
                            if (!append) Count(-counted);
                            using var input = await response.Content.ReadAsStreamAsync(token);
                            using var output = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                            var buffer = new byte[81920];
                            int read;
                            // A read that brings no byte within StallTimeout ends the try with a
                            // TimeoutException.
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).WaitAsync(StallTimeout, token)) > 0)
                            {
                                await output.WriteAsync(buffer, 0, read, token);
                                Count(read);
                                Report(first.Path);
                            }
                        }
                        if (!await Security.Matches(part, first, token))
                        {
                            File.Delete(part);
                            Count(-counted);
                            throw new InvalidDataException("Arquivo com defeito: " + first.Path);
                        }
                        break;
                    }
                    catch (Exception ex) when (attempt < MaxAttempts && Retryable(ex, token))
                    {
                        await Task.Delay(TimeSpan.FromSeconds(attempt), token);
                    }
                }
                var copies = 0;
                foreach (var file in group)
                {
                    var target = Security.SafePath(root, file.Path);
                    await RetryFile(() => { PrepareTarget(target); File.Copy(part, target, true); }, token);
                    lock (gate) state!.Set(file.Path, new FileInfo(target), file.Sha256);
                    if (copies++ > 0) Count(file.Size);
                    Report(file.Path, true);
                }
            }
            catch
            {
                Interlocked.Add(ref done, -counted);
                throw;
            }
        }
        // Tamanho decrescente: prefixa o arquivo grande primeiro, e depois abastece as outras
        // três threads com o resto.
        var groups = pending.GroupBy(f => f.Sha256, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.First().Size).ToList();
        // Distributes unique hashes across the parallel downloaders. Each worker owns one `.part`
        // file while reading the HTTP response stream, so using the same .part path for several
        // files with the same hash lets the installer hash/copy a file that another worker is still
        // appending to.
        var failed = new System.Collections.Concurrent.ConcurrentQueue<(IGrouping<string, ClientFile> Group, Exception Error)>();
        try
        {
            await Parallel.ForEachAsync(groups, new ParallelOptions { MaxDegreeOfParallelism = ParallelDownloads, CancellationToken = ct },
                async (group, token) =>
                {
                    try
                    {
                        await install(group, token);
                    }
                    // Uma falha transitória isolada (antivírus soltando o arquivo no meio da
                    // gravação) não pode derrubar as demais threads em andamento — espera elas
                    // terminarem e tenta novamente, com calma, só desse arquivo. Erro ainda aberto
                    // depois disso segue o caminho comum (que explica o que fazer).
                    catch (Exception retryable) when (Retryable(retryable, token) || retryable is FileNotOnServerException)
                    {
                        failed.Enqueue((group, retryable));
                    }
                });
        }
        catch (Exception e) when (e is not OperationCanceledException and not FriendlyException and not GameRunningException)
        {
            // A failure raised while cancelling is reported as cancellation, not as a user-facing
            // error.
            if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
            throw Friendly(e, "");
        }
        // Failed groups are retried one at a time after a 3-second pause each; the first that
        // fails again ends Install with a message naming that group's first file.
        if (!failed.IsEmpty)
        {
            Progress?.Invoke(new UpdateProgress("downloading", $"Tentando de novo {failed.Count} arquivo(s)...", Interlocked.Read(ref done), total, 0, Version, 0));
            foreach (var (group, _) in failed)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
                try { await install(group, ct); }
                catch (Exception e) when (ct.IsCancellationRequested && e is not OperationCanceledException) { throw new OperationCanceledException(ct); }
                catch (Exception e) when (Retryable(e, ct) || e is FileNotOnServerException) { throw Friendly(e, group.First().Path); }
            }
        }
        // Every listed file is checked again, not only the downloaded ones, before the install is
        // recorded.
        foreach (var f in manifest.Files)
            if (!await Matches(f, ct))
                throw new IOException($"O arquivo {f.Path} sumiu ou foi alterado logo depois do download (normalmente é o antivírus). Adicione a pasta {root} às exceções do antivírus e clique em Tentar novamente.");
        // Pruning happens only after full verification, so stale files are never removed from a
        // half-updated folder.
        RemovedFiles = Prune();
        // .part files that are still locked are left for a later run.
        foreach (var part in Directory.EnumerateFiles(stage, "*.part"))
            try { File.Delete(part); } catch (IOException) { }
        await state.Save(ct);
        // Written last, once every file is in place.
        await File.WriteAllTextAsync(Path.Combine(stage, "installed.json"), JsonSerializer.Serialize(new { manifest.Version }), ct);
        Ready = true;
        pending = new List<ClientFile>();
        Progress?.Invoke(new UpdateProgress("ready", "", total, total, 0, Version, 0));
    }

    /// <summary>
    /// A wrong size returns false without hashing. Otherwise a cached hash is used when state has a
    /// usable entry and FullScan is off. An unreadable file counts as not matching, and a fresh
    /// hash is stored in state whether or not it matches.
    /// </summary>
    private async Task<bool> Matches(ClientFile f, CancellationToken ct)
    {
        var path = Security.SafePath(root, f.Path);
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != f.Size) return false;
        string? cached = null;
        if (!FullScan && state!.TryGet(f.Path, info, out cached))
            return cached.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase);
        string actual;
        try { actual = await Security.Hash(path, ct); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        state!.Set(f.Path, info, actual);
        return actual.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    // Only our content-addressed cache area is deleted eagerly.
    private void RemoveStaleParts(Manifest m)
    {
        // .part files are named by hash, so each name without its extension is compared against
        // the list's hashes.
        var stage = Path.Combine(root, ".velneria");
        if (!Directory.Exists(stage)) return;
        var expected = new HashSet<string>(m.Files.Select(f => f.Sha256), StringComparer.OrdinalIgnoreCase);
        foreach (var part in Directory.EnumerateFiles(stage, "*.part"))
            if (!expected.Contains(Path.GetFileNameWithoutExtension(part)))
            {
                // Não derruba o launcher se o antivírus ou outro processo
                // mantiver um “.part” aberto; ele será descartado de novo na próxima verificação.
                try { File.Delete(part); } catch (IOException) { }
            }
    }

    /// <summary>
    /// Keeps paths Security.Personal flags, launcher-owned names, the ui, helper and runtimes
    /// folders, the configured executable, the running process's own file, and any path SafePath
    /// rejects.
    /// </summary>
    private bool SafeToDelete(string relative)
    {
        if (Security.Personal(relative)) return false;
        var parts = relative.Split('/');
        var isLauncherFile = LauncherOwned.Contains(relative) || parts[0] is "ui" or "helper" or "runtimes";
        try
        {
            return !isLauncherFile
                && (string.IsNullOrEmpty(settings.Executable) || !relative.Equals(settings.Executable, StringComparison.OrdinalIgnoreCase))
                && (Environment.ProcessPath is not { } currentProcess ||
                    !Security.SafePath(root, relative).Equals(Path.GetFullPath(currentProcess), StringComparison.OrdinalIgnoreCase));
        }
        catch (InvalidDataException) { return false; }
    }

    /// <summary>
    /// Walks upward deleting empty folders. It stops at root, because root without a trailing
    /// separator never matches the floor prefix, and also at the first missing or non-empty folder
    /// or failed delete.
    /// </summary>
    private void RemoveEmptyParents(string deleted)
    {
        var floor = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        for (var dir = Path.GetDirectoryName(deleted); dir != null && dir.StartsWith(floor, StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any(); dir = Path.GetDirectoryName(dir))
            try { Directory.Delete(dir); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { break; }
    }

    // Anything the state tracks that the current manifest doesn't list. Returns how many files it
    // removed. The state is saved by the caller.
    private int Prune()
    {
        // An empty list prunes nothing, so a list that arrives empty can't wipe the folder.
        if (manifest == null || state == null || manifest.Files.Count == 0)
            return 0;
        var current = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        // Only paths recorded in state are candidates, so files Matches never saw are never
        // touched; the ordinal sort gives a fixed deletion order.
        var stale = state.Paths.Where(p => !current.Contains(p) && SafeToDelete(p))
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();
        // More stale paths than listed files blocks all removal; 50 listed files and 51 stale
        // paths prune 0.
        if (stale.Count > manifest.Files.Count)
            return 0;
        var removed = 0;
        foreach (var relative in stale)
        {
            string path;
            try { path = Security.SafePath(root, relative); }
            catch (InvalidDataException) { state.Remove(relative); continue; }
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    removed++;
                    Progress?.Invoke(new UpdateProgress("checking", "Removendo arquivo antigo: " + relative, 0, 0, 0, Version, 0));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // An undeletable file stays in state, so a later prune tries it again.
                continue;
            }
            // Also reached when the file was already gone, which drops the stale entry.
            state.Remove(relative);
            RemoveEmptyParents(path);
        }
        return removed;
    }

    public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);
    public void Dispose() => http.Dispose();

    /// <summary>
    /// Matched case-insensitively against the whole relative path, so only root-level copies are
    /// protected.
    /// </summary>
    private static readonly HashSet<string> LauncherOwned = new(StringComparer.OrdinalIgnoreCase)
    {
        "Mu Velneria Season6.exe", "launcher.json", "manifest.json",
    };
}

/// <summary>
/// Derives from IOException, so Retryable and Install's outer catch must exclude it explicitly.
/// </summary>
public sealed class GameRunningException(string message) : IOException(message);
public sealed class FriendlyException(string message, Exception inner) : IOException(message, inner);
/// <summary>
/// Also an IOException; Retryable rejects it, but Install's catches still queue it and map it to
/// the not-on-server message.
/// </summary>
public sealed class FileNotOnServerException(string path) : IOException($"Arquivo ausente no servidor: {path}");
