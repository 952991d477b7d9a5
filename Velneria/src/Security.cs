/*
 * The checks every download and file write rests on. SafePath keeps a relative path inside its
 * root, Https accepts only absolute https addresses, Hash and Matches compare files by size and
 * SHA-256, Verify accepts a file list only under a valid RSA SHA-256 signature of the configured
 * public key, and Personal names the player's own files that pruning must never delete.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Velneria;

public static class Security
{
    /// <summary>
    /// Files the player or the launcher itself changes after install; they are never pruned.
    /// </summary>
    private static readonly HashSet<string> PersonalFiles = new(StringComparer.OrdinalIgnoreCase) { "Settings.ini", "QeffectsGL.ini" };

    /// <summary>
    /// Accepts / or \ as separators. A rooted path, or one whose full form leaves root, throws
    /// InvalidDataException.
    /// </summary>
    public static string SafePath(string root, string relative)
    {
        var normalized = relative.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(normalized)) throw new InvalidDataException("Caminho inválido: " + relative);
        var floor = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(floor + Path.DirectorySeparatorChar, normalized));
        var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        if (!full.TrimEnd(Path.DirectorySeparatorChar).Equals(floor, comparison) && !full.StartsWith(floor + Path.DirectorySeparatorChar, comparison))
            throw new InvalidDataException("Caminho fora da pasta do jogo: " + relative);
        return full;
    }

    public static Uri Https(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri
            : throw new ArgumentException("Endereço HTTPS inválido ou não configurado no launcher.json.");

    public static async Task<string> Hash(string path, CancellationToken ct)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0) hash.AppendData(buffer, 0, read);
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    public static async Task<bool> Matches(string path, ClientFile file, CancellationToken ct = default)
    {
        var info = new FileInfo(path);
        return info.Exists && info.Length == file.Size && (await Hash(path, ct)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The signature is checked before the list is parsed; then every entry must have a safe
    /// relative path, a size of zero or more and a 64-digit hex SHA-256, and BaseUrl must be https.
    /// </summary>
    public static Manifest Verify(Envelope envelope, string publicKeyPem)
    {
        if (string.IsNullOrEmpty(envelope.Manifest) || string.IsNullOrEmpty(envelope.Signature)) throw new InvalidDataException("Manifesto sem assinatura.");
        var text = Encoding.UTF8.GetBytes(envelope.Manifest);
        bool valid;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportParameters(PublicKey(publicKeyPem));
            valid = rsa.VerifyData(text, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or AsnContentException) { valid = false; }
        if (!valid) throw new InvalidDataException("Assinatura do manifesto inválida.");
        Manifest? manifest;
        try { manifest = JsonSerializer.Deserialize<Manifest>(text); }
        catch (JsonException) { manifest = null; }
        if (manifest?.Files is null || manifest.Version is null || !Uri.TryCreate(manifest.BaseUrl, UriKind.Absolute, out var files) || files.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("Manifesto inválido.");
        var check = Path.GetFullPath("manifest-check");
        foreach (var file in manifest.Files)
        {
            if (file is null || string.IsNullOrWhiteSpace(file.Path) || file.Size < 0 || file.Sha256 is not { Length: 64 } sha || !sha.All(Uri.IsHexDigit))
                throw new InvalidDataException("Entrada inválida no manifesto.");
            SafePath(check, file.Path);
        }
        return manifest;
    }

    /// <summary>
    /// Reads the modulus and exponent of an RSA key in a PEM "PUBLIC KEY" (SubjectPublicKeyInfo)
    /// block.
    /// </summary>
    private static RSAParameters PublicKey(string pem)
    {
        var body = string.Concat(pem.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("-----")));
        var info = new AsnReader(Convert.FromBase64String(body), AsnEncodingRules.DER).ReadSequence();
        info.ReadSequence();
        var key = new AsnReader(info.ReadBitString(out _), AsnEncodingRules.DER).ReadSequence();
        static byte[] Unsigned(ReadOnlyMemory<byte> value) => value.ToArray().SkipWhile(b => b == 0).ToArray();
        return new RSAParameters { Modulus = Unsigned(key.ReadIntegerBytes()), Exponent = Unsigned(key.ReadIntegerBytes()) };
    }

    public static bool Personal(string relative) => PersonalFiles.Contains(Path.GetFileName(relative.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar)));
}
