namespace App.Stages;

/// <summary>
/// Order matters: Waiting, a new item's state, comes first, and later steps follow in sequence.
/// </summary>
public enum Stage { Waiting, Starting, Downloading, Converting, Completed, Stopped, Failed, Skipped }
