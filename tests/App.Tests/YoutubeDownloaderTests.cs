/*
 * Tests YoutubeDownloader.ProcessItemAsync on items and options built the way the bridge builds
 * them, writing into a folder that does not exist yet. The cases are items skipped or cancelled
 * before any work, and a finished download recorded and then skipped on a rerun. They also cover
 * cancellation while paused, batch cancellation during the metadata lookup, and a link that needs
 * the external tool when no tool path is set.
 */
using App.Resources;
using App.Stages;
using Xunit;

namespace App.Tests;

public class YoutubeDownloaderTests : IDisposable
{
    // Media types as the page sends them: the default (audio) one and the other one.
    static readonly string Audio = StringTable.GetText56();
    static readonly string Video = StringTable.GetText98();
    const string Link = "https://media.invalid/clip";

    /// <summary>
    /// The out subfolder is never created here, so a test can tell whether processing made it.
    /// Dispose removes its parent.
    /// </summary>
    readonly string _dir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "out");

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_dir)!, true);

    /// <summary>The options as CsharpWebBridge.StartDownload builds them for a free plan.</summary>
    static DownloadOptions Options(string mediaType, bool skipExisting = false) => new()
    {
        Format = mediaType,
        Bitrate = 256,
        MaxHeight = 720,
        EmbedMetadata = false,
        NormalizeTitles = true,
        UseNamingTemplate = false,
        SkipExisting = skipExisting,
        PreferredCodec = StringTable.GetText163(),
        SpeedLimit = 2048,
        KeepOriginalAudio = false,
        RemoveSponsorSegments = false,
    };

    /// <summary>An item as CsharpWebBridge.StartDownload queues it.</summary>
    static MainViewModel Item(string key, string mediaType) => new()
    {
        Number = 1,
        Id = key,
        Title = "Song",
        Url = Link,
        Thumbnail = string.Empty,
        Format = mediaType,
        Stage = Stage.Waiting,
        Caption = StringTable.GetText151(),
    };

    [Fact]
    public async Task SkippedOrCancelledItemEndsSkippedWithNoFileWork()
    {
        var skipped = Item("a", Audio);
        skipped.Stage = Stage.Skipped;
        var cancelled = Item("b", Audio);
        cancelled.CancelPending();

        await new YoutubeDownloader().ProcessItemAsync(skipped, _dir, Options(Audio));
        await new YoutubeDownloader().ProcessItemAsync(cancelled, _dir, Options(Audio));

        Assert.Equal(Stage.Skipped, skipped.Stage);
        Assert.Equal(Stage.Skipped, cancelled.Stage);
        // Neither item created the output folder, so both stopped before any file work.
        Assert.False(Directory.Exists(_dir));
    }

    [Fact]
    public async Task FinishedDownloadIsSavedAndThenSkipped()
    {
        // A stand-in yt-dlp at the managed install path that writes the file the item expects.
        var output = Path.Combine(_dir, "Song" + StringTable.GetText31() + StringTable.GetText516());
        // The shell script at the managed binary path only creates the expected output file.
        // SetUnixFileMode makes it executable, so this test needs a Unix-like OS, and the script
        // is removed afterwards.
        var tool = YtDlpUpdater.GetBinaryPath();
        Directory.CreateDirectory(Path.GetDirectoryName(tool)!);
        File.WriteAllText(tool, $"#!/bin/sh\ntouch '{output}'\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // A fresh GUID key, so no record saved by earlier runs matches this item.
        var key = Guid.NewGuid().ToString("N");
        try
        {
            var first = Item(key, Video);
            await new YoutubeDownloader().ProcessItemAsync(first, _dir, Options(Video));
            Assert.Equal(Stage.Completed, first.Stage);
            Assert.Equal(output, first.OutputPath);

            var again = Item(key, Video);
            // With SkipExisting the second run finds the first result and ends Skipped with
            // progress at 100.
            await new YoutubeDownloader().ProcessItemAsync(again, _dir, Options(Video, skipExisting: true));
            Assert.Equal(Stage.Skipped, again.Stage);
            Assert.Equal(100, again.Progress);
        }
        finally
        {
            File.Delete(tool);
        }
    }

    [Fact]
    public async Task PausedItemCancelledWhileWaitingEndsSkipped()
    {
        var item = Item("c", Audio);
        var waiting = new TaskCompletionSource();
        // PauseCondition always reports paused and completes waiting when first polled. The test
        // therefore cancels only once the item is known to be waiting.
        var downloader = new YoutubeDownloader { PauseCondition = () => { waiting.TrySetResult(); return true; } };

        var run = downloader.ProcessItemAsync(item, _dir, Options(Audio));
        await waiting.Task;
        item.CancelPending();
        await run;

        Assert.Equal(Stage.Skipped, item.Stage);
    }

    [Fact]
    public async Task CancelledDuringMetadataLookupEndsFailed()
    {
        // A site link (it holds the site marker) whose item has no title yet, so the direct
        // metadata lookup runs first, with the batch already cancelled.
        var item = Item("e", Audio);
        item.Title = string.Empty;
        item.Url = "https://www.youtube.com/watch?v=dQw4w9WgXcQ&m=" + StringTable.GetText380();
        using var batch = new CancellationTokenSource();
        // The batch token is cancelled before the call, so the lookup sees cancellation at once.
        // Unlike the item's own cancel, this ends Failed, not Skipped.
        batch.Cancel();

        await new YoutubeDownloader().ProcessItemAsync(item, _dir, Options(Audio), batch.Token);

        Assert.Equal(Stage.Failed, item.Stage);
        Assert.Equal(StringTable.GetText557(), item.Caption);
    }

    [Fact]
    public async Task OtherSiteLinkWithoutYtDlpFails()
    {
        // This precondition says no tool path is set, so the Video item on this link cannot be
        // fetched and must fail with that caption.
        Assert.False(YoutubeDownloader.HasToolPath);
        var item = Item("d", Video);

        await new YoutubeDownloader().ProcessItemAsync(item, _dir, Options(Video));

        Assert.Equal(Stage.Failed, item.Stage);
        Assert.Equal(StringTable.GetText558() + StringTable.GetText379(), item.Caption);
    }
}
