using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace App.Stages;

/// <summary>
/// Downloads a URL to a local file. Uses multiple HTTP Range connections when the
/// server supports it and the file is large enough, and resumes an interrupted
/// ranged download from its progress file.
/// </summary>
public partial class ParallelDownloader : IDisposable
{
    /// <summary>
    /// Requested connection count; planning clamps it to between 1 and 32 chunks, so 0 still gives
    /// one chunk and 100 gives 32.
    /// </summary>
    public int MaxConnections { get; set; } = 8;
    public int RetryCount { get; set; } = 3;
    /// <summary>
    /// Size of the read buffer, and so of each throttled write; 256 KiB by default.
    /// </summary>
    public int BufferSize { get; set; } = 256 * 1024;
    /// <summary>
    /// A file must be longer than this (2 MiB by default) before planning splits it into chunks.
    /// </summary>
    public long MinRangeSize { get; set; } = 2 * 1024 * 1024;
    /// <summary>
    /// Zero or below means no limit; otherwise the value times 1024 is the allowed bytes per second
    /// across all writes of this instance.
    /// </summary>
    public int SpeedLimitKbps { get; set; }
    public string? UserAgent { get; set; }
    public HttpRequestHeaders? ExtraHeaders { get; set; }

    private readonly SocketsHttpHandler _handler;
    private readonly HttpClient _http;
    private bool _disposed;
    /// <summary>
    /// Token-bucket state for ThrottledWrite; the default DateTime value means the bucket has not
    /// started yet.
    /// </summary>
    private DateTime _lastThrottle;
    private double _throttleTokens;
    /// <summary>
    /// Bytes received so far in the current download, added to with Interlocked because chunks
    /// report progress concurrently.
    /// </summary>
    private long _progressCounter;
    private long _lastProgressMs;
    private long _lastProgressBytes;

    public ParallelDownloader()
    {
        // The per-server limit of 64 stays above the 32-chunk cap, so every chunk can hold its own
        // connection; pooled connections are recycled after five minutes.
        _handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxConnectionsPerServer = 64,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        };
        // Requests ask for HTTP/2 but accept a lower version if the server does not offer it.
        _http = new HttpClient(_handler)
        {
            DefaultRequestVersion = new Version(2, 0),
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The client owns the handler it was built with, so disposing the client also releases the
        // handler's connections.
        _http.Dispose();
    }

    /// <summary>
    /// Download a URL to <paramref name="destPath"/>. Returns the written file path, its length
    /// and whether the download was resumed and split into ranges.
    /// </summary>
    public async Task<DownloadResult> DownloadAsync(string url, string destPath, string? referer = null,
                                                    CancellationToken ct = default)
    {
        // Progress counts only this download's bytes.
        _progressCounter = _lastProgressBytes = 0;
        var info = await ProbeAsync(url, referer, ct);

        var tmpPath = destPath + ".part";
        var resumePath = tmpPath + ".resume";

        bool[]? done = null;
        var resumed = false;
        // A resume is tried only when the length is known (ProbeAsync reports -1 otherwise) and
        // both the partial file and its progress file exist.
        if (info.FileLength > 0 && File.Exists(resumePath) && File.Exists(tmpPath))
        {
            try
            {
                var json = File.ReadAllText(resumePath);
                var resume = JsonSerializer.Deserialize<ChunkProgressState>(json);
                // The saved state is reused only if the URL, the length, the preallocated partial
                // file's size and the chunk count all match the new plan; any mismatch or
                // unreadable JSON starts over.
                if (resume != null && resume.FileName == url && resume.Length == info.FileLength &&
                    new FileInfo(tmpPath).Length == info.FileLength && resume.Count == info.ChunkCount)
                {
                    done = resume.Done;
                    resumed = true;
                }
            }
            catch { done = null; }
        }

        // A finished file with no partial file beside it is returned at once with Resumed and
        // Ranged both false, and nothing is downloaded.
        if (File.Exists(destPath) && !File.Exists(tmpPath))
            return new DownloadResult(destPath, info.FileLength, false, false);

        if (!resumed)
        {
            // FileMode.Create truncates any leftover partial file; presizing it to the full length
            // lets chunks write at their own offsets in any order and makes the size check on
            // resume pass.
            await using var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            if (info.FileLength > 0) fs.SetLength(info.FileLength);
        }

        var useParallel = info.FileLength >= MinRangeSize && info.ChunkCount > 1 && info.AcceptsRanges;

        var tasks = new List<Task>();
        for (var i = 0; i < info.ChunkCount; i++)
        {
            // Chunks already marked done are skipped only in ranged mode; a single-stream download
            // is always fetched again in full.
            if (useParallel && done != null && done[i]) continue;
            // The lambda needs its own copy of the index, since the loop variable is shared across
            // iterations and would hold the final value when the task runs.
            var i2 = i;
            tasks.Add(Task.Run(() => DownloadChunkAsync(info, i2, tmpPath, resumePath, referer, ct), ct));
        }
        await Task.WhenAll(tasks);
        // Makes sure a cancelled download never reaches the rename step.
        ct.ThrowIfCancellationRequested();

        if (File.Exists(destPath)) File.Delete(destPath);
        File.Move(tmpPath, destPath, overwrite: false);
        // The progress file is removed on a best-effort basis; failure here does not fail a
        // completed download.
        try { File.Delete(resumePath); } catch { }

        return new DownloadResult(destPath, info.FileLength, resumed, useParallel);
    }

