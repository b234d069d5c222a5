using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// The request types marked with UiRequestAttribute in the loaded assemblies, by type name.
/// </summary>
public class RequestTypeCache
{
    private readonly Dictionary<string, Type> _types = new(StringComparer.OrdinalIgnoreCase);

    public RequestTypeCache()
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            foreach (var type in assembly.GetTypes().Where(t => t.IsDefined(typeof(UiRequestAttribute), false)))
            {
                _types.TryAdd(type.Name, type);
            }
        }
    }

    public Type? GetType(string requestName) => _types.GetValueOrDefault(requestName);
}
