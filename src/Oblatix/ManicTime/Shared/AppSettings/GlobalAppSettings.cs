using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Persistence;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The server's settings, kept in Settings.json as one object per scope ("Global", "User/&lt;id&gt;"),
/// each mapping a root key to a JSON value.
/// </summary>
public class GlobalAppSettings
{
    internal const string GlobalScopeName = "Global";

    private readonly JsonFile<JObject> _file;

    public GlobalAppSettings(IConfiguration configuration)
    {
        _file = new JsonFile<JObject>(configuration, "Settings");
    }

    /// <summary>
    /// The values of the global scope, with those of the given scopes over them.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope[]? scopes = null, bool noCache = false)
    {
        var document = _file.Read();
        var values = ScopeValues(document, GlobalScopeName);
        foreach (var scope in scopes ?? [])
        {
            values.Merge(ScopeValues(document, scope.Name));
        }

        return new GlobalAppSettingsSnapshot(values);
    }

    public Task<GlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken) =>
        GetUpdaterForGlobalScopeAsync(cancellationToken);

    /// <summary>
    /// An updater of the last of the scopes, or of the global scope when none is given.
    /// </summary>
    public Task<GlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, string? reason, CancellationToken cancellationToken)
    {
        var scopeName = scopes.Length == 0 ? GlobalScopeName : scopes[^1].Name;
        return Task.FromResult(new GlobalAppSettingsUpdater(this, scopeName, ScopeValues(_file.Read(), scopeName)));
    }

    public Task<GlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken) =>
        GetUpdaterAsync([], null, cancellationToken);

    internal void Write(string scopeName, JObject values) =>
        _file.Update(document => document[scopeName] = values.DeepClone());

    private static JObject ScopeValues(JObject document, string scopeName) =>
        document[scopeName] is JObject values ? (JObject)values.DeepClone() : new JObject();
}
