namespace Oblatix.ManicTime.Shared.Tags;

/// <summary>
/// Tag combinations are tags joined by commas, such as "Work, ProjectA"; a tag may carry a label
/// after a colon, such as "ProjectA:billable".
/// </summary>
public static class TagUtil
{
    /// <summary>
    /// The tags of the combination in their order, trimmed, without empty ones, and each once:
    /// of tags that differ only in case the first is kept.
    /// </summary>
    public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(string tagCombination) =>
        tagCombination
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Each tag's name without its label.
    /// </summary>
    public static string[] GetDisplayNameWithoutLabels(string[] tags) =>
        tags.Select(tag => tag.Split(':')[0].TrimEnd()).ToArray();
}
