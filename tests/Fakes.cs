// Test helpers: a scripted HttpMessageHandler and an RSA key that signs manifests like the update
// server does.
using System.Formats.Asn1;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Velneria.Tests;

/// <summary>
/// Logs each request, then answers it synchronously with the scripted function, so tests can both
/// fake replies and inspect what was sent.
/// </summary>
sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Kept in send order and never cleared; tests read it with Single() and Last().
    /// </summary>
    public List<HttpRequestMessage> Requests { get; } = [];
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request);
        return Task.FromResult(answer(request));
    }
    /// <summary>
    /// Builds a UTF-8 application/json reply; the status defaults to 200.
    /// </summary>
    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

static class Signing
{
    /// <summary>
    /// One 2048-bit key for the whole run. Settings embeds its public half, so envelopes signed
    /// with any other key passed to Envelope should fail verification.
    /// </summary>
    public static readonly RSA Key = new RSACryptoServiceProvider(2048);
    /// <summary>
    /// Builds a SubjectPublicKeyInfo by hand: an RSAPublicKey sequence (modulus, exponent) placed
    /// in a bit string after the algorithm identifier, then base64 between PUBLIC KEY armor lines.
    /// </summary>
    public static string Pem(RSA key)
    {
        var p = key.ExportParameters(false);
        var inner = new AsnWriter(AsnEncodingRules.DER);
        // ExportParameters gives big-endian magnitudes. WriteIntegerUnsigned adds a leading zero
        // byte when the high bit is set, so the integer stays positive.
        using (inner.PushSequence()) { inner.WriteIntegerUnsigned(p.Modulus); inner.WriteIntegerUnsigned(p.Exponent); }
        var outer = new AsnWriter(AsnEncodingRules.DER);
        using (outer.PushSequence())
        {
            // The rsaEncryption identifier with NULL parameters.
            using (outer.PushSequence()) { outer.WriteObjectIdentifier("1.2.840.113549.1.1.1"); outer.WriteNull(); }
            outer.WriteBitString(inner.Encode());
        }
        return "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(outer.Encode(), Base64FormattingOptions.InsertLineBreaks) + "\n-----END PUBLIC KEY-----\n";
    }
    /// <summary>
    /// Uppercase hex SHA-256. The same string is the manifest hash and the /files/&lt;hash&gt;
    /// download path in UpdateServer.
    /// </summary>
    public static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
    public static string Envelope(string version, Dictionary<string, byte[]> files, RSA? key = null)
    {
        var manifest = JsonSerializer.Serialize(new Manifest(version, files.Select(f => new ClientFile(f.Key, f.Value.Length, Hash(f.Value))).ToList(), "https://updates.test/files/"));
        // The signature (SHA-256, PKCS#1 v1.5) covers these exact UTF-8 bytes, which is why the
        // manifest travels as a string inside the envelope.
        var signature = (key ?? Key).SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return JsonSerializer.Serialize(new Envelope(manifest, Convert.ToBase64String(signature)));
    }
}

/// <summary>An update server in memory: the signed list at /manifest.json, content by hash.</summary>
sealed class UpdateServer
{
    /// <summary>
    /// Files, Version and SigningKey are read on every request, so changes show up in the next
    /// manifest and download.
    /// </summary>
    public Dictionary<string, byte[]> Files = [];
    public string Version = "1";
    /// <summary>
    /// Null means Signing.Key, the key Settings trusts.
    /// </summary>
    public RSA? SigningKey;
    public readonly FakeHandler Handler;
    public UpdateServer()
    {
        Handler = new FakeHandler(request =>
        {
            if (request.RequestUri!.AbsolutePath == "/manifest.json") return FakeHandler.Json(Signing.Envelope(Version, Files, SigningKey));
            // Matches /files/<hash> against the current contents; anything else gets 404.
            var content = Files.Values.FirstOrDefault(f => "/files/" + Signing.Hash(f) == request.RequestUri.AbsolutePath);
            if (content is null) return new HttpResponseMessage(HttpStatusCode.NotFound);
            // Only the first range's From is used. For example, a 10-byte file with bytes=4- gets
            // a 206 with 6 bytes; no range or offset 0 gets a 200 with the whole file.
            var from = request.Headers.Range?.Ranges.First().From ?? 0;
            return new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK) { Content = new ByteArrayContent(content.Skip((int)from).ToArray()) };
        });
    }
    public Settings Settings => new() { ManifestUrl = "https://updates.test/manifest.json", PublicKeyPem = Signing.Pem(Signing.Key), Executable = "main.exe" };
    /// <summary>
    /// FreeSpace always reports long.MaxValue, so disk space never stops an update.
    /// </summary>
    public Updater Updater(string root, bool fullScan = false) => new(Settings, root, Handler) { FreeSpace = _ => long.MaxValue, FullScan = fullScan };
}

sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A fresh GUID in N format (no dashes) keeps each instance's folder separate.
    /// </summary>
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "velneria-test-" + Guid.NewGuid().ToString("N"));
    public TempFolder() => Directory.CreateDirectory(Path);
    public string this[string relative] => System.IO.Path.Combine(Path, relative);
    /// <summary>
    /// An IOException, such as from a file still open, leaves the folder behind instead of failing
    /// the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