    private async Task<DownloadPlan> ProbeAsync(string url, string? referer, CancellationToken ct)
    {
        using var headReq = new HttpRequestMessage(HttpMethod.Head, url);
        ApplyHeaders(headReq, referer);

        // Only headers are read, so disposing the response abandons any body.
        using var headResp = await _http.SendAsync(headReq, HttpCompletionOption.ResponseHeadersRead, ct);
        long contentLen = -1;
        bool acceptRanges = false;
        if (headResp.IsSuccessStatusCode)
        {
            contentLen = headResp.Content.Headers.ContentLength ?? -1;
            acceptRanges = headResp.Headers.AcceptRanges?.Contains("bytes") ?? false;
        }
        else if (headResp.StatusCode is HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotFound)
        {
            using var getReq = new HttpRequestMessage(HttpMethod.Get, url);
            ApplyHeaders(getReq, referer);
            using var r2 = await _http.SendAsync(getReq, HttpCompletionOption.ResponseHeadersRead, ct);
            r2.EnsureSuccessStatusCode();
            contentLen = r2.Content.Headers.ContentLength ?? -1;
            acceptRanges = r2.Headers.AcceptRanges?.Contains("bytes") ?? false;
        }
        else
        {
            headResp.EnsureSuccessStatusCode();
        }

        var parts = 1;
        if (acceptRanges && contentLen > MinRangeSize)
        {
            parts = Math.Clamp(MaxConnections, 1, 32);
        }

        var starts = new long[parts];
        var ends = new long[parts];
        // Example: 10,000,003 bytes in 8 parts gives chunkLen 1,250,000, so chunk 0 is bytes 0 to
        // 1,249,999 and the last chunk is bytes 8,750,000 to 10,000,002, absorbing the 3-byte
        // remainder. With one part the arrays hold a single zero entry.
        if (contentLen > 0 && parts > 1)
        {
            var chunkLen = contentLen / parts;
            for (var i = 0; i < parts; i++)
            {
                starts[i] = i * chunkLen;
                ends[i] = i == parts - 1 ? contentLen - 1 : ((i + 1) * chunkLen) - 1;
            }
        }

        return new DownloadPlan(url, contentLen, acceptRanges, parts, starts, ends);
    }

    /// <summary>Publishes progress at most every 250 ms.</summary>
    private void ThrottleProgress(long total, int delta, int chunkIndex, int parts)
    {
        // The byte count is added for every buffer, even when this call publishes nothing.
        var received = Interlocked.Add(ref _progressCounter, delta);
        var now = Environment.TickCount64;
        // Cheap check before the lock; the second check inside the lock lets only one thread
        // publish per 250 ms window. When _lastProgressMs is still zero the first call publishes
        // at once.
        if (now - _lastProgressMs < 250L) return;
        lock (_stateLock)
        {
            if (now - _lastProgressMs < 250L) return;
            var elapsed = (now - _lastProgressMs) / 1000.0;
            // Speed covers the bytes since the last publish, for example 500,000 bytes over 0.25 s
            // gives 2,000,000 bytes per second.
            var bps = elapsed > 0 ? (received - _lastProgressBytes) / elapsed : 0;
            _lastProgressMs = now;
            _lastProgressBytes = received;
            ProgressListener?.Invoke(new ProgressInfo(total, received, chunkIndex, parts, bps));
        }
    }

    public event Action<ProgressInfo>? ProgressListener;

    private void ApplyHeaders(HttpRequestMessage req, string? referer)
    {
        if (UserAgent != null) req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
        if (referer != null) req.Headers.TryAddWithoutValidation("Referer", referer);
        if (ExtraHeaders != null)
        {
            foreach (var h in ExtraHeaders)
            {
                req.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
        }
    }

    private async Task FetchRangeAsync(string url, string path, string? referer, CancellationToken ct, long offset)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        ApplyHeaders(req, referer);
        if (offset > 0)
            req.Headers.Range = new RangeHeaderValue(offset, null);

        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // A 200 reply to a request with a Range header means the server sent the whole file, so
        // the file is cut to zero length and written from the start.
        bool ignoredRange = offset > 0 && resp.StatusCode == HttpStatusCode.OK;

        if (ignoredRange)
        {
            await using var fs2 = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            fs2.SetLength(0);
            await DownloadStreamAsync(resp, fs2, ct, 0);
        }
        else
        {
            resp.EnsureSuccessStatusCode();

            // Only a 206 reply starts writing at the requested offset; a plain 200 for offset 0
            // writes from position 0.
            var rangeStart = resp.StatusCode == HttpStatusCode.PartialContent ? offset : 0;

            if (resp.StatusCode == HttpStatusCode.PartialContent)
            {
                var cl2 = resp.Content.Headers.ContentLength;
                if (cl2.HasValue)
                {
                    await using var prepFs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    // The file is grown, never shrunk, so that it covers the reply's range end.
                    if (rangeStart + cl2.Value > prepFs.Length)
                        prepFs.SetLength(rangeStart + cl2.Value);
                }
            }

            await using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            await DownloadStreamAsync(resp, fs, ct, rangeStart);
        }
    }

