namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// Whether the server keeps the screenshots that clients send, in which folder (null: the default
/// one) and for how many days (null: without limit).
/// </summary>
public class ScreenshotsSettings
{
    /// <summary>
    /// The third and fifth arguments are not used by this server and are not kept.
    /// </summary>
    public ScreenshotsSettings(bool enabled, string? dir, string? unusedText, int? keepDays, bool unusedFlag)
    {
        Enabled = enabled;
        Dir = dir;
        KeepDays = keepDays;
    }

    public bool Enabled { get; }

    public string? Dir { get; }

    public int? KeepDays { get; }
}
