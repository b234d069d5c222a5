namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// What a server role may allow its members to do.
/// </summary>
public enum Operation
{
    CreateSetup,
    EditScreenshotsSettings,
    EditSettings,
    EditTimelines,
    ViewUsers,
}
