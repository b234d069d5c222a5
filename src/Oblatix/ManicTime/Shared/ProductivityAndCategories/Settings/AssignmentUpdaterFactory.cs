using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Shared.Persistence;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// A user's assignment of an application to a category, such as "Productive".
/// </summary>
public record Assignment(int UserId, string Application, string Category);

/// <summary>
/// Changes the assignments on a copy; CommitAsync writes them, disposing without it drops them.
/// </summary>
public class AssignmentUpdater : IDisposable
{
    private readonly JsonStore<Assignment> _store;
    private List<Assignment>? _assignments;

    internal AssignmentUpdater(JsonStore<Assignment> store)
    {
        _store = store;
        _assignments = store.Read();
    }

    private List<Assignment> Assignments => _assignments ?? throw new ObjectDisposedException(nameof(AssignmentUpdater));

    public void DeleteAll() => Assignments.Clear();

    public void DeleteRange(Func<Assignment, bool> predicate) => Assignments.RemoveAll(a => predicate(a));

    public Task CommitAsync(CancellationToken cancellationToken)
    {
        var assignments = Assignments;
        _store.Update(stored =>
        {
            stored.Clear();
            stored.AddRange(assignments);
        });
        return Task.CompletedTask;
    }

    public void Dispose() => _assignments = null;
}

/// <summary>
/// Makes updaters of the assignments, kept in Assignments.json.
/// </summary>
public class AssignmentUpdaterFactory
{
    private readonly JsonStore<Assignment> _store;

    public AssignmentUpdaterFactory(IConfiguration configuration)
    {
        _store = new JsonStore<Assignment>(configuration, "Assignments");
    }

    public Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new AssignmentUpdater(_store));
}
