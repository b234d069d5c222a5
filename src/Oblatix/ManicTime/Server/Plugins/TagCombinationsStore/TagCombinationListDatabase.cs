using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Shared.Persistence;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// A named list of tag combinations, such as "Work, ProjectA".
/// </summary>
public record TagCombinationList(int Id, string Name, string[] TagCombinations);

/// <summary>
/// The tag combination lists, kept in TagCombinationLists.json.
/// </summary>
public class TagCombinationListDatabase
{
    private readonly JsonStore<TagCombinationList> _lists;

    public TagCombinationListDatabase(IConfiguration configuration)
    {
        _lists = new JsonStore<TagCombinationList>(configuration, "TagCombinationLists");
    }

    /// <summary>
    /// Deletes every list of the tenant, whose data the data folder holds.
    /// </summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        _lists.Update(lists => lists.Clear());
        return Task.CompletedTask;
    }
}
