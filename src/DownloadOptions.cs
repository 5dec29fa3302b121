using App.Resources;

namespace App.Stages;

/// <summary>
/// Mutable settings with defaults. No setter validates, so bitrate, height and speed limit accept
/// any int, including zero or negative, and the strings accept null.
/// </summary>
public class DownloadOptions
{
    /// <summary>
    /// Format and codec defaults come from the string table when each instance is constructed.
    /// </summary>
    private string _format = StringTable.GetText56();
    private int _bitrate = 320;
    private int _maxHeight = 1080;
    private bool _embedMetadata = true;
    private bool _normalizeTitles = true;
    private bool _useNamingTemplate = true;
    private bool _skipExisting;
    private string _preferredCodec = StringTable.GetText163();
    /// <summary>
    /// The speed limit starts at 0, and skipping, keeping the original audio and removing
    /// sponsor segments start at false, from field defaults.
    /// </summary>
    private int _speedLimit;
    private bool _keepOriginalAudio;
    private bool _removeSponsorSegments;

    public string Format { get => _format; set => _format = value; }
    public int Bitrate { get => _bitrate; set => _bitrate = value; }
    public int MaxHeight { get => _maxHeight; set => _maxHeight = value; }
    public bool EmbedMetadata { get => _embedMetadata; set => _embedMetadata = value; }
    public bool NormalizeTitles { get => _normalizeTitles; set => _normalizeTitles = value; }
    public bool UseNamingTemplate { get => _useNamingTemplate; set => _useNamingTemplate = value; }
    public bool SkipExisting { get => _skipExisting; set => _skipExisting = value; }
    public string PreferredCodec { get => _preferredCodec; set => _preferredCodec = value; }
    public int SpeedLimit { get => _speedLimit; set => _speedLimit = value; }
    public bool KeepOriginalAudio { get => _keepOriginalAudio; set => _keepOriginalAudio = value; }
    public bool RemoveSponsorSegments { get => _removeSponsorSegments; set => _removeSponsorSegments = value; }
}
