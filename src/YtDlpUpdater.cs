/*
 * Keeps a private copy of yt-dlp under the local application data folder: it finds an installed
 * binary, reads and caches its version, and installs new releases. UpdateBinaryAsync gets the
 * newest tag from FetchLatestTagAsync and the expected SHA-256 from ExpectedHashAsync. It then
 * streams the asset to a temporary file while updating progress, checks the hash, and only then
 * moves the file into place. The static fields downloading, downloadPercent and statusMessage hold
 * the state of that run for callers polling the getters. cachedVersion is cleared after a
 * successful install so the next version query runs the binary again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;

namespace App.Stages;

/// <summary>Manages a private copy of yt-dlp (verified against upstream SHA-256 sums).</summary>
public static class YtDlpUpdater
{
    private const string ApiUrl = "https://api.github.com/repos/yt-dlp/yt-dlp/releases/latest";

    /// <summary>
    /// One client is shared by all requests and carries the User-Agent header set in CreateClient.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    private static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetText191(),
        StringTable.GetText192());

    /// <summary>
    /// True only while UpdateBinaryAsync runs; a second call during that time returns false at
    /// once.
    /// </summary>
    private static bool downloading;
    private static double downloadPercent;
    private static string statusMessage = StringTable.GetText30();
    /// <summary>
    /// Holds the first version text read from the binary; null means not yet read, or reset by a
    /// new install.
    /// </summary>
    private static string? cachedVersion;

    /// <summary>
    /// Builds a release asset address by joining a fixed prefix, the tag, a fixed separator and the
    /// asset name.
    /// </summary>
    private static string Url(string tag, string asset)
        => StringTable.GetText183() + tag + StringTable.GetText184() + asset;

    private static HttpClient CreateClient()
    {
        var client = new HttpClient();
        client.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.GetText185());
        return client;
    }

    public static string GetInstallDirectory() => DataDir;

    public static string GetBinaryPath() => Path.Combine(GetInstallDirectory(), StringTable.GetText186());

    private static string FallbackPath => Path.Combine(GetInstallDirectory(), StringTable.GetText187());

    public static bool GetIsUpdating() => downloading;

    public static double GetProgressPercent() => downloadPercent;

    public static string GetStatusMessage() => statusMessage;

    /// <summary>
    /// Checks only the install directory; FindExistingBinary also looks beside the application.
    /// </summary>
    public static bool IsBinaryInstalled()
        => File.Exists(GetBinaryPath()) || File.Exists(FallbackPath);

    /// <summary>The ready-to-run yt-dlp path; falls back to copies beside the application.</summary>
    public static string? FindExistingBinary()
    {
        // Search order: the two names in the install directory, then the same two names under a
        // fixed subfolder of the application directory, then the application directory itself; the
        // first existing file wins.
        if (File.Exists(GetBinaryPath())) return GetBinaryPath();
        if (File.Exists(FallbackPath)) return FallbackPath;

        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var candidates = new[]
        {
            Path.Combine(baseDir, StringTable.GetText188(), StringTable.GetText189(), StringTable.GetText186()),
            Path.Combine(baseDir, StringTable.GetText188(), StringTable.GetText189(), StringTable.GetText187()),
            Path.Combine(baseDir, StringTable.GetText186()),
            Path.Combine(baseDir, StringTable.GetText187()),
        };
        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    public static string GetBinaryVersion()
    {
        // Only successful output is cached; failures return the fallback text, so the process runs
        // again on the next call.
        if (cachedVersion != null) return cachedVersion;
        var path = FindExistingBinary();
        if (path == null) return StringTable.GetText30();
        try
        {
            var info = new ProcessStartInfo(path, StringTable.GetText190())
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = Process.Start(info);
            if (process == null) return StringTable.GetText30();
            // Output is read to the end before waiting, and the wait is capped at 15 seconds.
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit(15000);
            cachedVersion = output;
            return output;
        }
        catch { return StringTable.GetText30(); }
    }

    /// <summary>The newest release tag, or null when it cannot be fetched.</summary>
    public static async Task<string?> FetchLatestTagAsync(CancellationToken token = default)
    {
        try
        {
            // The linked source cancels the request when either the caller's token fires or 15
            // seconds pass.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            var text = await Http.GetStringAsync(StringTable.GetText430(), cts.Token);
            using var document = JsonDocument.Parse(text);
            // A missing property gives null, as does any network, timeout or parse error through
            // the catch.
            return document.RootElement.TryGetProperty(StringTable.GetText431(), out var tag)
                ? tag.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>The expected SHA-256 of the given asset within a release.</summary>
    private static async Task<string?> ExpectedHashAsync(string tag, CancellationToken token)
    {
        try
        {
            var text = await Http.GetStringAsync(Url(tag, StringTable.GetText429()), token);
            // A line is accepted only when it splits on spaces into exactly two parts: a
            // 64-character hash, then a name matching the asset, ignoring case. For a line holding
            // 64 hex characters, a space and that name, the hash part is returned.
            foreach (var line in text.Split('\n'))
            {
                var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && parts[1].Trim().Equals(StringTable.GetText187(), StringComparison.OrdinalIgnoreCase)
                    && parts[0].Length == 64)
                {
                    return parts[0];
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>Downloads, verifies and installs the latest yt-dlp.</summary>
    public static async Task<bool> UpdateBinaryAsync(CancellationToken token = default)
    {
        // Status and progress are reset at the start of each run so pollers don't see the previous
        // result.
        if (downloading) return false;
        downloading = true;
        downloadPercent = 0;
        statusMessage = StringTable.GetText30();
        // Writing to a temporary file beside the target leaves any existing binary untouched until
        // the hash matches.
        var temp = GetBinaryPath() + StringTable.GetText425();
        try
        {
            Directory.CreateDirectory(GetInstallDirectory());
            var tag = await FetchLatestTagAsync(token);
            if (tag == null)
            {
                statusMessage = StringTable.GetText426();
                return false;
            }
            var expected = await ExpectedHashAsync(tag, token);
            if (expected == null)
            {
                statusMessage = StringTable.GetText427();
                return false;
            }
            var assetUrl = Url(tag, StringTable.GetText187());

            // ResponseHeadersRead lets the body be read in 80 KB chunks instead of buffered whole,
            // which is what allows progress updates.
            using (var response = await Http.GetAsync(assetUrl, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                await using (var source = await response.Content.ReadAsStreamAsync(token))
                await using (var destination = File.Create(temp))
                {
                    var buffer = new byte[81920];
                    long read = 0;
                    int count;
                    while ((count = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), token)) > 0)
                    {
                        await destination.WriteAsync(buffer.AsMemory(0, count), token);
                        read += count;
                        // Progress needs a known, positive length; 81,920 of 1,000,000 bytes gives
                        // 8.2. Without a length it stays 0 until set to 100 on success.
                        if (total is > 0) downloadPercent = Math.Round(read * 100.0 / total.Value, 1);
                    }
                }

                using var sha = SHA256.Create();
                await using (var stream = File.OpenRead(temp))
                {
                    var hash = Convert.ToHexString(await sha.ComputeHashAsync(stream, token));
                    // Convert.ToHexString yields upper-case hex, so the comparison ignores case to
                    // match sums written in lower case.
                    if (!string.Equals(hash, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        statusMessage = StringTable.GetText428();
                        // Closing the stream first means the file is no longer held open when it
                        // is deleted.
                        stream.Dispose();
                        try { File.Delete(temp); } catch { }
                        return false;
                    }
                }

                // Replaces any earlier binary at the install path; clearing cachedVersion makes
                // the next GetBinaryVersion call read the new one.
                File.Move(temp, GetBinaryPath(), true);
                cachedVersion = null;
                downloadPercent = 100;
                return true;
            }
        }
        catch (Exception e)
        {
            // Any failure, including cancellation, shows the exception's message and removes a
            // partial temporary file; the finally clears the busy flag on every path.
            statusMessage = e.Message;
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            return false;
        }
        finally { downloading = false; }
    }
}
