/*
 * Serves an authorized endpoint that lists the distinct tags one level below a given tag
 * combination, for a tag picker. Get counts the tags in startTags to find that level and fetches
 * tag group lists from the report database. It takes each list's tag at that level and drops
 * case-insensitive duplicates. Each remaining tag gets a color and the level. The list is then
 * narrowed by name prefix and sorted by name.
 */
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Analytics.TagPicker;

[Route("ui-api/analytics/tagPicker")]
public class TagPickerController : Controller
{
	private readonly IActivityReportDatabase _groupReportDatabase;

	public TagPickerController(IActivityReportDatabase groupReportDatabase)
	{
		_groupReportDatabase = groupReportDatabase;
	}

	[Authorize]
	[HttpGet]
	[Route("get")]
	public async Task<object> Get(string startTags, bool sortAscending, string filter, CancellationToken cancellationToken)
	{
		// Level is how many tags the start combination holds: with two start tags the picker
		// offers each group's third tag (index 2), and with no start tags it offers level 0.
		int level = string.IsNullOrEmpty(startTags) ? 0 : TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(startTags).Length;

		// A null startTags is passed on as an empty string.
		var groupLists = await _groupReportDatabase.GetCommonGroupListsAsync(ReportGroupType.Tags, startTags ?? string.Empty, cancellationToken);

		var tags = groupLists
			.Select(a => GetTagAtLevel(a.Name, level)) // Cannot use distinct here at it does not ignore case
			.Where(a => !string.IsNullOrEmpty(a))
			.Distinct(StringComparer.OrdinalIgnoreCase) // Does ignore case
			.Select(a => new TagPickerTagViewModel(a, level, $"#{ColorHelper.ToRgbString(RandomColorGenerator.GetRandomColor(a))}"))
			.ToArray();

		if (!string.IsNullOrEmpty(filter))
		{
			tags = tags.Where(a => a.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase)).ToArray();
		}

		// Sorting uses the default string comparer, so it does not ignore case the way the dedup
		// and the filter do.
		tags =
			sortAscending
			? tags.OrderBy(a => a.Name).ToArray()
			: tags.OrderByDescending(a => a.Name).ToArray();

		return new TagPickerViewModel(tags);
	}

	/// <summary>
	/// Returns the tag at the zero-based level of a combination, or null when it has no tag that
	/// deep; the caller drops nulls and empty names.
	/// </summary>
	private string GetTagAtLevel(string tagCombination, int level)
	{
		var tags = TagUtil.GetDisplayNameWithoutLabels(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination));

		if (tags.Length <= level)
		{
			return null;
		}

		return tags[level];
	}
}

public class TagPickerTagViewModel
{
	public string Name { get; set; }
	public string Color { get; set; }
	public int Level { get; set; }

	public TagPickerTagViewModel(string name, int level, string color)
	{
		Name = name;
		Level = level;
		Color = color;
	}
}

public class TagPickerViewModel
{
	public TagPickerTagViewModel[] Tags { get; set; }

	public TagPickerViewModel(TagPickerTagViewModel[] tags)
	{
		Tags = tags;
	}
}
