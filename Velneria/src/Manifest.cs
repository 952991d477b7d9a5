/*
 * The update server's file list. Envelope is the signed form it is sent in: Manifest holds the
 * list's JSON text and Signature the base64 RSA SHA-256 signature of that text's UTF-8 bytes.
 * Each file's content is served at BaseUrl followed by its SHA-256.
 */
namespace Velneria;

public sealed record ClientFile(string Path, long Size, string Sha256);
public sealed record Manifest(string Version, List<ClientFile> Files, string BaseUrl);
public sealed record Envelope(string Manifest, string Signature);
