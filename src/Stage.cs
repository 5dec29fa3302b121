namespace App.Stages;

/// <summary>
/// Order matters: None precedes First, and later steps follow in sequence.
/// </summary>
public enum Stage { None, First, Second, Third, Fourth, Fifth }
