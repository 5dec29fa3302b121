/*
 * Turns a search query, playlist or link into a list of MainViewModel rows, then downloads each
 * row as MP3 or video into a folder. Searches and metadata lookups try the YoutubeExplode client
 * first and fall back to running the yt-dlp executable, whose JSON output is read with
 * System.Text.Json. ProcessItemAsync takes one item through metadata lookup, download under the
 * _slots limit, optional MP3 conversion under the _processPool limit, and recording in PageStore,
 * updating the item's Stage, Progress, Caption and Subtitle along the way. Started processes are
 * registered by id with one shared ProcessSuspender so SetPaused can reach them, while
 * PauseCondition is polled between steps.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Resources;
using CliWrap;
using YoutubeExplode;
using YoutubeExplode.Videos.Streams;

namespace App.Stages;

/// <summary>
/// Resolves and downloads items, either directly from the stream manifest or through the
/// external yt-dlp tool, and converts audio to MP3.
/// </summary>
public class YoutubeDownloader
{
    /// <summary>Limits how many items download at once.</summary>
    private readonly SemaphoreSlim _slots;

    /// <summary>Limits how many MP3 conversions run at once.</summary>
    private readonly SemaphoreSlim _processPool;

    /// <summary>
    /// Shared by every download on this instance: RunAsync registers each yt-dlp process here by id
    /// for the length of its run, and the MP3 conversion and merge calls receive its AddProcess and
    /// RemoveProcess so their processes are registered too.
    /// </summary>
    private readonly ProcessSuspender _processes = new ProcessSuspender();

    /// <summary>While this returns true, work waits before starting the next step.</summary>
    public Func<bool>? PauseCondition { get; set; }

    /// <summary>
    /// Forwards the paused flag to the process tracker, so it acts on processes already running.
    /// PauseCondition separately holds back steps that have not started yet.
    /// </summary>
    public void SetPaused(bool paused)
    {
        _processes.SetSuspended(paused);
    }

    /// <summary>
    /// Polls PauseCondition every 200 ms until it returns false or the token is cancelled. With no
    /// condition set, it returns at once. If cancellation arrives during the delay, Task.Delay
    /// throws, so callers see an OperationCanceledException rather than a normal return.
    /// </summary>
    private async Task WaitWhilePausedAsync(CancellationToken ct)
    {
        while ((PauseCondition?.Invoke() ?? false) && !ct.IsCancellationRequested)
        {
            await Task.Delay(200, ct);
        }
    }

    /// <summary>
    /// Both limits are fixed for the life of the instance, because a SemaphoreSlim's count cannot
    /// be raised later.
    /// </summary>
    public YoutubeDownloader(int maxConcurrent = 3, int maxConversions = 0)
    {
        // A zero or negative maxConcurrent still allows one download, so _slots.WaitAsync can
        // never block forever.
        _slots = new SemaphoreSlim(Math.Max(1, maxConcurrent));
        if (maxConversions <= 0)
        {
            // The default conversion limit is the processor count clamped to 2..4. On 8 cores,
            // Min(4, 8) = 4 and Max(2, 4) = 4. On a single core, Min(4, 1) = 1 and Max(2, 1) = 2.
            maxConversions = Math.Max(2, Math.Min(4, Environment.ProcessorCount));
        }
        _processPool = new SemaphoreSlim(maxConversions);
    }

    /// <summary>
    /// Searches for the binary again on every read, so a tool installed while the program runs is
    /// picked up by the next check. The fallback decisions below read it several times per item.
    /// </summary>
    public static bool HasToolPath => YtDlpUpdater.FindExistingBinary() != null;

    /// <summary>
    /// The path of the yt-dlp executable. Throws if it can't be found.
    /// </summary>
    public static string GetToolPath()
    {
        // RunCommandAsync and RunAsync both call this before starting a process. A missing tool
        // therefore surfaces as an InvalidOperationException from those calls, not as a null path.
        return YtDlpUpdater.FindExistingBinary() ?? throw new InvalidOperationException(StringTable.GetText379());
    }

    public static bool IsYoutubeUrl(string url)
    {
        // A plain case-insensitive substring test against two fixed texts, so the marker may
        // appear anywhere in the string, query parameters included.
        return url.Contains(StringTable.GetText380(), StringComparison.OrdinalIgnoreCase)
            || url.Contains(StringTable.GetText381(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool CanUseNativeDownloader(MainViewModel item, DownloadOptions options)
    {
        // The direct stream download is only allowed when no codec preference is set (empty or the
        // default marker) and sponsor removal is off. Those two options can only be honoured
        // through yt-dlp arguments.
        return (string.IsNullOrEmpty(options.PreferredCodec) || options.PreferredCodec == StringTable.GetText163())
            && !options.RemoveSponsorSegments;
    }

    private static string BuildBaseArguments(DownloadOptions options)
    {
        // Fixed leading arguments shared by every yt-dlp download; the optional flags below are
        // appended to it.
        var builder = new StringBuilder(StringTable.GetText382());
        // A speed limit of zero or less adds no limit argument at all.
        if (options.SpeedLimit > 0)
        {
            builder.Append($"{StringTable.GetText383()}{options.SpeedLimit}{StringTable.GetText384()}");
        }
        if (options.RemoveSponsorSegments)
        {
            builder.Append(StringTable.GetText385());
        }
        return builder.ToString();
    }

    private static string ApplyCodecPreference(DownloadOptions options, string format)
    {
        // A null codec is treated like the default marker. Trimming and lower-casing make " X "
        // and "x" compare alike before the checks below.
        var codec = (options.PreferredCodec ?? StringTable.GetText163()).Trim().ToLowerInvariant();
        var noPreference = codec == StringTable.GetText163() || codec.Length == 0;
        // A codec that fails the pattern is dropped and the plain format is returned unchanged.
        // This keeps unexpected text out of the format expression passed on the yt-dlp command
        // line.
        if (noPreference || !Regex.IsMatch(codec, StringTable.GetText386()))
        {
            return format;
        }
        // Puts a codec-specific selector in front of the caller's format, so yt-dlp tries the
        // preferred codec first and the original format remains as the alternative.
        return StringTable.GetText387() + codec + StringTable.GetText388() + format;
    }

    /// <summary>Keeps a value pasted into the yt-dlp command line a single, non-option argument.</summary>
    private static string SanitizeArgument(string? value)
    {
        // Removing every double quote means the value cannot open or close a quoted section in
        // SplitArguments, and trimming leading dashes stops it being read as an option. For
        // example, --"x y" becomes x y.
        return (value ?? string.Empty).Replace("\"", string.Empty).TrimStart('-');
    }

    public async Task<List<MainViewModel>> SearchAsync(string query, DownloadOptions options, bool isPlaylist = false)
    {
        // && binds tighter than ||, so the query counts as a search when it starts with the search
        // prefix, or when it starts with neither of the two other prefixes.
        var isSearch = query.StartsWith(StringTable.GetText405(), StringComparison.OrdinalIgnoreCase)
            || !query.StartsWith(StringTable.GetText137(), StringComparison.OrdinalIgnoreCase)
            && !query.StartsWith(StringTable.GetText138(), StringComparison.OrdinalIgnoreCase);

        // Non-YouTube links skip the direct client and go straight to yt-dlp.
        if (isSearch || IsYoutubeUrl(query))
        {
            try
            {
                var results = await SearchNativeAsync(query, options, isPlaylist, isSearch);
                // An empty direct result falls through to yt-dlp instead of being returned.
                if (results.Count > 0)
                {
                    return results;
                }
            }
            catch (Exception)
            {
                // Direct-lookup failures are rethrown only when there is no yt-dlp to fall back
                // on; otherwise the exception is dropped and yt-dlp tries instead.
                if (!HasToolPath)
                {
                    throw;
                }
            }
        }

        return await SearchWithYtDlpAsync(query, options, isPlaylist, isSearch);
    }

    /// <summary>
    /// Fills the list from the YoutubeExplode client in one of three ways: a text search capped at
    /// 20 results, a full playlist with no cap, or one video looked up by its link.
    /// </summary>
    private async Task<List<MainViewModel>> SearchNativeAsync(string query, DownloadOptions options, bool isPlaylist, bool isSearch)
    {
        var results = new List<MainViewModel>();

        // Number is 1-based in the order results arrive.
        void AddResult(string id, string? title, string? channel, TimeSpan? duration)
        {
            // A missing title gets a fixed placeholder. Title normalisation runs only when the
            // option is on, the same rule the yt-dlp path applies.
            var name = title ?? StringTable.GetText401();
            if (options.NormalizeTitles)
            {
                name = TextTranslator.Translate(name);
            }
            results.Add(new MainViewModel
            {
                Number = results.Count + 1,
                Id = id,
                Title = name,
                Url = StringTable.GetText149() + id,
                Thumbnail = StringTable.GetText155() + id + StringTable.GetText156(),
                Channel = channel ?? StringTable.GetText30(),
                Duration = duration.HasValue && duration.Value > TimeSpan.Zero
                    ? FormatDuration(duration.Value.TotalSeconds)
                    : StringTable.GetText30(),
                Format = options.Format,
                Caption = StringTable.GetText402()
            });
        }

        // isSearch takes precedence, so a search query is never treated as a playlist even when
        // isPlaylist is set.
        if (isSearch)
        {
            var text = query.Trim();
            if (text.StartsWith(StringTable.GetText405(), StringComparison.OrdinalIgnoreCase))
            {
                // Everything up to and including the first colon is cut off, so a prefixed query
                // sends only the text after the prefix to the search.
                var colon = text.IndexOf(':');
                if (colon >= 0)
                {
                    text = text.Substring(colon + 1);
                }
            }

            await foreach (var video in Youtube.Search.GetVideosAsync(text))
            {
                AddResult(video.Id, video.Title, video.Author.ChannelTitle, video.Duration);
                // The search is lazily paged, so breaking at 20 stops further requests rather than
                // only trimming the list.
                if (results.Count >= 20)
                {
                    break;
                }
            }
        }
        else if (isPlaylist)
        {
            await foreach (var video in Youtube.Playlists.GetVideosAsync(query.Trim()))
            {
                AddResult(video.Id, video.Title, video.Author.ChannelTitle, video.Duration);
            }
        }
        else
        {
            // Query parameters are stripped before lookup so that only the video part of the link
            // is resolved.
            var video = await Youtube.Videos.GetAsync(StripUrlParameters(query.Trim()));
            AddResult(video.Id, video.Title, video.Author.ChannelTitle, video.Duration);
        }

        return results;
    }

    /// <summary>
    /// Builds the rows from yt-dlp JSON. When the JSON has an entries array, one row is made per
    /// entry (capped at 20 for a search); otherwise one row is made from the root object. Numbers
    /// run from 1 in output order.
    /// </summary>
    private async Task<List<MainViewModel>> SearchWithYtDlpAsync(string query, DownloadOptions options, bool isPlaylist, bool isSearch)
    {
        var results = new List<MainViewModel>();
        var index = 1;
        var target = query.Trim();
        var prefix = StringTable.GetText568();
        // A link to one video has its parameters stripped and uses a different command prefix from
        // searches and playlists.
        if (!isSearch && !isPlaylist)
        {
            target = StripUrlParameters(target);
            prefix = StringTable.GetText569();
        }

        // The target is sanitised before being joined into the command line. After 90 seconds the
        // run is cancelled and the exception reaches the caller.
        var json = await RunCommandAsync(
            string.Concat(prefix, StringTable.GetText570(), SanitizeArgument(target), StringTable.GetText112()),
            TimeSpan.FromSeconds(90));

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        // An entries array means many results; anything else is read as one video object further
        // down.
        if (root.TryGetProperty(StringTable.GetText571(), out var entries) && entries.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in entries.EnumerateArray())
            {
                // Non-object entries and entries without an id are skipped, and index only
                // advances on rows actually added, so numbering has no gaps.
                if (entry.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var id = GetString(entry, StringTable.GetText114());
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }
                var title = GetString(entry, StringTable.GetText115()) ?? StringTable.GetText401();
                if (options.NormalizeTitles)
                {
                    title = TextTranslator.Translate(title);
                }
                // Each row's link comes from the entry itself when possible; otherwise it is
                // rebuilt from the id or falls back to the query, as ResolveVideoUrl explains.
                var url = ResolveVideoUrl(entry, id, target);
                results.Add(new MainViewModel
                {
                    Number = index++,
                    Id = id,
                    Title = title,
                    Url = url,
                    Thumbnail = ResolveThumbnailUrl(entry, id, url),
                    Channel = GetString(entry, StringTable.GetText527()) ?? GetString(entry, StringTable.GetText528()) ?? StringTable.GetText30(),
                    Duration = FormatDuration(GetDouble(entry, StringTable.GetText529())),
                    Format = options.Format,
                    Caption = StringTable.GetText402()
                });
                // Only searches are capped; playlist entries are all kept.
                if (isSearch && results.Count >= 20)
                {
                    break;
                }
            }
            // Returned even when empty, so an entries array with no usable items never reaches the
            // single-video path.
            return results;
        }

        // The root is read as one video; without an id the list stays empty.
        var singleId = GetString(root, StringTable.GetText114());
        if (!string.IsNullOrEmpty(singleId))
        {
            var singleTitle = GetString(root, StringTable.GetText115()) ?? StringTable.GetText401();
            if (options.NormalizeTitles)
            {
                singleTitle = TextTranslator.Translate(singleTitle);
            }
            var singleUrl = ResolveVideoUrl(root, singleId, target);
            results.Add(new MainViewModel
            {
                Number = 1,
                Id = singleId,
                Title = singleTitle,
                Url = singleUrl,
                Thumbnail = ResolveThumbnailUrl(root, singleId, singleUrl),
                Channel = GetString(root, StringTable.GetText527()) ?? GetString(root, StringTable.GetText528()) ?? StringTable.GetText30(),
                Duration = FormatDuration(GetDouble(root, StringTable.GetText529())),
                Format = options.Format,
                Caption = StringTable.GetText402()
            });
        }

        return results;
    }

    /// <summary>
    /// Downloads one item to the output folder as MP3 or video, resolving missing metadata
    /// first and falling back to yt-dlp where the direct download can't be used or fails.
    /// </summary>
    public async Task ProcessItemAsync(MainViewModel item, string outputFolder, DownloadOptions options, CancellationToken cancellationToken = default)
    {
        // An item already skipped, or aborted before it started, is marked skipped and left
        // untouched: no download, no files.
        if (item.Stage == Stage.Skipped || item.AbortSignal.IsCancellationRequested)
        {
            item.Stage = Stage.Skipped;
            item.Caption = StringTable.GetText524();
            return;
        }

        // Both the caller's token and the item's own abort signal cancel every awaited step below.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, item.AbortSignal);
        var token = linked.Token;

        // Metadata is looked up only when the title is missing, starts with a placeholder prefix,
        // or the channel is missing; rows built by the search methods normally skip this.
        if (string.IsNullOrEmpty(item.Title)
            || item.Title.StartsWith(StringTable.GetText525(), StringComparison.Ordinal)
            || string.IsNullOrEmpty(item.Channel))
        {
            var resolved = false;
            // Non-YouTube links go straight to the yt-dlp lookup.
            if (IsYoutubeUrl(item.Url))
            {
                // The direct lookup is tried first; any failure, a time-out included, is swallowed
                // so the yt-dlp lookup below can try instead, and a cancellation reaches the
                // guarded block below, which marks the item.
                try
                {
                    var video = await Youtube.Videos.GetAsync(StripUrlParameters(item.Url.Trim()), token);
                    item.Id = video.Id;
                    item.Title = options.NormalizeTitles ? TextTranslator.Translate(video.Title) : video.Title;
                    item.Channel = video.Author.ChannelTitle;
                    // A missing or zero duration leaves the existing text, which later feeds
                    // ParseDuration for conversion progress.
                    if (video.Duration.HasValue && video.Duration.Value > TimeSpan.Zero)
                    {
                        item.Duration = FormatDuration(video.Duration.Value.TotalSeconds);
                    }
                    // An existing thumbnail is kept; only an empty one is filled from the id.
                    if (string.IsNullOrEmpty(item.Thumbnail))
                    {
                        item.Thumbnail = $"{StringTable.GetText155()}{video.Id}{StringTable.GetText156()}";
                    }
                    resolved = true;
                }
                catch
                {
                }
            }

            // Runs when the direct lookup was skipped or failed. Without yt-dlp the item continues
            // with whatever metadata it already had.
            if (!resolved && HasToolPath)
            {
                try
                {
                    var json = await RunCommandAsync(
                        string.Concat(StringTable.GetText526(), SanitizeArgument(StripUrlParameters(item.Url)), StringTable.GetText112()),
                        TimeSpan.FromSeconds(60), token);
                    using var document = JsonDocument.Parse(json);
                    var root = document.RootElement;
                    var id = GetString(root, StringTable.GetText114());
                    if (!string.IsNullOrEmpty(id))
                    {
                        item.Id = id;
                    }
                    var title = GetString(root, StringTable.GetText115());
                    if (!string.IsNullOrEmpty(title))
                    {
                        item.Title = options.NormalizeTitles ? TextTranslator.Translate(title) : title;
                    }
                    // The channel prefers the first name field, then the second, then keeps the
                    // current value, so a missing field never clears a known channel.
                    item.Channel = GetString(root, StringTable.GetText527()) ?? GetString(root, StringTable.GetText528()) ?? item.Channel;
                    var seconds = GetDouble(root, StringTable.GetText529());
                    if (seconds.HasValue)
                    {
                        item.Duration = FormatDuration(seconds);
                    }
                    var thumbnail = GetString(root, StringTable.GetText406());
                    if (!string.IsNullOrEmpty(thumbnail))
                    {
                        item.Thumbnail = thumbnail;
                    }
                }
                catch
                {
                }
            }
        }

        // Checked after metadata lookup because the id may only have been filled in above. A match
        // marks the item skipped at full progress without downloading.
        if (options.SkipExisting && PageStore.Instance.FileExists(item.Id, item.Format))
        {
            item.Stage = Stage.Skipped;
            item.Caption = StringTable.GetText530();
            item.Progress = 100;
            item.Subtitle = StringTable.GetText531();
            return;
        }

        // Declared outside the try so the outer finally can delete the temporary audio and
        // thumbnail whatever path the code took.
        string? audioPath = null;
        string? thumbnailPath = null;
        try
        {
            try
            {
                Directory.CreateDirectory(outputFolder);
                // A duration that cannot be parsed becomes zero, and the ffmpeg progress callbacks
                // then report no fraction.
                var duration = ParseDuration(item.Duration);
                // With the template on, FileNaming builds the name; otherwise invalid file-name
                // characters are cut out by splitting on them and joining with a fixed separator,
                // then an extension is added that depends on whether the format is the audio one.
                var fileName = options.UseNamingTemplate
                    ? FileNaming.Build(item.Number, item.Title,
                        item.Format.Equals(StringTable.GetText56(), StringComparison.OrdinalIgnoreCase) ? StringTable.GetText127() : StringTable.GetText532())
                    : string.Concat(
                        string.Join(StringTable.GetText28(), item.Title.Split(Path.GetInvalidFileNameChars())),
                        StringTable.GetText31(),
                        item.Format.Equals(StringTable.GetText56(), StringComparison.OrdinalIgnoreCase) ? StringTable.GetText121() : StringTable.GetText516());
                var outputPath = Path.Combine(outputFolder, fileName);

                // The last wait for a pause before the item takes a download slot.
                await WaitWhilePausedAsync(token);
                // A skip or abort that happened during the pause is turned into a cancellation, so
                // the handler at the bottom marks the item skipped.
                if (item.Stage == Stage.Skipped || item.AbortSignal.IsCancellationRequested)
                {
                    throw new OperationCanceledException(item.AbortSignal);
                }

                item.Stage = Stage.Downloading;
                item.Caption = StringTable.GetText533();

                // The slot is held for the whole download, fallbacks included, and released in the
                // finally below before any conversion starts. A conversion therefore does not hold
                // back the next download.
                await _slots.WaitAsync(token);
                try
                {
                    // The sanitised link is the form placed on any yt-dlp command line below.
                    var url = SanitizeArgument(item.Url);
                    if (item.Format.Equals(StringTable.GetText56(), StringComparison.OrdinalIgnoreCase))
                    {
                        // The direct stream download runs when its options allow it, or when there
                        // is no yt-dlp to fall back to at all.
                        if (IsYoutubeUrl(item.Url) && (CanUseNativeDownloader(item, options) || !HasToolPath))
                        {
                            try
                            {
                                audioPath = await DownloadAudioStreamAsync(item, outputFolder, 0, 90, token);
                            }
                            catch (Exception ex) when (ex is not OperationCanceledException)
                            {
                                // A direct-download failure is fatal only without yt-dlp.
                                // Cancellations are excluded by the filter, so they are never
                                // retried through yt-dlp.
                                if (!HasToolPath)
                                {
                                    throw;
                                }
                                item.Caption = StringTable.GetText534();
                                audioPath = null;
                            }
                        }

                        // Also reached when the direct download finished but no file existed and
                        // returned null.
                        if (audioPath == null)
                        {
                            // A unique temporary name built from the id and a new GUID, so
                            // parallel downloads of the same id never share files.
                            var template = Path.Combine(outputFolder,
                                $"{StringTable.GetText521()}{item.Id}{StringTable.GetText28()}{Guid.NewGuid().ToString(StringTable.GetText153())}{StringTable.GetText535()}");
                            try
                            {
                                await RunWithProgressAsync(item, string.Concat(
                                    BuildBaseArguments(options),
                                    $"{StringTable.GetText536()}{ApplyCodecPreference(options, StringTable.GetText537())}{StringTable.GetText538()}{Path.GetDirectoryName(MediaTools.FindFfmpegPath())}{StringTable.GetText539()}",
                                    $"{StringTable.GetText540()}{template}{StringTable.GetText541()}{url}{StringTable.GetText112()}"),
                                    0, 90, token);
                                // yt-dlp picks the real extension itself, so the finished file is
                                // found by its name pattern instead of by a known path.
                                audioPath = FindDownloadedFile(outputFolder, template);
                            }
                            catch
                            {
                                // A failed or cancelled run deletes every file matching the
                                // template before the exception goes on.
                                DeletePartialFiles(outputFolder, template);
                                throw;
                            }
                        }
                    }
                    else
                    {
                        // In the video branch the direct download writes straight to the final
                        // output path, with no temporary file.
                        var downloaded = false;
                        if (IsYoutubeUrl(item.Url) && (CanUseNativeDownloader(item, options) || !HasToolPath))
                        {
                            try
                            {
                                await DownloadAndMergeAsync(item, outputPath, outputFolder, options, 90, duration, token);
                                // Success is judged by the file's existence, so a direct download
                                // that returns without writing a file still leads to yt-dlp.
                                downloaded = File.Exists(outputPath);
                            }
                            catch (Exception ex) when (ex is not OperationCanceledException)
                            {
                                if (!HasToolPath)
                                {
                                    throw;
                                }
                                item.Caption = StringTable.GetText534();
                            }
                        }

                        // Video always falls back to yt-dlp when no file was produced, even if the
                        // direct path was never tried.
                        if (!downloaded)
                        {
                            var format = ApplyCodecPreference(options, StringTable.GetText542());
                            var progressParser = CreatePercentParser(item, 0, 90);
                            var arguments = string.Concat(
                                BuildBaseArguments(options),
                                $"{StringTable.GetText543()}{options.MaxHeight}{StringTable.GetText544()}{format}{StringTable.GetText545()}{options.MaxHeight}{StringTable.GetText546()}",
                                StringTable.GetText547(),
                                Path.GetDirectoryName(MediaTools.FindFfmpegPath()),
                                StringTable.GetText539(),
                                $"{StringTable.GetText540()}{outputPath}{StringTable.GetText541()}{url}{StringTable.GetText112()}");

                            // The first run asks for a height-limited, codec-aware format.
                            // TryRunAsync turns any failure into false, which triggers a second
                            // run with a simpler height-only format.
                            if (!await TryRunAsync(arguments, progressParser, OutputMode.Verbose, item, duration, token))
                            {
                                item.Caption = StringTable.GetText548();
                                // This second run is not guarded, so its failure reaches the
                                // generic handler below and marks the item failed with the
                                // message.
                                await RunWithProgressAsync(item, string.Concat(
                                    BuildBaseArguments(options),
                                    $"{StringTable.GetText549()}{options.MaxHeight}{StringTable.GetText550()}",
                                    StringTable.GetText547(),
                                    Path.GetDirectoryName(MediaTools.FindFfmpegPath()),
                                    StringTable.GetText539(),
                                    $"{StringTable.GetText540()}{outputPath}{StringTable.GetText541()}{url}{StringTable.GetText112()}"),
                                    0, 90, token);
                            }
                        }
                    }
                }
                finally
                {
                    // Released in finally so a failed or cancelled download never keeps a slot.
                    _slots.Release();
                }

                // Keeping the original audio skips conversion: the temporary file is moved to the
                // output name with its own extension.
                if (audioPath != null && options.KeepOriginalAudio)
                {
                    item.Caption = StringTable.GetText551();
                    // Path.ChangeExtension accepts an extension without the dot. For example,
                    // output "Song.mp3" with audio "tmp.m4a" gives "Song.m4a".
                    var keptPath = Path.ChangeExtension(outputPath, Path.GetExtension(audioPath).TrimStart('.'));
                    try
                    {
                        if (File.Exists(keptPath))
                        {
                            File.Delete(keptPath);
                        }
                    }
                    catch
                    {
                    }
                    // Clearing audioPath afterwards stops the outer finally from deleting the kept
                    // file.
                    File.Move(audioPath, keptPath);
                    outputPath = keptPath;
                    audioPath = null;
                    item.Progress = 99;
                }
                else if (audioPath != null)
                {
                    // A pause is honoured again before the CPU-heavy conversion step.
                    await WaitWhilePausedAsync(token);
                    item.Stage = Stage.Converting;
                    item.Subtitle = StringTable.GetText552();
                    // Conversion fills the remaining 90..99 band of the bar; 100 is only set once
                    // the item is recorded.
                    var conversionProgress = CreateFFmpegProgress(item, 90, 99, duration,
                        $"{StringTable.GetText553()}{options.Bitrate}{StringTable.GetText160()}");

                    // A failed thumbnail fetch only means no cover art; the conversion goes ahead
                    // anyway.
                    if (options.EmbedMetadata)
                    {
                        try
                        {
                            thumbnailPath = await DownloadThumbnailAsync(item.Id, outputFolder, token);
                        }
                        catch
                        {
                        }
                    }

                    // Taken after the download slot was released, so conversions are limited
                    // separately, by the count chosen in the constructor.
                    await _processPool.WaitAsync(token);
                    try
                    {
                        // Title and channel are passed only when metadata embedding is on;
                        // otherwise null is passed.
                        await MediaTools.ConvertToMp3Async(
                            audioPath,
                            outputPath,
                            options.Bitrate,
                            options.EmbedMetadata ? item.Title : null,
                            options.EmbedMetadata ? item.Channel : null,
                            thumbnailPath,
                            conversionProgress,
                            token,
                            _processes.AddProcess,
                            _processes.RemoveProcess);
                    }
                    finally
                    {
                        _processPool.Release();
                    }
                }

                // The final test is the file at outputPath, whichever path produced it. A missing
                // file marks the item failed without throwing.
                if (!File.Exists(outputPath))
                {
                    item.Stage = Stage.Failed;
                    item.Caption = StringTable.GetText554();
                    return;
                }

                // Only a finished file is recorded in PageStore, which is what the SkipExisting
                // check above reads next time.
                item.OutputPath = outputPath;
                PageStore.Instance.SaveEntry(item.Id, item.Title, item.OutputPath, item.Thumbnail, item.Format);
                item.Progress = 100;
                item.Stage = Stage.Completed;
                item.Caption = StringTable.GetText555();
                item.Subtitle = StringTable.GetText556();
            }
            catch (OperationCanceledException)
            {
                // A cancellation caused by the item's own abort or skip counts as skipped; any
                // other cancellation, such as the caller's token, counts as failed.
                if (item.AbortSignal.IsCancellationRequested || item.Stage == Stage.Skipped)
                {
                    item.Stage = Stage.Skipped;
                    item.Caption = StringTable.GetText524();
                }
                else
                {
                    item.Stage = Stage.Failed;
                    item.Caption = StringTable.GetText557();
                }
            }
            catch (Exception ex)
            {
                // Every other error marks the item failed, with the exception message added to the
                // caption.
                item.Stage = Stage.Failed;
                item.Caption = string.Concat(StringTable.GetText558(), ex.Message);
            }
        }
        finally
        {
            // Runs on success too: after conversion the temporary audio and thumbnail are no
            // longer needed. Each deletion failure is swallowed so neither blocks the other.
            try
            {
                if (audioPath != null && File.Exists(audioPath))
                {
                    File.Delete(audioPath);
                }
            }
            catch
            {
            }
            try
            {
                if (thumbnailPath != null && File.Exists(thumbnailPath))
                {
                    File.Delete(thumbnailPath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>Splits a command line on whitespace, keeping quoted parts together.</summary>
    private static List<string> SplitArguments(string commandLine)
    {
        // Used to turn the joined command string into separate arguments for CliWrap. For example,
        // a "b c" d gives [a, b c, d].
        var arguments = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < commandLine.Length; i++)
        {
            var c = commandLine[i];
            if (c == '"')
            {
                // Quote characters only toggle the mode and are never copied into an argument.
                inQuotes = !inQuotes;
            }
            else if (char.IsWhiteSpace(c) && !inQuotes)
            {
                // Runs of whitespace produce no empty arguments, and an empty quoted pair adds
                // nothing either.
                if (current.Length > 0)
                {
                    arguments.Add(current.ToString());
                    current.Clear();
                }
            }
            else
            {
                current.Append(c);
            }
        }
        if (current.Length > 0)
        {
            arguments.Add(current.ToString());
        }
        return arguments;
    }

    /// <summary>
    /// Maps the download client's 0..1 fraction onto the item's progress band. With start 0, end 72
    /// and fraction 0.5, progress becomes 36.
    /// </summary>
    private static Progress<double> CreateStreamProgress(MainViewModel item, double progressStart, double progressEnd)
    {
        var lastUpdate = DateTime.UtcNow;
        return new Progress<double>(fraction =>
        {
            var now = DateTime.UtcNow;
            // Updates are throttled to one per 0.3 seconds, but a fraction of 1 or more always
            // goes through so the band ends at its top.
            if ((now - lastUpdate).TotalSeconds < 0.3 && fraction < 1)
            {
                return;
            }
            lastUpdate = now;
            var percent = progressStart + (progressEnd - progressStart) * Math.Min(1, fraction);
            item.Progress = Math.Round(percent, 1);
            item.Caption = $"{StringTable.GetText517()}{Math.Round(percent, 0)}{StringTable.GetText518()}";
        });
    }

    /// <summary>
    /// Downloads the best audio-only stream of an item into the folder and returns its path.
    /// </summary>
    private static async Task<string?> DownloadAudioStreamAsync(
        MainViewModel item,
        string outputFolder,
        double progressStart,
        double progressEnd,
        CancellationToken ct)
    {
        // Reads the stream list and picks the audio-only stream with the highest bitrate; having
        // none is an error.
        var manifest = await Youtube.Videos.Streams.GetManifestAsync(item.Id, ct);
        var audioStream = manifest.GetAudioOnlyStreams().GetWithHighestBitrate()
            ?? throw new InvalidOperationException(StringTable.GetText520());

        // A unique temporary name with the stream's container extension, in the output folder so
        // it can be moved there without copying.
        var audioPath = Path.Combine(outputFolder,
            $"{StringTable.GetText521()}{item.Id}{StringTable.GetText28()}{Guid.NewGuid().ToString(StringTable.GetText153())}{StringTable.GetText31()}{audioStream.Container.Name}");
        // The stream size in megabytes is shown as the subtitle while the download runs.
        item.Subtitle = $"{audioStream.Size.MegaBytes.ToString(StringTable.GetText522())}{StringTable.GetText523()}";

        try
        {
            await Youtube.Videos.Streams.DownloadAsync(audioStream, audioPath, CreateStreamProgress(item, progressStart, progressEnd), ct);
            // Returns null rather than a path when no file was written, which sends the caller to
            // the yt-dlp path.
            return File.Exists(audioPath) ? audioPath : null;
        }
        catch
        {
            // Any failure, cancellation included, deletes the partial file before the exception
            // goes on.
            try
            {
                if (File.Exists(audioPath))
                {
                    File.Delete(audioPath);
                }
            }
            catch
            {
            }
            throw;
        }
    }

    /// <summary>
    /// Downloads the best video and audio streams within the height limit and merges them,
    /// or falls back to the best muxed stream.
    /// </summary>
    private async Task DownloadAndMergeAsync(
        MainViewModel item,
        string outputPath,
        string outputFolder,
        DownloadOptions options,
        double progressEnd,
        TimeSpan duration,
        CancellationToken ct)
    {
        // Prefers separate video and audio streams merged by ffmpeg, and falls back to one
        // combined stream only when either kind is missing.
        var manifest = await Youtube.Videos.Streams.GetManifestAsync(item.Id, ct);

        // Keeps streams at or under the height limit, then takes the tallest, preferring the
        // container compared first and then the higher bitrate.
        var videoStream = manifest.GetVideoOnlyStreams()
            .Where(s => s.VideoQuality.MaxHeight <= options.MaxHeight)
            .OrderByDescending(s => s.VideoQuality.MaxHeight)
            .ThenByDescending(s => s.Container.Name == StringTable.GetText516())
            .ThenByDescending(s => s.Bitrate)
            .FirstOrDefault();

        var audioStream = manifest.GetAudioOnlyStreams().GetWithHighestBitrate();

        if (videoStream != null && audioStream != null)
        {
            var videoPath = Path.Combine(outputFolder,
                $"{StringTable.GetText563()}{item.Id}{StringTable.GetText28()}{Guid.NewGuid().ToString(StringTable.GetText153())}{StringTable.GetText31()}{videoStream.Container.Name}");
            var audioPath = Path.Combine(outputFolder,
                $"{StringTable.GetText564()}{item.Id}{StringTable.GetText28()}{Guid.NewGuid().ToString(StringTable.GetText153())}{StringTable.GetText31()}{audioStream.Container.Name}");

            try
            {
                // The two downloads share the band: video takes 0..80% of progressEnd and audio
                // the rest. With progressEnd 90 that is 0..72, then 72..90, and the merge covers
                // 90..99.
                await Youtube.Videos.Streams.DownloadAsync(videoStream, videoPath, CreateStreamProgress(item, 0, progressEnd * 0.8), ct);
                await Youtube.Videos.Streams.DownloadAsync(audioStream, audioPath, CreateStreamProgress(item, progressEnd * 0.8, progressEnd), ct);

                item.Stage = Stage.Converting;
                item.Subtitle = StringTable.GetText565();
                var ffmpegProgress = CreateFFmpegProgress(item, progressEnd, 99, duration, StringTable.GetText566());
                await MediaTools.MergeVideoAndAudioAsync(videoPath, audioPath, outputPath, ffmpegProgress, ct, _processes.AddProcess, _processes.RemoveProcess);
            }
            finally
            {
                // Both temporary inputs are deleted whether the merge worked or not, each in its
                // own try so one failure does not stop the other.
                try
                {
                    if (File.Exists(videoPath))
                    {
                        File.Delete(videoPath);
                    }
                }
                catch
                {
                }
                try
                {
                    if (File.Exists(audioPath))
                    {
                        File.Delete(audioPath);
                    }
                }
                catch
                {
                }
            }
            return;
        }

        // Uses the same height limit as the split streams. With no fitting combined stream the
        // method throws, and the caller's yt-dlp fallback takes over.
        var muxedStream = manifest.GetMuxedStreams()
            .Where(s => s.VideoQuality.MaxHeight <= options.MaxHeight)
            .OrderByDescending(s => s.VideoQuality.MaxHeight)
            .ThenByDescending(s => s.Bitrate)
            .FirstOrDefault()
            ?? throw new InvalidOperationException(StringTable.GetText567());

        // The combined stream is written straight to the output path, with no merge step.
        await Youtube.Videos.Streams.DownloadAsync(muxedStream, outputPath, CreateStreamProgress(item, 0, progressEnd), ct);
    }

    /// <summary>Runs yt-dlp with a timeout and returns its standard output.</summary>
    private static async Task<string> RunCommandAsync(string arguments, TimeSpan timeout, CancellationToken ct = default)
    {
        // The timeout or the caller's token cancels the process, so a hung query surfaces as a
        // cancellation, not as a normal result.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Errors are gathered in full; stdout is the result, read as JSON by the callers.
        timeoutSource.CancelAfter(timeout);
        var output = new StringBuilder();
        var errors = new StringBuilder();
        var result = await Cli.Wrap(GetToolPath())
            .WithArguments(SplitArguments(arguments))
            .WithStandardOutputPipe(PipeTarget.ToStringBuilder(output))
            .WithStandardErrorPipe(PipeTarget.ToStringBuilder(errors))
            .WithValidation(CommandResultValidation.None)
            .ExecuteAsync(timeoutSource.Token);

        // A failed exit is reported with the last 500 characters of stderr, or with just the exit
        // code when stderr was blank.
        if (result.ExitCode != 0)
        {
            var tail = TakeLast(errors.ToString(), 500);
            var message = !string.IsNullOrWhiteSpace(tail)
                ? StringTable.GetText572() + tail
                : $"{StringTable.GetText573()}{result.ExitCode}";
            throw new InvalidOperationException(message);
        }

        return output.ToString();
    }

    private async Task RunWithProgressAsync(MainViewModel item, string arguments, double progressStart, double progressEnd, CancellationToken ct)
    {
        // A zero timeout is passed on; the run is bounded only by the token.
        await RunAsync(item, arguments, CreatePercentParser(item, progressStart, progressEnd), OutputMode.Silent, TimeSpan.Zero, ct);
    }

    /// <summary>
    /// Swallows every failure, cancellation included, and returns false, so the caller can try
    /// different arguments.
    /// </summary>
    private async Task<bool> TryRunAsync(string arguments, Action<string> onOutput, OutputMode mode, MainViewModel item, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            await RunAsync(item, arguments, onOutput, mode, timeout, ct);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs yt-dlp as a tracked process, passing every output line to the handler; throws
    /// with the collected error lines when it exits with a failure code.
    /// </summary>
    private async Task RunAsync(MainViewModel item, string arguments, Action<string> onOutput, OutputMode mode, TimeSpan timeout, CancellationToken ct)
    {
        // Collects lines from both pipes; HandleOutputLine keeps only those with the error prefix.
        var errorTail = new StringBuilder();
        var command = Cli.Wrap(GetToolPath())
            .WithArguments(SplitArguments(arguments))
            .WithStandardOutputPipe(PipeTarget.ToDelegate(line => HandleOutputLine(line, onOutput, mode, item, errorTail)))
            .WithStandardErrorPipe(PipeTarget.ToDelegate(line => HandleOutputLine(line, onOutput, mode, item, errorTail)))
            .WithValidation(CommandResultValidation.None);

        var task = command.ExecuteAsync(ct);
        // The process id is registered as soon as the process starts and removed in finally
        // however the run ends, so the tracker never keeps a dead id.
        _processes.AddProcess(task.ProcessId);

        CommandResult result;
        try
        {
            result = await task;
        }
        finally
        {
            _processes.RemoveProcess(task.ProcessId);
        }

        // Validation is off, so the exit code is checked by hand to turn a failure into an
        // exception with the error text.
        if (result.ExitCode != 0)
        {
            var tail = TakeLast(errorTail.ToString(), 500);
            var message = !string.IsNullOrWhiteSpace(tail)
                ? StringTable.GetText572() + tail
                : $"{StringTable.GetText573()}{result.ExitCode}";
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Every non-empty line goes to the progress handler whichever pipe it came from. Lines with
    /// the error prefix are also collected for the failure message.
    /// </summary>
    private static void HandleOutputLine(string line, Action<string> onOutput, OutputMode mode, MainViewModel item, StringBuilder errorTail)
    {
        if (string.IsNullOrEmpty(line))
        {
            return;
        }
        onOutput(line);
        if (line.StartsWith(StringTable.GetText389(), StringComparison.OrdinalIgnoreCase))
        {
            // Once more than 2000 characters have piled up the buffer is emptied before the next
            // line, so it holds only the most recent error lines.
            if (errorTail.Length > 2000)
            {
                errorTail.Clear();
            }
            errorTail.AppendLine(line.Trim());
        }
    }

    /// <summary>
    /// Parses yt-dlp percentage lines into the item's slice of the progress bar, with speed.
    /// </summary>
    private static Action<string> CreatePercentParser(MainViewModel item, double progressStart, double progressEnd)
    {
        var lastUpdate = DateTime.UtcNow;
        return line =>
        {
            var match = YtDlpProgressRegex.Match(line);
            if (!match.Success)
            {
                return;
            }
            // The first group is read as an invariant-culture number, capped at 100 and scaled to
            // 0..1. For example, 45.3 with band 0..90 gives 40.77, shown as progress 40.8 and
            // caption 41.
            var fraction = Math.Min(100, double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)) / 100;
            var percent = progressStart + (progressEnd - progressStart) * fraction;
            var now = DateTime.UtcNow;
            // Throttled to one update per 0.3 seconds, except that a complete fraction always
            // updates.
            if ((now - lastUpdate).TotalSeconds >= 0.3 || fraction >= 1)
            {
                item.Progress = Math.Round(percent, 1);
                var speed = YtDlpSpeedRegex.Match(line);
                // When the line carries no speed, the previous subtitle is kept.
                item.Subtitle = speed.Success ? speed.Groups[1].Value.Trim() : item.Subtitle;
                item.Caption = $"{StringTable.GetText517()}{Math.Round(percent, 0)}{StringTable.GetText518()}";
                lastUpdate = now;
            }
        };
    }

    /// <summary>
    /// Turns ffmpeg's position into progress within the band. With a 300 s total and position 60 s,
    /// the fraction is 0.2, and a band of 90..99 gives 91.8.
    /// </summary>
    private static Progress<TimeSpan> CreateFFmpegProgress(MainViewModel item, double progressStart, double progressEnd, TimeSpan totalDuration, string label)
    {
        var lastUpdate = DateTime.UtcNow;
        return new Progress<TimeSpan>(position =>
        {
            // A zero total duration, for example from an unparsed duration, keeps the fraction at
            // 0 so progress stays at the band's start.
            var fraction = totalDuration.TotalSeconds > 0 ? Math.Min(1, position.TotalSeconds / totalDuration.TotalSeconds) : 0;
            var percent = progressStart + (progressEnd - progressStart) * fraction;
            var now = DateTime.UtcNow;
            if ((now - lastUpdate).TotalSeconds >= 0.3 || fraction >= 1)
            {
                item.Progress = Math.Round(percent, 1);
                item.Caption = $"{label}{StringTable.GetText519()}{Math.Round(percent, 0)}{StringTable.GetText518()}";
                lastUpdate = now;
            }
        });
    }

    /// <summary>
    /// Downloads a thumbnail for the video into the folder, trying each variant in turn and
    /// skipping tiny placeholder images. Returns null when none could be saved.
    /// </summary>
    private static async Task<string?> DownloadThumbnailAsync(string videoId, string folder, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(videoId))
        {
            return null;
        }

        // The two variants are tried in order; the first large enough to be kept wins.
        foreach (var variant in new[] { StringTable.GetText559(), StringTable.GetText560() })
        {
            try
            {
                var bytes = await ThumbnailHttpClient.GetByteArrayAsync(StringTable.GetText155() + videoId + StringTable.GetText184() + variant, ct);
                // Responses under 5000 bytes are taken for placeholders and skipped.
                if (bytes.Length < 5000)
                {
                    continue;
                }
                // A GUID name keeps parallel conversions in the same folder from overwriting each
                // other's covers.
                var path = Path.Combine(folder,
                    $"{StringTable.GetText561()}{Guid.NewGuid().ToString(StringTable.GetText153())}{StringTable.GetText562()}");
                await File.WriteAllBytesAsync(path, bytes, ct);
                return path;
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a search pattern from the template's file name and returns the first match that does
    /// not end with either of the two excluded suffixes, or null on no match or a folder error.
    /// </summary>
    private static string? FindDownloadedFile(string folder, string template)
    {
        var pattern = Path.GetFileName(template).Replace(StringTable.GetText390(), StringTable.GetText30());
        try
        {
            foreach (var file in Directory.GetFiles(folder, pattern + StringTable.GetText391()))
            {
                if (!file.EndsWith(StringTable.GetText392(), StringComparison.OrdinalIgnoreCase)
                    && !file.EndsWith(StringTable.GetText393(), StringComparison.OrdinalIgnoreCase))
                {
                    return file;
                }
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Uses the same pattern as FindDownloadedFile, but deletes every match and ignores each error.
    /// </summary>
    private static void DeletePartialFiles(string folder, string template)
    {
        var pattern = Path.GetFileName(template).Replace(StringTable.GetText390(), StringTable.GetText30());
        try
        {
            foreach (var file in Directory.GetFiles(folder, pattern + StringTable.GetText391()))
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    private static string StripUrlParameters(string url)
    {
        var index = url.IndexOf(StringTable.GetText394(), StringComparison.OrdinalIgnoreCase);
        // index > 0 rather than >= 0, so a marker at the very start is not cut and the url comes
        // back whole.
        if (index > 0)
        {
            return url.Substring(0, index);
        }
        var other = url.IndexOf(StringTable.GetText395(), StringComparison.OrdinalIgnoreCase);
        // The second marker only cuts the url when the third text is absent from it.
        if (other > 0 && !url.Contains(StringTable.GetText396(), StringComparison.OrdinalIgnoreCase))
        {
            return url.Substring(0, other);
        }
        return url;
    }

    /// <summary>
    /// Returns null when the element is not an object, when the property is absent, or when it is
    /// not a JSON string; a number-valued field also gives null.
    /// </summary>
    private static string? GetString(JsonElement element, string name)
    {
        if (element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String)
        {
            return value.GetString();
        }
        return null;
    }

    /// <summary>
    /// Likewise returns null unless the property is a JSON number that fits a double.
    /// </summary>
    private static double? GetDouble(JsonElement element, string name)
    {
        if (element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetDouble(out var number))
        {
            return number;
        }
        return null;
    }

    private static string FormatDuration(double? seconds)
    {
        // Null, zero and negative values all give the same fixed text.
        if (!seconds.HasValue || seconds.Value <= 0)
        {
            return StringTable.GetText27();
        }
        var time = TimeSpan.FromSeconds(seconds.Value);
        // Below one hour only minutes and seconds are shown. For example, 3725 seconds is 1 hour 2
        // minutes 5 seconds and shows all three parts, with the hour unpadded.
        if (time.Hours <= 0)
        {
            return $"{time.Minutes.ToString(StringTable.GetText397())}{StringTable.GetText398()}{time.Seconds.ToString(StringTable.GetText397())}";
        }
        return $"{time.Hours}{StringTable.GetText398()}{time.Minutes.ToString(StringTable.GetText397())}{StringTable.GetText398()}{time.Seconds.ToString(StringTable.GetText397())}";
    }

    private static TimeSpan ParseDuration(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return TimeSpan.Zero;
        }
        // Two parts are read as minutes and seconds, and three as hours, minutes and seconds. For
        // example, "4:05" gives 4 min 5 s. Any other count, or a part that fails to parse, gives
        // zero.
        var parts = text.Split(':');
        try
        {
            return parts.Length switch
            {
                2 => new TimeSpan(0, int.Parse(parts[0]), int.Parse(parts[1])),
                3 => new TimeSpan(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2])),
                _ => TimeSpan.Zero
            };
        }
        catch
        {
            return TimeSpan.Zero;
        }
    }

    private static string TakeLast(string text, int maxLength)
    {
        // Empty input returns a fixed text rather than the input itself.
        if (string.IsNullOrEmpty(text))
        {
            return StringTable.GetText30();
        }
        text = text.Trim();
        // Keeps the end of the text, where the newest lines are. For example, 1200 characters with
        // a limit of 500 keep the last 500.
        if (text.Length > maxLength)
        {
            return text.Substring(text.Length - maxLength);
        }
        return text;
    }

    /// <summary>
    /// One client shared by all instances and threads for every search, metadata lookup and stream
    /// download.
    /// </summary>
    private static readonly YoutubeClient Youtube = new();

    /// <summary>
    /// Group 1 of the progress pattern must hold a number that double.Parse can read with the
    /// invariant culture, as CreatePercentParser depends on it.
    /// </summary>
    private static readonly Regex YtDlpProgressRegex = new(StringTable.GetText399(), RegexOptions.Compiled);
    private static readonly Regex YtDlpSpeedRegex = new(StringTable.GetText400(), RegexOptions.Compiled);

    /// <summary>
    /// Shared HTTP client for downloading thumbnails.
    /// </summary>
    private static readonly HttpClient ThumbnailHttpClient = new();

    internal static string ResolveVideoUrl(JsonElement entry, string id, string query)
    {
        // The entry's own link is used when one of the two fields holds a string starting with the
        // expected scheme.
        var url = GetString(entry, StringTable.GetText403()) ?? GetString(entry, StringTable.GetText116());
        if (!string.IsNullOrEmpty(url) && url.StartsWith(StringTable.GetText404(), StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }
        // For YouTube links and search queries a watch link is rebuilt from the id. Any other
        // query is returned unchanged as the row's link.
        if (IsYoutubeUrl(query) || query.StartsWith(StringTable.GetText405(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.GetText149() + id;
        }
        return query;
    }

    internal static string ResolveThumbnailUrl(JsonElement entry, string id, string url)
    {
        // The entry's thumbnail wins when it starts with the same scheme. Otherwise one is built
        // from the id for YouTube links only, and other sites get a fixed fallback text.
        var thumbnail = GetString(entry, StringTable.GetText406());
        if (!string.IsNullOrEmpty(thumbnail) && thumbnail.StartsWith(StringTable.GetText404(), StringComparison.OrdinalIgnoreCase))
        {
            return thumbnail;
        }
        if (IsYoutubeUrl(url) && !string.IsNullOrEmpty(id))
        {
            return StringTable.GetText155() + id + StringTable.GetText156();
        }
        return StringTable.GetText30();
    }

    /// <summary>
    /// Passed through RunAsync to HandleOutputLine, which does not branch on it.
    /// </summary>
    private enum OutputMode
    {
        Silent,
        Logged,
        Verbose,
    }
}
