namespace App.Stages;

/// <summary>
/// Holds a track's descriptive tags; text fields start empty rather than null.
/// </summary>
public class TrackMetadata
{
    public string Title { get; set; } = string.Empty;

    public string Artist { get; set; } = string.Empty;

    public string Album { get; set; } = string.Empty;

    public string Genre { get; set; } = string.Empty;

    public string Comment { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to DateTime.MinValue when never set.
    /// </summary>
    public DateTime ReleaseDate { get; set; }
}
