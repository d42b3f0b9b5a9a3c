/*
 * Updates the launcher itself in four calls, in order. GetManifestAsync reads the update manifest,
 * IsNewer compares its version with the running one, DownloadUpdateAsync saves the payload into a
 * new session folder from LauncherUpdateProcess and checks its SHA-256, and ApplyUpdateAndRestart
 * hands the verified file to LauncherUpdateProcess.Start. One HttpClient with gzip/deflate
 * decoding and a 10-minute timeout serves both requests.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace TelviMex;

public sealed class LauncherSelfUpdater
{
    private readonly HttpClient _http;

    public LauncherSelfUpdater()
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
        };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
    }

    public async Task<LauncherUpdateManifest?> GetManifestAsync(string manifestUrl, CancellationToken ct)
    {
        // A blank address means "no update source" and returns null. A failed HTTP status throws
        // instead.
        if (string.IsNullOrWhiteSpace(manifestUrl))
            return null;

        using var request = new HttpRequestMessage(HttpMethod.Get, manifestUrl);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };

        using var response = await _http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();

        using var stream = await response.Content.ReadAsStreamAsync(ct);
        return await JsonSerializer.DeserializeAsync<LauncherUpdateManifest>(stream, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }, ct);
    }

    public static bool IsNewer(string currentVersion, string remoteVersion)
    {
        // An unparsable current version counts as 0.0.0, so any valid remote version wins. An
        // unparsable remote version never counts as newer.
        if (!Version.TryParse(NormalizeVersion(currentVersion), out var current)) current = new Version(0, 0, 0);
        if (!Version.TryParse(NormalizeVersion(remoteVersion), out var remote)) return false;
        return remote > current;
    }

    public async Task<string> DownloadUpdateAsync(LauncherUpdateManifest manifest, IProgress<double>? progress, CancellationToken ct)
    {
        // A payload is never accepted without a checksum to verify it against.
        if (string.IsNullOrWhiteSpace(manifest.Sha256))
            throw new InvalidDataException("Launcher update checksum is required.");

        var session = LauncherUpdateProcess.CreateSession();
        var payload = Path.Combine(session, "payload.new");
        try
        {
            using var response = await _http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // When the server sends no Content-Length, total stays 0 and no progress is reported.
            var total = response.Content.Headers.ContentLength ?? 0;
            using (var input = await response.Content.ReadAsStreamAsync(ct))
            using (var output = new FileStream(payload, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true))
            {
                var buffer = new byte[128 * 1024];
                long downloaded = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    downloaded += read;
                    if (total > 0) progress?.Report((double)downloaded / total * 100);
                }
            }

            // The hash is lowercase hex, and the comparison ignores case, so an uppercase checksum
            // in the manifest still matches.
            var actual = await ComputeSha256Async(payload, ct);
            if (!actual.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Launcher update SHA-256 mismatch.");
            return payload;
        }
        catch
        {
            // Any failure, including a checksum mismatch or cancellation, deletes the session
            // folder before rethrowing.
            LauncherUpdateProcess.CleanSession(session);
            throw;
        }
    }

    public void ApplyUpdateAndRestart(string newLauncherPath) => LauncherUpdateProcess.Start(newLauncherPath);

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        using var sha = SHA256.Create();
        // The token only stops the hashing from starting; once running, it goes to the end of the
        // file.
        var hash = await Task.Run(() => sha.ComputeHash(stream), ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string NormalizeVersion(string version)
    {
        var v = (version ?? "").Trim();
        if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase)) v = v[1..];
        var parts = v.Split('.', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (parts.Count < 3) parts.Add("0");
        return string.Join('.', parts.Take(4));
    }
}
