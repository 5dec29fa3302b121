/*
 * Connects a hosted web page to the desktop side: the page calls Call with a method name and a
 * JSON array of arguments, and every handler answers with a JSON string. A single download batch
 * is kept as shared state (item list, status texts, batch id, cancellation source, downloader and
 * pause flag) guarded by _stateLock. StartDownload fills that state and starts a background task,
 * GetProgress reads it, and TogglePause, StopDownload and StopItem change it. The class also keeps
 * a JSON config under AppData and polls the clipboard for a URL that GetProgress hands out once.
 * It plays previews through MCI command strings and wraps media tools and license checks. Async
 * work is awaited synchronously, and dialogs and clipboard access run on the window's dispatcher,
 * so each Call returns only after its work is done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.InteropServices;
using App.Resources;
using App.Stages;
using Microsoft.Win32;
using YoutubeExplode.Videos;

namespace PlaylistGrab;

/// <summary>
/// ComVisible(true) exposes the public members to COM callers. Besides the constructor, Call is the
/// only public member, so every outside request goes through its dispatch.
/// </summary>
[ComVisible(true)]
public class CsharpWebBridge
{
    private readonly Window _window;
    private readonly string _configPath;
    /// <summary>
    /// Holds the whole settings object. SaveConfig replaces it at once, and GetInitialState returns
    /// it to the page unchanged.
    /// </summary>
    private JsonObject _appConfig;
    /// <summary>
    /// StartDownload, TogglePause, StopItem, GetProgress and the batch task's finally block take
    /// this lock around the batch fields and _items.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Starts at 1 and goes up by one for each accepted StartDownload, so the page can tell batches
    /// apart through GetProgress.
    /// </summary>
    private int _batchId = 1;
    /// <summary>
    /// The value GetText144 marks a running batch. StartDownload refuses to start while the status
    /// holds it, and TogglePause works only then.
    /// </summary>
    private string _batchStatus = StringTable.GetText49(), _batchProgressText = StringTable.GetText50();
    private readonly List<MainViewModel> _items = new();
    /// <summary>
    /// Set by ReadClipboard when a qualifying URL appears. GetProgress takes it and resets it, so
    /// each URL reaches the page once.
    /// </summary>
    string _pendingClipboardTextValue = StringTable.GetText30();
    /// <summary>
    /// Path of the preview that is playing. A waiting WaitForPreviewEndAsync compares it with its
    /// own path to learn whether it has been replaced.
    /// </summary>
    string _previewPath = StringTable.GetText30();
    /// <summary>
    /// A new source is made for each batch in StartDownload. StopDownload cancels the current one.
    /// </summary>
    CancellationTokenSource? _cts;
    /// <summary>
    /// Downloader of the current batch. The batch task clears it in its finally block only while it
    /// still refers to that task's own downloader.
    /// </summary>
    YoutubeDownloader? _queue;
    /// <summary>
    /// Read through IsPausedCheck, which the downloader gets as its PauseCondition.
    /// </summary>
    bool _paused;
    /// <summary>
    /// The Win32 clipboard sequence number changes whenever the clipboard content changes.
    /// PollClipboardAsync compares it with the stored value instead of reading the clipboard each
    /// time.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetClipboardSequenceNumber")]
    private static extern uint GetClipboardSequenceNumber();
    /// <summary>
    /// Last sequence number seen. The constructor seeds it, so text already on the clipboard at
    /// startup is not picked up.
    /// </summary>
    uint _clipboardSequenceValue;

    /// <summary>
    /// Sends MCI command strings for the audio preview. The return buffer is used only by the
    /// status query in WaitForPreviewEndAsync.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "mciSendStringW", CharSet = CharSet.Unicode)]
    private static extern uint mciSendString(string? command, StringBuilder? returnString, int returnLength, IntPtr callback);

    /// <summary>
    /// Makes the per-user app folder so the config can be saved, loads the config, records the
    /// clipboard sequence number and starts the clipboard poll. The poll is an endless loop that
    /// runs for the life of the process.
    /// </summary>
    public CsharpWebBridge(Window window)
    {
        _window = window;
        var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.GetText51());
        Directory.CreateDirectory(appDir);
        _configPath = Path.Combine(appDir, StringTable.GetText52());
        _appConfig = LoadConfig();
        _clipboardSequenceValue = GetClipboardSequenceNumber();
        // Fire-and-forget; PollClipboardAsync catches its own errors, so the loop keeps running.
        Task.Run(PollClipboardAsync);
    }

    /// <summary>
    /// Returns the saved settings when the file parses to a JSON object. Any other result falls
    /// back to defaults.
    /// </summary>
    private JsonObject LoadConfig()
    {
        try
        {
            if (File.Exists(_configPath) && JsonNode.Parse(File.ReadAllText(_configPath)) is JsonObject loaded) return loaded;
        }
        catch { }
        // Reached when the file is missing, unreadable, not valid JSON or not an object. The
        // defaults are not written to disk here; only SaveConfig writes.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringTable.GetText53());
        return new JsonObject { [StringTable.GetText54()] = dir, [StringTable.GetText55()] = StringTable.GetText56(), [StringTable.GetText57()] = StringTable.GetText58(), [StringTable.GetText59()] = StringTable.GetText60(), [StringTable.GetText61()] = StringTable.GetText62() };
    }

    private void SaveConfig(JsonObject config)
    {
        // A failed write is passed on, so Call answers the page with the error.
        _appConfig = config;
        // _appConfig is already replaced before this write, so a failed write still leaves the new
        // settings in memory for GetInitialState.
        File.WriteAllText(_configPath, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Compares the method name with each StringTable text in order and runs the first match. An
    /// unknown name gets an ok reply and does nothing. Any exception is turned into ok false with
    /// its message. Examples are argsJson that is not a JSON array, where EnumerateArray throws, or
    /// an argument of the wrong kind, where GetString or GetDouble throws.
    /// </summary>
    public string Call(string method, string argsJson)
    {
        try
        {
            // The args are elements of this document and are valid only until it is disposed after
            // the switch, so handlers must copy out whatever they keep.
            using var doc = JsonDocument.Parse(argsJson);
            var args = doc.RootElement.EnumerateArray().ToArray();
            // Missing arguments fall back per method. A waveform width falls back to 1000.
            // TrimAudioFile gets start 0 and end 0, which it rejects. Preview times of 0 play the
            // whole file. The yt-dlp check only happens when the first argument is the JSON
            // literal true.
            return method switch
            {
                _ when method == StringTable.GetText63() => GetInitialState(),
                _ when method == StringTable.GetText64() => GetProgress(),
                _ when method == StringTable.GetText65() => SaveSettings(args.Length > 0 ? args[0] : default),
                _ when method == StringTable.GetText66() => ChooseFile(),
                _ when method == StringTable.GetText67() => GetAudioMetadata(args.Length > 0 ? args[0].GetString() : null),
                _ when method == StringTable.GetText68() => TrimAudioFile(args.Length > 0 ? args[0].GetString() : null, args.Length > 1 ? args[1].GetDouble() : 0, args.Length > 2 ? args[2].GetDouble() : 0),
                _ when method == StringTable.GetText69() => ChooseDirectory(args.Length > 0 ? args[0].GetString() : null),
                _ when method == StringTable.GetText70() => PasteFromClipboard(),
                _ when method == StringTable.GetText71() => OpenPath(args.Length > 0 ? args[0].GetString() : null),
                _ when method == StringTable.GetText72() => StopItem(args.Length > 0 ? args[0].GetString() : null),
                _ when method == StringTable.GetText73() => DetectPlatform(args.Length > 0 ? args[0].GetString() : null),
                _ when method == StringTable.GetText74() => GetWaveformImage(args.Length > 0 ? args[0].GetString() : null, args.Length > 1 && args[1].ValueKind == JsonValueKind.Number ? args[1].GetInt32() : 1000),
                _ when method == StringTable.GetText75() => ExitApplication(),
                _ when method == StringTable.GetText76() => Inspect(args.Length > 0 ? args[0].GetString() ?? StringTable.GetText30() : StringTable.GetText30(), args.Length > 1 && args[1].GetBoolean()),
                _ when method == StringTable.GetText77() => GetHistory(),
                _ when method == StringTable.GetText78() => StartDownload(args.Length > 0 ? args[0] : default),
                _ when method == StringTable.GetText79() => GetLicenseStatus(),
                _ when method == StringTable.GetText80() => DeleteHistoryEntries(args.Length > 0 ? args[0] : default),
                _ when method == StringTable.GetText81() => ExportHistory(),
                _ when method == StringTable.GetText82() => TogglePause(),
                _ when method == StringTable.GetText83() => BringToFront(),
                _ when method == StringTable.GetText84() => ConvertAudioFile(args.Length > 0 ? args[0].GetString() : null, args.Length > 1 ? args[1].GetString() : null, args.Length > 2 ? args[2].GetString() : null, args.Length > 3 ? args[3].GetString() : null),
                _ when method == StringTable.GetText85() => PreviewAudioFile(args.Length > 0 ? args[0].GetString() : null, args.Length > 1 && args[1].ValueKind == JsonValueKind.Number ? args[1].GetDouble() : 0, args.Length > 2 && args[2].ValueKind == JsonValueKind.Number ? args[2].GetDouble() : 0),
                _ when method == StringTable.GetText86() => StopPreviewAudio(),
                _ when method == StringTable.GetText87() => StopDownload(),
                _ when method == StringTable.GetText88() => GetYtDlpStatus(args.Length > 0 && args[0].ValueKind == JsonValueKind.True),
                _ when method == StringTable.GetText89() => UpdateYtDlp(),
                _ when method == StringTable.GetText90() => ActivateLicense(args.Length > 0 ? args[0].GetString() : null),
                _ when method == StringTable.GetText91() => DeactivateLicense(),
                _ when method == StringTable.GetText92() => ImportHistory(),
                _ => JsonSerializer.Serialize(new { ok = true })
            };
        }
        catch (Exception ex) { return JsonSerializer.Serialize(new { ok = false, error = ex.Message }); }
    }

    /// <summary>
    /// Builds the license summary sent with several replies. A premium plan reports 9999 remaining;
    /// otherwise the count comes from GetRemainingUsage(5). StartDownload passes remainingOverride
    /// so it can report the count left after consuming usage.
    /// </summary>
    private static object Settings(int? remainingOverride = null)
    {
        var status = LicenseManager.GetInstance().GetLicenseStatus();
        var remaining = remainingOverride ?? (status.IsPremium ? 9999 : LicenseManager.GetInstance().GetRemainingUsage(5));
        return new { plan = status.IsPremium ? StringTable.GetText94() : StringTable.GetText93(), activated = status.IsActivated, limit = status.Limit, batchLimit = 5, remaining, status = status.Title };
    }

    /// <summary>
    /// downloadDir is always the folder under the user profile, not the saved config value; the
    /// saved config is sent separately. ytDlpInstalled is true when the binary is reported
    /// installed or a version string is found.
    /// </summary>
    private string GetInitialState()
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringTable.GetText53());
        // Two type keys, each with four choices; the first key is the same text used as the audio
        // type elsewhere.
        Dictionary<string, string[]> formats = new() { [StringTable.GetText56()] = [StringTable.GetText58(), StringTable.GetText95(), StringTable.GetText96(), StringTable.GetText97()], [StringTable.GetText98()] = [StringTable.GetText99(), StringTable.GetText100(), StringTable.GetText101(), StringTable.GetText102()] };
        return JsonSerializer.Serialize(new { productName = StringTable.GetText103(), youtubeAuthenticated = true, ytDlpVersion = YtDlpUpdater.GetBinaryVersion(), ytDlpInstalled = YtDlpUpdater.IsBinaryInstalled() || !string.IsNullOrEmpty(YtDlpUpdater.GetBinaryVersion()), downloadDir = downloads, formatsByType = formats, license = Settings(), config = _appConfig });
    }

    private string SaveSettings(JsonElement config)
    {
        // The received object replaces the whole config; it is not merged. Non-object arguments
        // are ignored, and the reply is still ok.
        if (config.ValueKind == JsonValueKind.Object && JsonNode.Parse(config.GetRawText()) is JsonObject updated) SaveConfig(updated);
        return JsonSerializer.Serialize(new { ok = true });
    }

    /// <summary>
    /// Answers with one of three StringTable labels as a JSON string. The first two substring tests
    /// ignore case. Inside them, GetText106 is matched ignoring case but GetText107 is matched
    /// exactly. A null URL is replaced by GetText30 before testing.
    /// </summary>
    private string DetectPlatform(string? url)
    {
        url ??= StringTable.GetText30();
        return url.Contains(StringTable.GetText104(), StringComparison.OrdinalIgnoreCase) || url.Contains(StringTable.GetText105(), StringComparison.OrdinalIgnoreCase) ? JsonSerializer.Serialize(url.Contains(StringTable.GetText106(), StringComparison.OrdinalIgnoreCase) || url.Contains(StringTable.GetText107()) ? StringTable.GetText108() : StringTable.GetText104()) : JsonSerializer.Serialize(StringTable.GetText109());
    }

    private string ChooseDirectory(string? current)
    {
        var selected = current ?? StringTable.GetText30();
        // Dispatcher.Invoke blocks until the modal dialog closes, so this call returns the choice.
        // A cancelled dialog returns the value passed in.
        _window.Dispatcher.Invoke(() =>
        {
            var dialog = new OpenFolderDialog
            {
                Title = StringTable.GetText417(),
                InitialDirectory = Directory.Exists(current) ? current : StringTable.GetText30()
            };
            if (dialog.ShowDialog().GetValueOrDefault()) selected = dialog.FolderName;
        });
        return JsonSerializer.Serialize(selected);
    }

    private string PasteFromClipboard()
    {
        var text = StringTable.GetText30();
        // Clipboard access must run on the window's UI thread, and Call may run elsewhere, hence
        // the Invoke.
        _window.Dispatcher.Invoke(() =>
        {
            if (Clipboard.ContainsText()) text = Clipboard.GetText()?.Trim() ?? StringTable.GetText30();
        });
        return JsonSerializer.Serialize(text);
    }

    private string OpenPath(string? path)
    {
        if (!string.IsNullOrEmpty(path))
        {
            try
            {
                // Files and folders start the same program with differently built arguments. Paths
                // that exist as neither are ignored. Start failures are swallowed, so the reply is
                // ok in every case.
                if (File.Exists(path)) Process.Start(StringTable.GetText110(), StringTable.GetText111() + path + StringTable.GetText112());
                else if (Directory.Exists(path)) Process.Start(StringTable.GetText110(), StringTable.GetText112() + path + StringTable.GetText112());
            }
            catch { }
        }
        return JsonSerializer.Serialize(new { ok = true });
    }

    private string GetLicenseStatus()
    {
        var status = LicenseManager.GetInstance().GetLicenseStatus();
        // Same fields as Settings, plus ok.
        return JsonSerializer.Serialize(new { ok = true, plan = status.IsPremium ? StringTable.GetText94() : StringTable.GetText93(), activated = status.IsActivated, limit = status.Limit, batchLimit = 5, remaining = status.IsPremium ? 9999 : LicenseManager.GetInstance().GetRemainingUsage(5), status = status.Title });
    }

    private string ActivateLicense(string? key)
    {
        // A null key is replaced by GetText30 before the attempt. The reply carries the manager's
        // message and a license summary read after the attempt.
        var ok = LicenseManager.GetInstance().TryActivate(key ?? StringTable.GetText30(), out var message);
        return JsonSerializer.Serialize(new { ok, message, license = Settings() });
    }

    private string DeactivateLicense()
    {
        // The reply carries the manager's message and a license summary read after the attempt.
        var ok = LicenseManager.GetInstance().TryDeactivate(out var message);
        return JsonSerializer.Serialize(new { ok, message, license = Settings() });
    }

    /// <summary>
    /// The shared reply of the premium-only handlers when the license is not premium.
    /// </summary>
    private static string AccountRequiredResponse() => JsonSerializer.Serialize(new { ok = false, error = StringTable.GetText113() });

    /// <summary>
    /// Maps stored tracks to the page's field names as written: Url to title, Name to artist,
    /// FilePath to album, ThumbnailPath to genre and Format to comment. The date is formatted with
    /// GetText409.
    /// </summary>
    private static object[] ToTrackPayloads(List<TrackMetadata> tracks) => tracks.Select(track => new { title = track.Url, artist = track.Name, album = track.FilePath, genre = track.ThumbnailPath, comment = track.Format, releaseDate = track.DownloadedAt.ToString(StringTable.GetText409()) }).ToArray();

    private string GetYtDlpStatus(bool checkLatest)
    {
        var version = YtDlpUpdater.GetBinaryVersion();
        string? latest = null;
        // Waits on the network fetch only when asked, so a plain status query stays local.
        if (checkLatest) latest = Task.Run(() => YtDlpUpdater.FetchLatestTagAsync(CancellationToken.None)).GetAwaiter().GetResult();
        // updateAvailable needs a fetched tag that differs from the local version, which includes
        // a local version of null. If nothing was fetched, it is false.
        return JsonSerializer.Serialize(new { ok = true, installed = YtDlpUpdater.IsBinaryInstalled() || !string.IsNullOrEmpty(version), version, latestVersion = latest, updateAvailable = latest != null && version != latest, updating = YtDlpUpdater.GetIsUpdating(), progress = YtDlpUpdater.GetProgressPercent(), status = YtDlpUpdater.GetStatusMessage() });
    }

    private string UpdateYtDlp()
    {
        // While an update runs, the call reports it instead of starting a second one.
        if (YtDlpUpdater.GetIsUpdating()) return JsonSerializer.Serialize(new { ok = true, updating = true });
        // Started without waiting. The page follows its progress through the updater fields of
        // GetYtDlpStatus and GetProgress.
        _ = Task.Run(async () => { await YtDlpUpdater.UpdateBinaryAsync(CancellationToken.None); });
        return JsonSerializer.Serialize(new { ok = true });
    }

    private string GetHistory()
    {
        if (!LicenseManager.GetInstance().GetLicenseStatus().IsPremium) return AccountRequiredResponse();
        // Returns what GetRecent(50) gives, mapped by ToTrackPayloads.
        return JsonSerializer.Serialize(new { ok = true, items = ToTrackPayloads(PageStore.Instance.GetRecent(50)) });
    }

    /// <summary>
    /// Takes an array of [filePath, format] rows and deletes each by that pair, then returns the
    /// refreshed list. Non-array input and non-array rows are skipped. A value that is not a string
    /// makes GetString throw, and Call reports the error, but earlier rows stay deleted.
    /// </summary>
    private string DeleteHistoryEntries(JsonElement rows)
    {
        if (!LicenseManager.GetInstance().GetLicenseStatus().IsPremium) return AccountRequiredResponse();
        if (rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in rows.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Array) continue;
                var values = row.EnumerateArray().ToArray();
                var filePath = values.Length > 0 ? values[0].GetString() ?? StringTable.GetText30() : StringTable.GetText30();
                var format = values.Length > 1 ? values[1].GetString() ?? StringTable.GetText30() : StringTable.GetText30();
                // Rows whose path comes out empty are skipped.
                if (!string.IsNullOrEmpty(filePath)) PageStore.Instance.DeleteEntry(filePath, format);
            }
        }
        return JsonSerializer.Serialize(new { ok = true, items = ToTrackPayloads(PageStore.Instance.GetRecent(50)) });
    }

    private string ExportHistory()
    {
        if (!LicenseManager.GetInstance().GetLicenseStatus().IsPremium) return AccountRequiredResponse();
        // Remains as set here unless the dialog returns a file name.
        var path = StringTable.GetText30();
        _window.Dispatcher.Invoke(() =>
        {
            var dialog = new SaveFileDialog
            {
                Title = StringTable.GetText418(),
                Filter = StringTable.GetText419(),
                FileName = StringTable.GetText420() + DateTime.Now.ToString(StringTable.GetText232()) + StringTable.GetText421()
            };
            if (dialog.ShowDialog().GetValueOrDefault()) path = dialog.FileName;
        });
        // An empty path ends the call with ok and no file written.
        if (string.IsNullOrEmpty(path)) return JsonSerializer.Serialize(new { ok = true });
        // Exports every stored track, not just the recent 50. Dates are converted to UTC. The keys
        // are the same ones ImportHistory reads, so an export can be imported back.
        var rows = PageStore.Instance.GetAll().Select(track => new JsonObject { [StringTable.GetText114()] = track.Url, [StringTable.GetText115()] = track.Name, [StringTable.GetText116()] = track.FilePath, [StringTable.GetText117()] = track.ThumbnailPath, [StringTable.GetText55()] = track.Format, [StringTable.GetText118()] = track.DownloadedAt.ToUniversalTime().ToString(StringTable.GetText209()) }).ToArray();
        // A failed write is not caught here, so Call answers with the error.
        File.WriteAllText(path, JsonSerializer.Serialize(rows, new JsonSerializerOptions { WriteIndented = true }));
        return JsonSerializer.Serialize(new { ok = true, path });
    }

    /// <summary>
    /// Reads a JSON array written by ExportHistory and saves the rows through PageStore. The reply
    /// reports the count SaveAll returns, plus the refreshed recent list. Any parse or save failure
    /// is reported with a GetText119 prefix.
    /// </summary>
    private string ImportHistory()
    {
        if (!LicenseManager.GetInstance().GetLicenseStatus().IsPremium) return AccountRequiredResponse();
        var path = StringTable.GetText30();
        _window.Dispatcher.Invoke(() =>
        {
            var dialog = new OpenFileDialog
            {
                Title = StringTable.GetText422(),
                Filter = StringTable.GetText423()
            };
            if (dialog.ShowDialog().GetValueOrDefault()) path = dialog.FileName;
        });
        if (string.IsNullOrEmpty(path)) return JsonSerializer.Serialize(new { ok = true });
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var tracks = new List<TrackMetadata>();
            // A root that is not an array leaves the list empty, and SaveAll is still called with
            // it.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in doc.RootElement.EnumerateArray())
                {
                    var track = new TrackMetadata
                    {
                        Url = ReadString(element, StringTable.GetText114()),
                        Name = ReadString(element, StringTable.GetText115()),
                        FilePath = ReadString(element, StringTable.GetText116()),
                        ThumbnailPath = ReadString(element, StringTable.GetText117()),
                        Format = ReadString(element, StringTable.GetText55())
                    };
                    // Dates that are missing or fail to parse leave DownloadedAt at its default
                    // value.
                    if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(StringTable.GetText118(), out var dateValue) && DateTime.TryParse(dateValue.GetString(), out var downloadedAt)) track.DownloadedAt = downloadedAt.ToUniversalTime();
                    // Imported rows without a file path are dropped.
                    if (!string.IsNullOrWhiteSpace(track.FilePath)) tracks.Add(track);
                }
            }
            var imported = PageStore.Instance.SaveAll(tracks);
            return JsonSerializer.Serialize(new { ok = true, path, imported, items = ToTrackPayloads(PageStore.Instance.GetRecent(50)) });
        }
        catch (Exception ex) { return JsonSerializer.Serialize(new { ok = false, error = StringTable.GetText119() + ex.Message }); }
    }

    /// <summary>
    /// A non-object element, a missing property or a non-string value all give GetText30.
    /// </summary>
    private static string ReadString(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? StringTable.GetText30() : StringTable.GetText30();

    private string ChooseFile()
    {
        var path = StringTable.GetText30();
        _window.Dispatcher.Invoke(() =>
        {
            var dialog = new OpenFileDialog { Filter = StringTable.GetText424() };
            if (dialog.ShowDialog().GetValueOrDefault()) path = dialog.FileName;
        });
        // ok is false when the dialog returned no file name.
        return JsonSerializer.Serialize(new { ok = !string.IsNullOrEmpty(path), path });
    }

    private string GetAudioMetadata(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return JsonSerializer.Serialize(new { ok = false, error = StringTable.GetText120() });
        var durationSeconds = 0.0;
        // A failed probe or a null duration gives 0 seconds, and the reply is still ok.
        try { durationSeconds = Task.Run(() => MediaTools.ProbeDurationAsync(path, CancellationToken.None)).GetAwaiter().GetResult().GetValueOrDefault(); }
        catch { }
        return JsonSerializer.Serialize(new { ok = true, path, fileName = Path.GetFileName(path), directory = Path.GetDirectoryName(path), durationSeconds });
    }

    /// <summary>
    /// Renders the waveform to a temp file, reads it back and returns it as a GetText125 prefix
    /// followed by base64, so the page can use it without a file path.
    /// </summary>
    private string GetWaveformImage(string? path, int width)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return JsonSerializer.Serialize(new { ok = false, error = StringTable.GetText120() });
        try
        {
            // A width of zero or less falls back to 1000 pixels. The rendered image is read into
            // memory and its temp file deleted; a failed delete is ignored.
            var imagePath = Task.Run(() => MediaTools.RenderWaveformAsync(path, width > 0 ? width : 1000, CancellationToken.None)).GetAwaiter().GetResult();
            var bytes = File.ReadAllBytes(imagePath);
            try { File.Delete(imagePath); } catch { }
            return JsonSerializer.Serialize(new { ok = true, image = StringTable.GetText125() + Convert.ToBase64String(bytes) });
        }
        catch (Exception ex) { return JsonSerializer.Serialize(new { ok = false, error = ex.Message }); }
    }

    /// <summary>
    /// Premium only. Encodes the source into a new file and waits for the encoder to finish. The
    /// output goes to the given folder if it exists, otherwise next to the source.
    /// </summary>
    private string ConvertAudioFile(string? path, string? format, string? quality, string? directory)
    {
        if (!LicenseManager.GetInstance().GetLicenseStatus().IsPremium) return AccountRequiredResponse();
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return JsonSerializer.Serialize(new { ok = false, error = StringTable.GetText120() });
        var targetFormat = (format ?? StringTable.GetText121()).Trim().ToLowerInvariant();
        // Any format other than GetText122, null included, becomes GetText121.
        if (targetFormat != StringTable.GetText122()) targetFormat = StringTable.GetText121();
        var outputDir = !string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory) ? directory : Path.GetDirectoryName(path);
        var outputPath = Path.Combine(outputDir!, Path.GetFileNameWithoutExtension(path) + StringTable.GetText31() + targetFormat);
        // When the chosen name resolves to the source file itself (case-insensitive), the
        // GetText123 suffix is used instead, so the source is not the target.
        if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase)) outputPath = Path.Combine(outputDir!, Path.GetFileNameWithoutExtension(path) + StringTable.GetText123() + targetFormat);
        // A quality that fails to parse falls back to 320, and the result is clamped. For example,
        // 96 becomes 128 and 500 becomes 320.
        var parsedQuality = Math.Clamp(ParseIntSimple(quality ?? StringTable.GetText124(), 320), 128, 320);
        try { Task.Run(() => MediaTools.EncodeAudioAsync(path, outputPath, targetFormat, parsedQuality, CancellationToken.None)).GetAwaiter().GetResult(); return JsonSerializer.Serialize(new { ok = true, path = outputPath, outputPath }); }
        catch (Exception ex) { return JsonSerializer.Serialize(new { ok = false, error = ex.Message }); }
    }

    /// <summary>
    /// Premium only. Cuts the range from startTime to endTime, in seconds, into a new file beside
    /// the source and waits for the tool to finish.
    /// </summary>
    private string TrimAudioFile(string? path, double startTime, double endTime)
    {
        if (!LicenseManager.GetInstance().GetLicenseStatus().IsPremium) return AccountRequiredResponse();
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return JsonSerializer.Serialize(new { ok = false, error = StringTable.GetText120() });
        // The start must be zero or more and the end must be after it. For example, 10 to 5 and -1
        // to 5 are both rejected.
        if (endTime <= startTime || startTime < 0) return JsonSerializer.Serialize(new { ok = false, error = StringTable.GetText126() });
        var directory = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        // Unless the source already has the GetText127 extension, ignoring case, the output gets
        // that extension.
        if (!extension.Equals(StringTable.GetText127(), StringComparison.OrdinalIgnoreCase)) extension = StringTable.GetText127();
        var outputPath = Path.Combine(directory, stem + StringTable.GetText128() + extension);
        try { Task.Run(() => MediaTools.TrimAudioAsync(path, outputPath, startTime, endTime, CancellationToken.None)).GetAwaiter().GetResult(); return JsonSerializer.Serialize(new { ok = true, path = outputPath }); }
        catch (Exception ex) { return JsonSerializer.Serialize(new { ok = false, error = ex.Message }); }
    }

    /// <summary>
    /// Plays the file through MCI after closing any earlier preview, then starts a watcher. A
    /// missing or nonexistent path does nothing, and the reply is still ok.
    /// </summary>
    private string PreviewAudioFile(string? path, double startTime = 0, double endTime = 0)
    {
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            // Set before the commands so a watcher from an earlier preview sees a different path
            // and stops.
            _previewPath = path;
            mciSendString(StringTable.GetText129(), null, 0, IntPtr.Zero);
            mciSendString(StringTable.GetText130() + path + StringTable.GetText131(), null, 0, IntPtr.Zero);
            // A range is used only when end is after start and above zero; otherwise the whole
            // file plays.
            if (endTime > startTime && endTime > 0)
            {
                // Seconds become whole milliseconds by truncation. For example, 1.2345 s becomes
                // 1234.
                var start = (int)(startTime * 1000);
                var end = (int)(endTime * 1000);
                mciSendString(StringTable.GetText132(), null, 0, IntPtr.Zero);
                mciSendString($"{StringTable.GetText133()}{start}{StringTable.GetText134()}{end}", null, 0, IntPtr.Zero);
            }
            else
            {
                mciSendString(StringTable.GetText135(), null, 0, IntPtr.Zero);
            }
            _ = Task.Run(() => WaitForPreviewEndAsync(path));
        }
        return JsonSerializer.Serialize(new { ok = true });
    }

    /// <summary>
    /// Checks the MCI status every 500 ms, up to 1200 times, which is 600 seconds. It stops early
    /// when _previewPath changes. When the status reply equals GetText575, it clears _previewPath
    /// so GetProgress stops reporting the preview. If the time runs out, the path stays as it is.
    /// </summary>
    private async Task WaitForPreviewEndAsync(string path)
    {
        try
        {
            var status = new StringBuilder(64);
            for (var attempt = 0; attempt < 1200; attempt++)
            {
                await Task.Delay(500);
                if (_previewPath != path) return;
                // The buffer is reused, so it is cleared before each query. Its capacity of 64
                // matches the length passed to MCI.
                status.Clear();
                mciSendString(StringTable.GetText574(), status, 64, IntPtr.Zero);
                if (status.ToString().Trim().Equals(StringTable.GetText575(), StringComparison.OrdinalIgnoreCase))
                {
                    _previewPath = StringTable.GetText30();
                    return;
                }
            }
        }
        catch
        {
        }
    }

    private string StopPreviewAudio()
    {
        // Cleared first so a waiting watcher exits on its next check.
        _previewPath = StringTable.GetText30();
        mciSendString(StringTable.GetText136(), null, 0, IntPtr.Zero);
        // The same command PreviewAudioFile sends before opening a file.
        mciSendString(StringTable.GetText129(), null, 0, IntPtr.Zero);
        return JsonSerializer.Serialize(new { ok = true });
    }

    /// <summary>
    /// Looks up a URL or search query with a downloader that has 3 parallel slots and 0
    /// conversions, and lists the entries found. isPlaylist is true when more than one entry comes
    /// back, whatever the playlist flag was.
    /// </summary>
    private string Inspect(string query, bool playlist)
    {
        try
        {
            // Queries starting with either prefix that are not YouTube URLs need the external
            // tool. Without a tool path they are refused with a hint before any search.
            if ((query.StartsWith(StringTable.GetText137(), StringComparison.OrdinalIgnoreCase) || query.StartsWith(StringTable.GetText138(), StringComparison.OrdinalIgnoreCase)) && !YoutubeDownloader.IsYoutubeUrl(query) && !YoutubeDownloader.HasToolPath) return JsonSerializer.Serialize(new { ok = false, error = StringTable.GetText139(), hint = StringTable.GetText140() });
            var downloader = new YoutubeDownloader(3, 0);
            var options = new DownloadOptions { Format = StringTable.GetText56(), NormalizeTitles = true };
            var entries = Task.Run(() => downloader.SearchAsync(query, options, playlist)).GetAwaiter().GetResult();
            if (entries.Count == 0) return JsonSerializer.Serialize(new { ok = false, error = StringTable.GetText141() });
            // With 12 entries, for example, the title is GetText142, then 12, then GetText143.
            // With one entry, it is that entry's title.
            var selected = entries.Count <= 1 ? entries[0].Title : $"{StringTable.GetText142()}{entries.Count}{StringTable.GetText143()}";
            // The index is 1-based. Missing thumbnails of YouTube entries are built from the video
            // id.
            var items = entries.Select((item, index) => new
            {
                index = index + 1,
                title = item.Title,
                id = item.Id,
                url = item.Url,
                duration = item.Duration,
                channel = item.Channel,
                thumbnail = !string.IsNullOrEmpty(item.Thumbnail) ? item.Thumbnail : YoutubeDownloader.IsYoutubeUrl(item.Url) ? StringTable.GetText155() + item.Id + StringTable.GetText156() : StringTable.GetText30()
            }).ToArray();
            return JsonSerializer.Serialize(new { ok = true, title = selected, isPlaylist = entries.Count > 1, items });
        }
        catch (Exception ex) { return JsonSerializer.Serialize(new { ok = false, error = ex.Message }); }
    }

    /// <summary>
    /// Runs entirely under _stateLock. It checks the request, builds _items, applies plan limits,
    /// consumes usage and starts the batch task, then returns without waiting for the downloads.
    /// </summary>
    private string StartDownload(JsonElement request)
    {
        lock (_stateLock)
        {
            if (_batchStatus == StringTable.GetText144()) return JsonSerializer.Serialize(new { ok = false, error = StringTable.GetText145() });

            // GetProperty throws when the output folder key is missing, and Call reports that as
            // an error.
            var outputDirectory = request.GetProperty(StringTable.GetText54()).GetString() ?? StringTable.GetText30();
            var mediaType = request.TryGetProperty(StringTable.GetText55(), out var typeValue) ? typeValue.GetString() ?? StringTable.GetText56() : StringTable.GetText56();
            var quality = request.TryGetProperty(StringTable.GetText57(), out var qualityValue) ? qualityValue.GetString() ?? StringTable.GetText30() : StringTable.GetText30();
            var license = LicenseManager.GetInstance().GetLicenseStatus();
            var premium = license.IsPremium && LicenseManager.GetInstance().IsLicenseValid(license);
            var embedThumbnail = false;
            if (premium)
            {
                if (request.TryGetProperty(StringTable.GetText146(), out var flagValue))
                {
                    // Any value other than null, false or undefined turns embedding on. For
                    // example, 0 or the string "no" both enable it.
                    embedThumbnail = flagValue.ValueKind is not (JsonValueKind.Null or JsonValueKind.False or JsonValueKind.Undefined);
                }
                if (request.TryGetProperty(StringTable.GetText147(), out var folderValue) && folderValue.ValueKind == JsonValueKind.String)
                {
                    // SafeFolderName can return an empty name, and then no subfolder is added.
                    var folderName = SafeFolderName(folderValue.GetString() ?? StringTable.GetText30());
                    if (!string.IsNullOrEmpty(folderName))
                    {
                        outputDirectory = Path.Combine(outputDirectory, folderName);
                        // The folder is created here, before the later checks, so it exists even
                        // if the request is then rejected.
                        Directory.CreateDirectory(outputDirectory);
                    }
                }
            }

            // The entry list must be an array when present, or EnumerateArray throws. _items is
            // cleared even when the request is later rejected.
            var entries = request.TryGetProperty(StringTable.GetText148(), out var entryList) ? entryList.EnumerateArray().ToList() : new List<JsonElement>();
            _items.Clear();
            var number = 1;
            foreach (var entry in entries)
            {
                var key = entry.TryGetProperty(StringTable.GetText114(), out var keyValue) ? keyValue.GetString() ?? StringTable.GetText30() : StringTable.GetText30();
                var title = entry.TryGetProperty(StringTable.GetText115(), out var titleValue) ? titleValue.GetString() ?? StringTable.GetText30() : StringTable.GetText30();
                // A missing or blank URL is built as GetText149 followed by the entry key.
                var url = entry.TryGetProperty(StringTable.GetText116(), out var urlValue) && !string.IsNullOrWhiteSpace(urlValue.GetString()) ? urlValue.GetString() : StringTable.GetText149() + key;
                var thumbnail = entry.TryGetProperty(StringTable.GetText150(), out var thumbnailValue) ? thumbnailValue.GetString() ?? StringTable.GetText30() : StringTable.GetText30();
                _items.Add(new MainViewModel
                {
                    Number = number++,
                    Id = key,
                    Title = title,
                    Url = url,
                    Thumbnail = thumbnail,
                    Format = mediaType,
                    Stage = Stage.Waiting,
                    Caption = StringTable.GetText151()
                });
            }

            // Only when no entries were given, the URL list or the single URL property fills the
            // items.
            if (_items.Count == 0)
            {
                var urls = new List<string>();
                if (request.TryGetProperty(StringTable.GetText152(), out var urlList) && urlList.ValueKind == JsonValueKind.Array)
                {
                    foreach (var value in urlList.EnumerateArray())
                    {
                        var text = value.GetString() ?? StringTable.GetText30();
                        if (!string.IsNullOrWhiteSpace(text)) urls.Add(text);
                    }
                }
                else if (request.TryGetProperty(StringTable.GetText116(), out var singleUrl))
                {
                    var text = singleUrl.GetString() ?? StringTable.GetText30();
                    if (!string.IsNullOrWhiteSpace(text)) urls.Add(text);
                }
                foreach (var url in urls)
                {
                    var videoId = StringTable.GetText30();
                    try
                    {
                        // The YoutubeExplode parser gives null for URLs it does not recognise. The
                        // try block also covers any throw.
                        var parsed = VideoId.TryParse(url);
                        if (parsed.HasValue) videoId = parsed.Value.Value;
                    }
                    catch { }
                    // URLs without a video id get the first 8 characters of a new GUID as their
                    // id, so StopItem can still target them.
                    if (string.IsNullOrEmpty(videoId)) videoId = Guid.NewGuid().ToString(StringTable.GetText153()).Substring(0, 8);
                    _items.Add(new MainViewModel
                    {
                        Number = number++,
                        Id = videoId,
                        Title = StringTable.GetText154(),
                        Url = url,
                        Thumbnail = YoutubeDownloader.IsYoutubeUrl(url) ? StringTable.GetText155() + videoId + StringTable.GetText156() : StringTable.GetText30(),
                        Format = mediaType,
                        Stage = Stage.Waiting,
                        Caption = StringTable.GetText151()
                    });
                }
            }

            if (_items.Count == 0) return JsonSerializer.Serialize(new { ok = false, error = StringTable.GetText157() });
            // Any non-YouTube URL without the external tool rejects the whole batch.
            if (!YoutubeDownloader.HasToolPath && _items.Any(item => !YoutubeDownloader.IsYoutubeUrl(item.Url))) return JsonSerializer.Serialize(new { ok = false, error = StringTable.GetText139(), hint = StringTable.GetText140() });
            // Only premium may queue more than one item.
            if (!premium && _items.Count > 1) return JsonSerializer.Serialize(new { ok = false, error = StringTable.GetText158() });

            // The same quality text is read as both a bitrate and a height. For example, "1440"
            // gives 320 kbps and 1080 for premium, but 256 kbps and 720 otherwise. Text that does
            // not parse gives 320 and 1080 before clamping.
            var audioBitrate = ParseIntSimple(quality, 320);
            var videoHeight = ParseIntSimple(quality, 1080);
            audioBitrate = Math.Clamp(audioBitrate, 128, premium ? 320 : 256);
            videoHeight = Math.Clamp(videoHeight, 360, premium ? 1080 : 720);
            // Types other than GetText56 are labelled by height; GetText56 is labelled by bitrate.
            var qualityLabel = !mediaType.Equals(StringTable.GetText56(), StringComparison.OrdinalIgnoreCase) ? $"{videoHeight}{StringTable.GetText159()}" : $"{audioBitrate}{StringTable.GetText160()}";
            foreach (var item in _items) item.Quality = qualityLabel;

            var remaining = premium ? 9999 : LicenseManager.GetInstance().GetRemainingUsage(5);
            // Usage is consumed for every queued item before the batch starts. On success,
            // remaining holds the new count for the reply.
            if (!premium && !LicenseManager.GetInstance().TryConsumeUsage(_items.Count, 5, out remaining, out var usageError)) return JsonSerializer.Serialize(new { ok = false, error = usageError });

            _batchId++;
            _batchStatus = StringTable.GetText144();
            _batchProgressText = StringTable.GetText161();
            _cts = new CancellationTokenSource();
            _paused = false;

            var skipExisting = premium && ParseBoolSimple(request, StringTable.GetText162());
            var preferredCodec = premium ? ReadStringSimple(request, StringTable.GetText164(), StringTable.GetText163()) : StringTable.GetText163();
            var requestedSpeedLimit = ReadIntSimple(request, StringTable.GetText165(), 0);
            // Premium limits are clamped to 0 through 51200. Other plans get 1024 only when
            // exactly 1024 is asked for, and 2048 otherwise. For example, 0 or 4096 both become
            // 2048.
            var speedLimit = premium ? Math.Clamp(requestedSpeedLimit, 0, 51200) : requestedSpeedLimit == 1024 ? 1024 : 2048;
            var keepOriginalAudio = premium && ParseBoolSimple(request, StringTable.GetText166());
            var removeSponsorSegments = premium && ParseBoolSimple(request, StringTable.GetText167());
            var concurrent = 3;
            // Stays 0 unless premium turns on the conversion option below.
            var maxConversions = 0;
            if (premium && ParseBoolSimple(request, StringTable.GetText168()))
            {
                // Parallel downloads above the default of 3 and a set number of conversions each
                // need premium plus their own opt-in flag; both clamp to 1..8.
                concurrent = Math.Clamp(ReadIntSimple(request, StringTable.GetText169(), 3), 1, 8);
            }
            if (premium && ParseBoolSimple(request, StringTable.GetText170()))
            {
                maxConversions = Math.Clamp(ReadIntSimple(request, StringTable.GetText171(), 2), 1, 8);
            }

            // A local copy keeps this batch on its own token after a later batch replaces _cts.
            var cts = _cts;
            var downloader = new YoutubeDownloader(concurrent, maxConversions)
            {
                PauseCondition = IsPausedCheck,
            };
            // Stored so TogglePause and StopDownload reach this batch, and so the task can tell
            // whether it is still the current one.
            _queue = downloader;

            var options = new DownloadOptions
            {
                Format = mediaType,
                Bitrate = audioBitrate,
                MaxHeight = videoHeight,
                EmbedMetadata = embedThumbnail,
                NormalizeTitles = true,
                UseNamingTemplate = _items.Count > 1,
                SkipExisting = skipExisting,
                PreferredCodec = preferredCodec,
                SpeedLimit = speedLimit,
                KeepOriginalAudio = keepOriginalAudio,
                RemoveSponsorSegments = removeSponsorSegments,
            };

            _ = Task.Run(async () =>
            {
                try
                {
                    // The batch task reads _items without the lock; StartDownload clears and
                    // refills that list, but only while no batch is running, because the status
                    // guard rejects a second start until this task or StopDownload sets a
                    // non-running status.
                    await Task.WhenAll(_items.Where(item => !cts.Token.IsCancellationRequested).Select(item => downloader.ProcessItemAsync(item, outputDirectory, options, cts.Token)).ToList());
                    // A stopped batch that ends after a newer one started leaves that batch's
                    // status and pause flag alone.
                    if (!ReferenceEquals(_queue, downloader)) return;
                    // Reached when every item task finished without throwing.
                    _batchStatus = StringTable.GetText413();
                    _batchProgressText = StringTable.GetText576();
                }
                catch (OperationCanceledException)
                {
                    if (!ReferenceEquals(_queue, downloader)) return;
                    // Cancellation thrown by an item ends the batch as stopped.
                    _batchStatus = StringTable.GetText49();
                    _batchProgressText = StringTable.GetText577();
                }
                catch (Exception ex)
                {
                    if (!ReferenceEquals(_queue, downloader)) return;
                    // WhenAll rethrows the first item failure, and its message is appended to the
                    // progress text.
                    _batchStatus = StringTable.GetText241();
                    _batchProgressText = StringTable.GetText578() + ex.Message;
                }
                finally
                {
                    lock (_stateLock)
                    {
                        // The downloader is unpaused before it is dropped so nothing stays blocked
                        // on PauseCondition after the batch ends.
                        downloader.SetPaused(false);
                        if (ReferenceEquals(_queue, downloader))
                        {
                            _queue = null;
                            _paused = false;
                        }
                    }
                }
            });

            // outputDir includes the subfolder when one was added.
            return JsonSerializer.Serialize(new { ok = true, outputDir = outputDirectory, license = Settings(remaining) });
        }
    }

    private string TogglePause()
    {
        lock (_stateLock)
        {
            // Pausing works only while a batch is running and its downloader is still set.
            if (_batchStatus != StringTable.GetText144() || _queue == null) return JsonSerializer.Serialize(new { ok = false, error = StringTable.GetText173() });
            _paused = !_paused;
            // The downloader and _paused are updated together, so the setting and PauseCondition
            // agree.
            _queue.SetPaused(_paused);
            _batchProgressText = _paused ? StringTable.GetText174() : StringTable.GetText161();
            return JsonSerializer.Serialize(new { ok = true, paused = _paused });
        }
    }

    private string StopDownload()
    {
        // The pause is cleared both on the downloader and in _paused, which PauseCondition reads,
        // before the token is cancelled. With no batch started, only the status changes.
        _queue?.SetPaused(false);
        _paused = false;
        _cts?.Cancel();
        // The status is set to stopped at once; the batch task will overwrite it again when it
        // finishes, unless a newer batch has started by then.
        _batchStatus = StringTable.GetText49();
        _batchProgressText = StringTable.GetText175();
        return JsonSerializer.Serialize(new { ok = true });
    }

    private string StopItem(string? key)
    {
        lock (_stateLock)
        {
            // Matches the first item with that Id, so with duplicate Ids only the first is
            // stopped. Unknown ids do nothing.
            var item = _items.FirstOrDefault(entry => entry.Id == key);
            if (item != null)
            {
                // The stage and caption change at once, before CancelPending, so the next
                // GetProgress already shows the item as stopped.
                item.Stage = Stage.Stopped;
                item.Caption = StringTable.GetText176();
                item.CancelPending();
            }
        }
        return JsonSerializer.Serialize(new { ok = true });
    }

    private string GetProgress()
    {
        lock (_stateLock)
        {
            var clipboard = _pendingClipboardTextValue;
            // Reset after reading, so each clipboard URL is delivered once.
            _pendingClipboardTextValue = StringTable.GetText30();
            var items = _items.Select(item => new
            {
                id = item.Id,
                key = item.Id,
                title = item.Title,
                format = item.Format + StringTable.GetText410() + item.Quality,
                url = item.Url,
                thumbnail = !string.IsNullOrEmpty(item.Thumbnail) ? item.Thumbnail : YoutubeDownloader.IsYoutubeUrl(item.Url) ? StringTable.GetText155() + item.Id + StringTable.GetText156() : StringTable.GetText30(),
                status = item.Stage switch
                {
                    Stage.Starting => StringTable.GetText411(),
                    Stage.Downloading => StringTable.GetText412(),
                    Stage.Completed => StringTable.GetText413(),
                    Stage.Stopped => StringTable.GetText414(),
                    Stage.Failed => StringTable.GetText415(),
                    _ => StringTable.GetText416()
                },
                progress = item.Progress,
                detail = item.Caption,
                query = item.OutputPath ?? StringTable.GetText30()
            }).ToArray();
            // The plain mean of item progress. For example, items at 100, 50 and 0 give 50.0, and
            // no items give 0.
            var total = _items.Count > 0 ? _items.Average(item => item.Progress) : 0;
            var state = new Dictionary<string, object>
            {
                [StringTable.GetText177()] = new { batchId = _batchId, batchStatus = _batchStatus, batchProgressText = _batchProgressText, batchProgress = Math.Round(total, 1), items, paused = _paused, searchResults = false, searchOffset = 0, playlist = (string?)null, warnings = Array.Empty<string>() }
            };
            return JsonSerializer.Serialize(new { state, preview = _previewPath, clipboard, license = Settings(), updater = new { updating = YtDlpUpdater.GetIsUpdating(), progress = YtDlpUpdater.GetProgressPercent(), hasToolPath = YoutubeDownloader.HasToolPath } });
        }
    }

    /// <summary>
    /// Every 500 ms, reads the clipboard only after the sequence number changes, and does the
    /// reading on the UI thread. Errors are swallowed, so polling never stops.
    /// </summary>
    private async Task PollClipboardAsync()
    {
        while (true)
        {
            try
            {
                var sequence = GetClipboardSequenceNumber();
                // Reacts only when the stored number is nonzero.
                if (sequence != _clipboardSequenceValue && _clipboardSequenceValue != 0)
                {
                    _clipboardSequenceValue = sequence;
                    _window.Dispatcher.Invoke(ReadClipboard);
                }
            }
            catch
            {
            }
            await Task.Delay(500);
        }
    }

    /// <summary>
    /// Keeps trimmed text that starts with one of the prefixes Inspect also checks and has no
    /// whitespace. A newer URL replaces one that GetProgress has not taken yet.
    /// </summary>
    private void ReadClipboard()
    {
        if (Clipboard.ContainsText())
        {
            var text = Clipboard.GetText()?.Trim() ?? StringTable.GetText30();
            if (text.StartsWith(StringTable.GetText137(), StringComparison.OrdinalIgnoreCase) || text.StartsWith(StringTable.GetText138(), StringComparison.OrdinalIgnoreCase))
            {
                if (!text.Any(char.IsWhiteSpace)) _pendingClipboardTextValue = text;
            }
        }
    }

    private string BringToFront()
    {
        _window.Dispatcher.Invoke(FocusWindow);
        return JsonSerializer.Serialize(new { ok = true });
    }

    private string ExitApplication()
    {
        // Shutdown is requested synchronously on the UI thread, and the ok reply is built after
        // that call returns.
        _window.Dispatcher.Invoke(() => Application.Current.Shutdown());
        return JsonSerializer.Serialize(new { ok = true });
    }

    private void FocusWindow()
    {
        // Activate brings the window forward, then Focus gives it keyboard focus.
        _window.Activate();
        _window.Focus();
    }

    /// <summary>
    /// Handed to the downloader as PauseCondition, so it always reads the current flag.
    /// </summary>
    private bool IsPausedCheck() => _paused;

    /// <summary>
    /// Parses the first match of the GetText172 pattern. A null value is matched as string.Empty.
    /// No match, or a match int.TryParse rejects such as one too large for int, gives the fallback.
    /// </summary>
    private static int ParseIntSimple(string? value, int fallback) { var m = Regex.Match(value ?? string.Empty, StringTable.GetText172()); return m.Success && int.TryParse(m.Value, out var parsed) ? parsed : fallback; }
    /// <summary>
    /// Only the JSON literal true counts; the string "true" or the number 1 give false.
    /// </summary>
    private static bool ParseBoolSimple(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
    /// <summary>
    /// A missing property or a non-string value gives the fallback.
    /// </summary>
    private static string ReadStringSimple(JsonElement element, string name, string fallback) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;
    /// <summary>
    /// Strings go through ParseIntSimple. Numbers count only if they fit an Int32, so 3.5 gives the
    /// fallback.
    /// </summary>
    private static int ReadIntSimple(JsonElement element, string name, int fallback) => element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value) ? fallback : value.ValueKind switch { JsonValueKind.String => ParseIntSimple(value.GetString() ?? StringTable.GetText30(), fallback), JsonValueKind.Number when value.TryGetInt32(out var parsed) => parsed, _ => fallback };
    /// <summary>
    /// Turns invalid file-name characters into spaces, trims, drops trailing dots and spaces, and
    /// cuts to 80 characters before trimming again. For example, "My:Mix." becomes "My Mix". A name
    /// made only of invalid characters ends up empty.
    /// </summary>
    private static string SafeFolderName(string value)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, ' ');
        value = value.Trim().TrimEnd('.', ' ');
        return value.Length > 80 ? value[..80].TrimEnd('.', ' ') : value;
    }
}
