/*
 * Fetches a signed update manifest, verifies its ECDSA P-256 signature against the embedded key,
 * and builds an UpdateRelease whose version, hash, size and URL must meet fixed rules. CheckAsync
 * passes the response body to Parse, and IsNewer compares the result with CurrentVersion.
 * UpdateDownload streams the installer through SHA-256 into a temporary file in a cache folder
 * named from version and hash, and moves it into place only when size and hash match. A cached
 * copy is reused after the same check.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PixelVolume;

internal sealed record UpdateRelease(
    string Version, string Notes, Uri Download, string Sha256, long Size)
{
    internal bool IsNewer => UpdateClient.CompareVersions(Version, UpdateClient.CurrentVersion) > 0;
}

internal static class UpdateClient
{
    internal const string CurrentVersion = "0.2.8";
    internal const string Endpoint = "https://zenteno.com/pixel-volume/updates/stable.json";
    internal const string KeyId = "pixel-volume-p256-2026-01";
    internal const string PublicKey = "BCStAYN3T5jfuDxNsYIJL9U4RTE5XOG8tpJ1yevbDJL1BkJQi+wUqCoyN/t1yaCNshSqygcUjl7/WNBZvsU9pn8=";
    /// <summary>
    /// Redirects are disabled so the manifest comes only from Endpoint, and the 64 KB buffer cap
    /// matches the size check in Parse.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false
    })
    {
        Timeout = TimeSpan.FromSeconds(15),
        MaxResponseContentBufferSize = 64 * 1024
    };

    internal static async Task<UpdateRelease> CheckAsync()
    {
        using var response = await Client.GetAsync(Endpoint);
        response.EnsureSuccessStatusCode();
        return Parse(await response.Content.ReadAsByteArrayAsync(), PublicKey);
    }

    internal static int CompareVersions(string first, string second)
    {
        Version ParseVersion(string input)
        {
            // Requires exactly three parts with no leading zeros and at most six digits each, so
            // every part fits in an int. For example, "0.10.0" against "0.2.8" compares 10 with 2
            // numerically and returns a positive value.
            if (!Regex.IsMatch(input, @"\A(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\z"))
            {
                throw new InvalidDataException("版本号无效。");
            }
            return Version.Parse(input);
        }
        return ParseVersion(first).CompareTo(ParseVersion(second));
    }

    internal static UpdateRelease Parse(byte[] envelope, string publicKey = PublicKey)
    {
        if (envelope.Length > 64 * 1024)
        {
            throw new InvalidDataException("更新清单过大。");
        }
        using var document = JsonDocument.Parse(envelope);
        var root = document.RootElement;
        if (root.GetProperty("keyId").GetString() != KeyId)
        {
            throw new InvalidDataException("更新签名密钥不匹配。");
        }
        var payload = Convert.FromBase64String(root.GetProperty("payload").GetString()!);
        var signature = Convert.FromBase64String(root.GetProperty("signature").GetString()!);
        var key = Convert.FromBase64String(publicKey);
        // publicKey is read as a 65-byte uncompressed point: the first byte is skipped, then come
        // 32 bytes of X and 32 of Y.
        using var ecdsa = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = key[1..33],
                Y = key[33..65]
            }
        });
        // The signature must be the 64-byte r||s form. The payload is parsed only after it
        // verifies, so every field below comes from signed bytes.
        if (signature.Length != 64 || !ecdsa.VerifyData(
            payload, signature, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        {
            throw new InvalidDataException("更新清单签名校验失败。");
        }

        using var payloadDocument = JsonDocument.Parse(payload);
        var manifest = payloadDocument.RootElement;
        if (manifest.GetProperty("schemaVersion").GetInt32() != 1
            || manifest.GetProperty("channel").GetString() != "stable")
        {
            throw new InvalidDataException("不支持的更新通道。");
        }
        var version = manifest.GetProperty("version").GetString()!;
        // Called only to reject a malformed version. The result is discarded, so an older or equal
        // version still parses and IsNewer decides whether to offer it.
        CompareVersions(version, CurrentVersion);
        // GetProperty throws KeyNotFoundException for a missing field, so not every bad manifest
        // surfaces as InvalidDataException.
        var platform = manifest.GetProperty("platforms").GetProperty("windows-x64");
        var download = new Uri(platform.GetProperty("url").GetString()!, UriKind.Absolute);
        var sha256 = platform.GetProperty("sha256").GetString()!;
        var size = platform.GetProperty("size").GetInt64();
        var notes = manifest.GetProperty("notes").GetString() ?? "";
        if (notes.Length > 4000)
        {
            throw new InvalidDataException("更新说明过长。");
        }
        var release = new UpdateRelease(version, notes, download, sha256, size);
        if (download.Host != "zenteno.com")
        {
            throw new InvalidDataException("更新源地址无效。");
        }
        ValidateArtifact(release);
        // An optional mirror URL replaces the primary one only if it has the mirror host and
        // passes the same artifact rules with the mirror's path layout.
        if (platform.TryGetProperty("cdnUrl", out var cdnProperty))
        {
            var cdn = new Uri(cdnProperty.GetString()!, UriKind.Absolute);
            if (cdn.Host != "dl.zenteno.com")
            {
                throw new InvalidDataException("更新加速地址无效。");
            }
            release = release with { Download = cdn };
            ValidateArtifact(release);
        }
        return release;
    }

    internal static void ValidateArtifact(UpdateRelease release)
    {
        var (version, _, download, sha256, size) = release;
        CompareVersions(version, CurrentVersion);
        // The path is fixed by host, version and hash. For example, version 1.2.0 on the primary
        // host must be
        // /pixel-volume/releases/1.2.0/<sha256>/PixelVolume-1.2.0-Windows-x64-Setup.exe.
        var expectedPath = download.Host == "dl.zenteno.com"
            ? "/download/releases/pixel-volume/"
            : "/pixel-volume/releases/";
        expectedPath += $"{version}/{sha256}/PixelVolume-{version}-Windows-x64-Setup.exe";
        // The hash must be 64 lowercase hex digits and the size between 1 byte and 1 GiB. The URL
        // may carry no port, credentials, query or fragment beyond scheme, host and expected path.
        if (!Regex.IsMatch(sha256, @"\A[a-f0-9]{64}\z")
            || size <= 0
            || size > 1024L * 1024 * 1024
            || download.Scheme != Uri.UriSchemeHttps
            || (download.Host is not "zenteno.com" and not "dl.zenteno.com")
            || !download.IsDefaultPort
            || download.UserInfo != ""
            || download.Query != ""
            || download.Fragment != ""
            || download.AbsolutePath != expectedPath)
        {
            throw new InvalidDataException("更新下载地址无效。");
        }
    }
}

internal sealed class UpdateDownload : IDisposable
{
    private readonly HttpClient client;

    internal UpdateDownload(HttpMessageHandler? handler = null)
    {
        client = new HttpClient(handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"PixelVolume/{UpdateClient.CurrentVersion}");
    }

    internal async Task<string> DownloadAsync(
        UpdateRelease release, string cacheRoot, IProgress<long>? progress,
        CancellationToken cancellation)
    {
        // Version and hash form the cache folder name, so they are validated before any path is
        // built.
        UpdateClient.ValidateArtifact(release);
        var directory = Path.Combine(cacheRoot, release.Version + "-" + release.Sha256);
        Directory.CreateDirectory(directory);
        var destination = Path.Combine(directory, Path.GetFileName(release.Download.AbsolutePath));
        // A cached file is reused only if it still matches size and hash; the opened stream is
        // just a check and closes at once. On a mismatch the file is deleted and a fresh download
        // follows.
        if (File.Exists(destination))
        {
            try
            {
                using var cached = await OpenVerifiedAsync(destination, release, cancellation);
                progress?.Report(release.Size);
                return destination;
            }
            catch (InvalidDataException)
            {
                File.Delete(destination);
            }
        }

        // The unique suffix keeps attempts from colliding, and FileMode.CreateNew below fails
        // rather than reuse an existing file.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromMinutes(30));
        var token = deadline.Token;
        try
        {
            using var response = await client.GetAsync(
                release.Download, HttpCompletionOption.ResponseHeadersRead, token);
            // With redirects off, a 3xx reply fails the OK check, and the request URI must still
            // equal the validated URL.
            if (response.StatusCode != System.Net.HttpStatusCode.OK
                || response.RequestMessage?.RequestUri != release.Download)
            {
                throw new InvalidDataException("更新下载地址没有返回安装包，请稍后重试。");
            }
            // A declared length must match the manifest; when there is none, the byte count in the
            // loop enforces the size.
            if (response.Content.Headers.ContentLength is { } expectedSize
                && expectedSize != release.Size)
            {
                throw new InvalidDataException("安装包大小与更新清单不一致。");
            }
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var output = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                await using (var input = await response.Content.ReadAsStreamAsync(token))
                {
                    var buffer = new byte[128 * 1024];
                    long received = 0;
                    long reportedAt = 0;
                    int count;
                    while ((count = await input.ReadAsync(buffer.AsMemory(), token)) != 0)
                    {
                        received += count;
                        // Stops as soon as the stream exceeds the declared size, before that chunk
                        // is hashed or written.
                        if (received > release.Size)
                        {
                            throw new InvalidDataException("安装包超过更新清单声明的大小。");
                        }
                        hash.AppendData(buffer, 0, count);
                        await output.WriteAsync(buffer.AsMemory(0, count), token);
                        // Reports progress about every 100 ms and always at the last byte.
                        // reportedAt starts at 0, so the first chunk also reports.
                        if (Environment.TickCount64 - reportedAt >= 100 || received == release.Size)
                        {
                            progress?.Report(received);
                            reportedAt = Environment.TickCount64;
                        }
                    }
                    // Matches compares in fixed time, and the count check also catches a stream
                    // that ended early.
                    if (received != release.Size || !Matches(hash.GetHashAndReset(), release.Sha256))
                    {
                        throw new InvalidDataException("安装包校验失败，文件可能下载不完整。请重新下载。");
                    }
                    await output.FlushAsync(token);
                }
            }
            // A cancellation that arrives after the last read still keeps the file from being
            // moved into the cache.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, destination, true);
            return destination;
        }
        finally
        {
            // After a successful move there is nothing to delete. IO and access errors are
            // swallowed so cleanup never replaces the exception that ended the download.
            try
            {
                File.Delete(temporary);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    internal static async Task<FileStream> OpenVerifiedAsync(
        string path, UpdateRelease release, CancellationToken token)
    {
        UpdateClient.ValidateArtifact(release);
        var file = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        try
        {
            if (file.Length != release.Size
                || !Matches(await SHA256.HashDataAsync(file, token), release.Sha256))
            {
                throw new InvalidDataException("安装包校验失败，请重新下载。");
            }
            // Hashing read the whole stream, so it is rewound for the caller.
            file.Position = 0;
            return file;
        }
        catch
        {
            // The caller never receives the stream on failure, so it is closed here before
            // rethrowing.
            file.Dispose();
            throw;
        }
    }

    private static bool Matches(byte[] actual, string expected)
    {
        // FixedTimeEquals returns false when the lengths differ, so a digest of the wrong length
        // fails without throwing.
        return CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(expected));
    }

    public void Dispose()
    {
        client.Dispose();
    }
}
