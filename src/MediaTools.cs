/*
 * Runs external ffmpeg and ffprobe processes through CliWrap to read durations, render waveform
 * images, trim, convert to MP3, re-encode and merge media files. Every operation first resolves
 * the executable through FindFfmpegPath, which caches its answer in a static field, and
 * FindFfprobePath derives the probe location from that same result. Argument lists are assembled
 * from StringTable entries. Every operation except duration probing uses ZeroExitCode validation,
 * so a failing run surfaces as an exception, while ProbeDurationAsync reports failure as null.
 * Conversion and merging read ffmpeg's standard error through CreateProgressPipe to report elapsed
 * time, and expose the process ID through start and exit callbacks.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using App.Resources;
using CliWrap;

namespace App.Stages;

/// <summary>
/// Thin CliWrap-based wrapper around ffmpeg and ffprobe.
/// Supports: duration probing, waveform rendering, trimming, MP3 conversion
/// with tags and cover art, re-encoding and merging of audio files.
/// </summary>
public static class MediaTools
{
    /// <summary>
    /// Last path returned by FindFfmpegPath, reused by later calls while it still exists as a file.
    /// </summary>
    private static string? _resolvedPath;

    /// <summary>
    /// Returns the first existing candidate under the application base directory, otherwise a
    /// fallback value.
    /// </summary>
    public static string FindFfmpegPath()
    {
        // The cache only short-circuits when the cached value is an existing file, so a fallback
        // value that is not a file is searched for again on every call.
        if (_resolvedPath != null && File.Exists(_resolvedPath))
            return _resolvedPath;

        // Order matters: the copy directly in the base directory wins over the nested one.
        string[] candidates =
        [
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.GetText193()),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.GetText188(), StringTable.GetText189(), StringTable.GetText193())
        ];

        foreach (var c in candidates)
        {
            if (File.Exists(c))
            {
                _resolvedPath = c;
                return c;
            }
        }

        // The fallback is cached and returned without an existence check, so the process launcher
        // receives it as is.
        _resolvedPath = StringTable.GetText188();
        return _resolvedPath;
    }

    /// <summary>
    /// Prefers a probe binary beside the resolved ffmpeg, then the same two base-directory
    /// locations, then a fallback value.
    /// </summary>
    public static string FindFfprobePath()
    {
        var ffmpeg = FindFfmpegPath();
        // The sibling path can only be derived when the ffmpeg path ends with the ffmpeg
        // executable name, which is then swapped for the probe name.
        if (ffmpeg.EndsWith(StringTable.GetText193(), StringComparison.OrdinalIgnoreCase))
        {
            var probe = ffmpeg.Replace(StringTable.GetText193(), StringTable.GetText194());
            if (File.Exists(probe)) return probe;
        }

        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string[] others =
        [
            Path.Combine(baseDir, StringTable.GetText194()),
            Path.Combine(baseDir, StringTable.GetText188(), StringTable.GetText189(), StringTable.GetText194())
        ];

        foreach (var c in others)
            if (File.Exists(c)) return c;

        // Returned without checking that it exists.
        return StringTable.GetText195();
    }

    /// <summary>
    /// Reads the duration of a media file in seconds, or null when it cannot be determined.
    /// </summary>
    public static async Task<double?> ProbeDurationAsync(string probeInput, CancellationToken ct = default)
    {
        // Every exception, including cancellation through ct or a missing executable, is swallowed
        // and yields null, so callers cannot tell cancellation apart from an unreadable file.
        try
        {
            var output = new StringBuilder();
            // Validation is off, so a non-zero exit does not throw and the result depends only on
            // what reached standard output.
            await Cli.Wrap(FindFfprobePath())
                .WithArguments(args =>
                {
                    args.Add(StringTable.GetText432()).Add(StringTable.GetText241())
                        .Add(StringTable.GetText433()).Add(StringTable.GetText434())
                        .Add(StringTable.GetText435()).Add(StringTable.GetText436())
                        .Add(probeInput);
                })
                .WithStandardOutputPipe(PipeTarget.ToStringBuilder(output))
                .WithValidation(CommandResultValidation.None)
                .ExecuteAsync(ct);

            // Trimmed output is parsed with invariant culture, e.g. "183.42\n" gives 183.42, while
            // empty, non-numeric, zero or negative output gives null.
            if (double.TryParse(output.ToString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
                && seconds > 0)
                return seconds;
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Renders a waveform image of the input into a temporary file and returns its path.
    /// The width is clamped to 320..4096 pixels.
    /// </summary>
    public static async Task<string> RenderWaveformAsync(string inputPath, int width, CancellationToken ct = default)
    {
        // A fresh Guid-based name per call keeps concurrent renders apart, and this method never
        // deletes the file.
        var outputPath = Path.Combine(Path.GetTempPath(),
            StringTable.GetText471() + Guid.NewGuid().ToString(StringTable.GetText153()) + StringTable.GetText472());
        // Clamps the width, e.g. 100 becomes 320, 5000 becomes 4096 and 1280 is unchanged.
        width = Math.Max(320, Math.Min(4096, width));

        await Cli.Wrap(FindFfmpegPath())
            .WithArguments(args =>
            {
                // Width and a fixed height of 140 are interpolated into a single argument.
                args.Add(StringTable.GetText437())
                    .Add(StringTable.GetText438()).Add(inputPath)
                    .Add(StringTable.GetText439())
                    .Add($"{StringTable.GetText440()}{width}{StringTable.GetText441()}{140}{StringTable.GetText442()}")
                    .Add(StringTable.GetText443()).Add(StringTable.GetText444())
                    .Add(outputPath);
            })
            .WithValidation(CommandResultValidation.ZeroExitCode)
            .ExecuteAsync(ct);

        // Reached only after a zero exit code, since any other exit code throws before a path is
        // returned.
        return outputPath;
    }

    /// <summary>
    /// Cuts the range between the start and end time (seconds) out of the input.
    /// </summary>
    public static async Task TrimAudioAsync(
        string inputPath, string outputPath,
        double startTime, double endTime,
        CancellationToken ct = default)
    {
        await Cli.Wrap(FindFfmpegPath())
            .WithArguments(args =>
            {
                // Invariant culture keeps the decimal separator a dot on every locale, so an end
                // time of 12.5 is never written as "12,5".
                args.Add(StringTable.GetText437())
                    .Add(StringTable.GetText445()).Add(startTime.ToString(StringTable.GetText446(), CultureInfo.InvariantCulture))
                    .Add(StringTable.GetText447()).Add(endTime.ToString(StringTable.GetText446(), CultureInfo.InvariantCulture))
                    .Add(StringTable.GetText438()).Add(inputPath)
                    .Add(StringTable.GetText448())
                    .Add(StringTable.GetText449()).Add(StringTable.GetText450())
                    .Add(StringTable.GetText451()).Add(StringTable.GetText58())
                    .Add(StringTable.GetText452()).Add(StringTable.GetText453())
                    .Add(outputPath);
            })
            .WithValidation(CommandResultValidation.ZeroExitCode)
            .ExecuteAsync(ct);
    }

    /// <summary>
    /// Convert an audio file to MP3 at the specified bitrate.
    /// </summary>
    /// <param name="inputAudioPath">Path to the input audio file.</param>
    /// <param name="outputMp3Path">Destination MP3 path.</param>
    /// <param name="bitrateKbps">Target MP3 bitrate, e.g. 320.</param>
    /// <param name="title">Optional title tag. Empty string is skipped.</param>
    /// <param name="album">Optional album tag. Empty string is skipped.</param>
    /// <param name="thumbnailPath">Optional thumbnail image to embed as album art.</param>
    /// <param name="progress">Optional elapsed-time progress callback.</param>
    /// <param name="processStarted">Optional callback with ffmpeg process ID for cancellation.</param>
    /// <param name="processExited">Optional callback after ffmpeg exits.</param>
    public static async Task ConvertToMp3Async(
        string inputAudioPath,
        string outputMp3Path,
        int bitrateKbps = 320,
        string? title = null,
        string? album = null,
        string? thumbnailPath = null,
        IProgress<TimeSpan>? progress = null,
        CancellationToken ct = default,
        Action<int>? processStarted = null,
        Action<int>? processExited = null)
    {
        // Evaluated once, so the thumbnail input arguments and the trailing thumbnail arguments
        // are either both added or both left out, and a path that does not exist silently yields
        // an MP3 without art.
        var hasThumbnail = !string.IsNullOrEmpty(thumbnailPath) && File.Exists(thumbnailPath);
        var command = Cli.Wrap(FindFfmpegPath())
            .WithArguments(args =>
            {
                args.Add(StringTable.GetText437());
                args.Add(StringTable.GetText438()).Add(inputAudioPath);

                if (hasThumbnail)
                {
                    // The thumbnail becomes the second input, after the audio.
                    args.Add(StringTable.GetText438()).Add(thumbnailPath!);
                    args.Add(StringTable.GetText454()).Add(StringTable.GetText455());
                    args.Add(StringTable.GetText454()).Add(StringTable.GetText456());
                    args.Add(StringTable.GetText457()).Add(StringTable.GetText458());
                    args.Add(StringTable.GetText459()).Add(StringTable.GetText460());
                }
                else
                {
                    args.Add(StringTable.GetText448());
                }

                args.Add(StringTable.GetText449()).Add(StringTable.GetText450());
                // The bitrate is followed directly by a suffix, e.g. 192 becomes "192" plus the
                // GetText160 text.
                args.Add(StringTable.GetText451()).Add($"{bitrateKbps}{StringTable.GetText160()}");
                args.Add(StringTable.GetText452()).Add(StringTable.GetText453());

                // Null and empty values are both skipped, and the value is appended directly after
                // its tag prefix.
                if (!string.IsNullOrEmpty(title))
                    args.Add(StringTable.GetText461()).Add(StringTable.GetText462() + title);
                if (!string.IsNullOrEmpty(album))
                    args.Add(StringTable.GetText461()).Add(StringTable.GetText463() + album);

                if (hasThumbnail)
                {
                    args.Add(StringTable.GetText464()).Add(StringTable.GetText465());
                    args.Add(StringTable.GetText464()).Add(StringTable.GetText466());
                }

                // The output path must come last, after every option.
                args.Add(outputMp3Path);
            })
            .WithStandardErrorPipe(CreateProgressPipe(progress))
            .WithValidation(CommandResultValidation.ZeroExitCode);

        // ExecuteAsync starts the process immediately, so its ID is available before awaiting and
        // processStarted receives it while ffmpeg is still running.
        var task = command.ExecuteAsync(ct);
        processStarted?.Invoke(task.ProcessId);
        try
        {
            await task.ConfigureAwait(false);
        }
        finally
        {
            // Because this is in finally, processExited fires after success, after a non-zero exit
            // throws, and after cancellation. Because of ConfigureAwait(false), it may run on a
            // thread-pool thread.
            processExited?.Invoke(task.ProcessId);
        }
    }

    /// <summary>
    /// Re-encodes an audio file, either in variable-bitrate mode or at the given bitrate,
    /// depending on the requested format.
    /// </summary>
    public static async Task EncodeAudioAsync(
        string inputPath, string outputPath, string format,
        int bitrate = 320,
        CancellationToken ct = default)
    {
        // VBR is chosen only when the format matches GetText122 ignoring case, and in that case
        // the bitrate parameter is ignored.
        var useVbr = format.Equals(StringTable.GetText122(), StringComparison.OrdinalIgnoreCase);

        await Cli.Wrap(FindFfmpegPath())
            .WithArguments(args =>
            {
                args.Add(StringTable.GetText437());
                args.Add(StringTable.GetText438()).Add(inputPath);
                args.Add(StringTable.GetText448());
                if (useVbr)
                {
                    // The VBR branch adds only this argument pair and no bitrate arguments.
                    args.Add(StringTable.GetText449()).Add(StringTable.GetText467());
                }
                else
                {
                    // The fixed-bitrate branch builds its arguments like ConvertToMp3Async, e.g.
                    // 256 becomes "256" plus the suffix.
                    args.Add(StringTable.GetText449()).Add(StringTable.GetText450());
                    args.Add(StringTable.GetText451()).Add($"{bitrate}{StringTable.GetText160()}");
                    args.Add(StringTable.GetText452()).Add(StringTable.GetText453());
                }
                args.Add(outputPath);
            })
            .WithValidation(CommandResultValidation.ZeroExitCode)
            .ExecuteAsync(ct);
    }

    /// <summary>
    /// Merges a video input and an audio input into one output file.
    /// </summary>
    public static async Task MergeVideoAndAudioAsync(
        string videoPath, string audioPath, string outputPath,
        IProgress<TimeSpan>? progress = null,
        CancellationToken ct = default,
        Action<int>? processStarted = null,
        Action<int>? processExited = null)
    {
        // The video input is added before the audio input, and ffmpeg numbers inputs in that
        // order, so swapping them changes which input the later arguments refer to.
        var command = Cli.Wrap(FindFfmpegPath())
            .WithArguments(args =>
            {
                args.Add(StringTable.GetText437());
                args.Add(StringTable.GetText438()).Add(videoPath);
                args.Add(StringTable.GetText438()).Add(audioPath);
                args.Add(StringTable.GetText457()).Add(StringTable.GetText468());
                args.Add(StringTable.GetText449()).Add(StringTable.GetText468());
                args.Add(StringTable.GetText469()).Add(StringTable.GetText470());
                args.Add(outputPath);
            })
            .WithStandardErrorPipe(CreateProgressPipe(progress))
            .WithValidation(CommandResultValidation.ZeroExitCode);

        // Uses the same start and exit callback pattern as ConvertToMp3Async, so processExited
        // also fires on failure or cancellation.
        var task = command.ExecuteAsync(ct);
        processStarted?.Invoke(task.ProcessId);
        try
        {
            await task.ConfigureAwait(false);
        }
        finally
        {
            processExited?.Invoke(task.ProcessId);
        }
    }

    /// <summary>
    /// Without a progress sink, standard error is sent to PipeTarget.Null and discarded.
    /// </summary>
    private static PipeTarget CreateProgressPipe(IProgress<TimeSpan>? progress)
    {
        if (progress == null)
            return PipeTarget.Null;

        // The delegate runs once per line of standard error, and lines that do not match are
        // ignored.
        return PipeTarget.ToDelegate(line =>
        {
            var m = ProgressRegex.Match(line);
            // All three groups must parse, e.g. "01", "02" and "03.50" give 1 h 2 min plus 3.5 s,
            // which is 01:02:03.5, and a line where any group fails produces no report.
            if (m.Success
                && int.TryParse(m.Groups[1].Value, out var h)
                && int.TryParse(m.Groups[2].Value, out var m2)
                && double.TryParse(m.Groups[3].Value,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var s))
            {
                // Seconds are added with FromSeconds so their fractional part is kept, and the
                // TimeSpan constructor carries minutes above 59 into hours.
                progress.Report(new TimeSpan(h, m2, 0).Add(TimeSpan.FromSeconds(s)));
            }
        });
    }

    // Matches the elapsed time (hours, minutes, seconds) in ffmpeg progress output.
    private static readonly Regex ProgressRegex = new(
        StringTable.GetText196(), RegexOptions.Compiled);
}
