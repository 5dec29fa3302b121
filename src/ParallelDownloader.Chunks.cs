using System.Net.Http.Headers;

namespace App.Stages;

public partial class ParallelDownloader
{
    /// <summary>Progress of a download: file length, bytes so far, reporting chunk, chunk count, rate.</summary>
    public record ProgressInfo(long Total, long Received, int Chunk, int Parts, double BytesPerSecond);

    /// <summary>
    /// Fetches one chunk into the partial file: a single chunk is the whole body from offset 0;
    /// otherwise its byte range is written at its start and marked done for resuming. A failed
    /// attempt is retried up to RetryCount times; a cancellation is not.
    /// </summary>
    private async Task DownloadChunkAsync(DownloadPlan info, int chunkIndex, string tmpPath, string resumePath,
                                          string? referer, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (info.ChunkCount == 1)
                {
                    await FetchRangeAsync(info.Url, tmpPath, referer, ct, 0);
                    return;
                }
                using var req = new HttpRequestMessage(HttpMethod.Get, info.Url);
                ApplyHeaders(req, referer);
                req.Headers.Range = new RangeHeaderValue(info.ChunkStarts[chunkIndex], info.ChunkEnds[chunkIndex]);
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                await using (var fs = new FileStream(tmpPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    await DownloadStreamAsync(resp, fs, ct, info.ChunkStarts[chunkIndex], chunkIndex, info.ChunkCount);
                MarkChunkDone(resumePath, info, chunkIndex);
                return;
            }
            catch when (attempt < RetryCount && !ct.IsCancellationRequested)
            {
            }
        }
    }
}
