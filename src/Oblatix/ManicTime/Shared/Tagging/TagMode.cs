namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>
/// How imported tag activities join those already in a timeline.
/// </summary>
public enum TagMode
{
    /// <summary>
    /// Added beside them; an activity the timeline already holds is not added again.
    /// </summary>
    Merge,
}
