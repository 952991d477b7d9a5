/*
 * Stand-in for the game site's API and the update server, for trying the launcher on a machine
 * without them. An HTTPS server on https://localhost:PORT with a self-signed certificate that it
 * creates (cert.pem in the state folder, to be trusted with `cert-sync --user`). It answers from
 * data.json and its own state: the account API under /api (session with a CSRF token and a cookie,
 * login, me, logout, recover with a captcha image whose text it logs, wallet/profile, wallet/create,
 * wallet/status), /events/upcoming, /api/ranking, /api/status, /api/news and /api/market, and the
 * two update manifests, built from the files of the client folder (less the player's own INI
 * files) and the launcher file, signed
 * with its own RSA key, with the files served by hash. A PIX charge stays unpaid unless the server
 * was started with --test-payments and a test marks it paid. It writes a launcher.json that points
 * at itself and holds its public key.
 *
 * Arguments: --port 5443 --state DIR --client DIR --launcher FILE --out launcher.json [--test-payments]
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Reads the arguments as --name value pairs, where a flag with no value after it becomes "true",
// then loads data.json, reuses or creates the signing key and TLS certificate in the state folder,
// and writes launcher.json when --out is given, all before Kestrel starts. Everything else lives
// in memory and is lost on exit: sessions keyed by the sid cookie, orders numbered from 1001, and
// a cache of file hashes keyed by path that is recomputed when a file's size or write time
// changes. Every POST under /api passes through Posted, which needs both the cookie from GET
// /api/session and that session's X-CSRF-Token header. Login replaces the token, so a client must
// use the one login returns for its later calls. Manifests are rebuilt on each request, with
// Version set to the first 12 hex digits of a SHA-256 over the files' joined hashes, or "0" when
// there are no files. A download is found by scanning the current files for the requested hash.
var options = new Dictionary<string, string>();
for (var i = 0; i < args.Length; i++)
    if (args[i].StartsWith("--")) options[args[i][2..]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
string Option(string name, string fallback) => options.TryGetValue(name, out var value) ? value : fallback;
var port = int.Parse(Option("port", "5443"));
var stateDir = Path.GetFullPath(Option("state", ".run/server"));
var clientDir = Path.GetFullPath(Option("client", Path.Combine(AppContext.BaseDirectory, "client")));
var launcherFile = Option("launcher", "");
var testPayments = options.ContainsKey("test-payments");
var origin = $"https://localhost:{port}";
Directory.CreateDirectory(stateDir);
var data = JsonNode.Parse(File.ReadAllText(Option("data", Path.Combine(AppContext.BaseDirectory, "data.json"))))!.AsObject();

// The signing key and the TLS certificate are kept in the state folder, so a launcher.json and a
// trusted certificate stay valid from one start to the next.
var signing = RSA.Create(2048);
var keyPath = Path.Combine(stateDir, "signing.pem");
if (File.Exists(keyPath)) signing.ImportFromPem(File.ReadAllText(keyPath));
else File.WriteAllText(keyPath, signing.ExportPkcs8PrivateKeyPem());
var pfxPath = Path.Combine(stateDir, "tls.pfx");
X509Certificate2 certificate;
if (File.Exists(pfxPath)) certificate = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, "");
else
{
    using var tlsKey = RSA.Create(2048);
    // A subject of its own keeps cert-sync from taking it for an earlier stand-in certificate.
    var request = new CertificateRequest($"CN=localhost, O=MU Velneria stand-in {Guid.NewGuid():N}", tlsKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
    File.WriteAllBytes(pfxPath, created.Export(X509ContentType.Pfx, ""));
    certificate = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, "");
}
File.WriteAllText(Path.Combine(stateDir, "cert.pem"), certificate.ExportCertificatePem());

var launcherJson = new JsonObject
{
    ["Title"] = (string?)data["title"], ["Description"] = (string?)data["description"],
    ["Links"] = new JsonObject { ["news"] = origin + "/noticias", ["account"] = origin + "/painel/conta", ["register"] = origin + "/cadastro" },
    ["Executable"] = "main.exe", ["Arguments"] = new JsonArray("connect", "/u127.0.0.1", "/p44405"), ["WorkingDirectory"] = "",
    ["LocalClientMode"] = false, ["AccountApiUrl"] = origin + "/api", ["ManifestUrl"] = origin + "/client/manifest.json",
    ["PublicKeyPem"] = signing.ExportSubjectPublicKeyInfoPem(), ["LauncherManifestUrl"] = launcherFile.Length > 0 ? origin + "/launcher/manifest.json" : "",
    ["CheckLauncherUpdateOnStart"] = false, ["DefaultInstallDirectory"] = "", ["InstallInLauncherFolder"] = false, ["AutoUpdateClient"] = false, ["AfterLaunch"] = "minimize",
};
if (options.TryGetValue("out", out var outPath)) File.WriteAllText(outPath, launcherJson.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
var sessions = new ConcurrentDictionary<string, Session>();
var orders = new ConcurrentDictionary<long, Order>();
var nextOrder = 1000L;
var hashes = new ConcurrentDictionary<string, (long Size, DateTime Written, string Sha)>();
void Log(string text) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {text}");

Session? SessionOf(HttpContext context) => context.Request.Cookies.TryGetValue("sid", out var sid) && sessions.TryGetValue(sid, out var found) ? found : null;
IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);
JsonObject? Account(string? username) => data["accounts"]!.AsArray().Select(a => a!.AsObject()).FirstOrDefault(a => string.Equals((string?)a["username"], username, StringComparison.OrdinalIgnoreCase));
// POST calls must carry the session's CSRF token.
async Task<(Session? Session, IFormCollection? Form)> Posted(HttpContext context)
{
    var session = SessionOf(context);
    if (session is null || context.Request.Headers["X-CSRF-Token"] != session.Csrf) return (null, null);
    return (session, context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null);
}

app.MapGet("/api/session", (HttpContext context) =>
{
    var session = SessionOf(context);
    if (session is null)
    {
        session = new Session(Token(), Token());
        sessions[session.Id] = session;
        context.Response.Cookies.Append("sid", session.Id, new CookieOptions { HttpOnly = true, Secure = true, Path = "/" });
    }
    return Results.Json(new { csrf = session.Csrf });
});
app.MapPost("/api/login", async (HttpContext context) =>
{
    var (session, form) = await Posted(context);
    if (session is null || form is null) return Error(400, "Sessão inválida. Tente novamente.");
    var account = Account(form["username"]);
    if (account is null || (string?)account["password"] != form["password"]) { Log($"login refused for '{form["username"]}'"); return Results.StatusCode(401); }
    session.User = (string)account["username"]!;
    session.Csrf = Token();
    Log($"login {session.User}");
    return Results.Json(new { csrf = session.Csrf });
});
app.MapGet("/api/me", (HttpContext context) =>
{
    if (Account(SessionOf(context)?.User) is not { } account) return Results.StatusCode(401);
    var profile = account.DeepClone().AsObject();
    profile.Remove("password");
    return Results.Json(profile);
});
app.MapPost("/api/logout", async (HttpContext context) =>
{
    var (session, _) = await Posted(context);
    if (session is null) return Results.StatusCode(401);
    sessions.TryRemove(session.Id, out _);
    context.Response.Cookies.Delete("sid");
    return Results.Json(new { });
});
app.MapGet("/captcha/{width:int}/{height:int}", (HttpContext context, int width, int height) =>
{
    if (SessionOf(context) is not { } session) return Results.StatusCode(403);
    session.Captcha = RandomNumberGenerator.GetInt32(10000, 100000).ToString();
    Log($"captcha for the recovery form: {session.Captcha}");
    return Results.Bytes(Captcha(session.Captcha, Math.Clamp(width, 120, 400), Math.Clamp(height, 50, 200)), "image/png");
});
app.MapPost("/api/recover", async (HttpContext context) =>
{
    var (session, form) = await Posted(context);
    if (session is null || form is null) return Error(400, "Sessão inválida. Recarregue a imagem de segurança.");
    var expected = session.Captcha;
    session.Captcha = null;
    if (expected is null || form["captcha"] != expected) return Error(400, "Código da imagem incorreto. Carregue uma nova imagem.");
    var account = Account(form["username"]);
    if (account is null || !string.Equals((string?)account["email"], form["email"], StringComparison.OrdinalIgnoreCase)) return Error(400, "Login e email não conferem.");
    Log($"recovery email would be sent to {account["email"]}");
    return Results.Json(new { message = "Enviamos as instruções de recuperação para o seu email." });
});
app.MapGet("/api/wallet/profile", (HttpContext context) =>
{
    if (Account(SessionOf(context)?.User) is not { } account) return Results.StatusCode(401);
    var user = (string)account["username"]!;
    return Results.Json(new { username = user, balance = (decimal?)account["wallet"], coins = account["coins"], orders = orders.Values.Where(o => o.User == user).OrderBy(o => o.Id) });
});
app.MapPost("/api/wallet/create", async (HttpContext context) =>
{
    var (session, form) = await Posted(context);
    if (session is null || form is null || session.User is null) return Results.StatusCode(401);
    if (form["acceptBilling"] != "1") return Error(400, "Aceite a cobrança para gerar o PIX.");
    if (!decimal.TryParse(form["amount"].ToString().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount < 1 || amount > 5000)
        return Error(400, "Informe um valor entre 1 e 5000.");
    if (form["cpf"].ToString().Count(char.IsAsciiDigit) != 11) return Error(422, "CPF inválido.");
    var intent = form["intent"].ToString();
    var order = orders.Values.FirstOrDefault(o => o.Intent == intent && o.User == session.User);
    if (order is null)
    {
        var id = Interlocked.Increment(ref nextOrder);
        order = orders[id] = new Order(id, session.User, intent, amount);
        Log($"PIX charge {id} of {amount:0.00} for {session.User}");
    }
    var code = $"00020126360014BR.GOV.BCB.PIX0114VELNERIA{order.Id:D6}52040000530398654{order.Amount.ToString("0.00", CultureInfo.InvariantCulture).Length:D2}{order.Amount.ToString("0.00", CultureInfo.InvariantCulture)}5802BR5908VELNERIA6009SAO PAULO";
    return Results.Json(new { orderId = order.Id, qrCode = code, amount = order.Amount });
});
app.MapGet("/api/wallet/status", (HttpContext context, long order) =>
{
    var session = SessionOf(context);
    if (session?.User is null) return Results.StatusCode(401);
    if (!orders.TryGetValue(order, out var found) || found.User != session.User) return Error(400, "Pedido não encontrado.");
    return Results.Json(new { orderId = found.Id, paid = found.Paid, status = found.Paid ? "paid" : "pending", amount = found.Amount });
});
if (testPayments)
    app.MapPost("/__test/orders/{id:long}/paid", (long id) => orders.TryGetValue(id, out var found) ? Results.Json(found.Paid = true) : Results.NotFound());

app.MapGet("/events/upcoming", (int? limit) =>
{
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var events = data["events"]!.AsArray().Select(e =>
    {
        long period = (int)e!["everyMinutes"]! * 60L, offset = (int)e["offsetMinutes"]! * 60L;
        var next = (long)Math.Ceiling((now - offset) / (double)period) * period + offset;
        var name = (string)e["name"]!;
        return new { name, seconds = next - now, next_at = next, icon = "/img/" + Uri.EscapeDataString(name) + ".png" };
    }).OrderBy(e => e.seconds).Take(Math.Clamp(limit ?? 48, 1, 48));
    return Results.Json(new { success = true, timezone = (string?)data["timezone"], events });
});
app.MapGet("/img/{name}.png", (string name) => Results.Bytes(Icon(name), "image/png"));
app.MapGet("/api/ranking", (string type, string period) =>
{
    var characters = data["accounts"]!.AsArray().SelectMany(a => a!["characters"]!.AsArray()).Select(c => c!.AsObject()).ToList();
    if (type == "guild")
    {
        var guilds = characters.Where(c => ((string?)c["guild"])?.Length > 0).GroupBy(c => (string)c["guild"]!)
            .Select(g => new { name = g.Key, members = g.Count(), score = g.Sum(c => (int)c["resets"]!) }).OrderByDescending(g => g.score);
        return Results.Json(new { type, period, rows = guilds.Select((g, i) => new { rank = i + 1, g.name, g.members, g.score }) });
    }
    var field = type switch { "level" => "level", "resets" => "resets", "master-reset" => "masterResets", "pk" => "pk", "pvp" => "pvp", "bc" => "bc", "ds" => "ds", _ => null };
    if (field is null) return Error(400, "Ranking inválido.");
    var rows = characters.OrderByDescending(c => (int)c[field]!).ThenByDescending(c => (int)c["level"]!)
        .Select((c, i) => new { rank = i + 1, name = (string?)c["name"], @class = (string?)c["className"], level = (int)c["level"]!, resets = (int)c["resets"]!, guild = (string?)c["guild"], score = (int)c[field]! });
    return Results.Json(new { type, period, rows });
});
app.MapGet("/api/status", () => Results.Json(new { online = (bool)data["online"]!, checkedAt = DateTimeOffset.UtcNow.ToString("o") }));
app.MapGet("/api/news", () => Results.Json(new
{
    items = data["news"]!.AsArray().Select(n => new { key = (string?)n!["key"], title = (string?)n["title"], date = (string?)n["date"], summary = (string?)n["summary"], url = origin + "/noticias/" + n["key"] })
}));
app.MapGet("/api/market", (int? page, string? q, string? category, string? sort) =>
{
    var items = data["market"]!.AsArray().Select(m => m!.AsObject())
        .Where(m => string.IsNullOrEmpty(q) || ((string)m["name"]!).Contains(q, StringComparison.OrdinalIgnoreCase))
        .Where(m => string.IsNullOrEmpty(category) || (string?)m["category"] == category);
    items = sort switch { "price" => items.OrderBy(m => (int)m["price"]!), "-price" => items.OrderByDescending(m => (int)m["price"]!), _ => items.OrderByDescending(m => (int)m["id"]!) };
    var list = items.ToList();
    var current = Math.Max(1, page ?? 1);
    return Results.Json(new { page = current, pages = Math.Max(1, (list.Count + 9) / 10), total = list.Count, items = list.Skip((current - 1) * 10).Take(10) });
});
// Pages the launcher opens in the browser: profiles, news, listings and the configured links.
foreach (var path in new[] { "/perfil/{kind}/{name}", "/noticias/{key?}", "/market/item/{id}", "/painel/conta", "/cadastro" })
    app.MapGet(path, (HttpContext context) => Results.Content($"<!DOCTYPE html><meta charset=utf-8><title>MU Velneria</title><h1>MU Velneria</h1><p>{System.Net.WebUtility.HtmlEncode(Uri.UnescapeDataString(context.Request.Path))}</p>", "text/html"));

// The update server: each manifest lists its folder's files, signed, with the content by hash. The
// player's own files (the names Security.Personal gives) are never published.
string[] personal = ["Settings.ini", "QeffectsGL.ini"];
IEnumerable<(string Relative, string Full)> ClientFiles() => Directory.EnumerateFiles(clientDir, "*", SearchOption.AllDirectories)
    .Where(full => !personal.Contains(Path.GetFileName(full), StringComparer.OrdinalIgnoreCase))
    .Select(full => (Path.GetRelativePath(clientDir, full).Replace('\\', '/'), full)).OrderBy(f => f.Item1, StringComparer.Ordinal);
IEnumerable<(string Relative, string Full)> LauncherFiles() => launcherFile.Length > 0 ? [("Mu Velneria Season6.exe", Path.GetFullPath(launcherFile))] : [];
string Hash(string full)
{
    var info = new FileInfo(full);
    if (hashes.TryGetValue(full, out var known) && known.Size == info.Length && known.Written == info.LastWriteTimeUtc) return known.Sha;
    using var stream = File.OpenRead(full);
    var sha = Convert.ToHexString(SHA256.HashData(stream));
    hashes[full] = (info.Length, info.LastWriteTimeUtc, sha);
    return sha;
}
IResult Manifest(string name, IEnumerable<(string Relative, string Full)> files)
{
    var list = files.Select(f => new { Path = f.Relative, Size = new FileInfo(f.Full).Length, Sha256 = Hash(f.Full) }).ToList();
    var manifest = JsonSerializer.Serialize(new { Version = list.Count == 0 ? "0" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", list.Select(f => f.Sha256)))))[..12], Files = list, BaseUrl = $"{origin}/{name}/files/" });
    var signature = Convert.ToBase64String(signing.SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    return Results.Json(new { Manifest = manifest, Signature = signature }, new JsonSerializerOptions());
}
IResult Content(IEnumerable<(string Relative, string Full)> files, string sha)
{
    var file = files.FirstOrDefault(f => Hash(f.Full).Equals(sha, StringComparison.OrdinalIgnoreCase));
    if (file.Full is null) return Results.NotFound();
    Log($"download {file.Relative}");
    return Results.File(file.Full, "application/octet-stream", enableRangeProcessing: true);
}
app.MapGet("/client/manifest.json", () => Manifest("client", ClientFiles()));
app.MapGet("/client/files/{sha}", (string sha) => Content(ClientFiles(), sha));
app.MapGet("/launcher/manifest.json", () => launcherFile.Length > 0 ? Manifest("launcher", LauncherFiles()) : Results.NotFound());
app.MapGet("/launcher/files/{sha}", (string sha) => Content(LauncherFiles(), sha));

Log($"MU Velneria stand-in server on {origin}; client files from {clientDir}; certificate {Path.Combine(stateDir, "cert.pem")}");
app.Run();

static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

// A PNG of the captcha digits drawn from a 5x7 font, with noise dots.
static byte[] Captcha(string text, int width, int height)
{
    int[][] font = [[14, 17, 19, 21, 25, 17, 14], [4, 12, 4, 4, 4, 4, 14], [14, 17, 1, 2, 4, 8, 31], [31, 2, 4, 2, 1, 17, 14], [2, 6, 10, 18, 31, 2, 2],
        [31, 16, 30, 1, 1, 17, 14], [6, 8, 16, 30, 17, 17, 14], [31, 1, 2, 4, 8, 8, 8], [14, 17, 17, 14, 17, 17, 14], [14, 17, 17, 15, 1, 2, 12]];
    var pixels = new byte[width * height * 3];
    Array.Fill(pixels, (byte)235);
    var scale = Math.Max(1, Math.Min((width - 20) / (text.Length * 6), (height - 10) / 7));
    for (var i = 0; i < text.Length; i++)
    {
        var glyph = font[text[i] - '0'];
        int left = 10 + i * 6 * scale, top = (height - 7 * scale) / 2 + RandomNumberGenerator.GetInt32(-3, 4);
        for (var y = 0; y < 7 * scale; y++)
            for (var x = 0; x < 5 * scale; x++)
                if ((glyph[y / scale] >> (4 - x / scale) & 1) == 1 && top + y is >= 0 and var row && row < height)
                    pixels.AsSpan(((row * width) + left + x) * 3, 3).Fill(40);
    }
    for (var n = 0; n < width * height / 12; n++) pixels.AsSpan(RandomNumberGenerator.GetInt32(width * height) * 3, 3).Fill((byte)RandomNumberGenerator.GetInt32(60, 200));
    return Png(width, height, pixels);
}

static byte[] Icon(string name)
{
    var color = SHA256.HashData(Encoding.UTF8.GetBytes(name));
    var pixels = new byte[32 * 32 * 3];
    for (var i = 0; i < pixels.Length; i++) pixels[i] = color[i % 3];
    return Png(32, 32, pixels);
}

static byte[] Png(int width, int height, byte[] rgb)
{
    using var raw = new MemoryStream();
    using (var zlib = new ZLibStream(raw, CompressionLevel.Optimal, true))
        for (var y = 0; y < height; y++) { zlib.WriteByte(0); for (var x = 0; x < width; x++) { zlib.Write(rgb, (y * width + x) * 3, 3); zlib.WriteByte(255); } }
    using var png = new MemoryStream();
    png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
    void Chunk(string type, byte[] body)
    {
        var header = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, body.Length);
        png.Write(header);
        var typed = Encoding.ASCII.GetBytes(type).Concat(body).ToArray();
        png.Write(typed);
        uint crc = 0xFFFFFFFF;
        foreach (var b in typed) { crc ^= b; for (var k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1)); }
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(header, ~crc);
        png.Write(header);
    }
    var ihdr = new byte[13];
    System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
    System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
    ihdr[8] = 8; ihdr[9] = 6;
    Chunk("IHDR", ihdr);
    Chunk("IDAT", raw.ToArray());
    Chunk("IEND", []);
    return png.ToArray();
}

sealed class Session(string id, string csrf)
{
    public string Id { get; } = id;
    public string Csrf { get; set; } = csrf;
    public string? User { get; set; }
    public string? Captcha { get; set; }
}

sealed record Order(long Id, string User, string Intent, decimal Amount)
{
    public bool Paid { get; set; }
}
