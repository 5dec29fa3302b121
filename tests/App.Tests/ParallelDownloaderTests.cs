/*
 * Tests ParallelDownloader against FileServer, a local HttpListener that serves seeded random
 * bytes and logs the Range header of every GET. The downloader is set to ranges of at least 10,000
 * bytes over up to 4 connections. The tests cover a ranged fetch, a fallback to one plain GET, a
 * resume from a .part file with its .part.resume record, and an existing destination left alone.
 * The assembly attribute turns off parallel test runs, so no two tests anywhere in the assembly
 * overlap.
 */
using System.Net;
using System.Net.Sockets;
using App.Stages;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests;

/// <summary>A small file server on 127.0.0.1 that answers HEAD, GET and, if asked, Range requests.</summary>
sealed class FileServer : IDisposable
{
    readonly HttpListener _listener = new();
    public byte[] Body { get; }
    public bool Ranges { get; }
    public List<string?> Gets { get; } = new();
    public string Url { get; }

    public FileServer(int size, bool ranges)
    {
        Body = new byte[size];
        // Seeding Random with the size makes the body the same on every run for a given size.
        new Random(size).NextBytes(Body);
        Ranges = ranges;
        // Binding to port 0 lets the OS pick a free port. The port is released at once so
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/file.bin";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Closing the listener makes GetContextAsync throw, which ends the serving loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var res = ctx.Response;
            if (Ranges) res.AddHeader("Accept-Ranges", "bytes");
            long start = 0, end = Body.Length - 1;
            var range = ctx.Request.Headers["Range"];
            if (ctx.Request.HttpMethod == "GET") lock (Gets) Gets.Add(range);
            // Both "bytes=start-end" and open-ended "bytes=start-" are handled, and an open end
            // runs to the last byte. A ranged answer is 206 with a Content-Range over the full
            // length.
            if (Ranges && range != null)
            {
                var parts = range.Substring("bytes=".Length).Split('-');
                start = long.Parse(parts[0]);
                if (parts[1].Length > 0) end = long.Parse(parts[1]);
                res.StatusCode = 206;
                res.AddHeader("Content-Range", $"bytes {start}-{end}/{Body.Length}");
            }
            // The length covers the inclusive range, so a HEAD without Range reports the full size
            // even though no body is written.
            res.ContentLength64 = end - start + 1;
            try
            {
                // Errors writing to a client that has gone away are swallowed, so the loop keeps
                // serving.
                if (ctx.Request.HttpMethod == "GET") await res.OutputStream.WriteAsync(Body.AsMemory((int)start, (int)(end - start + 1)));
                res.Close();
            }
            catch { }
        }
    }

    public void Dispose() => _listener.Close();
}

public class ParallelDownloaderTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    static ParallelDownloader Downloader() => new() { MinRangeSize = 10_000, MaxConnections = 4 };

    [Fact]
    public async Task RangedDownloadGivesTheServedBytes()
    {
        using var server = new FileServer(100_000, ranges: true);
        using var downloader = Downloader();
        var dest = Path.Combine(_dir, "out.bin");

        var result = await downloader.DownloadAsync(server.Url, dest);

        Assert.True(result.Ranged);
        Assert.False(result.Resumed);
        Assert.Equal(server.Body, File.ReadAllBytes(dest));
        // 100,000 bytes over 4 connections makes four 25,000-byte ranges, hence exactly four
        // logged GETs. HEAD requests are not logged.
        Assert.Equal(4, server.Gets.Count);
        Assert.False(File.Exists(dest + ".part"));
    }

    [Fact]
    public async Task ServerWithoutRangesGivesTheBytesOnOneConnection()
    {
        using var server = new FileServer(100_000, ranges: false);
        using var downloader = Downloader();
        var dest = Path.Combine(_dir, "out.bin");

        var result = await downloader.DownloadAsync(server.Url, dest);

        Assert.False(result.Ranged);
        Assert.Equal(server.Body, File.ReadAllBytes(dest));
        // Without Accept-Ranges the downloader makes a single GET that carries no Range header.
        Assert.Equal(new string?[] { null }, server.Gets);
    }

    [Fact]
    public async Task ResumeFetchesOnlyTheChunksNotDone()
    {
        using var server = new FileServer(100_000, ranges: true);
        using var downloader = Downloader();
        var dest = Path.Combine(_dir, "out.bin");
        // Chunks 0 and 1 (bytes 0-49999) are on disk already; the rest of the partial is zeros.
        var part = new byte[server.Body.Length];
        Array.Copy(server.Body, part, 50_000);
        File.WriteAllBytes(dest + ".part", part);
        // The record holds the URL, total length, chunk count and a done flag per chunk, and only
        // chunks marked false are fetched again.
        File.WriteAllText(dest + ".part.resume",
            $"{{\"FileName\":\"{server.Url}\",\"Length\":100000,\"Count\":4,\"Done\":[true,true,false,false]}}");

        var result = await downloader.DownloadAsync(server.Url, dest);

        Assert.True(result.Resumed);
        Assert.Equal(server.Body, File.ReadAllBytes(dest));
        // The logged headers are sorted because the two remaining GETs may arrive in either order.
        Assert.Equal(new[] { "bytes=50000-74999", "bytes=75000-99999" }, server.Gets.Order());
        Assert.False(File.Exists(dest + ".part.resume"));
    }

    [Fact]
    public async Task ExistingDestinationWithoutPartIsReturnedUntouched()
    {
        using var server = new FileServer(100_000, ranges: true);
        using var downloader = Downloader();
        var dest = Path.Combine(_dir, "out.bin");
        // A destination present with no .part file counts as finished: no GET is made and its
        // content stays as written.
        File.WriteAllText(dest, "kept");

        var result = await downloader.DownloadAsync(server.Url, dest);

        Assert.Equal(dest, result.FilePath);
        Assert.Equal("kept", File.ReadAllText(dest));
        Assert.Empty(server.Gets);
    }
}
