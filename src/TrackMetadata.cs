namespace App.Stages;

/// <summary>
/// One row of the download history; text fields start empty rather than null.
/// </summary>
public class TrackMetadata
{
    public string Url { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string FilePath { get; set; } = string.Empty;

    public string ThumbnailPath { get; set; } = string.Empty;

    public string Format { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to DateTime.MinValue when never set.
    /// </summary>
    public DateTime DownloadedAt { get; set; }
}
