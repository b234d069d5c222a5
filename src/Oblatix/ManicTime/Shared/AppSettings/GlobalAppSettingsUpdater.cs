using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Changes one scope's values on a copy; CommitAsync writes them, disposing without it drops them.
/// </summary>
public partial class GlobalAppSettingsUpdater : IDisposable
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly string _scopeName;
    private JObject? _values;

    internal GlobalAppSettingsUpdater(GlobalAppSettings globalAppSettings, string scopeName, JObject values)
    {
        _globalAppSettings = globalAppSettings;
        _scopeName = scopeName;
        _values = values;
    }

    /// <summary>
    /// After Dispose every member that uses the values throws ObjectDisposedException, CommitAsync
    /// included.
    /// </summary>
    private JObject Values => _values ?? throw new ObjectDisposedException(nameof(GlobalAppSettingsUpdater));

    public T Get<T>(string key) => new GlobalAppSettingsSnapshot(Values).Get<T>(key);

    /// <summary>
    /// Null is stored as JSON null, which Get reads back as the type's default.
    /// </summary>
    public void Set<T>(string key, T value) => Values[key] = value is null ? JValue.CreateNull() : JToken.FromObject(value);

    /// <summary>
    /// The names are copied, so keys can be deleted while iterating over them.
    /// </summary>
    public IEnumerable<string> GetAllRootKeys() => Values.Properties().Select(p => p.Name).ToArray();

    public void Delete(string key) => Values.Remove(key);

    public Task CommitAsync(CancellationToken cancellationToken)
    {
        // The write happens at once and the token is not consulted.
        _globalAppSettings.Write(_scopeName, Values);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Disposing never writes; only CommitAsync does.
    /// </summary>
    public void Dispose() => _values = null;
}
