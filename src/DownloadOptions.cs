using App.Resources;

namespace App.Stages;

/// <summary>
/// Mutable settings with defaults. No setter validates, so width, height and opacity accept any
/// int, including zero or negative, and the strings accept null.
/// </summary>
public class DownloadOptions
{
    /// <summary>
    /// Title and theme defaults come from the string table when each instance is constructed.
    /// </summary>
    private string _windowTitle = StringTable.GetText56();
    private int _width = 320;
    private int _height = 1080;
    private bool _showCursor = true;
    private bool _vSync = true;
    private bool _enabled = true;
    private bool _muted;
    private string _theme = StringTable.GetText163();
    /// <summary>
    /// Opacity starts at 0, and muted, maximized and borderless start at false, from field
    /// defaults.
    /// </summary>
    private int _opacity;
    private bool _maximized;
    private bool _borderless;

    public string GetWindowTitle() => _windowTitle;
    public void SetWindowTitle(string value) => _windowTitle = value;

    public int GetWidth() => _width;
    public void SetWidth(int value) => _width = value;

    public int GetHeight() => _height;
    public void SetHeight(int value) => _height = value;

    public bool GetShowCursor() => _showCursor;
    public void SetShowCursor(bool value) => _showCursor = value;

    public bool GetVSync() => _vSync;
    public void SetVSync(bool value) => _vSync = value;

    public bool GetEnabled() => _enabled;
    public void SetEnabled(bool value) => _enabled = value;

    public bool GetMuted() => _muted;
    public void SetMuted(bool value) => _muted = value;

    public string GetTheme() => _theme;
    public void SetTheme(string value) => _theme = value;

    public int GetOpacity() => _opacity;
    public void SetOpacity(int value) => _opacity = value;

    public bool GetMaximized() => _maximized;
    public void SetMaximized(bool value) => _maximized = value;

    public bool GetBorderless() => _borderless;
    public void SetBorderless(bool value) => _borderless = value;

    public string Format { get => _windowTitle; set => _windowTitle = value; }
    public int Bitrate { get => _width; set => _width = value; }
    public int MaxHeight { get => _height; set => _height = value; }
    public bool EmbedMetadata { get => _showCursor; set => _showCursor = value; }
    public bool NormalizeTitles { get => _vSync; set => _vSync = value; }
    public bool UseNamingTemplate { get => _enabled; set => _enabled = value; }
    public bool SkipExisting { get => _muted; set => _muted = value; }
    public string PreferredCodec { get => _theme; set => _theme = value; }
    public int SpeedLimit { get => _opacity; set => _opacity = value; }
    public bool KeepOriginalAudio { get => _maximized; set => _maximized = value; }
    public bool RemoveSponsorSegments { get => _borderless; set => _borderless = value; }
}
