namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The operations that a user's server roles allow.
/// </summary>
public class AuthorizationToken
{
    /// <summary>
    /// The token of a request without a signed-in user: it allows nothing.
    /// </summary>
    public static AuthorizationToken NotSet { get; } = new([]);

    private readonly HashSet<Operation> _operations;

    public AuthorizationToken(IEnumerable<Operation> operations)
    {
        _operations = operations.ToHashSet();
    }

    public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
        {
            throw new UnauthorizedAccessException($"Operation {operation} is not allowed.");
        }
    }
}