    private async Task DownloadStreamAsync(HttpResponseMessage resp, FileStream fs, CancellationToken ct, long startOffset,
                                           int chunkIndex = 0, int parts = 1)
    {
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        var buf = new byte[BufferSize];
        // A ranged reply's Content-Range, such as bytes 1000-1999/5000, gives 5000 as the total.
        fs.Position = startOffset;
        // A ranged reply names the whole file's length; any other reply's body is the whole file.
        var total = resp.Content.Headers.ContentRange?.Length ?? resp.Content.Headers.ContentLength ?? -1;
        int n;
        while ((n = await src.ReadAsync(buf.AsMemory(), ct)) > 0)
        {
            await ThrottledWrite(fs, buf, 0, n, ct);
            // Flushing after each buffer puts received bytes into the file before the next read.
            fs.Flush();
            ThrottleProgress(total, n, chunkIndex, parts);
        }
    }

    private async Task ThrottledWrite(FileStream fs, byte[] buf, int offset, int count, CancellationToken ct)
    {
        if (SpeedLimitKbps <= 0)
        {
            await fs.WriteAsync(buf.AsMemory(offset, count), ct);
            return;
        }
        var bytesPerSec = SpeedLimitKbps * 1024L;
        while (true)
        {
            double waitSec;
            // The lock is static, so the bucket's state is updated by one writer at a time even
            // across instances.
            lock (_throttleLock)
            {
                var now = DateTime.UtcNow;
                if (_lastThrottle == default) _lastThrottle = now;
                var elapsed = now - _lastThrottle;
                var tokensToAdd = elapsed.TotalSeconds * bytesPerSec;
                // The bucket holds at most one second of bytes, or one whole write if that is
                // larger, so a single 256 KiB write still fits under a 100 KiB/s limit.
                _throttleTokens = Math.Min(Math.Max(bytesPerSec, count), _throttleTokens + tokensToAdd);
                _lastThrottle = now;
                if (_throttleTokens >= count)
                {
                    _throttleTokens -= count;
                    waitSec = 0;
                }
                else
                {
                    var deficit = count - _throttleTokens;
                    // Example: at 102,400 bytes per second with 0 tokens, a 262,144-byte write
                    // lacks 2.56 s of tokens; each wait is capped at 1 s and the bucket is
                    // refilled and checked again.
                    waitSec = deficit / bytesPerSec;
                }
            }
            if (waitSec <= 0) break;
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(waitSec, 1)), ct);
        }
        await fs.WriteAsync(buf.AsMemory(offset, count), ct);
    }

    private static void MarkChunkDone(string resumePath, DownloadPlan info, int chunkIndex)
    {
        // The read, update and rewrite of the progress file happen under one lock, so concurrent
        // chunk completions cannot overwrite each other's marks.
        lock (_stateLock)
        {
            ChunkProgressState? state = null;
            if (File.Exists(resumePath))
            {
                try { state = JsonSerializer.Deserialize<ChunkProgressState>(File.ReadAllText(resumePath)); }
                catch { }
            }
            // A missing, unreadable or mismatched progress file is replaced by fresh state with
            // every chunk not done.
            if (state == null || state.FileName != info.Url || state.Length != info.FileLength || state.Count != info.ChunkCount)
            {
                state = new ChunkProgressState
                {
                    FileName = info.Url,
                    Length = info.FileLength,
                    Count = info.ChunkCount,
                    Done = new bool[info.ChunkCount],
                };
            }
            state.Done[chunkIndex] = true;
            File.WriteAllText(resumePath, JsonSerializer.Serialize(state));
        }
    }

    private static readonly object _throttleLock = new();
    private static readonly object _stateLock = new();

    public record DownloadResult(string FilePath, long FileLength, bool Resumed, bool Ranged);

    private readonly record struct DownloadPlan(string Url, long FileLength, bool AcceptsRanges, int ChunkCount,
                                                long[] ChunkStarts, long[] ChunkEnds);

    private class ChunkProgressState
    {
        /// <summary>
        /// Holds the download's URL, compared with the plan's Url on resume.
        /// </summary>
        public string FileName { get; set; } = "";
        public long Length { get; set; }
        public int Count { get; set; }
        public bool[] Done { get; set; } = Array.Empty<bool>();
    }
}
