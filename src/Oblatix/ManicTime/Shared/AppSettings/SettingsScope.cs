namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A part of the settings kept apart from the global one, such as one user's (scope type "User").
/// </summary>
public class SettingsScope
{
    public SettingsScope(string scopeType, string scopeId)
    {
        ScopeType = scopeType;
        ScopeId = scopeId;
    }

    public string ScopeType { get; }

    public string ScopeId { get; }

    public string Name => $"{ScopeType}/{ScopeId}";
}
