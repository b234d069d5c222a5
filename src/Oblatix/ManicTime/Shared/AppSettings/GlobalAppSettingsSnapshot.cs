using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The settings as they were read; later changes are not seen.
/// </summary>
public partial interface IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// The value under a root key, or the type's default when there is none.
    /// </summary>
    T Get<T>(string key);

    string AuthenticationType();

    bool MultitenancyEnabled();
}

public partial class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
{
    private readonly JObject _values;

    public GlobalAppSettingsSnapshot(JObject values)
    {
        _values = values;
    }

    public T Get<T>(string key) =>
        _values.TryGetValue(key, out var value) && value.Type != JTokenType.Null ? value.ToObject<T>()! : default!;

    public string AuthenticationType() => Get<string>("AuthenticationType") ?? "Windows";

    public bool MultitenancyEnabled() => Get<bool>("MultitenancyEnabled");
}
